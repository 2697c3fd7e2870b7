// Stand-in for the game's Humanoid: a character with an inventory, items in hand and worn, default gear and weapon attacks.
using UnityEngine;

public partial class Humanoid : Character
{
    public class ItemSet
    {
        public string m_name = "";
        public GameObject[] m_items = new GameObject[0];
    }

    /// <summary>
    /// Every attack here blocks the next for this fixed time. In the game, an attack lasts as long
    /// as the weapon's animation.
    /// </summary>
    private const float AttackTime = 0.8f;

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;
    protected Inventory m_inventory;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    private float _attackEnd;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_rightItem = m_leftItem = m_chestItem = m_legItem = m_helmetItem = m_shoulderItem = m_utilityItem = null;
        _attackEnd = 0f;
    }

    protected override void Start()
    {
        base.Start();
        if (!IsPlayer())
        {
            GiveDefaultItems();
        }
    }

    private void GiveDefaultItems()
    {
        foreach (GameObject prefab in m_defaultItems)
        {
            GiveDefaultItem(prefab);
        }
        GiveDefaultItem(Pick(m_randomWeapon));
        GiveDefaultItem(Pick(m_randomArmor));
        GiveDefaultItem(Pick(m_randomShield));
        if (m_randomSets != null && m_randomSets.Length > 0)
        {
            ItemSet set = m_randomSets[Random.Range(0, m_randomSets.Length)];
            foreach (GameObject prefab in set.m_items)
            {
                GiveDefaultItem(prefab);
            }
        }
    }

    private static GameObject Pick(GameObject[] prefabs)
    {
        return prefabs != null && prefabs.Length > 0 ? prefabs[Random.Range(0, prefabs.Length)] : null;
    }

    private void GiveDefaultItem(GameObject prefab)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null)
        {
            return;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = 1;
        item.m_durability = item.GetMaxDurability();
        if (m_inventory.AddItem(item))
        {
            EquipItem(item, false);
        }
    }

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon() && m_rightItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Tool)
        {
            return m_rightItem;
        }
        if (m_leftItem != null && m_leftItem.IsWeapon() && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch)
        {
            return m_leftItem;
        }
        return m_unarmedWeapon != null ? m_unarmedWeapon.m_itemData : null;
    }

    private bool IsItemEquiped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_helmetItem || item == m_shoulderItem || item == m_utilityItem);
    }

    /// <summary>
    /// triggerEquipEffects is ignored here, and equipping only changes the slot fields and
    /// m_equipped. The game's EquipItem also plays the item's equip effects when that argument is
    /// true.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_shared == null || !m_inventory.ContainsItem(item))
        {
            return false;
        }
        if (IsItemEquiped(item))
        {
            return true;
        }
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Tool:
                UnequipItem(m_rightItem, false);
                if (m_leftItem != null && (m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                    || m_leftItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow))
                {
                    UnequipItem(m_leftItem, false);
                }
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false);
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                {
                    UnequipItem(m_rightItem, false);
                }
                UnequipItem(m_leftItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            default:
                return false;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here as well. Unequipping only clears the matching slot and
    /// m_equipped.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
        {
            return;
        }
        if (item == m_rightItem) m_rightItem = null;
        if (item == m_leftItem) m_leftItem = null;
        if (item == m_chestItem) m_chestItem = null;
        if (item == m_legItem) m_legItem = null;
        if (item == m_helmetItem) m_helmetItem = null;
        if (item == m_shoulderItem) m_shoulderItem = null;
        if (item == m_utilityItem) m_utilityItem = null;
        item.m_equipped = false;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
        {
            if (item != null)
            {
                armor += item.GetArmor();
            }
        }
        return armor;
    }

    public bool InAttack()
    {
        return Time.time < _attackEnd;
    }

    /// <summary>
    /// secondaryAttack is ignored, so the weapon's primary attack always runs. The game uses this
    /// flag to start the weapon's secondary attack instead.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack())
        {
            return false;
        }
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || !new Attack().Start(this, weapon, target))
        {
            return false;
        }
        _attackEnd = Time.time + AttackTime;
        return true;
    }

    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
        if (drop == null || IsDead() || !drop.CanPickup(autoPickupDelay))
        {
            return false;
        }
        ItemDrop.ItemData item = drop.m_itemData;
        if (item.m_dropPrefab == null && ObjectDB.instance != null)
        {
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(go));
        }
        if (!m_inventory.AddItem(item))
        {
            return false;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            Destroy(go);
        }
        return true;
    }
}
