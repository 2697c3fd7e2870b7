/*
 * Once Jotunn reports vanilla prefabs available, registers two waterskin items and three status
 * effects that scale down health and stamina regeneration. Register only subscribes Create, and
 * Create unsubscribes itself before building anything so its work is done once. The items and the
 * effects are built in separate Safe.Run calls. Each effect's name hash is stored for other code
 * to spot the effect on a player, and the hashes stay 0 until Create has run. Prefab and Is look
 * items up by the same id strings used for the waterskins.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using ValheimDynasty.Core;

namespace ValheimDynasty.Needs
{
    // Waterskins, and the needs debuffs.
    internal static class NeedsItems
    {
        /// <summary>
        /// These ids become the prefab names that Is compares against.
        /// </summary>
        public const string WaterskinEmpty = "VD_WaterskinEmpty";
        public const string WaterskinFull = "VD_WaterskinFull";

        public static int HungryHash { get; private set; }
        public static int ThirstyHash { get; private set; }
        public static int ExhaustedHash { get; private set; }

        public static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            // Unsubscribing first keeps any later raising of the event from registering the items
            // and effects a second time.
            PrefabManager.OnVanillaPrefabsAvailable -= Create;

            Safe.Run("NeedsItems.Waterskins", () =>
            {
                AddWaterskin(WaterskinEmpty, "Waterskin (empty)",
                    "Stand in water and press the drink key (Y) to fill it.", true);
                AddWaterskin(WaterskinFull, "Waterskin",
                    "One drink of fresh water. Press the drink key (Y) when you're away from water.", false);
            });

            Safe.Run("NeedsItems.StatusEffects", () =>
            {
                // The two numbers are health and stamina regeneration multipliers. Hungry slows
                // both (0.5 and 0.8), Thirsty only stamina (0.6), and Exhausted only stamina
                // (0.5).
                HungryHash = AddEffect("VD_Hungry", "Hungry",
                    "You need food. Health and stamina recover slower.", 0.5f, 0.8f, "CookedMeat");
                ThirstyHash = AddEffect("VD_Thirsty", "Thirsty",
                    "You need water. Stamina recovers much slower.", 1f, 0.6f, "MeadTasty");
                ExhaustedHash = AddEffect("VD_Exhausted", "Exhausted",
                    "You need sleep. Stamina recovers slower.", 1f, 0.5f, "Feathers");
            });
        }

        private static void AddWaterskin(string id, string displayName, string description, bool craftable)
        {
            ItemConfig config = new ItemConfig { Name = displayName, Description = description };
            // Only the empty skin gets a recipe: 4 LeatherScraps at a workbench, recovered on
            // deconstruction. The full skin cannot be crafted.
            if (craftable)
            {
                config.CraftingStation = CraftingStations.Workbench;
                config.Requirements = new[] { new RequirementConfig { Item = "LeatherScraps", Amount = 4, Recover = true } };
            }
            // The item is cloned from the LeatherScraps prefab and then has its shared data
            // overwritten. A stack size of 1 keeps each skin a separate item, and the full skin
            // weighs 1.5 against the empty skin's 0.5.
            CustomItem item = new CustomItem(id, "LeatherScraps", config);
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 1;
            shared.m_weight = craftable ? 0.5f : 1.5f;
            shared.m_teleportable = true;

            // Borrow the mead's icon when that prefab is available.
            GameObject mead = PrefabManager.Instance.GetPrefab("MeadTasty");
            ItemDrop proto = mead != null ? mead.GetComponent<ItemDrop>() : null;
            // If the mead or its icons are missing, the icon copied from LeatherScraps stays in
            // place.
            if (proto != null && proto.m_itemData.m_shared.m_icons != null && proto.m_itemData.m_shared.m_icons.Length > 0)
            {
                shared.m_icons = new[] { proto.m_itemData.m_shared.m_icons[0] };
                DynastyPlugin.Log.LogInfo(displayName + ": icon set to " + shared.m_icons[0].name + ".");
            }
            ItemManager.Instance.AddItem(item);
        }

        // Returns the hash the simulation uses to spot the effect.
        private static int AddEffect(string id, string displayName, string tooltip,
            float healthRegen, float staminaRegen, string iconItem)
        {
            SE_Stats effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = id;
            effect.m_name = displayName;
            effect.m_tooltip = tooltip;
            // With a zero time-to-live the effect has no countdown and lasts until it is removed.
            effect.m_ttl = 0f;
            effect.m_healthRegenMultiplier = healthRegen;
            effect.m_staminaRegenMultiplier = staminaRegen;
            GameObject icon = PrefabManager.Instance.GetPrefab(iconItem);
            ItemDrop info = icon != null ? icon.GetComponent<ItemDrop>() : null;
            // The icon is optional, and the effect is still registered when the prefab is not
            // found.
            if (info != null)
            {
                effect.m_icon = info.m_itemData.GetIcon();
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));
            // NameHash is derived from the object's name, which is why name is set to the id
            // before this point.
            return effect.NameHash();
        }

        public static GameObject Prefab(string id)
        {
            // Returns null while ObjectDB does not yet exist.
            return ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
        }

        public static bool Is(ItemDrop.ItemData item, string id)
        {
            // Compares the item's drop prefab name with the id, so items with no drop prefab never
            // match.
            return item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == id;
        }
    }
}
