using System;

namespace ValheimDynasty.Villages
{
    /// <summary>
    /// What the leader lets members do; stored as an int in the village record.
    /// </summary>
    [Flags]
    internal enum VillagePerm
    {
        None = 0,
        Jobs = 1,
        Homes = 2,
        Invite = 4,
        Recruit = 8,
        Storage = 16,
        Default = Jobs | Homes | Recruit,
    }
}
