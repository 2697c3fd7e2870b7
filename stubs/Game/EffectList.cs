// Stand-in for the game's EffectList: visual and sound effects, which draw or play only, so Create makes nothing.
using UnityEngine;

public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID zdoid = default)
    {
        return new GameObject[0];
    }
}
