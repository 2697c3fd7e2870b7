// Stand-in for the game's CraftingStation and StationExtension: workbenches whose level rises with extensions near them, and whose range allows building.
using System.Collections.Generic;
using UnityEngine;

public partial class CraftingStation : MonoBehaviour, Hoverable
{
    private static readonly List<CraftingStation> m_allStations = new List<CraftingStation>();

    public string m_name = "";
    public float m_rangeBuild = 10f;
    public float m_useDistance = 2f;
    public EffectList m_craftItemDoneEffects = new EffectList();
    public EffectList m_repairItemDoneEffects = new EffectList();

    private void Awake()
    {
        m_allStations.Add(this);
    }

    private void OnDestroy()
    {
        m_allStations.Remove(this);
    }

    public float GetStationBuildRange()
    {
        // The game widens the build range with each extension level; this stub always returns the
        // base range.
        return m_rangeBuild;
    }

    /// <summary>
    /// Every extension within its distance that names a station of this name adds a level here,
    /// repeats of one kind included, whereas the game counts each kind of extension once.
    /// </summary>
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions)
        {
            foreach (StationExtension ext in StationExtension.All)
            {
                if (ext != null && ext.m_craftingStation != null && ext.m_craftingStation.m_name == m_name
                    && Vector3.Distance(ext.transform.position, transform.position) <= ext.m_maxStationDistance)
                {
                    level++;
                }
            }
        }
        return level;
    }

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        foreach (CraftingStation station in m_allStations)
        {
            if (station != null && station.m_name == name && Vector3.Distance(station.transform.position, point) < station.m_rangeBuild)
            {
                return station;
            }
        }
        return null;
    }

    public static CraftingStation FindClosestStationInRange(string name, Vector3 point, float range)
    {
        CraftingStation best = null;
        float bestDist = range;
        foreach (CraftingStation station in m_allStations)
        {
            if (station == null || station.m_name != name)
            {
                continue;
            }
            float d = Vector3.Distance(station.transform.position, point);
            if (d < bestDist)
            {
                bestDist = d;
                best = station;
            }
        }
        return best;
    }

    public string GetHoverText()
    {
        return GetHoverName() + " (level " + GetLevel(true) + ")";
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}

public partial class StationExtension : MonoBehaviour
{
    public static readonly List<StationExtension> All = new List<StationExtension>();
    public CraftingStation m_craftingStation;
    public float m_maxStationDistance = 5f;

    private void Awake()
    {
        All.Add(this);
    }

    private void OnDestroy()
    {
        All.Remove(this);
    }
}
