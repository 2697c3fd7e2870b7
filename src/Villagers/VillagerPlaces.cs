using System.Collections.Generic;
using UnityEngine;

namespace ValheimDynasty.Villagers;

/// <summary>
/// Shared scan for a villager's needs: find a bed and a fire within reach of home, and tell what
/// owns them.
/// </summary>
internal static class VillagerPlaces
{
    /// <summary>
    /// This is the game time of the next allowed rescan. Zero forces the next call to rescan.
    /// </summary>
    private static float _nextRefresh;
    private static readonly List<Bed> Beds = new List<Bed>();
    private static readonly List<Fireplace> Fires = new List<Fireplace>();

    public static void Invalidate()
    {
        // The WorldScan bed cache is cleared as well, so the next rescan does not reuse stale bed
        // results.
        _nextRefresh = 0f;
        WorldScan.Invalidate<Bed>();
    }

    /// <summary>A handful of objects are scanned, not hundreds of villagers each scanning.</summary>
    private static void Refresh()
    {
        // Rescans happen at most once per second of game time. All callers within that second
        // share the same two lists.
        if (Time.time < _nextRefresh)
        {
            return;
        }

        _nextRefresh = Time.time + 1f;
        Beds.Clear();
        Fires.Clear();
        foreach (Component c in WorldScan.All<Bed>(5f))
        {
            if (c is Bed b && b != null)
            {
                Beds.Add(b);
            }
        }

        foreach (Component c in WorldScan.All<Fireplace>(5f))
        {
            if (c is Fireplace f && f != null)
            {
                Fires.Add(f);
            }
        }
    }

    /// <summary>Counts of beds and fires near a point, as text.</summary>
    public static string Describe(Vector3 near, float range)
    {
        Refresh();
        int beds = 0;
        int fires = 0;
        int burning = 0;
        foreach (Bed b in Beds)
        {
            // The lists can hold objects destroyed since the last rescan, so each entry is
            // null-checked again here.
            if (b != null && Vector3.Distance(b.transform.position, near) < range)
            {
                beds++;
            }
        }

        foreach (Fireplace f in Fires)
        {
            if (f != null && Vector3.Distance(f.transform.position, near) < range)
            {
                fires++;
                if (f.IsBurning())
                {
                    burning++;
                }
            }
        }

        return $"beds {beds}, fires {fires} ({burning} burning) within {range:0} m";
    }

    /// <summary>The nearest burning fire within range, or null.</summary>
    public static Fireplace NearestBurningFire(Vector3 near, float range)
    {
        Refresh();
        Fireplace best = null;
        // Starting from range squared means only fires strictly closer than range qualify. With
        // range 40 the limit is 1600, and squared distances avoid square roots.
        float bestDist = range * range;
        foreach (Fireplace f in Fires)
        {
            if (f == null || !f.IsBurning())
            {
                continue;
            }

            float d = (f.transform.position - near).sqrMagnitude;
            if (d < bestDist)
            {
                bestDist = d;
                best = f;
            }
        }

        return best;
    }

    /// <summary>Unowned beds are the villagers'; player-made beds are not fought over.</summary>
    public static bool PlayersOwn(Bed b)
    {
        ZNetView nview = b != null ? b.GetComponent<ZNetView>() : null;
        // Owned means a nonzero owner on the ZDO. A bed with no view, or with an invalid one,
        // counts as unowned.
        return nview != null && nview.IsValid() && nview.GetZDO().GetLong(ZDOVars.s_owner) != 0;
    }

    /// <summary>Beds within range of this village's home, nearest first, for townsfolk to choose between.</summary>
    public static List<Bed> BedsNear(Vector3 near, float range)
    {
        Refresh();
        List<Bed> list = new List<Bed>();
        float r2 = range * range;
        foreach (Bed b in Beds)
        {
            if (b != null && (b.transform.position - near).sqrMagnitude < r2)
            {
                list.Add(b);
            }
        }

        // Sorting by squared distance gives the same order as sorting by distance.
        list.Sort((a, b) => (a.transform.position - near).sqrMagnitude
            .CompareTo((b.transform.position - near).sqrMagnitude));
        return list;
    }
}
