using System;
using System.Reflection;
using System.Linq;
using Jotunn.Managers;
using ValheimDynasty.Core;
using UnityEngine;

namespace ValheimDynasty.Villagers;

/// <summary>
/// The villager creature: a clone of the player, stripped of everything a player is.
/// The player prefab keeps the look (visual equipment, skeleton); the player-only
/// machinery (controller, talker, skills, the player itself) is removed so a villager
/// is a character and nothing more.
/// </summary>
internal static class VillagerPrefab
{
    public const string Name = "VD_Villager";
    public static GameObject Prefab { get; private set; }

    /// <summary>
    /// Components that only make sense for a human player.
    /// </summary>
    private static readonly string[] PlayerOnly =
    {
        "PlayerController", "Talker", "Skills", "Player",
    };

    public static void Register()
    {
        PrefabManager.OnVanillaPrefabsAvailable += Create;
    }

    private static void Create()
    {
        // The handler unsubscribes before building, so the prefab is built once even if the event
        // fires again.
        PrefabManager.OnVanillaPrefabsAvailable -= Create;
        Safe.Run("VillagerPrefab.Build", Build);
    }

    /// <summary>
    /// Clone the player, keep what makes it look human, drop what makes it a player, and give it
    /// the villager's mind.
    /// </summary>
    private static void Build()
    {
        GameObject prefab = PrefabManager.Instance.CreateClonedPrefab(Name, "Player");
        if (prefab == null)
        {
            DynastyPlugin.Log.LogError("Villagers: could not clone the player prefab.");
            return;
        }

        DynastyPlugin.Log.LogInfo("Villager prefab from: " +
                                  string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));

        // Carry the player's Character and Humanoid settings over to the villager before the Player component goes.
        Player player = prefab.GetComponent<Player>();
        VillagerCharacter v = prefab.AddComponent<VillagerCharacter>();
        if (player != null)
        {
            // Only fields declared on Character and Humanoid are carried over. Fields declared on
            // Player itself are dropped with it.
            CopyDeclaredFields(typeof(Character), player, v);
            CopyDeclaredFields(typeof(Humanoid), player, v);
        }

        // Components are removed in array order, so Player goes last. Matching is by exact type
        // name, so a subclass under another name stays.
        foreach (string typeName in PlayerOnly)
        {
            foreach (Component c in prefab.GetComponents<Component>())
            {
                if (c != null && c.GetType().Name == typeName)
                {
                    // Immediate removal means the component log below, and the prefab handed to
                    // AddPrefab, already lack these components.
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        v.m_name = "Villager";
        v.m_faction = Character.Faction.Players;
        // Health is read once at build time, so changing the setting later does not alter this
        // prefab.
        v.m_health = VillagersConfig.Health.Value;
        // Item prefabs that could not be found are filtered out, so the default items never hold
        // null.
        v.m_defaultItems = new[] { Item("ArmorRagsChest"), Item("ArmorRagsLegs") }.Where(g => g != null).ToArray();
        // The random gear lists copied from the player are replaced with empty ones, so villagers
        // start with no random gear.
        v.m_randomWeapon = new GameObject[0];
        v.m_randomArmor = new GameObject[0];
        v.m_randomShield = new GameObject[0];
        v.m_randomSets = new Humanoid.ItemSet[0];
        v.m_walkSpeed = 2.4f;

        ZNetView nview = prefab.GetComponent<ZNetView>();
        if (nview != null)
        {
            // A persistent view keeps the villager in the saved world along with its ZDO, which
            // holds the home.
            nview.m_persistent = true;
            nview.m_type = ZDO.ObjectType.Default;
        }

        VillagerAI ai = prefab.AddComponent<VillagerAI>();
        GameObject dverger = PrefabManager.Instance.GetPrefab("Dverger");
        BaseAI donor = dverger != null ? dverger.GetComponent<BaseAI>() : null;
        if (donor != null)
        {
            // The Dverger supplies the BaseAI base values. The settings below then override the
            // ones that matter for villagers.
            CopyDeclaredFields(typeof(BaseAI), donor, ai);
        }
        else
        {
            // Without a donor, the effect lists are still set to empty lists instead of being left
            // unset.
            ai.m_alertedEffects = new EffectList();
            ai.m_idleSound = new EffectList();
        }

        ai.m_viewRange = 30f;
        ai.m_viewAngle = 100f;
        ai.m_hearRange = 20f;
        ai.m_pathAgentType = Pathfinding.AgentType.Humanoid;
        // Villagers live around their home, not across the whole region.
        ai.m_randomMoveRange = VillagersConfig.WanderRadius.Value;
        ai.m_randomMoveInterval = 16f;
        ai.m_avoidFire = false;
        ai.m_afraidOfFire = false;
        ai.m_avoidWater = true;
        ai.m_aggravatable = false;
        ai.m_passiveAggresive = false;
        ai.m_fleeRange = 25f;
        ai.m_spawnMessage = "";
        ai.m_deathMessage = "";
        ai.m_alertedMessage = "";

        PrefabManager.Instance.AddPrefab(prefab);
        // Prefab is set only after registration. Until then, or if the build failed, Spawn returns
        // null.
        Prefab = prefab;
        DynastyPlugin.Log.LogInfo("Villager prefab ready: " +
                                  string.Join(", ", prefab.GetComponents<Component>().Select(c => c.GetType().Name).ToArray()));
    }

    private static GameObject Item(string name)
    {
        return PrefabManager.Instance.GetPrefab(name);
    }

    /// <summary>
    /// Copy every instance field a type declares, public or not, except constants and readonly ones.
    /// </summary>
    internal static void CopyDeclaredFields(Type type, object from, object to)
    {
        foreach (FieldInfo f in type.GetFields(
                     BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
        {
            if (f.IsLiteral || f.IsInitOnly)
            {
                continue;
            }

            try
            {
                // Values are copied as they are, so reference-typed fields such as lists and
                // effect lists end up shared between source and villager.
                f.SetValue(to, f.GetValue(from));
            }
            catch (Exception)
            {
                // a type the villager cannot carry, skip it and keep the clone valid
            }
        }
    }

    /// <summary>
    /// Spawn a villager tied to a home. Their home lives on the ZDO, not in memory.
    /// </summary>
    public static VillagerCharacter Spawn(Vector3 pos, Vector3 home)
    {
        if (Prefab == null)
        {
            return null;
        }

        // The villager spawns facing a random direction from 0 to 360 degrees around the vertical
        // axis.
        GameObject go = UnityEngine.Object.Instantiate(Prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
        ZNetView nview = go.GetComponent<ZNetView>();
        // Home is written only when the view is valid. Otherwise the villager spawns with no home
        // stored.
        if (nview != null && nview.IsValid())
        {
            // Readers of the home must use this same key.
            nview.GetZDO().Set(VillagerCharacter.KHome, home);
        }

        return go.GetComponent<VillagerCharacter>();
    }
}
