// Stand-in for the game's TerrainOp: a hoe or cultivator stroke that levels and paints the ground where it is placed, then goes.
using System;
using UnityEngine;

public partial class TerrainOp : MonoBehaviour
{
    public enum PaintType
    {
        Dirt, Cultivate, Paved, Reset
    }

    [Serializable]
    public class Settings
    {
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_paintCleared;
        public PaintType m_paintType;
        public float m_paintRadius = 2f;
    }

    public Settings m_settings = new Settings();

    private void Awake()
    {
        Heightmap hm = Heightmap.FindHeightmap(transform.position);
        if (hm != null)
        {
            if (m_settings.m_level)
            {
                hm.LevelTerrain(transform.position, m_settings.m_levelRadius);
            }
            if (m_settings.m_paintCleared)
            {
                hm.PaintTerrain(transform.position, m_settings.m_paintRadius, m_settings.m_paintType == PaintType.Cultivate);
            }
        }
        Destroy(gameObject);
    }
}
