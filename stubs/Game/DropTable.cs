// Stand-in for the game's DropTable: weighted item drops rolled when something breaks or is picked.
using System.Collections.Generic;
using UnityEngine;

public class DropTable
{
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    /// One entry per item unit: a drop of three wood is three entries of the Wood prefab.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || Random.value > m_dropChance)
        {
            return result;
        }
        var pool = new List<DropData>(m_drops);
        int rolls = Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < rolls && pool.Count > 0; i++)
        {
            DropData drop = Pick(pool);
            int n = Random.Range(Mathf.Max(1, drop.m_stackMin), Mathf.Max(1, drop.m_stackMax) + 1);
            for (int k = 0; k < n; k++)
            {
                result.Add(drop.m_item);
            }
            if (m_oneOfEach)
            {
                pool.Remove(drop);
            }
        }
        return result;
    }

    private static DropData Pick(List<DropData> pool)
    {
        float total = 0f;
        foreach (DropData d in pool)
        {
            total += d.m_weight;
        }
        float roll = Random.Range(0f, total);
        foreach (DropData d in pool)
        {
            roll -= d.m_weight;
            if (roll <= 0f)
            {
                return d;
            }
        }
        return pool[pool.Count - 1];
    }

    public void DropAt(Vector3 at)
    {
        foreach (GameObject item in GetDropList())
        {
            Vector3 pos = at + Vector3.up * 0.5f + new Vector3(Random.Range(-0.7f, 0.7f), 0f, Random.Range(-0.7f, 0.7f));
            Object.Instantiate(item, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
        }
    }
}
