/*
 * Declares the admin-only settings for wandering trader recruitment under one config section,
 * bound once through Bind before any entry is read.
 */
using BepInEx.Configuration;

namespace ValheimDynasty.Recruitment
{
    /// <summary>Server-synced options for the Mobile Recruitment module.</summary>
    internal static class RecruitConfig
    {
        /// <summary>
        /// Null until Bind runs, as are the other entries here.
        /// </summary>
        public static ConfigEntry<bool> EnableWanderers;
        public static ConfigEntry<float> WanderersPerDay;
        public static ConfigEntry<int> MaxNearby;
        public static ConfigEntry<float> RecruitRep;
        public static ConfigEntry<int> BaseCost;

        public static void Bind(ConfigFile config)
        {
            EnableWanderers = config.Bind("12 - Recruitment", "EnableWanderers", true,
                Admin("Wandering traders travel the Meadows and Black Forest and can be recruited."));
            WanderersPerDay = config.Bind("12 - Recruitment", "WanderersPerDay", 1f,
                Admin("How many wandering traders turn up near each player per in-game day, on average.",
                    new AcceptableValueRange<float>(0f, 10f)));
            MaxNearby = config.Bind("12 - Recruitment", "MaxNearby", 2,
                Admin("No new wandering traders appear while this many are already near a player.",
                    new AcceptableValueRange<int>(0, 10)));
            // The key is RecruitReputation, not the field name. BepInEx stores values by
            // section and key, so renaming a key loses saved values.
            RecruitRep = config.Bind("12 - Recruitment", "RecruitReputation", 25f,
                Admin("Standing a wandering trader needs with you to join your village without payment.",
                    new AcceptableValueRange<float>(0f, 100f)));
            // The key is RecruitCost while the field is BaseCost, and the same saved-value rule
            // applies.
            BaseCost = config.Bind("12 - Recruitment", "RecruitCost", 30,
                Admin("Coins to recruit a wandering trader who doesn't know you well enough (plus a little more for skilled ones).",
                    new AcceptableValueRange<int>(0, 1000)));
        }

        /// <summary>
        /// Attaches ConfigurationManagerAttributes with IsAdminOnly set, so every entry bound here
        /// is flagged admin-only; a null range leaves the value unrestricted.
        /// </summary>
        private static ConfigDescription Admin(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
