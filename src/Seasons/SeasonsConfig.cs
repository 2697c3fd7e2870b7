/*
 * Binds the Seasons settings: the module switch, the seasonal biome list, one weather spec per
 * season, the winter cold and crop frost rules, and two client display toggles. Module and season
 * settings are marked admin-only through ConfigurationManagerAttributes. The two client entries
 * take a plain description and get no such mark. Weather specs and the biome list are stored as
 * raw strings and are parsed later by SeasonsModule.
 */
using BepInEx.Configuration;

namespace ValheimDynasty.Seasons
{
    /// <summary>Server-synced options for the Seasons module.</summary>
    internal static class SeasonsConfig
    {
        /// <summary>
        /// Null until Bind runs, as are all the entries below. SeasonsModule.Active also reads
        /// Enable, so turning it off stops the patches at runtime.
        /// </summary>
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<string> Biomes;
        public static ConfigEntry<string> SpringWeather, SummerWeather, AutumnWeather, WinterWeather;
        public static ConfigEntry<bool> MildWinterDays;
        public static ConfigEntry<bool> CropsNeedSeason;
        public static ConfigEntry<bool> FrostKillsCrops;
        public static ConfigEntry<int> FrostGraceDays;
        public static ConfigEntry<bool> ShowSeason;
        public static ConfigEntry<bool> AnnounceSeasons;

        public static void Bind(ConfigFile config)
        {
            Enable = config.Bind("2 - Modules", "EnableSeasons", true,
                AdminOnly("Seasonal weather, winter cold and crop seasons. Needs the calendar."));
            // Parsed by SeasonsModule.AppliesTo as case-insensitive Heightmap.Biome names that are
            // combined into one mask.
            Biomes = config.Bind("7 - Seasons", "Biomes", "Meadows,BlackForest",
                AdminOnly("Biomes whose weather follows the seasons. Comma-separated: Meadows, BlackForest, Swamp, Plains, Mistlands."));
            // Each pair is Name:weight. A missing or unparsable weight counts as 1, and a weight
            // of 0 or below drops the pair; "Clear:3,LightRain:2,Rain:1,Misty:1" gives four
            // weighted options.
            SpringWeather = config.Bind("7 - Seasons", "SpringWeather", "Clear:3,LightRain:2,Rain:1,Misty:1",
                AdminOnly("Weather for this season as Environment:weight pairs, comma-separated. Leave empty for normal Valheim weather."));
            // Empty by default, so summer keeps vanilla weather because CurrentWeather returns
            // null for blank specs.
            SummerWeather = config.Bind("7 - Seasons", "SummerWeather", "",
                AdminOnly("Weather for this season as Environment:weight pairs, comma-separated. Leave empty for normal Valheim weather."));
            AutumnWeather = config.Bind("7 - Seasons", "AutumnWeather", "Clear:2,Misty:2,LightRain:2,Rain:2,ThunderStorm:1",
                AdminOnly("Weather for this season as Environment:weight pairs, comma-separated. Leave empty for normal Valheim weather."));
            WinterWeather = config.Bind("7 - Seasons", "WinterWeather", "Snow:4,Twilight_Snow:2,SnowStorm:1",
                AdminOnly("Weather for this season as Environment:weight pairs, comma-separated. Leave empty for normal Valheim weather. Snow weather makes you cold: stay near a fire or under a roof, or wear warm gear."));
            // Applied in SeasonPatches.Env only to Snow and Twilight_Snow, which is why other snow
            // weathers keep their own flags.
            MildWinterDays = config.Bind("7 - Seasons", "MildWinterDays", true,
                AdminOnly("Winter snow makes you Cold by day and Freezing only at night. Off: Freezing all day, like the mountains. Snowstorms always freeze."));
            CropsNeedSeason = config.Bind("7 - Seasons", "CropsNeedSeason", true,
                AdminOnly("Farm crops don't grow in winter (shown as 'Too cold')."));
            FrostKillsCrops = config.Bind("7 - Seasons", "FrostKillsCrops", true,
                AdminOnly("Crops still in the ground after the first days of winter die."));
            // Compared strictly against DayOfSeason, so a value of 0 lets frost kill crops from
            // the first counted day of winter.
            FrostGraceDays = config.Bind("7 - Seasons", "FrostGraceDays", 2,
                AdminOnly("Days into winter before frost kills unharvested crops.", new AcceptableValueRange<int>(0, 100)));
            // Client entries go in a separate section and take a plain string description, with no
            // admin-only attribute.
            ShowSeason = config.Bind("1 - Client", "ShowSeason", true, "Show the season and date above the needs bars.");
            AnnounceSeasons = config.Bind("1 - Client", "AnnounceSeasons", true, "Show a message when the season changes.");
        }

        /// <summary>
        /// A null range leaves the value unrestricted.
        /// </summary>
        private static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
