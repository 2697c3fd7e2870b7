// Stand-in for the game's ZoneSystem (with Vector2i, ZoneLocation, LocationInstance): zones (all loaded), ground height, water level, world progress keys and landmark locations placed from the seed.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class ZoneLocation
{
    public string m_prefabName;
    public float m_exteriorRadius;
}

public struct LocationInstance
{
    public ZoneLocation m_location;
    public Vector3 m_position;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_zoneSize = 64f;
    public float m_waterLevel = 30f;
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    private static readonly (string Prefab, float Radius, float MinDistance, float MaxDistance, int Count)[] Landmarks =
    {
        ("Eikthyrnir", 20f, 150f, 450f, 1),
        ("Runestone_Meadows", 8f, 80f, 480f, 3),
        ("Vendor_BlackForest", 12f, 600f, 950f, 1),
        ("Crypt2", 24f, 550f, 950f, 2),
        ("TrollCave02", 16f, 550f, 950f, 1),
        ("GDKing", 20f, 600f, 950f, 1),
        ("Bonemass", 20f, 1100f, 1450f, 1),
    };

    private void Awake()
    {
        instance = this;
        PlaceLocations();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void PlaceLocations()
    {
        m_locationInstances.Clear();
        Add("StartTemple", 20f, Vector3.zero);
        System.Random rng = new System.Random(ZNet.instance != null && ZNet.instance.m_world != null ? ZNet.instance.m_world.m_seed : 0);
        foreach (var landmark in Landmarks)
        {
            int placed = 0;
            for (int tries = 0; tries < 100 && placed < landmark.Count; tries++)
            {
                float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                float distance = landmark.MinDistance + (float)rng.NextDouble() * (landmark.MaxDistance - landmark.MinDistance);
                Vector3 p = new Vector3(Mathf.Cos(angle) * distance, 0f, Mathf.Sin(angle) * distance);
                if (GetGroundHeight(p) > m_waterLevel + 1f && Add(landmark.Prefab, landmark.Radius, p))
                {
                    placed++;
                }
            }
        }
    }

    private bool Add(string prefab, float radius, Vector3 position)
    {
        Vector2i zone = GetZone(position);
        if (m_locationInstances.ContainsKey(zone))
        {
            return false;
        }
        position.y = GetGroundHeight(position);
        m_locationInstances[zone] = new LocationInstance
        {
            m_location = new ZoneLocation { m_prefabName = prefab, m_exteriorRadius = radius },
            m_position = position,
        };
        return true;
    }

    public Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + m_zoneSize / 2f) / m_zoneSize), Mathf.FloorToInt((point.z + m_zoneSize / 2f) / m_zoneSize));

    /// <summary>
    /// Every point counts as loaded in this stub, unlike the game, where only zones currently
    /// loaded around the peers answer true.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public float GetGroundHeight(Vector3 p)
    {
        GetGroundHeight(p, out float height);
        return height;
    }

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        if (Heightmap.GetHeight(p, out height))
        {
            return true;
        }
        height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
        return WorldGenerator.instance != null;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    public void SetGlobalKey(string name) => m_globalKeys.Add(name);

    internal HashSet<string> GlobalKeys => m_globalKeys;
}
