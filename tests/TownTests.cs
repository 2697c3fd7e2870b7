using System.Linq;
using System.Text.RegularExpressions;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;
using Xunit;

/// <summary>The town at work: building, catch-up, learning and progression, the village commands, the alarm.</summary>
public class TownTests
{
    private static int Num(string text, string pattern)
    {
        Match m = Regex.Match(text, pattern);
        return m.Success ? int.Parse(m.Groups[1].Value) : 0;
    }

    /// <summary>A village with a totem at (60, 60), three villagers and a chest of the player's.</summary>
    private static string Town(params string[] cfg)
    {
        Play.Start("Beta", cfg);
        // The totem checks the plug-in's village list, cached for 0.5 s of game time: let the previous test's world lapse.
        return Play.Run("devcommands", ":wait 1", ":goto 60 60", "vd_place VD_VillageTotem 0 0", "vd_villager_spawn 3", "vd_place piece_chest_wood 2 2", ":wait 6");
    }

    [Fact]
    public void VillagersClearLevelAndBuildTheHutPayingFromTheChest()
    {
        Town();
        // A tree, a rock and two of the village's chests dropped on the hut's site.
        Play.Run("vd_villager_arm AxeStone", ":goto 49 55", "vd_spawn_at Beech1 5 0", "vd_spawn_at Rock_3 5 2", "vd_spawn_at piece_chest_wood 4 -2",
            "vd_spawn_at piece_chest_wood 6 -2", ":goto 60 60", ":wait 6");
        string before = Play.Run("vd_village_give Wood 100", "vd_village_give Stone 20", ":wait 10", "vd_sites");
        Assert.Contains("(hut blocked by: Beech1, Rock_3)", before);
        int levelBefore = Num(before, @"(\d+) squares level");

        string after = Play.Run(":wait 150", "vd_sites", "vd_village");
        Assert.DoesNotContain("blocked by", after);
        Assert.True(Num(after, @"(\d+) squares level") > levelBefore, after);
        Assert.True(Num(after, @"hut 6 m.*built (\d+)/49") > 0, after);
        // The wood for it came out of the chest.
        Assert.True(Num(after, @"chest\(s\):.*Wood (\d+)") < 100, after);
        // The two chests were moved off the site, each to a spot of its own.
        var moved = Regex.Matches(Play.Run("vd_village_map"), @"MAP piece piece_chest_wood (\S+ \S+) .* villager").Select(m => m.Groups[1].Value);
        Assert.Equal(2, moved.Distinct().Count());
    }

    [Fact]
    public void ABoulderWithItsFirstPartMinedAwayStillBlocksTheSite()
    {
        Town();
        Play.Run(":goto 49 55", "vd_spawn_at MineRock_Copper 5 0", ":goto 60 60");
        // The first part is broken (its collider off); the part left stands on the hut's site.
        UnityEngine.GameObject rock = UnityEngine.Object.FindObjectsOfType<MineRock5>().Single(r => r.name.StartsWith("MineRock_Copper")).gameObject;
        rock.GetComponent<UnityEngine.Collider>().enabled = false;
        new UnityEngine.GameObject("part").AddComponent<UnityEngine.BoxCollider>().transform.SetParent(rock.transform, false);
        Assert.Contains("(hut blocked by: MineRock_Copper)", Play.Run(":wait 5", "vd_sites"));
    }

    [Fact]
    public void VillagersWithoutAnAxeClearATreeOffTheSiteAndBuild()
    {
        // Issue 11: clearing works with whatever is held, so no axe doesn't leave the tree standing.
        Town();
        Play.Run("vd_place fire_pit -3 3", ":goto 49 55", "vd_spawn_at Beech1 5 0", ":goto 60 60", "vd_village_give Wood 50");
        string sites = "";
        for (int i = 0; i < 30 && (sites.Contains("blocked by") || Num(sites, @"hut 6 m.*built (\d+)/49") == 0); i++)
            sites = Play.Run(":wait 10", "vd_sites");
        Assert.DoesNotContain("blocked by", sites);
        Assert.True(Num(sites, @"hut 6 m.*built (\d+)/49") > 0, sites);
    }

    [Fact]
    public void ComingBackAfterTimeAwayStocksTheChestsAndBuildsTheMissedHours()
    {
        // No camps, so no raid comes while the town is away.
        Town("[13 - Camps]", "EnableCamps = false");
        // A second chest keeps room for what two times away bring.
        Assert.Contains("Viking's village height", Play.Run("vd_place piece_chest_wood -2 2", "vd_village_give Wood 30", ":wait 30", "vd_sites"));
        string log = Play.Run("vd_skipdays 3");
        // Three days away count as the two-day cap; the player quits and comes back.
        log += Play.Restart("Beta");
        log += Play.Run(":goto 60 60");
        // Away a day more while the catch-up is still under way: that day counts too.
        for (int i = 0; i < 20 && Num(Play.Run(":wait 1", "vd_village"), @"chest\(s\):.*Stone (\d+)") == 0; i++) { }
        log += Play.Run("devcommands", "vd_skipdays 1") + Play.Restart("Beta");
        log += Play.Run(":goto 60 60", ":wait 60");
        string village = Play.Run("vd_village");
        Assert.Contains("caught up on 48 hours away", log);
        Assert.True(Num(log, @"caught up on 48 hours away: cleared \d+, levelled \d+, built (\d+) piece") > 0, log);
        // Three jobless villagers gather 48 stone each, capped at 120 for the town, then 24 each for the day more.
        int stone = Num(village, @"chest\(s\):.*Stone (\d+)");
        Assert.InRange(stone, 160, 192);
        Assert.True(Regex.Matches(village, @"^  \S+: ", RegexOptions.Multiline).Count >= 3, village);
    }

    [Fact]
    public void TheVillageLearnsFromMembersAndMaterialsAndGrowsWithTheBossesBeaten()
    {
        Play.Start("Beta");
        string members = Play.Run("devcommands", ":wait 1", ":goto 60 60", "vd_give Wood 10", "vd_place VD_VillageTotem 0 0", ":wait 20",
            "vd_recipe Club AxeStone");
        Assert.Contains("from its members", members);
        Assert.Contains("RECIPE Club ($item_club): enabled True, onlyOne False, station none, armor 0; Wood:6(+1/lvl)[none in town] ; village knows: True", members);
        Assert.Contains("Stone:4(+1/lvl)[none in town] ; village knows: False", members);

        // The character keeps its inventory and what it knows across a restart, so the village goes on learning.
        Play.Restart("Beta");
        Assert.Equal(10, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
        string materials = Play.Run("devcommands", ":goto 60 60", "vd_place piece_chest_wood 2 2", ":wait 6", "vd_village_give Wood 10", "vd_village_give Stone 10", ":wait 25", "vd_recipe AxeStone");
        Assert.Contains("Wood:5(+1/lvl) Stone:4(+1/lvl) ; village knows: True", materials);
        // Stone taken out of the chest no longer counts as the village's.
        foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>()) c.GetInventory().RemoveItem("$item_stone", 10);
        Assert.Contains("Wood:5(+1/lvl) Stone:4(+1/lvl)[none in town] ;", Play.Run("vd_recipe AxeStone"));

        // Base 4 villagers, 3 more for each boss down.
        Assert.Contains("beds needed: 4", Play.Run("vd_villager_spawn 6", "vd_sites"));
        Assert.Contains("beds needed: 6", Play.Run("setkey defeated_eikthyr", "vd_sites"));
        Assert.Equal(7, VillageProgress.MaxVillagers());
        Assert.Equal("The Elder", VillageProgress.NextBoss());

        VillageInfo v = VillageInfo.At(Player.m_localPlayer.transform.position);
        Assert.False(VillageProgress.Knows(v, "$item_sword_iron"));
        VillagesConfig.FollowProgression.Value = false;
        try
        {
            Assert.True(VillageProgress.Knows(v, "$item_sword_iron"));
            Assert.Equal(999, VillageProgress.MaxVillagers());
        }
        finally
        {
            VillagesConfig.FollowProgression.Value = true;
        }
    }

    [Fact]
    public void VillageCommandsPlaceGiveMapTidyMoveAndRefuseBadInput()
    {
        Play.Start("Beta");
        string bad = Play.Run("devcommands", ":goto 60 60", "vd_village_found Testville", "vd_place", "vd_place nosuch", "vd_spawn_at nosuch 1 1",
            "vd_spawn_at Beech1", "vd_prefab_info nosuch", "vd_give", "vd_give nosuch", "vd_village_give nosuch");
        Assert.Contains("Usage: Living World (cheat): vd_place", bad);
        Assert.Contains("Living World: no such piece.", bad);
        Assert.Contains("Living World: no prefab 'nosuch'.", bad);
        Assert.Contains("vd_spawn_at <prefab> <meters forward> <meters right>", bad);
        Assert.Contains("PREFAB nosuch: not found", bad);
        Assert.Contains("Living World: vd_give <item prefab> [count]", bad);
        Assert.Contains("Living World: no item called nosuch.", bad);
        Assert.Contains("Living World: no item called nosuch", bad);

        // Stake walls of the village's ring (no creator) are all kept by the tidy.
        string ok = Play.Run("vd_place piece_chest_wood 3 1 90", "vd_spawn_at Beech1 5 0", "vd_prefab_info piece_chest_wood", "vd_give Wood 5", ":wait 6",
            "vd_village_give Stone 3", "vd_village", "vd_village_map", "vd_spawn_at stake_wall 8 4", "vd_spawn_at stake_wall 8 7", "vd_spawn_at stake_wall 8 10", "vd_village_tidy");
        Assert.Contains("placed piece_chest_wood at 61.0 63.0 as Viking's.", ok);
        Assert.Contains("placed Beech1 5 m ahead, 0 m right.", ok);
        Assert.Contains("PREFAB piece_chest_wood: '$piece_chest_wood' min (-0.7,0,-0.4) max (0.7,0.8,0.4) cost Wood:10", ok);
        Assert.Equal(5, Player.m_localPlayer.GetInventory().CountItems("$item_wood"));
        Assert.Contains("put 3 Stone in the chest.", ok);
        Assert.Contains("1 chest(s): Stone 3", ok);
        Assert.Contains("MAP piece piece_chest_wood 61.00 63.00 90 1.40 0.80 player", ok);
        Assert.Contains("Living World: wrote 1 pieces to the log.", ok);
        Assert.Contains("Tidied the camp: moved 3 building(s) into place, took down 0 extra.", ok);

        string moved = Play.Run("vd_village_move", "vd_village_move 100 100");
        Assert.Contains("Living World: Moved Testville", moved);
        Assert.Contains("stand in the village you want to move.", moved);
        Assert.NotNull(VillageInfo.All().FirstOrDefault(x => x.Name == "Testville" && (x.Center.x != 60f || x.Center.z != 60f)));
    }

    [Fact]
    public void AMovedVillageTakesTheHeightOfItsNewGroundAndLevelsIt()
    {
        // Issue 11: the move forgets the old spot's level, so one is decided at the new centre.
        Town("[1 - Client]", "VerboseLog = true");
        Play.Run("vd_place fire_pit -3 3", "vd_villager_arm Hoe", "vd_village_give Wood 30", ":wait 20", "vd_village_move 140 140",
            ":goto 140 140", "vd_place piece_chest_wood 2 2", "vd_place fire_pit -3 3");
        string run = "";
        for (int i = 0; i < 30 && !Regex.IsMatch(run, @" 0 to do"); i++) run += Play.Run(":wait 10", "vd_sites");
        float h = float.Parse(Regex.Match(run, @"village height ([\d.]+)").Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        float ground = WorldGenerator.instance.GetHeight(140f, 140f);
        Assert.InRange(h, ground - 0.6f, ground + 0.6f);
        Assert.Matches(@"levelled the ground at \(1[2-5]\d\.", run);
    }

    [Fact]
    public void RaidersRaiseTheAlarmWhichLapsesOnceTheyAreGone()
    {
        Play.Start("Beta", "[1 - Client]", "VerboseLog = true");
        string calm = Play.Run("devcommands", ":goto 60 60", "vd_village_found Testville", "vd_villager_spawn 2", "vd_villager_job Guard all", "vd_village");
        Assert.Contains("\n  no alarm", calm);
        string raid = Play.Run("vd_raid 3 20", ":wait 5", "vd_village");
        Assert.Matches(@"Village alarm: \S+ spotted Bandit at", raid);
        Assert.Contains("Working -> Fighting (threat Bandit", raid);
        // vd_village says who spotted which enemy and how long ago.
        Assert.Matches(@"\n  alarm: \S+ spotted Bandit \d+s ago", raid);
        Assert.NotNull(VillageAlarm.Near(new UnityEngine.Vector3(60f, 0f, 60f), 30f));

        Assert.Contains("\n  no alarm", Play.Run("vd_kill_bandits", ":wait 14", "vd_village"));
        Assert.Null(VillageAlarm.Near(new UnityEngine.Vector3(60f, 0f, 60f), 30f));
    }
}
