// Stand-in for the game's Skills: the kinds of skill that weapons and tools train.
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed, Pickaxes, WoodCutting, Crossbows, Run, Swim
    }
}
