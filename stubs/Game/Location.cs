// Stand-in for the game's Location: marks the objects that belong to a landmark location.
using UnityEngine;

public class Location : MonoBehaviour
{
}
