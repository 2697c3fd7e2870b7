/*
 * Declares the villager settings and binds them into the BepInEx config file under the module,
 * villager, defense and work sections. Every field stays null until Bind runs, so Bind must be
 * called before any villager code reads them. Bind also calls BindCombat, so one call fills every
 * entry. Each entry is built through AdminOnly, which attaches an optional value range and flags
 * the setting as admin-only.
 */
using BepInEx.Configuration;

namespace ValheimDynasty.Villagers;

internal static class VillagersConfig
{
    public static ConfigEntry<bool> Enable;
    public static ConfigEntry<float> Health;
    public static ConfigEntry<float> HomeRadius;
    public static ConfigEntry<float> WanderRadius;
    public static ConfigEntry<float> HungerPerDay;
    public static ConfigEntry<float> FleeDistance;

    // 9 - Defense
    public static ConfigEntry<bool> FightBack;
    /// <summary>
    /// Given in percent of health (default 35, allowed 0 to 90), not as a fraction.
    /// </summary>
    public static ConfigEntry<float> RetreatHealthPercent;
    public static ConfigEntry<float> AlarmRange;
    public static ConfigEntry<float> BanditHealth;

    // 10 - Work
    public static ConfigEntry<bool> EnableWork;
    public static ConfigEntry<float> WorkRadius;
    /// <summary>
    /// A count of items, kept between 5 and 200, unlike the float distance settings.
    /// </summary>
    public static ConfigEntry<int> DepositAt;
    public static ConfigEntry<bool> AutoBuild;
    public static ConfigEntry<int> FieldPlots;
    public static ConfigEntry<bool> ReplantTrees;
    public static ConfigEntry<int> WoodStock;
    public static ConfigEntry<int> MaterialStock;
    public static ConfigEntry<bool> BuildShelters;
    public static ConfigEntry<bool> LevelGround;
    public static ConfigEntry<bool> Buildings;
    public static ConfigEntry<bool> SmartTowns;

    /// <summary>
    /// An entry is identified by its section and key strings, not by the field name. Changing
    /// either string makes BepInEx start a new entry at its default instead of reading the stored
    /// value.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        Enable = config.Bind("2 - Modules", "EnableVillagers", true, AdminOnly("Living villagers."));
        Health = config.Bind("8 - Villagers", "Health", 100f,
            AdminOnly("Villager health.", new AcceptableValueRange<float>(10f, 1000f)));
        HomeRadius = config.Bind("8 - Villagers", "HomeRadius", 40f,
            AdminOnly("How far from home a villager looks for a bed and a fire, in meters.", new AcceptableValueRange<float>(10f, 150f)));
        // VillagerPrefab.Build reads this once, while it creates the prefab, into the AI's
        // m_randomMoveRange, and reads Health into m_health the same way. A later change does not
        // reach that prefab.
        WanderRadius = config.Bind("8 - Villagers", "WanderRadius", 12f,
            AdminOnly("How far from home villagers walk around during the day, in meters.", new AcceptableValueRange<float>(3f, 60f)));
        HungerPerDay = config.Bind("8 - Villagers", "HungerPerDay", 50f,
            AdminOnly("Percent hunger a villager loses per day. They eat their evening meal by the fire.", new AcceptableValueRange<float>(0f, 300f)));
        FleeDistance = config.Bind("8 - Villagers", "FleeDistance", 15f,
            AdminOnly("Villagers run from enemies closer than this, in meters. Armed villagers fight instead, unless badly hurt.",
                new AcceptableValueRange<float>(0f, 60f)));

        // The defense entries are bound here, between the villager and work groups.
        BindCombat(config);

        EnableWork = config.Bind("10 - Work", "EnableWork", true,
            AdminOnly("Villagers work their jobs by day: gather, chop, mine, hunt, craft their own tools, and fill the village chests."));
        WorkRadius = config.Bind("10 - Work", "WorkRadius", 50f,
            AdminOnly("How far from home villagers go to work, in meters.", new AcceptableValueRange<float>(15f, 150f)));
        DepositAt = config.Bind("10 - Work", "DepositAt", 30,
            AdminOnly("Villagers carry their haul to a chest once they hold this many items.", new AcceptableValueRange<int>(5, 200)));
        AutoBuild = config.Bind("10 - Work", "AutoBuild", true,
            AdminOnly("Villagers build a wood chest and a workbench near home if the village has none and they have the wood."));
        FieldPlots = config.Bind("10 - Work", "FieldPlots", 90,
            AdminOnly("Most crops farmers keep in the village field (a 10 x 9 m plot south of the fire, in rows).", new AcceptableValueRange<int>(0, 200)));
        ReplantTrees = config.Bind("10 - Work", "ReplantTrees", true,
            AdminOnly("Woodcutters plant a sapling where they fell a tree, if the village has seeds and a cultivator."));
        WoodStock = config.Bind("10 - Work", "WoodStock", 600,
            AdminOnly("Woodcutters stop felling trees once the village has this much wood stored, and plant and forage instead.", new AcceptableValueRange<int>(50, 10000)));
        MaterialStock = config.Bind("10 - Work", "MaterialStock", 300,
            AdminOnly("Villagers stop gathering a material (stone, flint, resin...) once the village has this much. Food is always gathered.", new AcceptableValueRange<int>(20, 10000)));
        BuildShelters = config.Bind("10 - Work", "BuildShelters", true,
            AdminOnly("Villagers raise a covered sleeping hall (posts and a plank roof) over their beds."));
        LevelGround = config.Bind("10 - Work", "LevelGround", true,
            AdminOnly("Villagers level their town's ground with a hoe, centre first, so they can build on it. Never under buildings, trees or rocks."));
        // The key is "BuildBuildings" while the field is Buildings, so look up the stored setting
        // by the key.
        Buildings = config.Bind("10 - Work", "BuildBuildings", true,
            AdminOnly("Villages build real buildings from blueprints: a workshop for the workbench and chests, and longhouses (raised floor, walls, door, stairs, roof) with beds and furniture inside."));
        SmartTowns = config.Bind("10 - Work", "SmartTowns", true,
            AdminOnly("Each town has a foreman who hands out the work (building, fetching what the builders are short of, food when the stores run low, putting things away), and villagers weigh their duty, energy and the time of day when picking what to do next. Off: the simpler fixed order from 0.17."));
    }

    /// <summary>
    /// This is public, but it binds only the four defense entries. Every other field still needs
    /// Bind.
    /// </summary>
    public static void BindCombat(ConfigFile config)
    {
        FightBack = config.Bind("9 - Defense", "FightBack", true,
            AdminOnly("Armed villagers fight enemies that come into the village. Give them weapons by using one on them."));
        RetreatHealthPercent = config.Bind("9 - Defense", "RetreatHealthPercent", 35f,
            AdminOnly("Villagers stop fighting and run home below this much health.", new AcceptableValueRange<float>(0f, 90f)));
        AlarmRange = config.Bind("9 - Defense", "AlarmRange", 30f,
            AdminOnly("A villager who sees an enemy this close raises the alarm for the whole village, in meters.",
                new AcceptableValueRange<float>(5f, 80f)));
        BanditHealth = config.Bind("9 - Defense", "BanditHealth", 60f,
            AdminOnly("Bandit health.", new AcceptableValueRange<float>(10f, 1000f)));
    }

    /// <summary>
    /// The range is optional, and null leaves the value unconstrained. With a range, BepInEx clamps
    /// out-of-range values, so a WanderRadius of 100 becomes 60.
    /// </summary>
    private static ConfigDescription AdminOnly(string text, AcceptableValueBase range = null)
    {
        return new ConfigDescription(text, range, new ConfigurationManagerAttributes { IsAdminOnly = true });
    }
}
