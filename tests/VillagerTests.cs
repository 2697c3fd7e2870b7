using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class VillagerTests
{
    private static readonly string[] Verbose = { "[1 - Client]", "VerboseLog = true", "[10 - Work]", "DepositAt = 5" };

    /// <summary>Printed lines (not the log's copies, which start with "[Info") that match the pattern.</summary>
    private static int Lines(string output, string pattern)
    {
        return Regex.Matches(output, pattern, RegexOptions.Multiline).Count;
    }

    private static string[] Names(string output)
    {
        return Regex.Matches(output, @"New villager: (\S+)\.").Select(m => m.Groups[1].Value).ToArray();
    }

    [Fact]
    public void SpawnedVillagersAreListedTakeJobsAndAnUnknownJobIsRefused()
    {
        Play.Start("Alpha");
        string run = Play.Run("devcommands", ":goto 0 120", "vd_villager_spawn 2", "vd_villagers",
            "vd_villager_job Woodcutter all", "vd_village", "vd_villager_job Bogus all", "vd_villager_debug", ":key F8", ":screen");
        Assert.Contains("spawned 2 villager(s). Home is where you stand.", run);
        Assert.Equal(2, Names(run).Distinct().Count());
        Assert.Equal(2, Lines(run, @"^  \S+ \([MF]\): [^,]+, (Happy|Content|Unhappy|Miserable), health \d+%, (un)?armed, skill \d+, hunger \d+%, energy \d+%, \d+ m away\r?$"));
        Assert.Contains("2 villager(s) are now Woodcutters.", run);
        Assert.Equal(2, Lines(run, @"^  \S+: .*, job Woodcutter, work "));
        Assert.Contains("Living World: unknown job. Gatherer, Woodcutter, Miner, Hunter, Guard or Farmer.", run);
        Assert.Matches(@"model index [01], isPlayer False", run);
        Assert.Contains("Near home: beds 0, fires 0 (0 burning) within 40 m", run);
        // Issue 3: the overlay lists the three modules by state name.
        Assert.Contains("  Calendar: Running", run);
        Assert.Contains("  Needs: Running", run);
        Assert.Contains("  Seasons: Running", run);
    }

    [Fact]
    public void TalkShiftEAndItemsGivenToAVillager()
    {
        Play.Start("Alpha");
        Play.Run("devcommands", ":goto 0 120", "vd_give CookedMeat 2", "vd_give Club", "vd_give AxeStone");
        // E right after spawning, as a player would on a villager walking off.
        string talk = Play.Run("vd_villager_spawn 1", ":key E", ":screen");
        Assert.Contains("[Goodbye]", talk);
        Assert.Contains("Shift+E on a villager cycles their job.", talk);
        Play.Run(":click Goodbye", ":wait 0.5");
        Assert.Contains("is now a Gatherer.", Play.Run("vd_villager_bring", ":key LeftShift+E"));
        // The cycle wraps from the last job back to None.
        Play.Run("vd_villager_job Guard all", ":wait 0.5");
        Assert.Contains("is now a None.", Play.Run("vd_villager_bring", ":key LeftShift+E"));

        string use = Play.Run("vd_villager_wear 10", "vd_villager_bring", ":use Club", "vd_villagers",
            ":use AxeStone", ":use Club", ":use CookedMeat");
        Assert.Contains("set 0 villager tool(s)", use);
        Assert.Contains("takes the Club.", use);
        Assert.Contains("takes the Axe stone.", use);
        // The axe pushed the club back to the giver, who can hand it over again.
        Assert.Equal(2, Regex.Matches(use, "takes the Club").Count);
        Assert.Contains("eats gratefully.", use);
        Assert.Matches(@"  \S+ \([MF]\): .*, armed, ", use);

        string cheats = Play.Run("vd_villager_wear 20", ":goto 10 130", "vd_villager_home", "vd_villager_bring", "vd_villager_arm Club 1", "vd_villager_arm Club 10");
        Assert.Contains("set 1 villager tool(s) to 20% durability.", cheats);
        Assert.Contains("moved the home of 1 villager(s) here.", cheats);
        Assert.Contains("brought 1 villager(s).", cheats);
        Assert.Contains("gave Club to 0 villager(s).", cheats);
        Assert.Contains("gave Club to 1 villager(s).", cheats);
    }

    [Fact]
    public void VillagersWorkByJobStoreRepairAndExplain()
    {
        Play.Start("Alpha", Verbose);
        string spawn = Play.Run("devcommands", ":goto 20 -5", "vd_place piece_chest_wood 4 4", "vd_place piece_workbench 4 -4", ":wait 3",
            "vd_place fire_pit 0 6", "vd_village_give RawMeat 3", "vd_village_give Wood 10", "vd_villager_spawn 3");
        string[] names = Names(spawn);
        Assert.Equal(3, names.Length);
        Play.Run("vd_villager_job Woodcutter " + names[0], "vd_villager_job Cook " + names[1], "vd_villager_job Guard " + names[2], "vd_villager_arm AxeStone");
        string work = Play.Run(":wait 120", "vd_village");
        Assert.Contains("Villager " + names[0] + " (Woodcutter): Felling a tree", work);
        Assert.Matches("Villager " + names[0] + @": stored \d+ item\(s\)\. 1 chest\(s\): .*Wood \d+", work);
        Assert.Matches("Villager " + names[1] + @" cooked \d+ Boar meat cooked\.", work);
        Assert.Matches("  " + names[2] + @": .*, job Guard, work Patrol", work);
        // vd_village says what each one would craft next and what it lacks.
        Assert.True(Lines(work, @"^     (wants: |nothing better to craft)") >= 3);
        string repair = Play.Run("vd_villager_bring", "vd_villager_wear 5", ":wait 60");
        Assert.Matches(@"set [34] villager tool\(s\) to 5% durability\.", repair);
        Assert.Contains("Villager " + names[0] + " repaired their Axe stone at the Workbench.", repair);
    }

    [Fact]
    public void AVillagerWhosePocketsFillWhileCraftingIsNotChargedForIt()
    {
        Play.Start("Alpha", "[13 - Camps]", "EnableCamps = false");
        Play.Run("devcommands", ":goto 200 0", "vd_place piece_workbench 4 -4", "vd_place piece_chest_wood 2 -2", ":wait 3",
            "vd_village_give Wood 5", "vd_village_give Stone 4", "vd_villager_spawn 1", ":wait 0.5");
        var v = ValheimDynasty.Villagers.VillagerCharacter.All.First(x => !x.IsWanderer);
        Assert.Equal("Crafting Axe stone", v.Task);
        // Its pockets fill before the craft's wait ends, so the axe would not fit.
        while (v.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Resin"), 50)) { }
        for (int i = 0; i < 20 && v.Task == "Crafting Axe stone"; i++) Play.Run(":wait 0.5");
        Assert.Contains("1 chest(s): Stone 4, Wood 5", Play.Run("vd_village"));
    }

    [Fact]
    public void VillagersSitByTheFireInTheEveningSleepAtNightAndShelterFromRain()
    {
        Play.Start("Alpha");
        Play.Run("devcommands", ":goto 0 120", "vd_place fire_pit 5 5", "vd_place bed 5 -5", "vd_villager_spawn 1");
        string evening = Play.Run(":wait 700", "vd_villagers");
        Assert.Matches(@"  \S+ \([MF]\): Warming by the fire, Happy, ", evening);
        int hunger = int.Parse(Regex.Match(evening, @"hunger (\d+)%").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(hunger, 1, 99);
        Assert.Matches(@"  \S+ \([MF]\): Sleeping, ", Play.Run(":wait 200", "vd_villagers"));

        // Without work, the first rain of the day (a minute in) sends them to shelter by the fire.
        Play.Start("Alpha", "[10 - Work]", "EnableWork = false");
        Play.Run("devcommands", ":goto 0 120", "vd_place fire_pit 5 5", "vd_villager_spawn 1");
        string rain = Play.Run(":wait 120", "vd_weather", "vd_villagers");
        Assert.Contains("weather LightRain", rain);
        Assert.Matches(@"  \S+ \([MF]\): Sheltering from the weather, ", rain);
    }

    [Fact]
    public void WithSmartTownsAVillagerWithNothingInReachIdlesAndTakesABreakAtTheFire()
    {
        // Issue 11: smart towns (the default) end on the idle step too, whose reason the break carries.
        // Its first work is an axe from the stores, so it turns idle through the breather after crafting.
        Play.Start("Alpha", "[13 - Camps]", "EnableCamps = false");
        string run = Play.Run("devcommands", ":goto 200 0", "vd_place fire_pit 3 3", "vd_place piece_workbench 4 -4", "vd_place piece_chest_wood 2 -2",
            ":wait 3", "vd_village_give Wood 5", "vd_village_give Stone 4", "vd_villager_spawn 1");
        for (int i = 0; i < 12 && !run.Contains("Taking a break"); i++) run += Play.Run(":wait 5", "vd_village", "vd_villagers");
        Assert.Contains("work Idle (Everything nearby is gathered)", run);
        Assert.Matches(@"  \S+ \([MF]\): Taking a break \(everything nearby is gathered\), ", run);
    }

    [Fact]
    public void AVillagerOnABreakAtTheFireWhenEveningStartsEatsItsSupperFromTheStores()
    {
        // Issue 16: a break that runs into the evening at the fire counts as arriving there for supper.
        Play.Start("Alpha", "[1 - Client]", "VerboseLog = true", "[10 - Work]", "AutoBuild = false", "[13 - Camps]", "EnableCamps = false");
        Play.Run("devcommands", ":goto 300 300", "vd_place fire_pit 5 5", "vd_place piece_chest_wood 2 2", ":wait 40", "vd_villager_spawn 1", ":wait 6", "vd_village_give CookedMeat 5");
        // Spawned 40 s in, its breaks fall so that one is running at the fire when the evening starts.
        string run = Play.Run(":wait 700");
        Assert.DoesNotContain("-> AtFire (night False, evening True", run);
        Assert.Matches(@"Villager \S+ ate \$item_boar_meat_cooked from the stores\.", run);
    }

    [Fact]
    public void AnArmedGuardFightsAndDiesDroppingGearOthersFleeWhenToldNotToFight()
    {
        Play.Start("Alpha", "[1 - Client]", "VerboseLog = true", "[8 - Villagers]", "Health = 40");
        // A guard answers every threat at once, before it is hit.
        Play.Run("devcommands", ":goto 0 120", "vd_villager_spawn 1", "vd_villager_job Guard all", "vd_villager_arm Club", "vd_villager_arm ArmorLeatherChest");
        string raid = Play.Run("vd_raid 3 20", ":wait 40");
        Assert.Matches(@"Villager \S+: \w+ -> Fighting \(threat Bandit .*armed True", raid);
        Assert.Matches(@"\[HUD\] \S+ has died\.", raid);
        Match died = Regex.Match(raid, @"died at \((-?[\d.]+), -?[\d.]+, (-?[\d.]+)\)");
        Assert.True(died.Success);
        string loot = Play.Run(":goto " + died.Groups[1].Value + " " + died.Groups[2].Value, ":use", ":use", ":equip Club", ":equip ArmorLeatherChest");
        Assert.DoesNotContain("host: no", loot);

        // Told not to fight back, they run.
        Play.Start("Alpha", "[1 - Client]", "VerboseLog = true", "[9 - Defense]", "FightBack = false");
        Play.Run("devcommands", ":goto 0 120", "vd_villager_spawn 1");
        Assert.Matches(@"Villager \S+: \w+ -> Fleeing \(threat Bandit", Play.Run("vd_raid 3 20", ":wait 5"));
    }

    [Fact]
    public void TwoGatherersPickDifferentBushes()
    {
        // Issue 7: the second one skips the bush the first has claimed and takes the next one.
        Play.Start("Alpha");
        string run = Play.Run("devcommands", ":goto 0 120", "vd_spawn_at RaspberryBush 8 0", "vd_spawn_at RaspberryBush 8 3",
            "vd_spawn_at RaspberryBush 8 -3", ":wait 3", "vd_villager_spawn 2", "vd_villager_job Gatherer all", ":wait 1", "vd_village");
        Assert.Equal(2, Lines(run, @"^  \S+: .*, job Gatherer, work Pick RaspberryBush"));
    }
}
