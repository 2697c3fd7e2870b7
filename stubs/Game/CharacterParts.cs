// Stand-ins for the game's Talker, Pathfinding, Tameable, Ragdoll, TombStone, Sign and ZSyncAnimation: components that sit on prefabs; animation only draws, so it does nothing.
using UnityEngine;

public partial class Talker : MonoBehaviour
{
}

public partial class Pathfinding : MonoBehaviour
{
    public enum AgentType
    {
        Humanoid
    }
}

public partial class Tameable : MonoBehaviour
{
}

public partial class Ragdoll : MonoBehaviour
{
}

public partial class TombStone : MonoBehaviour
{
}

public partial class Sign : MonoBehaviour
{
}

public partial class ZSyncAnimation : MonoBehaviour
{
    public void SetBool(string name, bool value)
    {
    }
}
