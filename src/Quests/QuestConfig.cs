/*
 * Binds four settings in the "14 - Quests" section: a quest switch, two per-villager seasonal tax
 * amounts limited to 0–100, and the key that opens the job list. The first three are flagged
 * admin-only through ConfigurationManagerAttributes. Bind has to run before anything reads these
 * static entries, which stay null until it does.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimDynasty.Quests
{
    internal static class QuestConfig
    {
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<int> TaxFair;
        public static ConfigEntry<int> TaxHeavy;
        public static ConfigEntry<KeyCode> LogKey;

        /// <summary>
        /// All entries share one section name, so they group together in the config file and the
        /// manager UI.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            Enable = config.Bind("14 - Quests", "EnableQuests", true, new ConfigDescription("Camps and villages post jobs: deliveries, hunting, bandits, lost villagers.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TaxFair = config.Bind("14 - Quests", "TaxPerVillagerFair", 4, new ConfigDescription("Coins each villager pays per season at the fair rate.", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TaxHeavy = config.Bind("14 - Quests", "TaxPerVillagerHeavy", 7, new ConfigDescription("Coins each villager pays per season at the heavy rate (they like it less).", new AcceptableValueRange<int>(0, 100), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LogKey = config.Bind("14 - Quests", "JobListKey", KeyCode.F6, "Key that opens your job list.");
        }
    }
}
