// Stand-in for the game's StaticTarget: the base of things in the world that creatures may target.
using UnityEngine;

public class StaticTarget : MonoBehaviour
{
}
