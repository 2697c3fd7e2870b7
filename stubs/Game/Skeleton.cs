// Stand-in for the game's classes: skeleton.
using UnityEngine;

