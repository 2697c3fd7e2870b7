// Stand-in for the game's PieceTable: the build menu of a tool such as the Hammer or the Cultivator.
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}
