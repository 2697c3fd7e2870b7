/*
 * Builds a networked bandit prefab once vanilla prefabs exist. It clones the player body, copies
 * its Character and Humanoid field values onto an added Humanoid, and strips the player-only
 * components. It then arms the bandit from a weapon pool and item sets, gives it copied goblin
 * MonsterAI tuned to hunt players, and adds a drop table. Spawn instantiates the finished prefab,
 * and returns null until Build has stored it. BanditLook rides on the prefab; the owning client
 * rolls each bandit's looks once, keeps them on the ZDO and applies them to VisEquipment.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Raids
{
    // A bandit is the player's own body in rags, hunting on goblin AI.
    internal static class BanditPrefab
    {
        public const string Name = "VD_Bandit";
        public static GameObject Prefab { get; private set; }

        public static void Register()
        {
            // Create unsubscribes itself before building, so the prefab is built at most once even
            // if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable += Create;
        }

        private static void Create()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= Create;
            Safe.Run("BanditPrefab.Build", Build);
        }

        private static GameObject GetPrefab(string name)
        {
            return PrefabManager.Instance.GetPrefab(name);
        }

        private static void Build()
        {
            // If cloning fails, Prefab stays null and Spawn keeps returning null.
            GameObject b = PrefabManager.Instance.CreateClonedPrefab(Name, "Player");
            if (b == null) { DynastyPlugin.Log.LogError("Bandits: could not clone the player prefab."); return; }

            Player pv = b.GetComponent<Player>();
            // The Player component is still present here and is the copy source, so the copy has
            // to happen before the PlayerOnly removal below.
            Humanoid h = b.AddComponent<Humanoid>();
            // Copy the Character and Humanoid fields from the player body onto the new component.
            if (pv != null)
            {
                VillagerPrefab.CopyDeclaredFields(typeof(Character), pv, h);
                VillagerPrefab.CopyDeclaredFields(typeof(Humanoid), pv, h);
            }

            // Components are matched by type name. GetComponents is fetched again for each name,
            // so components removed on an earlier pass are not revisited. DestroyImmediate makes
            // them gone before AddPrefab and the final component log.
            foreach (string n in PlayerOnly)
            {
                foreach (Component c in b.GetComponents<Component>())
                    if (c != null && c.GetType().Name == n) Object.DestroyImmediate(c);
            }

            h.m_name = "Bandit";
            h.m_faction = Character.Faction.ForestMonsters;
            // Health is read from config when the prefab is built; later changes to the setting do
            // not reach this prefab.
            h.m_health = VillagersConfig.BanditHealth.Value;
            h.m_defaultItems = new GameObject[0];
            // Weapon prefabs that cannot be found are dropped, so the pool may be shorter than
            // four or empty.
            h.m_randomWeapon = new[] { GetPrefab("Club"), GetPrefab("AxeStone"), GetPrefab("KnifeFlint"), GetPrefab("SpearFlint") }.Where(g => g != null).ToArray();
            h.m_randomArmor = new GameObject[0];
            h.m_randomShield = new GameObject[0];
            // The rags set appears twice and leather once; Set leaves out any item prefab it
            // cannot find.
            h.m_randomSets = new[]
            {
                Set("rags", "ArmorRagsChest", "ArmorRagsLegs"),
                Set("rags", "ArmorRagsChest", "ArmorRagsLegs"),
                Set("leather", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather")
            };

            ZNetView view = b.GetComponent<ZNetView>();
            // Marked persistent so the bandit's ZDO is kept with the world.
            if (view != null) { view.m_persistent = true; view.m_type = ZDO.ObjectType.Default; }

            MonsterAI ai = b.AddComponent<MonsterAI>();
            GameObject goblin = GetPrefab("Goblin");
            MonsterAI proto = goblin != null ? goblin.GetComponent<MonsterAI>() : null;
            if (proto != null)
            {
                // Goblin AI values are copied first, so the assignments after this block override
                // them.
                VillagerPrefab.CopyDeclaredFields(typeof(BaseAI), proto, ai);
                VillagerPrefab.CopyDeclaredFields(typeof(MonsterAI), proto, ai);
            }
            else
            {
                DynastyPlugin.Log.LogWarning("Bandits: no Goblin AI to copy; bandits may behave oddly.");
                // Without a prototype these effect lists get empty objects instead of being left
                // null.
                ai.m_alertedEffects = new EffectList();
                ai.m_idleSound = new EffectList();
                ai.m_wakeupEffects = new EffectList();
            }
            ai.m_viewRange = 40f;
            ai.m_hearRange = 30f;
            ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
            ai.m_enableHuntPlayer = true;
            ai.m_attackPlayerObjects = true;
            ai.m_avoidFire = false;
            ai.m_afraidOfFire = false;
            ai.m_avoidWater = true;
            ai.m_spawnMessage = "";
            ai.m_deathMessage = "";
            ai.m_alertedMessage = "";

            CharacterDrop cd = b.AddComponent<CharacterDrop>();
            cd.m_drops = new List<CharacterDrop.Drop>();
            // Coins always drop (chance 1), 5 to 25 of them; scraps drop at 0.6 chance in a stack
            // of 1–3, and cooked meat at 0.25 chance.
            AddDrop(cd, "Coins", 5, 25, 1f);
            AddDrop(cd, "LeatherScraps", 1, 3, 0.6f);
            AddDrop(cd, "CookedMeat", 1, 1, 0.25f);

            b.AddComponent<BanditLook>();
            PrefabManager.Instance.AddPrefab(b);
            // Prefab is published only after registration, so Spawn never instantiates a
            // half-built object.
            Prefab = b;
            DynastyPlugin.Log.LogInfo("Bandit prefab ready: " + string.Join(", ", b.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));
        }

        // Player-only components a bandit should not carry.
        private static readonly string[] PlayerOnly = { "PlayerController", "Talker", "Skills", "Player" };

        /// <summary>
        /// Item names are resolved through GetPrefab, and missing ones are filtered out of the set.
        /// </summary>
        private static Humanoid.ItemSet Set(string name, params string[] items)
        {
            return new Humanoid.ItemSet { m_name = name, m_items = items.Select(GetPrefab).Where(g => g != null).ToArray() };
        }

        private static void AddDrop(CharacterDrop drop, string prefab, int min, int max, float chance)
        {
            GameObject it = GetPrefab(prefab);
            if (it == null) return;
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = it, m_amountMin = min, m_amountMax = max, m_chance = chance });
        }

        public static Character Spawn(Vector3 pos)
        {
            if (Prefab == null) return null;
            // Each bandit faces a random yaw between 0 and 360 degrees.
            GameObject go = Object.Instantiate(Prefab, pos, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
            return go.GetComponent<Character>();
        }
    }

    // Each bandit gets a person's hair, beard, skin and colours. Seeded onto the ZDO, so every
    // client sees the same bandit.
    public class BanditLook : MonoBehaviour
    {
        /// <summary>
        /// ZDO flag that marks this bandit's looks as already rolled, so they are never rerolled.
        /// </summary>
        private const string KInit = "vdyn_bandit_init";

        private void Start()
        {
            ZNetView view = GetComponent<ZNetView>();
            VisEquipment vis = GetComponent<VisEquipment>();
            // Only the owner of a valid view that has a VisEquipment rolls and applies the looks.
            if (view == null || !view.IsValid() || vis == null || !view.IsOwner()) return;
            ZDO z = view.GetZDO();
            if (!z.GetBool(KInit, false))
            {
                // A 25% chance of female. Hair has a 30% chance of none and is otherwise
                // Hair1–Hair14, since the integer Range excludes its upper bound. Men get
                // Beard1–Beard10, and women always get none.
                bool female = Random.value < 0.25f;
                z.Set("vdyn_female", female);
                z.Set("vdyn_hair", Random.value < 0.3f ? "HairNone" : "Hair" + Random.Range(1, 15));
                z.Set("vdyn_beard", female ? "BeardNone" : "Beard" + Random.Range(1, 11));
                // One grey level between 0.55 and 1 on all three channels, so the skin only varies
                // in lightness.
                float sk = Random.Range(0.55f, 1f);
                z.Set("vdyn_skin", new Vector3(sk, sk, sk));
                // A colour picked from VillagerNames.HairColors, then scaled by 0.6 to darken it.
                z.Set("vdyn_haircolor", VillagerNames.HairColors[Random.Range(0, VillagerNames.HairColors.Length)] * 0.6f);
                z.Set(KInit, true);
            }
            // The stored values, which fall back to defaults if missing, are applied on every
            // Start. Model 1 is female and model 0 is male.
            vis.SetModel(z.GetBool("vdyn_female", false) ? 1 : 0);
            vis.SetHairItem(Hash(z.GetString("vdyn_hair", "Hair1")));
            vis.SetBeardItem(Hash(z.GetString("vdyn_beard", "BeardNone")));
            vis.SetSkinColor(z.GetVec3("vdyn_skin", Vector3.one));
            vis.SetHairColor(z.GetVec3("vdyn_haircolor", Vector3.one));
        }

        private static int Hash(string item)
        {
            // Empty names and names ending in "None" map to 0, so "BeardNone" clears the beard
            // slot, while "Hair3" becomes its stable hash.
            return string.IsNullOrEmpty(item) || item.EndsWith("None") ? 0 : StringExtensionMethods.GetStableHashCode(item);
        }
    }
}
