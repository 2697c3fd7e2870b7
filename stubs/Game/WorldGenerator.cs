// Stand-in for the game's WorldGenerator: the untouched ground height (gentle hills and a pond from the seed) and the biome by distance from the centre.
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly float _phaseX;
    private readonly float _phaseZ;
    private readonly Vector2 _pond;

    public WorldGenerator(World world)
    {
        instance = this;
        System.Random rng = new System.Random(world.m_seed);
        _phaseX = (float)(rng.NextDouble() * 100.0);
        _phaseZ = (float)(rng.NextDouble() * 100.0);
        float angle = (float)(rng.NextDouble() * Mathf.PI * 2.0);
        _pond = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 70f;
    }

    internal Vector2 Pond => _pond;

    public float GetHeight(Vector3 p) => GetHeight(p.x, p.z);

    /// <summary>
    /// Height here is a few sines with seeded phases, plus biome offsets and one pond. It is not
    /// the game's noise-based terrain.
    /// </summary>
    public float GetHeight(float wx, float wy)
    {
        float h = 34f + 2.5f * Mathf.Sin(wx / 37f + _phaseX) * Mathf.Cos(wy / 41f + _phaseZ)
            + 1.2f * Mathf.Sin((wx + wy) / 23f + _phaseZ);
        float distance = new Vector2(wx, wy).magnitude;
        switch (GetBiome(wx, wy))
        {
            case Heightmap.Biome.Swamp:
                h -= 3.5f;
                break;
            case Heightmap.Biome.Mountain:
                h += 60f * Mathf.Sin(Mathf.Clamp01((distance - 1500f) / 500f) * Mathf.PI);
                break;
            case Heightmap.Biome.Ocean:
                h -= Mathf.Min(40f, (distance - 10000f) / 10f);
                break;
        }
        float pond = (new Vector2(wx, wy) - _pond).magnitude / 18f;
        if (pond < 1f)
        {
            h -= 9f * (1f - pond * pond);
        }
        return h;
    }

    public Heightmap.Biome GetBiome(Vector3 p) => GetBiome(p.x, p.z);

    /// <summary>
    /// Biomes here are plain rings by distance from the centre, split by the sign of wy past 4000.
    /// The game's generator also draws on seeded noise.
    /// </summary>
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        float distance = new Vector2(wx, wy).magnitude;
        if (distance < 500f)
        {
            return Heightmap.Biome.Meadows;
        }
        if (distance < 1000f)
        {
            return Heightmap.Biome.BlackForest;
        }
        if (distance < 1500f)
        {
            return Heightmap.Biome.Swamp;
        }
        if (distance < 2000f)
        {
            return Heightmap.Biome.Mountain;
        }
        if (distance < 3000f)
        {
            return Heightmap.Biome.Plains;
        }
        if (distance < 4000f)
        {
            return Heightmap.Biome.Mistlands;
        }
        if (distance < 10000f)
        {
            return wy < 0f ? Heightmap.Biome.AshLands : Heightmap.Biome.DeepNorth;
        }
        return Heightmap.Biome.Ocean;
    }
}
