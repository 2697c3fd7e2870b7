// Stand-in for the game's Plant: a sapling or crop that, while healthy, grows into one of its grown prefabs after its grow time.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : SlowUpdate, Hoverable
{
    public enum Status
    {
        Healthy, NoSun, NotEnoughSpace, WrongBiome, NotCultivated, TooCold
    }

    public string m_name = "Plant";
    public float m_growTime = 10f;
    public float m_growTimeMax = 10f;
    public float m_growRadius = 0.5f;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public bool m_needCultivatedGround;
    public bool m_destroyIfCantGrow;
    public Heightmap.Biome m_biome;
    private Status m_status;
    private ZNetView m_nview;
    private Piece m_piece;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat("plantTime", -1f) < 0f)
        {
            m_nview.GetZDO().Set("plantTime", Now());
        }
    }

    private static float Now()
    {
        return ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
    }

    public Status GetStatus()
    {
        return m_status;
    }

    private float TimeSincePlanted()
    {
        return Now() - m_nview.GetZDO().GetFloat("plantTime", Now());
    }

    private float GrowTime()
    {
        return Mathf.Lerp(m_growTime, Mathf.Max(m_growTime, m_growTimeMax), Mathf.Abs(transform.position.x * 7.1f + transform.position.z * 3.3f) % 1f);
    }

    public override void SUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        UpdateHealth(TimeSincePlanted());
        if (m_status != Status.Healthy)
        {
            if (m_destroyIfCantGrow)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return;
        }
        if (TimeSincePlanted() >= GrowTime())
        {
            Grow();
        }
    }

    /// Works out whether the plant can grow here now: biome, tilled ground, room.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 p = transform.position;
        if (m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(p) & m_biome) == 0)
        {
            m_status = Status.WrongBiome;
            return;
        }
        if (m_needCultivatedGround)
        {
            Heightmap hm = Heightmap.FindHeightmap(p);
            if (hm == null || !hm.IsCultivated(p))
            {
                m_status = Status.NotCultivated;
                return;
            }
        }
        // Only other Plant objects count as crowding in this stub, and NoSun and TooCold are never
        // set. The game also counts other colliders inside the grow radius, and gives NoSun when
        // the sky above the plant is blocked.
        foreach (Plant other in FindObjectsOfType<Plant>())
        {
            if (other != this && Vector3.Distance(other.transform.position, p) < m_growRadius)
            {
                m_status = Status.NotEnoughSpace;
                return;
            }
        }
        m_status = Status.Healthy;
    }

    private void Grow()
    {
        if (m_grownPrefabs.Length == 0)
        {
            return;
        }
        GameObject grown = m_grownPrefabs[Random.Range(0, m_grownPrefabs.Length)];
        GameObject go = Instantiate(grown, transform.position, transform.rotation);
        Piece piece = go.GetComponent<Piece>();
        if (piece != null && m_piece != null)
        {
            piece.SetCreator(m_piece.GetCreator());
        }
        ZNetScene.instance.Destroy(gameObject);
    }

    public string GetHoverText()
    {
        float done = m_nview != null && m_nview.IsValid() ? Mathf.Clamp01(TimeSincePlanted() / Mathf.Max(1f, GrowTime())) : 0f;
        return GetHoverName() + " (" + (m_status == Status.Healthy ? "Healthy, " + Mathf.RoundToInt(done * 100f) + "% grown" : m_status.ToString()) + ")";
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_name) : m_name;
    }
}
