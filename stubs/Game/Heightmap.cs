// Stand-in for the game's Heightmap: the world's terrain (one piece covering it all): generated height, levelled spots, cultivated ground, biomes.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class Heightmap : MonoBehaviour
{
    /// <summary>
    /// These flag values differ from the game's own Biome enum, where Swamp is 2 and BlackForest is
    /// 8, so a biome number saved by the game means a different biome here.
    /// </summary>
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        BlackForest = 2,
        Swamp = 4,
        Mountain = 8,
        Plains = 16,
        Mistlands = 32,
        AshLands = 64,
        DeepNorth = 128,
        Ocean = 256
    }

    private const float Cell = 4f;
    private static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    private readonly List<Modifier> _modifiers = new List<Modifier>();
    private readonly Dictionary<(int, int), List<int>> _cells = new Dictionary<(int, int), List<int>>();

    private struct Modifier
    {
        public Vector3 Center;
        public float Radius;
        public bool Level;
        public bool Cultivated;
    }

    private void Awake()
    {
        s_heightmaps.Add(this);
    }

    private void OnDestroy()
    {
        s_heightmaps.Remove(this);
    }

    /// <summary>
    /// Always returns the first Heightmap that woke, whatever the point, and null only when none
    /// exists. The game's FindHeightmap instead returns the terrain chunk whose bounds contain the
    /// point, or null when none does.
    /// </summary>
    public static Heightmap FindHeightmap(Vector3 point) => s_heightmaps.Count > 0 ? s_heightmaps[0] : null;

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;

    public static bool GetHeight(Vector3 worldPos, out float height)
    {
        Heightmap heightmap = FindHeightmap(worldPos);
        height = heightmap != null ? heightmap.GetHeight(worldPos) : 0f;
        return heightmap != null;
    }

    public float GetHeight(Vector3 point)
    {
        float height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(point.x, point.z) : 0f;
        foreach (Modifier m in Covering(point))
        {
            if (m.Level)
            {
                height = m.Center.y;
            }
        }
        return height;
    }

    public bool IsCultivated(Vector3 point)
    {
        bool cultivated = false;
        foreach (Modifier m in Covering(point))
        {
            if (!m.Level)
            {
                cultivated = m.Cultivated;
            }
        }
        return cultivated;
    }

    /// <summary>Flattens the ground within radius of center to center.y (a hoe's level op).</summary>
    public void LevelTerrain(Vector3 center, float radius) => Add(new Modifier { Center = center, Radius = radius, Level = true });

    /// <summary>Paints the ground within radius of center as cultivated (true) or plain (false).</summary>
    public void PaintTerrain(Vector3 center, float radius, bool cultivated) => Add(new Modifier { Center = center, Radius = radius, Cultivated = cultivated });

    /// <summary>The levelled and painted spots, kept in the world file.</summary>
    internal void Save(BinaryWriter w)
    {
        w.Write(_modifiers.Count);
        foreach (Modifier m in _modifiers)
        {
            w.Write(m.Center.x);
            w.Write(m.Center.y);
            w.Write(m.Center.z);
            w.Write(m.Radius);
            w.Write(m.Level);
            w.Write(m.Cultivated);
        }
    }

    internal void Load(BinaryReader r)
    {
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            Add(new Modifier { Center = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), Radius = r.ReadSingle(), Level = r.ReadBoolean(), Cultivated = r.ReadBoolean() });
        }
    }

    private void Add(Modifier m)
    {
        int index = _modifiers.Count;
        _modifiers.Add(m);
        (int minX, int minZ) = CellOf(m.Center.x - m.Radius, m.Center.z - m.Radius);
        (int maxX, int maxZ) = CellOf(m.Center.x + m.Radius, m.Center.z + m.Radius);
        for (int x = minX; x <= maxX; x++)
        {
            for (int z = minZ; z <= maxZ; z++)
            {
                (int, int) key = (x, z);
                if (!_cells.TryGetValue(key, out List<int> list))
                {
                    _cells[key] = list = new List<int>();
                }
                list.Add(index);
            }
        }
    }

    private IEnumerable<Modifier> Covering(Vector3 point)
    {
        if (!_cells.TryGetValue(CellOf(point.x, point.z), out List<int> list))
        {
            yield break;
        }
        foreach (int index in list)
        {
            Modifier m = _modifiers[index];
            float dx = point.x - m.Center.x;
            float dz = point.z - m.Center.z;
            if (dx * dx + dz * dz <= m.Radius * m.Radius)
            {
                yield return m;
            }
        }
    }

    private static (int, int) CellOf(float x, float z) => (Mathf.FloorToInt(x / Cell), Mathf.FloorToInt(z / Cell));
}
