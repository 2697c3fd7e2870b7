/*
 * Registers the admin-only camp settings and hooks character death so that a camp villager's death
 * is recorded against its camp. Bind must run before any entry is read, because each field stays
 * null until then. Apply patches Character.OnDeath with a prefix that does three separate jobs,
 * each in its own Safe.Run, so a throw in one still lets the next one run.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;

namespace ValheimDynasty.Camps
{
    internal static class CampConfig
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<int> Count;
        public static ConfigEntry<float> Spacing;
        public static ConfigEntry<float> GrowthSpeed;
        public static ConfigEntry<float> RaidChance;
        public static ConfigEntry<float> RecruitRep;
        public static ConfigEntry<bool> AllowAttacks;
        public static ConfigEntry<int> RuinDays;

        /// <summary>
        /// All entries live in section "13 - Camps". Where a range is passed, BepInEx keeps the
        /// value inside it, so a CampSpacing of 100 is held at 200.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enable = config.Bind("13 - Camps", "EnableCamps", true, AdminOnly("Camps placed around the world that grow, struggle, and can turn to bandits."));
            Count = config.Bind("13 - Camps", "CampCount", 10, AdminOnly("How many camps a new world gets (Meadows and Black Forest).",
                new AcceptableValueRange<int>(0, 40)));
            Spacing = config.Bind("13 - Camps", "CampSpacing", 600f, AdminOnly("Minimum distance between camps, in meters.",
                new AcceptableValueRange<float>(200f, 3000f)));
            GrowthSpeed = config.Bind("13 - Camps", "GrowthSpeed", 1f, AdminOnly("How fast camps grow (1 = normal).",
                new AcceptableValueRange<float>(0.1f, 5f)));
            RaidChance = config.Bind("13 - Camps", "RaidChancePerDay", 0.08f, AdminOnly("Daily chance that each bandit camp raids a player village within 1.5 km.",
                new AcceptableValueRange<float>(0f, 1f)));
            RecruitRep = config.Bind("13 - Camps", "CampRecruitReputation", 40f, AdminOnly("Standing a camp needs with you before its people will leave to join your village.",
                new AcceptableValueRange<float>(0f, 100f)));
            AllowAttacks = config.Bind("13 - Camps", "AllowAttackingTowns", true, AdminOnly("Players can attack a camp (the Attack button, smashing its buildings, or robbing its chests). The whole town fights back; kill them all and it's yours to loot."));
            RuinDays = config.Bind("13 - Camps", "FallenTownEmptyDays", 5, AdminOnly("Days a town you wiped out stays empty before new settlers move in.",
                new AcceptableValueRange<int>(1, 100)));
        }

        /// <summary>
        /// Marks the description admin-only. The range defaults to null, which means the entry has
        /// no value constraint.
        /// </summary>
        private static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
        { return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true }); }
    }

    // A camp person who dies stops counting against the camp's population.
    internal static class CampDeathPatch
    {
        public static void Apply(Harmony harmony)
        {
            Safe.Run("CampDeathPatch", () =>
            {
                // If OnDeath can't be found, the patch is skipped quietly instead of throwing.
                var target = AccessTools.Method(typeof(Character), "OnDeath");
                if (target != null) harmony.Patch(target, prefix: new HarmonyMethod(typeof(CampDeathPatch), nameof(Prefix)));
            });
        }

        private static void Prefix(Character __instance)
        {
            Safe.Run("Camp.VillagerDied", () =>
            {
                var vc = __instance as VillagerCharacter;
                var nview = vc != null ? vc.GetComponent<ZNetView>() : null;
                // Only a camp villager whose network object is valid and owned by this peer goes
                // on. The ownership check stops one death from being recorded by every peer that
                // sees it.
                if (vc == null || string.IsNullOrEmpty(vc.CampId) || nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                var camp = CampInfo.ById(vc.CampId);
                // Bandit camps are left out of the loss bookkeeping, but the kill hooks below
                // still run for them.
                if (camp == null || camp.Hostile) return;
                CampMaterializer.JustLost(camp.Id);
                // The count comes from the stored record, so one is subtracted for the log and
                // floored at zero: People 1 logs "0 left".
                DynastyPlugin.Log.LogInfo($"Camp {camp.Name} lost {vc.VillagerName} ({Mathf.Max(0, camp.People - 1)} left).");
            });
            // These two hooks run for every character that dies, not only camp villagers.
            Safe.Run("Camp.OnKilled", () => CampMaterializer.OnKilled(__instance));
            Safe.Run("Quest.OnKilled", () => Quests.QuestWorld.OnKilled(__instance));
        }
    }
}
