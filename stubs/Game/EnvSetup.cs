// Stand-in for the game's EnvSetup, EnvEntry and BiomeEnvSetup: a weather and its effects, a weighted weather of a biome, and a biome's weather list.
using System;
using System.Collections.Generic;

[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet;
    public bool m_isFreezing;
    public bool m_isFreezingAtNight;
    public bool m_isCold;
    public bool m_isColdAtNight;
    public bool m_alwaysDark;
}

[Serializable]
public class EnvEntry
{
    public string m_environment = "";
    public float m_weight = 1f;
    public EnvSetup m_env;
}

[Serializable]
public class BiomeEnvSetup
{
    public string m_name = "";
    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public List<EnvEntry> m_environments = new List<EnvEntry>();
}
