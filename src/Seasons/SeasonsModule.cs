/*
 * Drives the seasons feature as an IModule and holds the shared season logic that the Harmony
 * patches call. Init subscribes to season, world-unload and config-sync events. Each Tick marks
 * the module running and, once Active, forces a single weather re-roll by invalidating EnvMan's
 * cached period. CurrentWeather turns the active season's spec into a cached WeatherTable, and
 * AppliesTo turns the Biomes setting into a bit mask. Active gates every patch and needs four
 * things at once: a first Tick, the module enabled, the calendar enabled and the calendar valid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using ValheimDynasty.Core;

namespace ValheimDynasty.Seasons
{
    /// <summary>
    /// The seasons themselves: winter cold from snow weather and changing weather tables
    /// per season.
    /// </summary>
    internal sealed class SeasonsModule : IModule
    {
        public string Name => "Seasons";
        public bool Enabled => SeasonsConfig.Enable.Value;

        /// <summary>
        /// Set by every Tick and cleared by OnDisabled and Shutdown, so Active stays false until
        /// the first Tick.
        /// </summary>
        private static bool _running;

        /// <summary>True while the module patches are live (Init ran and the module is enabled).</summary>
        public static bool Active => _running && SeasonsConfig.Enable.Value
                                     && ModConfig.EnableCalendar.Value && GameCalendar.Valid;

        /// <summary>True when the season chip should be on screen.</summary>
        public static bool ShowHud => Active && SeasonsConfig.ShowSeason.Value;

        /// <summary>Text for the season chip.</summary>
        public static string HudText
        {
            get
            {
                // With DaysPerSeason 10 this reads like "Winter, day 3 of 10  ·  Year 2".
                return GameCalendar.Season + ", day " + GameCalendar.DayOfSeason
                    + " of " + ModConfig.DaysPerSeason.Value + "  ·  Year " + GameCalendar.Year;
            }
        }

        public void Init()
        {
            EventBus.Subscribe<SeasonChangedEvent>(OnSeasonChanged);
            // After an unload, the next world's first season event counts as initial again, and
            // its weather is refreshed again on Tick.
            EventBus.Subscribe<WorldDataUnloadedEvent>(_ => { _seenFirstSeason = false; _weatherRefreshed = false; });
            // Synced settings may change the weather specs, so the next Tick re-rolls the weather.
            EventBus.Subscribe<ConfigSyncedEvent>(_ => _weatherRefreshed = false);
        }

        public void Tick(float dt)
        {
            _running = true;
            // The refresh is deferred to Tick because it needs both EnvMan.instance and Active;
            // the flag ensures it runs once per reset.
            if (!_weatherRefreshed && Active && EnvMan.instance != null)
            {
                _weatherRefreshed = true;
                RefreshWeather();
            }
        }

        /// <summary>
        /// EnvMan caches its seasonal choice per period. Setting that cache back to an
        /// unreachable period makes the next query re-evaluate our table.
        /// </summary>
        private static readonly FieldInfo EnvPeriod = AccessTools.Field(typeof(EnvMan), "m_environmentPeriod");

        public static void RefreshWeather()
        {
            if (EnvMan.instance == null || EnvPeriod == null) return;
            Safe.Run("Seasons.RefreshWeather", () =>
            {
                // FieldInfo.SetValue needs a boxed value of the field's own type, so -1 is boxed
                // as long or as int to match.
                object unreachable = EnvPeriod.FieldType == typeof(long) ? (object)(long)-1 : -1;
                EnvPeriod.SetValue(EnvMan.instance, unreachable);
            });
        }
        /// <summary>
        /// Once _running is cleared, Active turns false and the re-roll falls back to vanilla
        /// tables.
        /// </summary>
        public void OnDisabled() { _running = false; _weatherRefreshed = false; RefreshWeather(); }
        public void Shutdown() => _running = false;

        private bool _seenFirstSeason;
        private bool _weatherRefreshed;

        private void OnSeasonChanged(SeasonChangedEvent e)
        {
            // The first season event after Init or an unload neither refreshes nor announces; only
            // later changes do both.
            if (!_seenFirstSeason) { _seenFirstSeason = true; return; }
            // The refresh runs even when announcements are off or no local player exists.
            RefreshWeather();
            if (!Active || !SeasonsConfig.AnnounceSeasons.Value || Player.m_localPlayer == null) return;
            string text;
            switch (e.Season)
            {
                case Season.Spring: text = $"Spring has come. Year {e.Year}. Time to plant."; break;
                case Season.Summer: text = "Summer has come."; break;
                case Season.Autumn: text = "Autumn has come. Harvest before winter."; break;
                // The default branch covers Winter and any other value.
                default: text = "Winter has come. Crops won't grow until spring. Stay warm."; break;
            }
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }

        // -------------------------------------------------------- shared logic

        /// <summary>The weather table for the current season, or null for vanilla.</summary>
        public static WeatherTable CurrentWeather()
        {
            string spec;
            switch (GameCalendar.Season)
            {
                case Season.Spring: spec = SeasonsConfig.SpringWeather.Value; break;
                case Season.Summer: spec = SeasonsConfig.SummerWeather.Value; break;
                case Season.Autumn: spec = SeasonsConfig.AutumnWeather.Value; break;
                default: spec = SeasonsConfig.WinterWeather.Value; break;
            }
            if (string.IsNullOrWhiteSpace(spec)) return null;
            // The cache is keyed by the spec text, so an edited setting parses afresh. Null
            // results are cached too, and the shown code never evicts entries.
            if (Cache.TryGetValue(spec, out WeatherTable cached)) return cached;

            var table = new WeatherTable();
            foreach (string part in spec.Split(','))
            {
                // Only the first two parts after splitting on ':' matter: "Rain" and "Rain:x" both
                // give weight 1, and "Rain:0" is dropped.
                string[] split = part.Split(':');
                string name = split[0].Trim();
                if (name.Length == 0) continue;
                float weight = 1f;
                if (split.Length > 1 && !float.TryParse(split[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    weight = 1f;
                if (weight <= 0f) continue;
                table.Names.Add(name);
                table.Weights.Add(weight);
            }
            if (table.Names.Count == 0) table = null;
            Cache[spec] = table;
            return table;
        }

        private static readonly Dictionary<string, WeatherTable> Cache = new Dictionary<string, WeatherTable>();

        private static string _biomeSpec;
        private static Heightmap.Biome _biomeMask;

        /// <summary>Whether the configured seasonal biomes include this one.</summary>
        public static bool AppliesTo(Heightmap.Biome biome)
        {
            string spec = SeasonsConfig.Biomes.Value ?? string.Empty;
            // The mask is rebuilt only when the setting's text changes, so an unknown name is
            // warned about once per distinct spec.
            if (spec != _biomeSpec)
            {
                _biomeSpec = spec;
                _biomeMask = 0;
                foreach (string part in spec.Split(','))
                {
                    // "Meadows,BlackForest" ORs the two flags together; empty parts throw, and the
                    // catch skips them without a warning.
                    try { _biomeMask |= (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), part.Trim(), true); }
                    catch (Exception) { if (part.Trim().Length > 0) DynastyPlugin.Log.LogWarning($"Seasons: unknown biome '{part.Trim()}' in config."); }
                }
            }
            // The biome matches when it shares any bit with the mask, and an empty or all-unknown
            // spec gives mask 0, so no biome matches.
            return (biome & _biomeMask) != 0;
        }

        /// <summary>A weather table: environment names and relative weights.</summary>
        internal sealed class WeatherTable
        {
            /// <summary>
            /// Names and Weights are parallel lists and stay equal in length, because
            /// CurrentWeather adds to both together.
            /// </summary>
            public readonly List<string> Names = new List<string>();
            public readonly List<float> Weights = new List<float>();
        }
    }
}
