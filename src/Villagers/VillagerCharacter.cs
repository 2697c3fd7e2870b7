/*
 * Models a settlement villager as a networked Humanoid whose name, looks, needs, job, skill, bed,
 * worn gear and carried pack all live as ZDO variables under the K* keys. On Start, only the
 * owning client builds the identity and then restores worn gear before the pack from the
 * serialized strings that SaveGear and SavePack write. Giving items (UseItem, GiveItemPrefab),
 * weapon wear and death all change the inventory and then rewrite or act on those stored strings.
 * Hover text, Interact and the talk lines branch three ways: wandering trader, member of a camp,
 * or the player's own villager. A static All list, filled in Awake and emptied in OnDestroy, is
 * what the name-uniqueness checks search.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace ValheimDynasty.Villagers
{
    /// <summary>
    /// A villager: a colonist who lives here, works, eats, sleeps and sides with the player.
    /// They use the game's own humanoid animations and combat so they behave
    /// like every other person in the world. Their identity and needs are stored as ZDO
    /// variables, so everything persists and stays in sync between players.
    /// </summary>
    public class VillagerCharacter : Humanoid, Interactable
    {
        /// <summary>
        /// ZDO variable names; every read and write of villager state goes through these strings,
        /// so renaming one leaves values already saved under the old name unread.
        /// </summary>
        internal const string KName = "vdyn_name";
        internal const string KFemale = "vdyn_female";
        internal const string KHair = "vdyn_hair";
        internal const string KBeard = "vdyn_beard";
        internal const string KSkin = "vdyn_skin";
        internal const string KHairColor = "vdyn_haircolor";
        internal const string KHome = "vdyn_home";
        internal const string KHunger = "vdyn_hunger";
        internal const string KEnergy = "vdyn_energy";
        internal const string KBed = "vdyn_bed";
        internal const string KActivity = "vdyn_activity";
        internal const string KInit = "vdyn_init";
        internal const string KBedPos = "vdyn_bedpos";
        internal const string KSkill = "vdyn_skill";
        internal const string KGear = "vdyn_gear";
        internal const string KJob = "vdyn_job";
        internal const string KTask = "vdyn_task";

        /// <summary>
        /// Time.time of the last Interact that was acted on; Interact ignores calls within 0.4 s of
        /// it.
        /// </summary>
        private float _lastTalk;

        /// <summary>
        /// KPack holds carried but unequipped items, KHappy holds the mood value (read with a
        /// default of 60).
        /// </summary>
        internal const string KPack = "vdyn_pack";
        internal const string KHappy = "vdyn_happy";

        // Remember their bed persistently (id + position, looked up again by position when the
        // id no longer resolves), so a bed they own stays theirs.

        internal static void SetBed(ZDO zdo, Bed bed)
        {
            // A null bed, or one without a valid network view, clears both keys; Vector3.zero is
            // the "no bed" marker that BedId tests for.
            ZNetView nv = bed != null ? bed.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid())
            {
                zdo.Set(KBed, ZDOID.None);
                zdo.Set(KBedPos, Vector3.zero);
                return;
            }
            // The id is the fast lookup and the position is the fallback BedId uses when the id
            // stops resolving.
            zdo.Set(KBed, nv.GetZDO().m_uid);
            zdo.Set(KBedPos, bed.transform.position);
        }

        /// <summary>
        /// Resolves the villager's bed: first the stored id, if ZNetScene has a loaded instance for
        /// it, then any valid bed within 0.6 m of the stored position. Returns ZDOID.None for a
        /// null ZDO, a cleared record, or when neither lookup finds a bed.
        /// </summary>
        internal static ZDOID BedId(ZDO zdo)
        {
            if (zdo == null)
            {
                return ZDOID.None;
            }

            ZDOID id = zdo.GetZDOID(KBed);
            // FindInstance only sees objects loaded in this scene, so an id whose object is not
            // loaded falls through to the position search.
            if (id != ZDOID.None && ZNetScene.instance != null && ZNetScene.instance.FindInstance(id) != null)
            {
                return id;
            }

            Vector3 pos = zdo.GetVec3(KBedPos, Vector3.zero);
            // A stored position of exactly zero means SetBed cleared the record, so no search is
            // done.
            if (pos == Vector3.zero)
            {
                return ZDOID.None;
            }
            // The first bed with a valid view wins; others within the radius are not considered.
            foreach (Bed bed in VillagerPlaces.BedsNear(pos, 0.6f))
            {
                ZNetView nv = bed.GetComponent<ZNetView>();
                if (nv == null || !nv.IsValid())
                {
                    continue;
                }
                ZDOID found = nv.GetZDO().m_uid;
                // Only the owner rewrites the id, so the next lookup succeeds on the fast path;
                // other clients just use the found id without writing.
                if (zdo.IsOwner())
                {
                    zdo.Set(KBed, found);
                }
                return found;
            }
            return ZDOID.None;
        }
        /// <summary>
        /// Stored as an int; a missing value or missing ZDO reads as 0, cast to whichever
        /// VillagerJob member has that value.
        /// </summary>
        internal VillagerJob Job => (VillagerJob)(Zdo != null ? Zdo.GetInt(KJob, 0) : 0);

        public string Task => Zdo != null ? Zdo.GetString(KTask, "") : "";

        /// <summary>
        /// Claims ownership before writing, unlike SetTask, which silently does nothing on a
        /// non-owner. Clearing the task keeps text from the old job from showing under the new one.
        /// </summary>
        internal void SetJob(VillagerJob job)
        {
            if (Zdo == null)
            {
                return;
            }
            m_nview.ClaimOwnership();
            Zdo.Set(KJob, (int)job);
            Zdo.Set(KTask, "");
        }

        /// <summary>
        /// Only the owner writes, and only when the text differs, so calling this every update with
        /// the same task causes no write.
        /// </summary>
        internal void SetTask(string task)
        {
            if (Zdo == null || !m_nview.IsOwner())
            {
                return;
            }
            if (Zdo.GetString(KTask, "") != task)
            {
                Zdo.Set(KTask, task);
            }
        }

        internal static string JobName(VillagerJob j)
        {
            return j.ToString();
        }

        /// <summary>
        /// Every live villager in this process, wanderers and camp folk included; Awake adds and
        /// OnDestroy removes. NamesInUse and the duplicate-name check in InitIdentity read it, and
        /// entries are null-checked there.
        /// </summary>
        public static readonly List<VillagerCharacter> All = new List<VillagerCharacter>();

        protected override void Awake()
        {
            base.Awake();
            All.Add(this);
        }

        protected override void Start()
        {
            base.Start();
            // Without a valid network view there is no ZDO to read, so nothing is initialised.
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            // Give each villager a stable identity and bring back their gear and pack on their home client.
            if (m_nview.IsOwner())
            {
                // Order matters: identity first, then worn gear, then the pack. RestoreGear skips
                // a prefab already anywhere in the inventory, so restoring the pack first could
                // leave a saved worn item in the pack unequipped instead of re-created and
                // equipped.
                Core.Safe.Run("Villager.Init", InitIdentity);
                Core.Safe.Run("Villager.RestoreGear", RestoreGear);
                Core.Safe.Run("Villager.RestorePack", RestorePack);
            }
        }

        /// <summary>
        /// Looked up once by reflection; if the field cannot be found this stays null and
        /// DeathCause reports no hit.
        /// </summary>
        private static readonly System.Reflection.FieldInfo LastHitField =
            HarmonyLib.AccessTools.Field(typeof(Character), "m_lastHit");

        /// <summary>
        /// Builds the suffix for the death log, for example " (last hit by Troll: 52 total, type
        /// ..., blunt 52; health was 40 max)". Only the six damage types listed are itemised, each
        /// only when above zero.
        /// </summary>
        private string DeathCause()
        {
            HitData hit = LastHitField != null ? LastHitField.GetValue(this) as HitData : null;
            if (hit == null)
            {
                return " (no hit recorded)";
            }
            Character killer = hit.GetAttacker();
            HitData.DamageTypes d = hit.m_damage;
            StringBuilder sb = new StringBuilder(" (last hit");
            sb.Append(killer != null ? " by " + Utils.GetPrefabName(killer.gameObject) : " by nobody");
            sb.Append($": {hit.GetTotalDamage():0} total, type {hit.m_hitType}");
            if (d.m_blunt > 0) sb.Append($", blunt {d.m_blunt:0}");
            if (d.m_slash > 0) sb.Append($", slash {d.m_slash:0}");
            if (d.m_pierce > 0) sb.Append($", pierce {d.m_pierce:0}");
            if (d.m_fire > 0) sb.Append($", fire {d.m_fire:0}");
            if (d.m_damage > 0) sb.Append($", plain {d.m_damage:0}");
            if (d.m_poison > 0) sb.Append($", poison {d.m_poison:0}");
            sb.Append($"; health was {GetMaxHealth():0} max)");
            return sb.ToString();
        }

        public override void OnDeath()
        {
            // Logging, the camp head-count loss, the death message and the gear drop all happen
            // once, on the owner; base.OnDeath runs on every client either way.
            if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
            {
                // Captured into a local so the message delegate uses the name read here.
                string name = VillagerName;
                DynastyPlugin.Log.LogInfo($"Villager {name} died at {transform.position}{Core.Safe.Get("Villager.DeathCause", DeathCause, "")}.");
                if (!string.IsNullOrEmpty(CampId))
                {
                    Villages.VillageNet.CampLosePerson(CampId);
                }
                Core.Safe.Run("Villager.DeathMessage", delegate
                {
                    Player.MessageAllInRange(transform.position, 100f, MessageHud.MessageType.Center, name + " has died.", null);
                });
                // Their gear stays with their body: everything but the standard rags drops here.
                Core.Safe.Run("Villager.DropGear", DropGear);
            }
            base.OnDeath();
        }

        private void DropGear()
        {
            // Walks a snapshot of the inventory so the loop does not depend on the live
            // collection.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData it in items)
            {
                // Only IsGear items (weapons, shields, armour, capes) drop; bows, tools, ammo,
                // other carried items and the starting rags do not. An item with no drop prefab
                // cannot be dropped and is skipped.
                if (it.m_dropPrefab != null && IsGear(it) && !IsDefaultClothing(it))
                {
                    ItemDrop.DropItem(it, it.m_stack, transform.position + Vector3.up, Quaternion.identity);
                }
            }
        }

        // --- Combat skill and weapons --------------------------------------------------

        // How skilled they are in a fight (0 green to 100 veteran).
        public float CombatSkill => Zdo != null ? Zdo.GetFloat(KSkill, 0f) : 0f;

        /// <summary>
        /// Owner-only. The result is clamped to 0..100, so 98 + 5 stores 100 and a negative amount
        /// can lower the skill but not below 0.
        /// </summary>
        internal void AddSkill(float amount)
        {
            if (Zdo == null || !m_nview.IsOwner())
            {
                return;
            }
            Zdo.Set(KSkill, Mathf.Clamp(CombatSkill + amount, 0f, 100f));
        }

        /// <summary>
        /// True for one-handed, two-handed and left-hand two-handed weapons; bows, tools and
        /// torches do not count as weapons here.
        /// </summary>
        internal static bool IsWeapon(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        // Worth carrying: anything worn or wielded, plus bows, ammo, tools and torches.
        internal static bool IsKeptGear(ItemDrop.ItemData item)
        {
            // Broader than IsGear: it adds bows, ammo, tools and torches to wearable and wieldable
            // items.
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            return IsGear(item) || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Ammo
                || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Writes every unequipped item as "prefab:stack:quality:durability", joined with ';', for
        /// example "Club:1:2:87.5". Equipped items are left to SaveGear, and items without a drop
        /// prefab are skipped because they could not be looked up again.
        /// </summary>
        internal void SavePack()
        {
            if (Zdo == null || !m_nview.IsOwner())
            {
                return;
            }
            List<string> parts = new List<string>();
            foreach (ItemDrop.ItemData it in GetInventory().GetAllItems())
            {
                if (it.m_equipped || it.m_dropPrefab == null)
                {
                    continue;
                }
                // Durability is written with one decimal in invariant culture so a locale's
                // decimal comma cannot clash with the separators or fail the invariant-culture
                // parse in RestorePack.
                parts.Add(it.m_dropPrefab.name + ":" + it.m_stack + ":" + it.m_quality + ":"
                    + it.m_durability.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
            }
            string packed = string.Join(";", parts.ToArray());
            // Writes only when the string changed.
            if (Zdo.GetString(KPack, "") != packed)
            {
                Zdo.Set(KPack, packed);
            }
        }

        /// <summary>
        /// Reads the KPack string back into the inventory. It is called only from Start after the
        /// view is known to be valid, so Zdo is not null-checked here.
        /// </summary>
        private void RestorePack()
        {
            string saved = Zdo.GetString(KPack, "");
            if (string.IsNullOrEmpty(saved) || ObjectDB.instance == null)
            {
                return;
            }
            int restored = 0;
            foreach (string entry in saved.Split(';'))
            {
                string[] p = entry.Split(':');
                // An entry needs at least a prefab name and a stack count. An unknown prefab, an
                // unparsable count or a count of zero or less skips just that entry.
                if (p.Length < 2)
                {
                    continue;
                }
                GameObject prefab = ObjectDB.instance.GetItemPrefab(p[0]);
                if (prefab == null || !int.TryParse(p[1], out int stack) || stack <= 0)
                {
                    continue;
                }
                // A clone of the prefab's item data, so changes to stack, quality or durability do
                // not touch the prefab.
                ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = prefab;
                data.m_stack = stack;
                if (p.Length > 2 && int.TryParse(p[2], out int q))
                {
                    data.m_quality = q;
                }
                // Full durability is the default when the field is missing or unparsable. It is
                // set after quality because the maximum depends on the item's quality level.
                data.m_durability = data.GetMaxDurability();
                if (p.Length > 3
                    && float.TryParse(p[3], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float dur))
                {
                    data.m_durability = dur;
                }
                // If the inventory cannot take the item, it is dropped from the restore and not
                // counted in the log total.
                if (GetInventory().AddItem(data))
                {
                    restored += stack;
                }
            }
            if (restored > 0 && DynastyPlugin.VerboseOn)
            {
                DynastyPlugin.Log.LogInfo($"Villager {VillagerName}: restored {restored} carried item(s).");
            }
        }

        // Anything that can be worn or wielded: weapons, shields, armor and capes.
        private static bool IsGear(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
            // Shoulder is the cape slot. Utility items, bows and tools are not gear, so UseItem
            // refuses them unless they are food or materials.
            return IsWeapon(item) || t == ItemDrop.ItemData.ItemType.Shield
                || t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        // The bits of clothing every villager starts in: never swapped out or handed around.
        private static bool IsDefaultClothing(ItemDrop.ItemData item)
        {
            // Matched by drop prefab name only; an item with no drop prefab never counts as
            // starting clothing.
            string n = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
            return n == "ArmorRagsChest" || n == "ArmorRagsLegs";
        }

        public bool IsArmed
        {
            get
            {
                // With nothing in hand, the current weapon is the humanoid's unarmed weapon data,
                // so the check below is what turns bare fists into "unarmed".
                ItemDrop.ItemData w = GetCurrentWeapon();
                if (w == null || !IsWeapon(w))
                {
                    return false;
                }
                // An unarmed swing counts as bare-handed: do not show the player a blank weapon name.
                return m_unarmedWeapon == null || w != m_unarmedWeapon.m_itemData;
            }
        }

        // Swinging a weapon wears it down; once it's gone the villager drops back to fists.
        internal void WearWeapon()
        {
            // Only durability-using weapons wear, and fists are exempt. Each call takes
            // m_useDurabilityDrain × Game.m_durabilityRate and floors at 0; for example, 10
            // durability with a drain of 1 at rate 1 leaves 9.
            ItemDrop.ItemData w = GetCurrentWeapon();
            if (w == null || w.m_shared == null || !w.m_shared.m_useDurability
                || (m_unarmedWeapon != null && w == m_unarmedWeapon.m_itemData))
            {
                return;
            }
            w.m_durability = Mathf.Max(0f, w.m_durability - w.m_shared.m_useDurabilityDrain * Game.m_durabilityRate);
            if (w.m_durability <= 0f)
            {
                // At zero the weapon is unequipped but stays in the inventory. SaveGear then stops
                // listing it as worn, so it is not re-equipped when the villager next loads.
                UnequipItem(w, false);
                SaveGear();
                string wname = Localization.instance != null ? Localization.instance.Localize(w.m_shared.m_name) : w.m_shared.m_name;
                DynastyPlugin.Log.LogInfo("Villager " + VillagerName + ": their " + wname + " broke.");
            }
        }

        /// <summary>
        /// True only for a durability-using item at zero or below; a null item reads as not broken.
        /// </summary>
        internal static bool Broken(ItemDrop.ItemData it)
        {
            return it != null && it.m_shared.m_useDurability && it.m_durability <= 0f;
        }

        // --- Health bar ------------------------------------------------------------------

        public float HealthPercent => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() * 100f : 100f;

        // --- Gear ------------------------------------------------------------------------

        // Give them a fresh item of their own and equip it.
        internal bool GiveItemPrefab(string prefabName)
        {
            // Fails without touching anything when ObjectDB is not ready or the name has no
            // ItemDrop prefab.
            if (ObjectDB.instance == null)
            {
                return false;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null)
            {
                return false;
            }
            // Takes ownership so the gear change and the KGear write below belong to this client.
            m_nview.ClaimOwnership();
            ItemDrop.ItemData data = drop.m_itemData.Clone();
            data.m_dropPrefab = prefab;
            data.m_stack = 1;
            // Whatever this slot holds is taken away first.
            List<ItemDrop.ItemData> current = new List<ItemDrop.ItemData>(GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData old in current)
            {
                // Removes items of the same type, and any weapon when the new item is a weapon, so
                // a one-handed axe also displaces a two-handed weapon. Unlike UseItem, removed
                // items here are discarded, not handed back or dropped.
                if (old.m_shared.m_itemType == data.m_shared.m_itemType
                    || (IsWeapon(old) && IsWeapon(data)))
                {
                    if (old.m_equipped)
                    {
                        UnequipItem(old, false);
                    }
                    GetInventory().RemoveItem(old);
                }
            }
            GetInventory().AddItem(data);
            // Equip effects are triggered here, unlike RestoreGear, which equips silently on load.
            EquipItem(data, true);
            SaveGear();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only a player can give items; returning false leaves the item with them.
            Player player = user as Player;
            if (player == null || item == null || item.m_shared == null)
            {
                return false;
            }
            // Camp folk take food or materials as a gift to their camp.
            if (!string.IsNullOrEmpty(CampId))
            {
                // Camp folk take food or materials only. Food gives 3 + food/20 reputation (an
                // item with food 60 gives 6) and a material gives 1, for one item taken from the
                // stack.
                if (item.m_shared.m_food <= 0f && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
                {
                    return false;
                }
                float gain = item.m_shared.m_food > 0f ? 3f + item.m_shared.m_food / 20f : 1f;
                player.GetInventory().RemoveItem(item, 1);
                Villages.VillageNet.CampRep(CampId, gain);
                player.Message(MessageHud.MessageType.Center,
                    VillagerName + " takes the " + Localization.instance.Localize(item.m_shared.m_name) + " for the camp.");
                return true;
            }
            if (IsWanderer)
            {
                // Wanderers follow the same rule with larger gains: 4 + food/15 for food (food 60
                // gives 8) and 1.5 for a material, credited to the giving player's id.
                if (item.m_shared.m_food <= 0f && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
                {
                    return false;
                }
                float gain = item.m_shared.m_food > 0f ? 4f + item.m_shared.m_food / 15f : 1.5f;
                player.GetInventory().RemoveItem(item, 1);
                Recruitment.Wanderer.AddRep(this, player.GetPlayerID(), gain);
                player.Message(MessageHud.MessageType.Center,
                    VillagerName + " thanks you for the " + Localization.instance.Localize(item.m_shared.m_name) + ".");
                return true;
            }
            // For the player's own villagers any food is eaten before the gear check runs. Hunger
            // rises by 40 and is capped at 100, so 75 becomes 100.
            if (item.m_shared.m_food > 0f)
            {
                m_nview.ClaimOwnership();
                Zdo.Set(KHunger, Mathf.Min(100f, Hunger + 40f));
                player.GetInventory().RemoveItem(item, 1);
                player.Message(MessageHud.MessageType.Center, VillagerName + " eats gratefully.");
                return true;
            }
            if (!IsGear(item))
            {
                return false;
            }
            m_nview.ClaimOwnership();
            // The villager gets an unequipped one-item clone; the player's item is unequipped and
            // one unit is removed from their stack.
            ItemDrop.ItemData worn = item.Clone();
            worn.m_stack = 1;
            worn.m_equipped = false;
            player.UnequipItem(item, false);
            player.GetInventory().RemoveItem(item, 1);
            // The replaced gear goes back to the giver, rags excepted.
            List<ItemDrop.ItemData> current = new List<ItemDrop.ItemData>(GetInventory().GetAllItems());
            foreach (ItemDrop.ItemData old in current)
            {
                if (old.m_shared.m_itemType == worn.m_shared.m_itemType
                    || (IsWeapon(old) && IsWeapon(worn)))
                {
                    if (old.m_equipped)
                    {
                        UnequipItem(old, false);
                    }
                    // Replaced gear goes back into the giver's inventory, or at their feet when it
                    // doesn't fit. Rags, and items without a drop prefab, are simply removed.
                    if (!IsDefaultClothing(old) && old.m_dropPrefab != null && !player.GetInventory().AddItem(old))
                    {
                        ItemDrop.DropItem(old, old.m_stack, player.transform.position + Vector3.up, Quaternion.identity);
                    }
                    GetInventory().RemoveItem(old);
                }
            }
            // Adding, equipping and saving happen after the old slot has been cleared, so KGear
            // lists the new item and not the replaced one.
            GetInventory().AddItem(worn);
            EquipItem(worn, true);
            SaveGear();
            string wornName = Localization.instance != null ? Localization.instance.Localize(worn.m_shared.m_name) : worn.m_shared.m_name;
            player.Message(MessageHud.MessageType.Center, VillagerName + " takes the " + wornName + ".");
            return true;
        }

        /// <summary>
        /// Rewrites KGear from whatever is equipped now, as "prefab:quality:durability" per item
        /// joined with ';'. There is no stack field because each worn item is a single unit, and
        /// rags are left out because every villager already has them.
        /// </summary>
        internal void SaveGear()
        {
            List<string> worn = new List<string>();
            foreach (ItemDrop.ItemData it in GetInventory().GetAllItems())
            {
                if (it.m_equipped && it.m_dropPrefab != null && !IsDefaultClothing(it))
                {
                    // Record the condition too, so a villager can't repair their wear by re-loading the world.
                    worn.Add(it.m_dropPrefab.name + ":" + it.m_quality + ":"
                        + it.m_durability.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            Zdo.Set(KGear, string.Join(";", worn.ToArray()));
        }

        /// <summary>
        /// Recreates each saved worn item and equips it without equip effects. Entries whose prefab
        /// no longer exists are skipped.
        /// </summary>
        private void RestoreGear()
        {
            string saved = Zdo.GetString(KGear, "");
            if (string.IsNullOrEmpty(saved) || ObjectDB.instance == null)
            {
                return;
            }
            foreach (string entry in saved.Split(';'))
            {
                // Split always returns at least one element, so pieces[0] exists even for a
                // malformed entry. "SwordIron:2:143.5" yields quality 2 and durability 143.5.
                string[] pieces = entry.Split(':');
                GameObject prefab = ObjectDB.instance.GetItemPrefab(pieces[0]);
                if (prefab == null)
                {
                    continue;
                }
                bool already = false;
                // A prefab already anywhere in the inventory, worn or carried, is not added again,
                // so reloading cannot duplicate it.
                foreach (ItemDrop.ItemData held in GetInventory().GetAllItems())
                {
                    if (held.m_dropPrefab == prefab)
                    {
                        already = true;
                        break;
                    }
                }
                if (!already)
                {
                    ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    data.m_dropPrefab = prefab;
                    data.m_stack = 1;
                    if (pieces.Length > 1 && int.TryParse(pieces[1], out int quality))
                    {
                        data.m_quality = quality;
                    }
                    data.m_durability = data.GetMaxDurability();
                    if (pieces.Length > 2 && float.TryParse(pieces[2], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out float dur))
                    {
                        data.m_durability = dur;
                    }
                    GetInventory().AddItem(data);
                    EquipItem(data, false);
                }
            }
        }

        protected override void OnDestroy()
        {
            // Leaves the registry before base teardown so name checks never see a destroyed
            // villager.
            All.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// Null when there is no valid network view; every property below then falls back to a
        /// default instead of throwing.
        /// </summary>
        internal ZDO Zdo
        {
            get
            {
                return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            }
        }

        /// <summary>
        /// These two keys are read here but written elsewhere; a villager with neither set is one
        /// of the player's own.
        /// </summary>
        public bool IsWanderer => Zdo != null && Zdo.GetBool("vdyn_wanderer", false);
        public string CampId => Zdo == null ? "" : Zdo.GetString("vdyn_camp", "");

        public string VillagerName => Zdo != null ? Zdo.GetString(KName, "Villager") : "Villager";
        public bool IsFemale => Zdo != null && Zdo.GetBool(KFemale, false);
        /// <summary>
        /// Until a home is stored, the current position serves as home.
        /// </summary>
        public Vector3 Home => Zdo != null ? Zdo.GetVec3(KHome, transform.position) : transform.position;
        internal VillagerActivity Activity => (VillagerActivity)(Zdo != null ? Zdo.GetInt(KActivity, 0) : 0);
        /// <summary>
        /// Hunger and energy default to 100 (full).
        /// </summary>
        public float Hunger => Zdo != null ? Zdo.GetFloat(KHunger, 100f) : 100f;
        public float Energy => Zdo != null ? Zdo.GetFloat(KEnergy, 100f) : 100f;

        // Everyone gets a distinct look and name where possible, so a hamlet does not feel like clones.
        private void InitIdentity()
        {
            // On the first Start the villager gets a random identity and KInit is set. On later
            // loads only a name clash is resolved, and the look is reapplied either way.
            ZDO zdo = Zdo;
            if (!zdo.GetBool(KInit, false))
            {
                // Mixes a Unity random integer with the ZDO id's hash, so two villagers spawned in
                // the same frame still differ.
                System.Random rng = new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue) ^ zdo.m_uid.GetHashCode());
                bool female = rng.Next(2) == 0;
                zdo.Set(KFemale, female);
                // Uniqueness covers only villagers currently in All, so a name held by one not
                // loaded can still be picked.
                zdo.Set(KName, VillagerNames.PickUnique(female, rng, NamesInUse()));
                // Women always have hair; one man in five is bald.
                zdo.Set(KHair, female ? "Hair" + rng.Next(1, 15) : (rng.Next(5) == 0 ? "HairNone" : "Hair" + rng.Next(1, 15)));
                // Women have no beard; men get one of the beard styles.
                zdo.Set(KBeard, female ? "BeardNone" : "Beard" + rng.Next(1, 11));
                // Human skin and hair tones.
                float skinT = (float)rng.NextDouble();
                // The blend factor is at most 0.8, so the darkest tone is (0.6, 0.536, 0.488): for
                // example, 1 + (0.5 − 1) × 0.8 = 0.6 on the first channel.
                zdo.Set(KSkin, Vector3.Lerp(new Vector3(1f, 1f, 1f), new Vector3(0.5f, 0.42f, 0.36f), skinT * 0.8f));
                zdo.Set(KHairColor, VillagerNames.HairColors[rng.Next(VillagerNames.HairColors.Length)]);
                // Keeps a home already written before Start and sets the spawn spot only when none
                // exists.
                if (zdo.GetVec3(KHome, Vector3.zero) == Vector3.zero)
                {
                    zdo.Set(KHome, transform.position);
                }
                zdo.Set(KHunger, 100f);
                zdo.Set(KEnergy, 100f);
                zdo.Set(KInit, true);
                DynastyPlugin.Log.LogInfo("New villager: " + VillagerName + ".");
            }
            else
            {
                // Two villagers can arrive with the same name. Names are how they are addressed and followed.
                foreach (VillagerCharacter other in All)
                {
                    // Skips itself, nulls, villagers without a ZDO and anyone with a different
                    // name.
                    if (other == null || other == this || other.Zdo == null || other.VillagerName != VillagerName)
                    {
                        continue;
                    }
                    // The older one keeps it; everyone else quietly takes another.
                    if (Older(other.Zdo.m_uid, zdo.m_uid))
                    {
                        // Seeded from the id alone, so the rename choice does not depend on the
                        // Unity random state. This villager only ever renames itself; when it is
                        // the older one it keeps the name and does nothing here.
                        System.Random rng = new System.Random(zdo.m_uid.GetHashCode());
                        string was = VillagerName;
                        zdo.Set(KName, VillagerNames.PickUnique(zdo.GetBool(KFemale, false), rng, NamesInUse()));
                        DynastyPlugin.Log.LogInfo("Villager " + was + " shared a name with another; now " + VillagerName + ".");
                        break;
                    }
                }
            }
            ApplyLook();
            // The hover label reads the humanoid's name, not the ZDO, so set it or everyone shows as "Human".
            m_name = VillagerName;
        }

        // Stable across machines for choosing who keeps a name.
        private static bool Older(ZDOID a, ZDOID b)
        {
            // Lower UserID wins; on a tie, lower ID wins. (3, 99) beats (5, 1), and (5, 10) beats
            // (5, 12).
            return a.UserID == b.UserID ? a.ID < b.ID : a.UserID < b.UserID;
        }

        private HashSet<string> NamesInUse()
        {
            // The names of every other loaded villager with a ZDO, fed to PickUnique as the set to
            // avoid.
            var set = new HashSet<string>();
            foreach (VillagerCharacter other in All)
            {
                if (other != null && other != this && other.Zdo != null)
                {
                    set.Add(other.VillagerName);
                }
            }
            return set;
        }

        internal void ApplyLook()
        {
            ZDO zdo = Zdo;
            VisEquipment vis = GetComponent<VisEquipment>();
            if (zdo == null || vis == null)
            {
                return;
            }
            // Model 1 is the female body and 0 the male.
            vis.SetModel(zdo.GetBool(KFemale, false) ? 1 : 0);
            vis.SetHairItem(Hash(zdo.GetString(KHair, "Hair1")));
            vis.SetBeardItem(Hash(zdo.GetString(KBeard, "BeardNone")));
            vis.SetSkinColor(zdo.GetVec3(KSkin, Vector3.one));
            // Missing values fall back to Hair1, no beard, white skin and the first hair colour.
            vis.SetHairColor(zdo.GetVec3(KHairColor, VillagerNames.HairColors[0]));
        }

        private static int Hash(string item)
        {
            // Any name ending in "None" becomes 0, meaning no hair or beard item; other names use
            // the stable hash VisEquipment looks items up by.
            return string.IsNullOrEmpty(item) || item.EndsWith("None") ? 0 : item.GetStableHashCode();
        }

        internal void SetHome(Vector3 pos)
        {
            // Ignored on clients that do not own the villager.
            if (m_nview != null && m_nview.IsOwner())
            {
                Zdo.Set(KHome, pos);
            }
        }

        // --- Interaction -----------------------------------------------------------------

        public override string GetHoverName()
        {
            return VillagerName;
        }

        /// <summary>
        /// Builds one of three panels (wandering trader, camp member, own villager) and runs it
        /// through Localization so the $KEY_ tokens show as key names. Without Localization the raw
        /// text is returned.
        /// </summary>
        public override string GetHoverText()
        {
            StringBuilder sb = new StringBuilder();
            if (IsWanderer)
            {
                // With no local player the id is 0, and 0 from TalkingTo also means nobody is
                // talking.
                long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
                float rep = Recruitment.Wanderer.Rep(this, me);
                sb.Append(VillagerName).Append("  <color=#bbbbbb>(wandering trader)</color>\n");
                sb.Append("<color=#bbbbbb>Good at ").Append(Recruitment.Wanderer.PreferredJob(this))
                  .Append(" work · ").Append(Recruitment.Wanderer.RepLevel(rep)).Append("</color>\n");
                long busy = Recruitment.Wanderer.TalkingTo(this);
                // Another player's id means the trader is busy; the local player's own id still
                // shows the Talk prompt.
                if (busy != 0 && busy != me)
                {
                    sb.Append("<color=#ff8866>Busy talking to someone</color>");
                }
                else
                {
                    sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Talk   <color=#bbbbbb>(use food on them as a gift)</color>");
                }
                return Localization.instance == null ? sb.ToString() : Localization.instance.Localize(sb.ToString());
            }
            if (!string.IsNullOrEmpty(CampId))
            {
                // Settlers of someone else's camp are not there to be told what to do.
                Camps.CampInfo camp = Camps.CampInfo.ById(CampId);
                long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
                sb.Append(VillagerName).Append("  <color=#bbbbbb>(").Append(camp != null ? camp.Name : "camp").Append(")</color>\n");
                sb.Append("<color=#bbbbbb>").Append(DescribeActivity()).Append(" · they think you're ")
                  .Append(Recruitment.Wanderer.RepLevel(Camps.CampInfo.Rep(CampId, me))).Append("</color>\n");
                sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Talk");
                return Localization.instance == null ? sb.ToString() : Localization.instance.Localize(sb.ToString());
            }
            sb.Append(VillagerName).Append("  <color=#bbbbbb>(villager)</color>\n");
            sb.Append("<color=#bbbbbb>").Append(Mood()).Append(" · ").Append(DescribeActivity()).Append("</color>\n");
            ItemDrop.ItemData w = GetCurrentWeapon();
            // IsArmed is checked first, so w is a real weapon with shared data whenever it is
            // localized.
            string wepName = IsArmed && Localization.instance != null ? Localization.instance.Localize(w.m_shared.m_name) : "unarmed";
            sb.Append("<color=#bbbbbb>Job: ").Append(JobName(Job)).Append(" · Armed: ").Append(wepName)
              .Append(" · Fighting skill ").Append(CombatSkill.ToString("0")).Append("</color>\n");
            sb.Append("[<color=yellow><b>$KEY_Use</b></color>] Talk   [<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Change job\n");
            sb.Append("<color=#bbbbbb>Use a weapon, armor or food on them to give it</color>");
            return Localization.instance == null ? sb.ToString() : Localization.instance.Localize(sb.ToString());
        }

        // A wandering trader will stop and talk on interact; anyone else still greets.
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Hold events and repeats within 0.4 s are ignored; the time is recorded before any
            // branch runs.
            if (hold || Time.time - _lastTalk < 0.4f)
            {
                return false;
            }
            _lastTalk = Time.time;
            if (IsWanderer || !alt)
            {
                // A plain Use on anyone, or any Use on a wanderer, first tries the talk screen; if
                // it opens, nothing else happens.
                if (user is Player && Recruitment.TalkScreen.Open(this))
                {
                    return true;
                }
            }
            // Camp folk can't be given a job.
            if (alt && !string.IsNullOrEmpty(CampId))
            {
                return false;
            }
            // With the alt key held, Use moves them on to their next job in the village.
            if (alt)
            {
                // Cycles through the job enum and wraps at the end: with four members, value 3
                // becomes 0. SetJob also clears the current task.
                VillagerJob next = (VillagerJob)(((int)Job + 1) % System.Enum.GetValues(typeof(VillagerJob)).Length);
                SetJob(next);
                Player player = user as Player;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.Center, VillagerName + " is now a " + JobName(next) + ".");
                }
                DynastyPlugin.Log.LogInfo($"Villager {VillagerName}: job set to {next}.");
                return true;
            }
            Player p = user as Player;
            if (p != null)
            {
                // The fallback for a plain Use when the talk screen does not open: a spoken line
                // that depends on the villager's state.
                p.Message(MessageHud.MessageType.Center, VillagerName + ": \"" + Line() + "\"");
            }
            return true;
        }

        // Mood, kept in the ZDO.
        public float Happiness => Zdo != null ? Zdo.GetFloat(KHappy, 60f) : 60f;

        // Happy people work harder; miserable ones dawdle.
        public float WorkSpeed => Mathf.Lerp(0.6f, 1.25f, Happiness / 100f);

        internal string Mood()
        {
            // Bands: 80 and up Happy, 55–79 Content, 30–54 Unhappy, below 30 Miserable. The
            // default 60 reads as Content and gives a WorkSpeed of 0.6 + 0.65 × 0.6 = 0.99.
            float h = Happiness;
            if (h >= 80f)
            {
                return "Happy";
            }
            if (h >= 55f)
            {
                return "Content";
            }
            if (h >= 30f)
            {
                return "Unhappy";
            }
            return "Miserable";
        }

        internal string DescribeActivity()
        {
            // A lost child who can't find their way says so, rather than looking busy.
            if (!string.IsNullOrEmpty(Quests.QuestWorld.LostQuest(this))
                && Activity != VillagerActivity.Fleeing && Activity != VillagerActivity.Fighting)
            {
                return Quests.QuestWorld.FollowTarget(this) != null ? "Following you home" : "Lost, waiting for help";
            }
            switch (Activity)
            {
                case VillagerActivity.Wandering:
                    return "Going about the day";
                case VillagerActivity.Working:
                    // They announce the actual job they're doing, so you see a village doing things.
                    return string.IsNullOrEmpty(Task) ? "Working" : Task;
                case VillagerActivity.GoingToFire:
                    return "Heading to the fire";
                case VillagerActivity.AtFire:
                    // Shows the task at the fire only when it starts with "Taking a break";
                    // otherwise a stock line.
                    return Task.StartsWith("Taking a break") ? Task : "Warming by the fire";
                case VillagerActivity.GoingToBed:
                    return "Going to bed";
                case VillagerActivity.Sleeping:
                    return "Sleeping";
                case VillagerActivity.Sheltering:
                    return "Sheltering from the weather";
                case VillagerActivity.Fleeing:
                    return "Running for safety!";
                case VillagerActivity.Fighting:
                    return "Fighting!";
                default:
                    // Activities with no case of their own read "Travelling" for wanderers and
                    // "Resting" for everyone else.
                    return IsWanderer ? "Travelling" : "Resting";
            }
        }

        private string Line()
        {
            // The activity decides the line first. Wandering, going to the fire or bed and any
            // other activity fall through to the needs checks, where low energy (below 30) is
            // reported before low hunger.
            switch (Activity)
            {
                case VillagerActivity.Sleeping:
                    return "Zzz... let me sleep.";
                case VillagerActivity.Fleeing:
                    return "Help! Get away from here!";
                case VillagerActivity.Fighting:
                    return "For our homes!";
                case VillagerActivity.Working:
                    return string.IsNullOrEmpty(Task) ? "Busy. Lots to do." : Task + ". Work doesn't do itself.";
                case VillagerActivity.Sheltering:
                    return "Nasty weather. I'm staying close to the fire.";
                case VillagerActivity.AtFire:
                    return Hunger < 50f ? "Is there anything to eat?" : "A good fire, a full belly. Can't ask for more.";
            }
            if (Energy < 30f)
            {
                return "I can barely keep my eyes open.";
            }
            if (Hunger < 30f)
            {
                return "My stomach's growling.";
            }
            string[] lines = { "Good day to you.", "Fine weather for work.", "Have you seen any greylings about?", "Our village will grow, you'll see.", "The fields need tending soon." };
            // Unity's integer Range excludes the upper bound, so each of the five lines can be
            // picked.
            return lines[UnityEngine.Random.Range(0, lines.Length)];
        }
    }
}
