/*
 * Declares the village settings and binds them to the BepInEx configuration file. Bind must run
 * before any field is read, because every entry is null until then. Only the screen key is a
 * client setting; all the others are marked admin-only through ConfigurationManagerAttributes.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimDynasty.Villages
{
    internal static class VillagesConfig
    {
        public static ConfigEntry<KeyCode> ScreenKey;
        public static ConfigEntry<float> Radius;
        public static ConfigEntry<bool> AllowMultiple;
        public static ConfigEntry<bool> FollowProgression;
        public static ConfigEntry<bool> LearnOnTheirOwn;
        public static ConfigEntry<int> BaseVillagers;
        public static ConfigEntry<int> VillagersPerBoss;

        public static void Bind(ConfigFile config)
        {
            ScreenKey = config.Bind("1 - Client", "VillageScreenKey", KeyCode.F7,
                "Opens the village screen while you're in a village.");
            // The 20..80 range matches the clamp ServerHandle applies to a founding radius.
            Radius = config.Bind("11 - Villages", "Radius", 45f,
                new ConfigDescription("Size of a village founded at a Village Totem, in meters.",
                    new AcceptableValueRange<float>(20f, 80f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            AllowMultiple = config.Bind("11 - Villages", "AllowMultiplePerPlayer", false,
                new ConfigDescription("Let one player lead more than one village.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Gates both Knows and MaxVillagers: when off, every recipe and piece counts as known
            // and the villager cap is 999.
            FollowProgression = config.Bind("11 - Villages", "FollowProgression", true,
                new ConfigDescription(
                    "Villagers only craft and build what the village's players have learned, and " +
                    "villages grow as bosses fall.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            LearnOnTheirOwn = config.Bind("11 - Villages", "LearnOnTheirOwn", true,
                new ConfigDescription(
                    "Villages also learn recipes and pieces from the materials in their own chests " +
                    "(like a player discovering materials), so they move forward without you. " +
                    "Boss-gated materials still need the boss.", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Together with VillagersPerBoss this sets MaxVillagers: the base plus the per-boss
            // value times the number of bosses down.
            BaseVillagers = config.Bind("11 - Villages", "BaseVillagers", 4,
                new ConfigDescription("How many villagers a village can house before any boss is beaten.",
                    new AcceptableValueRange<int>(1, 50),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            VillagersPerBoss = config.Bind("11 - Villages", "VillagersPerBoss", 3,
                new ConfigDescription("More room for each boss beaten in the world.",
                    new AcceptableValueRange<int>(0, 20),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
