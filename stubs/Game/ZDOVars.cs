// Stand-in for the game's ZDOVars: hashes of the ZDO keys the game shares between objects.
public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
}
