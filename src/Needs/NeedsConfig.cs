/*
 * Declares the needs module's settings as static BepInEx config entries and binds them to a config
 * file. Bind must run before anything reads the fields, because each one is null until then.
 * Gameplay values, grouped under the "6 - Needs" section with the module switch under "2 -
 * Modules", go through AdminOnly so they carry a range and an admin-only flag. Per-player display
 * settings under "1 - Client" are bound with plain descriptions and no range.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ValheimDynasty.Needs
{
    // Survival needs: hunger, thirst and energy, lost continuously and filled by
    // eating, drinking, sitting and sleeping.
    internal static class NeedsConfig
    {
        /// <summary>
        /// Each field stays null until Bind assigns it, and readers such as NeedsHud call .Value on
        /// them directly.
        /// </summary>
        public static ConfigEntry<bool> Enable;
        public static ConfigEntry<float> HungerPerDay;
        public static ConfigEntry<float> ThirstPerDay;
        public static ConfigEntry<float> EnergyPerDay;
        public static ConfigEntry<float> RunMultiplier;
        public static ConfigEntry<float> FoodMultiplier;
        public static ConfigEntry<float> DrinkAmount;
        public static ConfigEntry<float> SleepEnergyPerHour;
        public static ConfigEntry<float> SitEnergyPerHour;
        public static ConfigEntry<float> LowThreshold;
        public static ConfigEntry<float> EmptyDamagePerMinute;
        public static ConfigEntry<float> RespawnLevel;
        public static ConfigEntry<KeyCode> DrinkKey;
        public static ConfigEntry<bool> ShowBars;
        public static ConfigEntry<bool> AnchorToHealthBar;
        public static ConfigEntry<float> AnchorGap;
        public static ConfigEntry<float> BarsX;
        public static ConfigEntry<float> BarsBottomOffset;

        public static void Bind(ConfigFile config)
        {
            Enable = config.Bind("2 - Modules", "EnableNeeds", true, AdminOnly("Hunger, thirst and energy."));
            HungerPerDay = config.Bind("6 - Needs", "HungerPerDay", 60f,
                AdminOnly("Percent of hunger lost per in-game day.", new AcceptableValueRange<float>(0f, 500f)));
            ThirstPerDay = config.Bind("6 - Needs", "ThirstPerDay", 90f,
                AdminOnly("Percent of thirst lost per in-game day.", new AcceptableValueRange<float>(0f, 500f)));
            EnergyPerDay = config.Bind("6 - Needs", "EnergyPerDay", 70f,
                AdminOnly("Percent of energy lost per in-game day while awake.", new AcceptableValueRange<float>(0f, 500f)));
            // The lower bound of 1 means running or swimming can never make thirst and energy
            // drain slower than standing still.
            RunMultiplier = config.Bind("6 - Needs", "RunMultiplier", 2f,
                AdminOnly("Thirst and energy drain this many times faster while running or swimming.",
                    new AcceptableValueRange<float>(1f, 10f)));
            // Hunger gained is (food health + food stamina) × this value, so at 1.0 the same
            // cooked meat would restore 40 instead of 16.
            FoodMultiplier = config.Bind("6 - Needs", "FoodMultiplier", 0.4f,
                AdminOnly("Hunger restored per point of a food's health + stamina value. Cooked meat (30+10) restores 16%.",
                    new AcceptableValueRange<float>(0.05f, 5f)));
            DrinkAmount = config.Bind("6 - Needs", "DrinkAmount", 25f,
                AdminOnly("Percent of thirst restored per drink of water.", new AcceptableValueRange<float>(1f, 100f)));
            // The range starts at 0, so sitting can be turned off as an energy source, while
            // sleep's range starts at 1 so a bed always restores some energy.
            SitEnergyPerHour = config.Bind("6 - Needs", "SitEnergyPerHour", 5f,
                AdminOnly("Percent of energy restored per in-game hour while sitting (the sit emote, a chair or a bench). Doubled by a fire under a roof (Resting).",
                    new AcceptableValueRange<float>(0f, 50f)));
            SleepEnergyPerHour = config.Bind("6 - Needs", "SleepEnergyPerHour", 15f,
                AdminOnly("Percent of energy restored per in-game hour in bed. Sleeping through the night fills energy.",
                    new AcceptableValueRange<float>(1f, 100f)));
            // NeedsHud compares each bar's value against this same number and pulses the bar while
            // the value is below it.
            LowThreshold = config.Bind("6 - Needs", "LowThreshold", 25f,
                AdminOnly("Below this percent you get the Hungry, Thirsty or Exhausted debuff.",
                    new AcceptableValueRange<float>(1f, 90f)));
            EmptyDamagePerMinute = config.Bind("6 - Needs", "EmptyDamagePerMinute", 6f,
                AdminOnly("Health lost per real minute while hunger or thirst is at 0. Set 0 to disable.",
                    new AcceptableValueRange<float>(0f, 200f)));
            RespawnLevel = config.Bind("6 - Needs", "RespawnLevel", 60f,
                AdminOnly("Hunger, thirst and energy after you die and respawn.",
                    new AcceptableValueRange<float>(10f, 100f)));
            // Client entries skip AdminOnly, so each player can set their own value. The waterskin
            // descriptions in NeedsItems spell out "Y" as literal text.
            DrinkKey = config.Bind("1 - Client", "DrinkKey", KeyCode.Y,
                "Drink: from water you're standing in (also fills empty waterskins), otherwise from a full waterskin.");
            ShowBars = config.Bind("1 - Client", "ShowNeedsBars", true, "Show hunger, thirst and energy bars.");
            // When this is on and the health bar rect can be found, NeedsHud ignores NeedsBarsX
            // and NeedsBarsBottomOffset. If the rect cannot be found, it falls back to them.
            AnchorToHealthBar = config.Bind("1 - Client", "NeedsBarsNextToHealth", true,
                "Place the needs bars directly to the right of Valheim's health bar. Turn off to use the X and bottom offset below.");
            // This and the two pixel settings below are multiplied by NeedsHud's screen scale,
            // which is screen height / 1080 with a floor of 0.75.
            AnchorGap = config.Bind("1 - Client", "NeedsBarsGap", 14f,
                "Gap in pixels between the health bar and the needs bars.");
            BarsX = config.Bind("1 - Client", "NeedsBarsX", 24f, "Needs bars: pixels from the left edge.");
            BarsBottomOffset = config.Bind("1 - Client", "NeedsBarsBottomOffset", 250f,
                "Needs bars: pixels up from the bottom edge.");
        }

        /// <summary>
        /// Builds a description that carries an optional value range, plus a
        /// ConfigurationManagerAttributes object with IsAdminOnly set. A null range leaves the
        /// value unconstrained.
        /// </summary>
        private static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
        {
            return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
        }
    }
}
