// Stand-in for the game's ItemDrop: an item lying in the world, with ItemData (one stack) and SharedData (what the item is).
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour, Hoverable, Interactable
{
    public ItemData m_itemData = new ItemData();
    private ZNetView m_nview;

    private void Awake()
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject)) : null;
        if (prefab != null)
        {
            m_itemData.m_dropPrefab = prefab;
        }
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt("stack", 0) > 0)
        {
            Load();
        }
    }

    public void SetStack(int stack)
    {
        m_itemData.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, m_itemData.m_shared.m_maxStackSize));
        Save();
    }

    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("stack", m_itemData.m_stack);
        zdo.Set("durability", m_itemData.m_durability);
        zdo.Set("quality", m_itemData.m_quality);
    }

    public void Load()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = Mathf.Max(1, zdo.GetInt("stack", m_itemData.m_stack));
        m_itemData.m_durability = zdo.GetFloat("durability", m_itemData.m_durability);
        m_itemData.m_quality = Mathf.Max(1, zdo.GetInt("quality", m_itemData.m_quality));
    }

    public void RequestOwn()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())
        {
            m_nview.ClaimOwnership();
        }
    }

    /// <summary>
    /// The autoPickupDelay flag is ignored, so a freshly dropped item can be picked up at once. The
    /// game's ItemDrop refuses auto pickup for a short time after the item appears.
    /// </summary>
    public bool CanPickup(bool autoPickupDelay = true)
    {
        return m_nview != null && m_nview.IsValid();
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        return !hold && user != null && user.Pickup(gameObject, true, true);
    }

    public bool UseItem(Humanoid user, ItemData item)
    {
        return false;
    }

    public string GetHoverText()
    {
        return GetHoverName() + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "") + "\n[E] Pick up";
    }

    public string GetHoverName()
    {
        return Localization.instance != null ? Localization.instance.Localize(m_itemData.m_shared.m_name) : m_itemData.m_shared.m_name;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        drop.Save();
        return drop;
    }

    [Serializable]
    public partial class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public long m_crafterID;
        public string m_crafterName = "";

        public ItemData Clone()
        {
            return (ItemData)MemberwiseClone();
        }

        public float GetMaxDurability()
        {
            return m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;
        }

        public float GetArmor()
        {
            return m_shared.m_armor + Mathf.Max(0, m_quality - 1) * m_shared.m_armorPerLevel;
        }

        public float GetBaseBlockPower()
        {
            return m_shared.m_blockPower + Mathf.Max(0, m_quality - 1) * m_shared.m_blockPowerPerLevel;
        }

        /// <summary>
        /// Quality is not counted here. In the game, damage adds a per-level bonus for each quality
        /// step above 1, and this stub's SharedData has no per-level damage field.
        /// </summary>
        public HitData.DamageTypes GetDamage()
        {
            return m_shared.m_damages;
        }

        public float GetWeight()
        {
            return m_shared.m_weight * m_stack;
        }

        public Sprite GetIcon()
        {
            return m_shared.m_icons != null && m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
        }

        public bool IsWeapon()
        {
            return m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
                || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow
                || m_shared.m_itemType == ItemType.Tool || m_shared.m_itemType == ItemType.Torch;
        }

        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, TwoHandedWeaponLeft, AmmoNonEquipable
        }

        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public bool m_teleportable = true;
            public float m_food;
            public float m_foodStamina;
            public float m_foodRegen;
            public float m_foodBurnTime;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public int m_toolTier;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public HitData.DamageTypes m_damages;
            public string m_ammoType = "";
            public float m_aiAttackRange = 2f;
            public float m_aiAttackInterval = 2f;
            public PieceTable m_buildPieces;
            public StatusEffect m_consumeStatusEffect;
        }
    }
}
