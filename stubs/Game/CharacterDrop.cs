// Stand-in for the game's CharacterDrop: what a creature leaves behind when it dies, as loose items around the body.
using System.Collections.Generic;
using UnityEngine;

public partial class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();

    public void OnDeath()
    {
        Vector3 center = transform.position + Vector3.up * 0.5f;
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || Random.value > drop.m_chance)
            {
                continue;
            }
            // The game can scale this amount by the creature's level; this stub rolls only the
            // plain range.
            int amount = Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            ItemDrop item = drop.m_prefab.GetComponent<ItemDrop>();
            int maxStack = item != null ? Mathf.Max(1, item.m_itemData.m_shared.m_maxStackSize) : 1;
            while (amount > 0)
            {
                Vector2 offset = Random.insideUnitCircle * 0.5f;
                GameObject go = Instantiate(drop.m_prefab, center + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
                int stack = Mathf.Min(amount, maxStack);
                ItemDrop spawned = go.GetComponent<ItemDrop>();
                if (spawned != null)
                {
                    spawned.SetStack(stack);
                }
                amount -= spawned != null ? stack : 1;
            }
        }
    }
}
