/*
 * Exercises villages in a live session: placing the totem where founding is refused or allowed,
 * the village screen's tabs and leader actions, and membership from both sides. It also covers the
 * town plan's move, turn, remove and put-back edits and their persistence, and how TownManager
 * hands out duties. Tests change state by clicks and commands, and by direct calls into ModData,
 * TownManager and config values. Results are read back through VillageInfo, ZDOs and the joined
 * screen text. Here() resolves the village under the player, so most checks depend on the :goto
 * before them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;
using Xunit;

/// <summary>Villages: founding with the totem, the village screen, the town plan and the smart town.</summary>
public class VillageTests
{
    /// <summary>
    /// Null when the player stands in no village; the disband check relies on that.
    /// </summary>
    private static VillageInfo Here() => VillageInfo.At(Player.m_localPlayer.transform.position);

    private static string Screen() => string.Join("\n", UnityEngine.Engine.Screen);

    /// <summary>
    /// Counts by the item's name token, such as $item_wood, not by its prefab name.
    /// </summary>
    private static int Count(string item) => Player.m_localPlayer.GetInventory().CountItems(item);

    [Fact]
    public void TotemFoundsAVillageOrIsTakenDownWithItsCostBack()
    {
        Play.Start("Alpha");
        // The plug-in's village list is cached for 0.5 s of game time and may still hold the previous test's world.
        Play.Run("devcommands", ":wait 1");

        // On the sacrificial stones the server refuses; the totem waits for the village, then comes down.
        string run = Play.Run(":goto 0 5", "vd_place VD_VillageTotem", ":wait 11");
        // Each refused totem hands back its cost; after this first refusal that is 10 wood and 4
        // resin.
        Assert.Contains("too close to the sacrificial stones", run);
        Assert.Contains("Village Totem taken down", run);
        Assert.Equal(10, Count("$item_wood"));
        Assert.Equal(4, Count("$item_resin"));
        Assert.Empty(Object.FindObjectsOfType<VillageTotem>());

        // A totem placed near camp 1 is refused as well.
        run = Play.Run("vd_camp_goto 1", "vd_place VD_VillageTotem", ":wait 3");
        Assert.Contains("Too close to the camp", run);

        run = Play.Run(":goto 80 80", "vd_place VD_VillageTotem", ":wait 3");
        Assert.Contains("founded Viking's village", run);
        VillageInfo v = Here();
        Assert.Equal("Viking's village", v.Name);
        // E on its totem opens the village screen, F7 closes it.
        Play.Run(":use");
        Assert.Contains("field: [Viking's village]", Screen());
        Play.Run(":key F7");
        Assert.DoesNotContain("field: [", Screen());

        run = Play.Run(":goto 300 300", "vd_place VD_VillageTotem", ":wait 3");
        Assert.Contains("You already lead Viking's village", run);
        // AllowMultiple lifts the one-village rule, but spacing still refuses a site 70 m from the
        // first. Four refunds come to 40 wood and 16 resin, and only one village exists.
        VillagesConfig.AllowMultiple.Value = true;
        run = Play.Run(":goto 150 80", "vd_place VD_VillageTotem", ":wait 3");
        Assert.Contains("Too close to Viking's village", run);
        Assert.Equal(40, Count("$item_wood"));
        Assert.Equal(16, Count("$item_resin"));
        Assert.Single(VillageInfo.All());
    }

    [Fact]
    public void VillageScreenManagesTheVillageItsPeopleAndMembers()
    {
        Play.Start("Alpha");
        Assert.Contains("You're not in a village", Play.Run("devcommands", ":key F7"));
        // Sets up Oakvale with a player Bjorn inside it and a player Far outside it, plus two
        // villagers, a chest and two beds.
        Play.Run(":goto 80 80", "vd_village_found Oakvale", ":player Bjorn 85 85", ":player Far 200 200",
            "vd_villager_spawn 2", "vd_place piece_chest_wood", "vd_place bed 2 3", "vd_place bed 2 -3", ":wait 4", ":key F7");
        VillageInfo v = Here();
        string screen = Screen();
        Assert.Contains("field: [Oakvale]", screen);
        Assert.Contains("Leader Viking · 1 member(s) · 2 villager(s) · 2 bed(s)", screen);
        Assert.Contains("Room for 4 villagers (2 now)", screen);

        // Types the new name into field x and applies it; the short waits let the change come back
        // before Here() reads it again.
        Play.Run(":type x Riverholm", ":click Rename", ":wait 0.2");
        Assert.Equal("Riverholm", Here().Name);
        Assert.Contains("taxes in Riverholm are now heavy", Play.Run(":click Heavy"));
        Assert.Contains("Tidied the camp", Play.Run(":click Tidy up camp"));
        // The build toggle turns off both the village's BuildsOn flag and the line on the screen.
        Play.Run(":click Villagers build the town (buildings, levelling, clearing)", ":wait 0.2");
        Assert.False(Here().BuildsOn);
        Assert.Contains("Villagers build the town: OFF", Screen());
        Play.Run(":click Guide");
        Assert.Contains("Founding a village", Screen());
        // Escape closes the topmost window first: the guide, then the village screen.
        Play.Run(":key Escape");
        Assert.Contains("[Villagers]*", Screen());
        Assert.DoesNotContain("Founding a village", Screen());

        // Villagers tab: the first row's job steps on, its bed moves to the next one.
        List<VillagerCharacter> people = VillagerCharacter.All.Where(c => c != null && v.Contains(c.Home))
            .OrderBy(c => c.VillagerName, System.StringComparer.Ordinal).ToList();
        VillagerJob job = people[0].Job;
        ZDOID bed = VillagerCharacter.BedId(people[0].GetComponent<ZNetView>().GetZDO());
        // > steps the first row's job and Next bed moves its bed; both must differ from before.
        Play.Run(":click >", ":click Next bed");
        Assert.NotEqual(job, people[0].Job);
        Assert.NotEqual(bed, VillagerCharacter.BedId(people[0].GetComponent<ZNetView>().GetZDO()));

        // Adds wood straight into the village chest; after 1.1 s the Storage tab lists it.
        Container chest = Object.FindObjectsOfType<Container>().First(c => v.Contains(c.transform.position));
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 5);
        Play.Run(":wait 1.1", ":click Storage");
        Assert.Contains("Wood  5", Screen());

        Play.Run(":click Members");
        screen = Screen();
        // Only players inside the village are offered an invite: Bjorn at (85, 85) is inside, Far
        // at (200, 200) is not.
        Assert.Contains("[Invite Bjorn]", screen);
        Assert.DoesNotContain("Invite Far", screen);
        Assert.Contains("Bjorn joined Riverholm", Play.Run(":click Invite Bjorn", ":wait 0.2"));
        Assert.Equal(2, Here().Members.Count);
        // Change jobs takes the Jobs permission off the member defaults.
        Play.Run(":click Change jobs", ":wait 0.2");
        Assert.Equal(VillagePerm.Default & ~VillagePerm.Jobs, Here().MemberPerms);
        Play.Run(":click Remove", ":wait 0.2");
        Assert.Single(Here().Members);
        // Disbanding takes two clicks.
        Play.Run(":wait 4", ":click Disband village", ":wait 0.2");
        Assert.NotNull(Here());
        Assert.Contains("Village disbanded: Riverholm", Play.Run(":click Click again to disband", ":wait 0.2"));
        Assert.Null(Here());
        Assert.DoesNotContain("[Members]", Screen());

        // In Bjorn's village a member sees its name (not the rename box), may leave, and can't change the plan.
        Player bjorn = Player.GetAllPlayers().First(p => p.GetPlayerName() == "Bjorn");
        long me = Player.m_localPlayer.GetPlayerID();
        // Builds a village led by Bjorn with the local player as a member and applies it as server
        // data. Invalidate drops the cached list so that Here() sees it at once.
        var theirs = new VillageInfo { Id = "bjorn-1", Name = "Bjornby", Leader = bjorn.GetPlayerID(), LeaderName = "Bjorn", Center = new Vector3(80f, 0f, 80f), Radius = 45f };
        theirs.Members[theirs.Leader] = "Bjorn";
        theirs.Members[me] = "Viking";
        ModData.ServerApply(theirs.Key, theirs.Serialize());
        VillageInfo.Invalidate();
        Play.Run(":wait 0.2", ":key F7", ":click Members");
        // A plan edit by someone other than the leader is refused with a message and leaves no
        // edit record.
        TownPlanView.Change(Here(), "workshop", x => x.Dx += 2f);
        Assert.Contains("only the leader can change the town plan", Play.Run(":wait 0.2"));
        Assert.Null(ModData.Get(Blueprints.EditKey("bjorn-1")));
        Assert.Contains("Bjornby", Screen());
        Assert.DoesNotContain("field: [Bjornby]", Screen());
        // Leaving removes the local player from the members.
        Play.Run(":click Leave village", ":wait 0.2");
        Assert.False(Here().IsMember(me));
    }

    [Fact]
    public void TownPlanEditsMoveTurnRemoveAndLast()
    {
        Play.Start("Alpha");
        Play.Run("devcommands", ":goto 80 80", "vd_village_found Oakvale", ":wait 0.5");
        VillageInfo v = Here();
        // No plan before the town has its ground height.
        Assert.Empty(TownPlanView.Entries(v));
        Play.Run("vd_villager_spawn 2", ":wait 3");
        Assert.NotNull(ModData.Get(VillageGround.Key(v.Id)));
        List<TownPlanView.Entry> entries = TownPlanView.Entries(v);
        // One-based row of the workshop, used in the Turn and Remove button labels.
        int nth = entries.FindIndex(e => e.Key == "workshop") + 1;
        Assert.True(nth > 0);
        // The first building listed is the home (here the hut, whose setback is searched).
        string first = entries[0].Key;
        Vector3 before = Sites(v).First(s => s.Key == first).Pos;

        Play.Run(":key F7", ":click Buildings");
        Assert.Contains("Workshop  0/", Screen());
        // ► 1 moves the first building 2 m across; the edit record reads key:0:2:0:0, and the
        // laid-out site moves 2 m, checked to two decimals.
        Play.Run(":click ► 1", ":wait 0.2");
        Assert.Equal(first + ":0:2:0:0", ModData.Get(Blueprints.EditKey(v.Id)));
        Assert.Contains("moved +2 m across", TownPlanView.Entries(v).Find(e => e.Key == first).State);
        Assert.Equal(2f, Vector3.Distance(before, Sites(v).First(s => s.Key == first).Pos), 2);

        // Turn, then Remove, on the workshop: it is marked cancelled, shown with a Put back
        // button, and left out of the laid-out sites.
        Play.Run(":click Turn " + nth, ":wait 0.2", ":click Remove " + nth, ":wait 0.2");
        TownPlanView.Entry w = TownPlanView.Entries(v).Find(e => e.Key == "workshop");
        Assert.True(w.Cancelled);
        Assert.Contains("Workshop  removed from the plan  [Put back]", Screen());
        Assert.DoesNotContain(Sites(v), s => s.Key == "workshop");
        Play.Run(":click Put back", ":wait 0.2");
        Assert.False(TownPlanView.Entries(v).Find(e => e.Key == "workshop").Cancelled);

        // The edits last after leaving and coming back.
        Play.Run(":key Escape");
        Assert.DoesNotContain("field: [", Screen());
        Play.Restart("Alpha");
        Play.Run(":goto 80 80");
        v = Here();
        // After the restart the workshop's record still holds its 90° turn.
        Assert.Contains("workshop:0:0:0:90", ModData.Get(Blueprints.EditKey(v.Id)));
        Assert.Contains("turned 90°", TownPlanView.Entries(v).Find(e => e.Key == "workshop").State);

        // The outlines' names show only while the hammer is in hand.
        Play.Run("devcommands", "vd_give Hammer", ":wait 0.1");
        Assert.DoesNotContain("Workshop", Screen());
        Play.Run(":equip Hammer", ":wait 0.1");
        Assert.Contains("Workshop", Screen());
    }

    /// <summary>The village's planned sites as the builders lay them out now.</summary>
    private static List<Blueprints.Site> Sites(VillageInfo v)
    {
        // Reads the village's target ground height, then drops the cached plans so the layout is
        // recomputed for the beds the current villagers want.
        VillageGround.Target(v, out float h);
        Blueprints.ForgetPlans();
        return Blueprints.Sites(v.Center, h, Blueprints.BedsWanted(v, ValheimDynasty.Recruitment.Wanderer.VillagersIn(v)));
    }

    [Fact]
    public void TownDutiesFollowFoodBuildWorkAndShortages()
    {
        // Verbose logging makes duty changes show in the run output.
        Play.Start("Alpha", "[1 - Client]", "VerboseLog = true");
        Play.Run("devcommands", ":goto 80 80", "vd_village_found Oakvale", ":wait 0.5");
        VillageInfo v = Here();
        // A new village with no villagers has an empty summary.
        Assert.Equal("", TownManager.SummaryOf(v));
        // Four villagers and 40 raspberries in the chest: after 10 s the plan sees ten or more
        // days of food, so nobody is put on food.
        string run = Play.Run("vd_villager_spawn 4", "vd_place piece_chest_wood", ":wait 2", "vd_village_give Raspberry 40", ":wait 10", ":key F7");
        Assert.Contains("duty ", run);
        List<VillagerCharacter> people = VillagerCharacter.All.Where(c => c != null && v.Contains(c.Home) && !c.IsWanderer).ToList();
        Assert.Equal(4, people.Count);
        Assert.Contains("Today: food for ", Screen());
        Assert.True(TownManager.PlanFor(v).FoodDays >= 10f);
        Assert.DoesNotContain(people, c => TownManager.DutyOf(c, v, out _) == Duty.Food);

        // A reported shortage sends a hand to supply it; build work gets builders; done clears both.
        TownManager.ReportShort(v.Id, new HashSet<string> { "Stone" });
        TownManager.ReportBuildWork(v.Id);
        var supplies = new List<string>();
        foreach (VillagerCharacter c in people)
            if (TownManager.DutyOf(c, v, out string item) == Duty.Supply) supplies.Add(item);
        Assert.Contains("Stone", supplies);
        Assert.Contains(people, c => TownManager.DutyOf(c, v, out _) == Duty.Build);
        TownManager.ReportBuildDone(v.Id);
        // ReportBuildDone clears build and supply duties together.
        Assert.DoesNotContain(people, c => TownManager.DutyOf(c, v, out _) is Duty.Build or Duty.Supply);

        // Emptying the chests moves hands to food at the next deal.
        Container chest = Object.FindObjectsOfType<Container>().First(c => v.Contains(c.transform.position));
        // Once the chest is emptied and 11 s pass, food falls below a day and two of the four move
        // to food.
        chest.GetInventory().RemoveAll();
        Play.Run(":wait 11");
        Assert.True(TownManager.PlanFor(v).FoodDays < 1f);
        Assert.Equal(2, people.Count(c => TownManager.DutyOf(c, v, out _) == Duty.Food));
        Assert.Contains("Today: 2 on food", Screen());

        // Fed again and built: goods lying about town get haulers.
        chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Raspberry"), 40);
        // Drops 12 wood items in a row from (70, 33, 70) inside the village. Reporting build work
        // and then its end frees hands for hauling.
        for (int i = 0; i < 12; i++) Object.Instantiate(ObjectDB.instance.GetItemPrefab("Wood"), new Vector3(70f + i, 33f, 70f), Quaternion.identity);
        Play.Run(":wait 2.5");
        TownManager.ReportBuildWork(v.Id);
        TownManager.ReportBuildDone(v.Id);
        Assert.Contains(people, c => TownManager.DutyOf(c, v, out _) == Duty.Haul);
        Assert.Contains(" hauling ", TownManager.SummaryOf(v));

        // A guard stays on guard whatever the town lacks.
        people[0].SetJob(VillagerJob.Guard);
        TownManager.ReportBuildWork(v.Id);
        Assert.Equal(Duty.Guard, TownManager.DutyOf(people[0], v, out _));

        // Leaving the world forgets the town's day.
        Play.Quit();
        Assert.Equal("", TownManager.SummaryOf(v));
    }
}
