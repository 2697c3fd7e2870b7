/*
 * Declares the core settings and binds them in one pass, exposing the entries through static
 * fields that stay null until Bind runs. Client entries carry plain descriptions. The calendar,
 * network and saving entries go through AdminOnly, so Jotunn treats them as admin-only and sends
 * the server's values to clients. Bind also hooks the synchronisation event, which is logged and
 * republished on the mod's EventBus.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ValheimDynasty.Core
{
    // Core config entries and the bind helper. Admin-only entries come from
    // the server in multiplayer.
    internal static class ModConfig
    {
        public static ConfigEntry<KeyboardShortcut> DebugOverlayKey;
        /// <summary>
        /// A plain KeyCode rather than a shortcut, so GuideScreen can pass it straight to
        /// Input.GetKeyDown and print it with ToString.
        /// </summary>
        public static ConfigEntry<KeyCode> GuideKey;
        public static ConfigEntry<bool> DebugOverlayVisible;
        public static ConfigEntry<bool> DevCommandFile;
        public static ConfigEntry<bool> SkipIntro;
        public static ConfigEntry<bool> VerboseLog;

        public static ConfigEntry<bool> EnableCalendar;
        public static ConfigEntry<int> DaysPerSeason;

        public static ConfigEntry<int> MaxRequestsPerSecond;
        public static ConfigEntry<int> AutosaveMinutes;

        public static void Bind(ConfigFile config)
        {
            GuideKey = config.Bind(
                "1 - Client", "GuideKey",
                KeyCode.F9,
                "Opens the in-game guide: how to play the mod and what every key does.");

            DebugOverlayKey = config.Bind(
                "1 - Client", "DebugOverlayKey",
                new KeyboardShortcut(KeyCode.F8),
                "Key that shows or hides the Living World debug overlay.");

            DebugOverlayVisible = config.Bind(
                "1 - Client", "DebugOverlayVisible",
                false,
                "Whether the debug overlay is visible.");

            DevCommandFile = config.Bind(
                "1 - Client", "DevCommandFile",
                false,
                "Developers only: run console commands written to BepInEx/config/LivingWorld/dev_commands.txt " +
                "and copy console output to the log.");

            SkipIntro = config.Bind(
                "1 - Client", "SkipIntro",
                false,
                "Skip Valheim's intro cinematic at startup (doesn't change your game settings).");

            VerboseLog = config.Bind(
                "1 - Client", "VerboseLog",
                false,
                "Write every villager action to the log (for bug reports; it's a lot of lines).");

            EnableCalendar = config.Bind(
                "2 - Modules", "EnableCalendar",
                true,
                AdminOnly("Run the Living World calendar (day, season, year). Seasons and crops depend on it."));

            // Allowed range is 1 to 100. With the default of 10 and four seasons, a year lasts 40
            // in-game days.
            DaysPerSeason = config.Bind(
                "3 - Calendar", "DaysPerSeason",
                10,
                AdminOnly("In-game days per season. A year is 4 seasons.",
                    new AcceptableValueRange<int>(1, 100)));

            // Held to 5–200 by the acceptable range.
            MaxRequestsPerSecond = config.Bind(
                "4 - Network", "MaxRequestsPerSecond",
                20,
                AdminOnly("Most mod requests the server accepts from one player per second. Extra requests are dropped.",
                    new AcceptableValueRange<int>(5, 200)));

            AutosaveMinutes = config.Bind(
                "5 - Saving", "AutosaveMinutes",
                5,
                AdminOnly("How often the server saves Living World data, in addition to every Valheim world save.",
                    new AcceptableValueRange<int>(1, 60)));

            // Each call to Bind adds another handler, so calling Bind twice would log and publish
            // every sync twice.
            SynchronizationManager.OnConfigurationSynchronized += OnConfigSynced;
        }

        private static void OnConfigSynced(object sender, ConfigurationSynchronizationEventArgs args)
        {
            DynastyPlugin.Log.LogInfo(args.InitialSynchronization
                ? "Server config received."
                : "Server config updated.");
            // InitialSynchronization lets subscribers tell the first config received on joining
            // apart from later updates.
            EventBus.Publish(new ConfigSyncedEvent(args.InitialSynchronization));
        }

        /// <summary>
        /// Combines the text and an optional range with a ConfigurationManagerAttributes whose
        /// IsAdminOnly is set; Jotunn reads that flag to decide which entries the server controls.
        /// </summary>
        private static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
            => new ConfigDescription(text, range,
                new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
