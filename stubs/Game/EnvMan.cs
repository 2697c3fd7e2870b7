// Stand-in for the game's EnvMan: the 1800 s day and night from the network clock, and the weather picked per period from the player's biome.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1800L;
    public long m_environmentDuration = 600L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public List<BiomeEnvSetup> m_biomes = new List<BiomeEnvSetup>();
    private long m_environmentPeriod = -1L;
    private Heightmap.Biome m_currentBiome;
    private EnvSetup m_currentEnv;

    private void Awake()
    {
        instance = this;
        m_environments = new List<EnvSetup>
        {
            new EnvSetup { m_name = "Clear", m_default = true },
            new EnvSetup { m_name = "Twilight_Clear" },
            new EnvSetup { m_name = "Misty" },
            new EnvSetup { m_name = "LightRain", m_isWet = true },
            new EnvSetup { m_name = "Rain", m_isWet = true },
            new EnvSetup { m_name = "ThunderStorm", m_isWet = true },
            new EnvSetup { m_name = "DeepForest Mist" },
            new EnvSetup { m_name = "SwampRain", m_isWet = true },
            new EnvSetup { m_name = "Snow", m_isCold = true, m_isFreezing = true },
            new EnvSetup { m_name = "Twilight_Snow", m_isCold = true, m_isFreezing = true },
            new EnvSetup { m_name = "SnowStorm", m_isCold = true, m_isFreezing = true },
            new EnvSetup { m_name = "Heath clear" },
            new EnvSetup { m_name = "Darklands_dark", m_alwaysDark = true },
            new EnvSetup { m_name = "Ashrain", m_alwaysDark = true },
        };
        m_biomes = new List<BiomeEnvSetup>
        {
            Biome(Heightmap.Biome.Meadows, ("Clear", 5f), ("Misty", 1f), ("LightRain", 1f), ("Rain", 1f), ("ThunderStorm", 0.5f)),
            Biome(Heightmap.Biome.BlackForest, ("DeepForest Mist", 3f), ("Clear", 1f), ("Rain", 1f), ("ThunderStorm", 0.5f)),
            Biome(Heightmap.Biome.Swamp, ("SwampRain", 1f)),
            Biome(Heightmap.Biome.Mountain, ("Snow", 3f), ("Twilight_Snow", 1f), ("SnowStorm", 1f)),
            Biome(Heightmap.Biome.Plains, ("Heath clear", 5f), ("Misty", 1f), ("LightRain", 1f)),
            Biome(Heightmap.Biome.Mistlands, ("Darklands_dark", 1f)),
            Biome(Heightmap.Biome.AshLands, ("Ashrain", 1f)),
            Biome(Heightmap.Biome.DeepNorth, ("Twilight_Snow", 1f), ("SnowStorm", 1f)),
            Biome(Heightmap.Biome.Ocean, ("Clear", 2f), ("Rain", 1f), ("ThunderStorm", 1f)),
        };
    }

    private BiomeEnvSetup Biome(Heightmap.Biome biome, params (string Name, float Weight)[] entries)
    {
        BiomeEnvSetup setup = new BiomeEnvSetup { m_name = biome.ToString(), m_biome = biome };
        foreach ((string name, float weight) in entries)
        {
            setup.m_environments.Add(new EnvEntry { m_environment = name, m_weight = weight, m_env = GetEnv(name) });
        }
        return setup;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        long period = (long)(time / m_environmentDuration);
        Vector3 position = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        Heightmap.Biome biome = Heightmap.FindBiome(position);
        if (period == m_environmentPeriod && biome == m_currentBiome && m_currentEnv != null)
        {
            return;
        }
        m_environmentPeriod = period;
        m_currentBiome = biome;
        List<EnvEntry> available = GetAvailableEnvironments(biome);
        // The weather switches at once here, while the game blends between environments and lets
        // random events or commands force one; this stub has no such override.
        m_currentEnv = available != null && available.Count > 0 ? SelectWeighted(available, period) : GetDefaultEnv();
    }

    private EnvSetup SelectWeighted(List<EnvEntry> entries, long period)
    {
        int seed = ZNet.instance != null && ZNet.instance.m_world != null ? ZNet.instance.m_world.m_seed : 0;
        float total = 0f;
        foreach (EnvEntry entry in entries)
        {
            total += entry.m_weight;
        }
        // This hash of world seed and period is the stub's own, so its picks, though fixed per
        // seed and period, need not match the game's weather for the same time.
        uint h = unchecked((uint)seed ^ (uint)period * 2654435761u);
        h = unchecked((h ^ (h >> 15)) * 2246822519u);
        h = unchecked((h ^ (h >> 13)) * 3266489917u);
        float pick = (float)((h ^ (h >> 16)) / (double)uint.MaxValue) * total;
        foreach (EnvEntry entry in entries)
        {
            pick -= entry.m_weight;
            if (pick <= 0f)
            {
                return entry.m_env ?? GetEnv(entry.m_environment);
            }
        }
        EnvEntry last = entries[entries.Count - 1];
        return last.m_env ?? GetEnv(last.m_environment);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<EnvEntry> GetAvailableEnvironments(Heightmap.Biome biome)
    {
        foreach (BiomeEnvSetup setup in m_biomes)
        {
            if ((setup.m_biome & biome) != 0)
            {
                return setup.m_environments;
            }
        }
        return null;
    }

    public EnvSetup GetEnv(string name) => m_environments.Find(e => e.m_name == name);

    private EnvSetup GetDefaultEnv() => m_environments.Find(e => e.m_default);

    public EnvSetup GetCurrentEnvironment() => m_currentEnv;

    public float GetDayFraction()
    {
        double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(time % m_dayLengthSec / m_dayLengthSec);
    }

    public static bool IsNight()
    {
        if (instance == null)
        {
            return false;
        }
        float fraction = instance.GetDayFraction();
        return fraction < 0.25f || fraction > 0.75f;
    }

    public static bool IsDay() => instance != null && !IsNight();

    public static bool IsDaylight() => IsDay() && (instance.m_currentEnv == null || !instance.m_currentEnv.m_alwaysDark);

    public static bool IsWet() => instance != null && instance.m_currentEnv != null && instance.m_currentEnv.m_isWet;

    public static bool IsCold()
    {
        EnvSetup env = instance != null ? instance.m_currentEnv : null;
        return env != null && (env.m_isCold || (env.m_isColdAtNight && IsNight()));
    }

    public static bool IsFreezing()
    {
        EnvSetup env = instance != null ? instance.m_currentEnv : null;
        return env != null && (env.m_isFreezing || (env.m_isFreezingAtNight && IsNight()));
    }
}
