/*
 * Tests camp jobs and village taxes, partly by playing the game through Play and partly by calling
 * the server's handlers directly. Board replaces the posted jobs by writing records under
 * QuestInfo.KeyPrefix straight into ModData with ServerApply. Ask hands a request to
 * QuestNet.ServerHandle as if a given player had sent it, collecting the text replies in order.
 * After any direct write, the matching QuestInfo, CampInfo or VillageInfo cache is invalidated so
 * that later reads see it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Villages;
using Xunit;

public class QuestTests
{
    private static long Me => Player.m_localPlayer.GetPlayerID();
    /// <summary>
    /// Counts coins in the local player's inventory; the tests compare it with the rewards paid.
    /// </summary>
    private static int Coins => Player.m_localPlayer.GetInventory().CountItems("$item_coins");

    private static CampInfo FriendlyCamp()
    {
        CampInfo.Invalidate();
        // The friendly camp with people that lies nearest the world origin. First throws if there
        // is none.
        return CampInfo.All().Where(c => !c.Hostile && c.People > 0).OrderBy(c => c.Center.magnitude).First();
    }

    /// <summary>Clears every posted job and posts these instead, as the host would.</summary>
    private static void Board(params QuestInfo[] jobs)
    {
        // The keys are copied first, since each ServerApply with null removes one of them from the
        // collection being read.
        foreach (string key in ModData.Keys().Where(k => k.StartsWith(QuestInfo.KeyPrefix)).ToList()) ModData.ServerApply(key, null);
        foreach (QuestInfo q in jobs) ModData.ServerApply(q.Key, q.Serialize());
        // Without this, the cached job list would still show the old board.
        QuestInfo.Invalidate();
    }

    private static QuestInfo Job(string id, CampInfo c, QuestType type, string item, int count, int coins)
    {
        // Every job gives 4 reputation, is posted today and expires four days later.
        return new QuestInfo { Id = id, GiverId = c.Id, Type = type, Item = item, Count = count, Coins = coins, Rep = 4f,
            Posted = GameCalendar.Day, Expires = GameCalendar.Day + 4, State = QuestState.Open };
    }

    private static List<string> Ask(long who, VillageNet.Action action, string id, System.Action<ZPackage> write = null)
    {
        var pkg = new ZPackage();
        write?.Invoke(pkg);
        // Rewound so the handler reads the payload from its start.
        pkg.SetPos(0);
        var replies = new List<string>();
        QuestNet.ServerHandle(who, action, id, pkg, replies.Add);
        return replies;
    }

    private static string Until(string done, int tries, params string[] lines)
    {
        string all = "";
        // Runs the lines again until the text appears or the tries run out. It returns all the
        // output without asserting anything.
        for (int i = 0; i < tries && !all.Contains(done); i++) all += Play.Run(lines);
        return all;
    }

    [Fact]
    public void CampJobsAreTakenDoneAndPaidThroughTheTalkScreenAndJobWindow()
    {
        Play.Start("Quests");
        Play.Run("devcommands");
        CampInfo camp = FriendlyCamp();
        Vector3 spot = camp.Center + new Vector3(40f, 0f, 0f);
        QuestInfo rescue = Job("0-c", camp, QuestType.Rescue, "", 1, 30);
        rescue.Target = spot;
        Board(Job("0-a", camp, QuestType.Deliver, "Resin", 5, 14), Job("0-b", camp, QuestType.Hunt, "Neck", 1, 5), rescue);

        // Stands 18 units south of the camp centre and waits ten seconds before talking.
        string talk = Play.Run($":goto {camp.Center.x:0} {camp.Center.z - 18f:0}", ":wait 10", "vd_talk", ":screen");
        Assert.Contains("Bring Resin ×5 to " + camp.Name, talk);
        Assert.Contains("Hunt 1 Neck for " + camp.Name, talk);
        // The three clicks take the three jobs, the last one as a shared job.
        string took = Play.Run(":click Take it", ":click Take it", ":click Take it (shared)", ":click Goodbye");
        Assert.Contains("job taken: Bring Resin", took);
        Assert.Contains("job taken (shared: friends can join from the job list, F6): Find a lost villager", took);

        string window = Play.Run("vd_give Resin 7", ":key F6", ":screen");
        Assert.Contains("Your jobs (3 / 3)", window);
        Assert.Contains("[Hand over 5]", window);
        // 7 resin were given and 5 handed over for the first job, so 2 are left.
        string handed = Play.Run(":click Hand over 5 1");
        Assert.Contains("job done: Bring Resin ×5", handed);
        Assert.Equal(2, Player.m_localPlayer.GetInventory().CountItems("$item_resin"));

        // Out of the camp people's reach, so that none of them kills the Neck first.
        Play.Run(":click Close", "vd_give AxeBronze", ":equip AxeBronze", $":goto {camp.Center.x:0} {camp.Center.z - 70f:0}", "vd_spawn_at Neck 1.5 0");
        // Attacks up to six times, a second apart, until the hunt is done.
        Assert.Contains("Job done: Hunt 1 Neck", Until("Job done", 6, ":attack", ":wait 1"));

        // The lost villager waits at the spot, follows the player home and is counted there.
        int people = camp.People;
        string found = Play.Run($":goto {spot.x:0} {spot.z:0}", ":wait 3", ":screen");
        Assert.Contains("Lost villager", found);
        Assert.Contains("pin: Lost villager last seen", found);
        Assert.Contains("Follow me home", Play.Run("vd_talk", ":screen"));
        Assert.Contains("is following you", Play.Run(":click \"Follow me home.\""));
        string home = Until("is home at", 10, $":goto {camp.Center.x:0} {camp.Center.z:0}", ":wait 3");
        Assert.Contains("the lost villager is home", home);
        CampInfo.Invalidate();
        // The cache is cleared first so the camp's count is read again; the returned villager
        // raises it by one.
        Assert.Equal(people + 1, CampInfo.ById(camp.Id).People);

        string pins = Play.Run(":key F6", ":wait 3", ":screen");
        Assert.Contains("pin: Job: collect reward", pins);
        // Three rewards make 14 + 5 + 30 = 49 coins. Three jobs at 4 reputation each give at least
        // 12.
        string paid = Play.Run(":click Collect reward", ":click Collect reward", ":click Collect reward", ":wait 1", ":screen");
        Assert.Contains("Reward: 14 coins", paid);
        Assert.Contains("Reward: 30 coins", paid);
        Assert.Equal(49, Coins);
        Assert.Contains("No jobs yet", paid);
        Assert.True(CampInfo.Rep(camp.Id, Me) >= 12f);
        Play.Run(":click Close");
    }

    [Fact]
    public void JobsArePostedDailyAndFailOrExpireWhenTheirDaysRunOut()
    {
        string start = Play.Start("Quests");
        Play.Run("devcommands");
        // Each free place on a camp's board is filled by chance each day, so the first posting may take a day or two.
        for (int i = 0; i < 5 && !start.Contains("posted a job"); i++) start += Play.Run("vd_skipdays 1", ":wait 1");
        Assert.Contains("posted a job", start);
        Assert.Contains("[Open]", Play.Run("vd_quests"));
        CampInfo camp = FriendlyCamp();
        QuestInfo taken = Job("0-a", camp, QuestType.Deliver, "Resin", 5, 14);
        string open = "0-b";
        Board(taken, Job(open, camp, QuestType.Hunt, "Boar", 3, 15));
        Assert.Contains("job taken", Ask(Me, VillageNet.Action.QuestAccept, taken.Id, p => p.Write(false))[0]);

        // Both jobs expire four days after today, so five days later both are past it. The taken
        // job fails, and the open one is removed from the board.
        string later = Play.Run("vd_skipdays 5", ":wait 1", "vd_quests", ":key F6", ":screen");
        Assert.Contains("Job ran out of time: " + taken.Title, later);
        Assert.Contains(taken.Id + " [Failed]", later);
        Assert.Null(QuestInfo.ById(open));
        Assert.DoesNotContain(QuestInfo.All(), q => q.State == QuestState.Open && q.Expires < GameCalendar.Day);
        // The failed job no longer counts toward the player's three.
        Assert.Contains("Your jobs (0 / 3)", later);
        Assert.Contains("posted a job", later);

        // After two more days the failed job is removed too. vd_quests post then posts new jobs at
        // once.
        Play.Run("vd_skipdays 2", ":wait 1");
        Assert.Null(QuestInfo.ById(taken.Id));
        Assert.Contains("new jobs posted", Play.Run("vd_quests post"));

        // The host's shortcut finishes the job; the reward is claimed by id.
        QuestInfo next = QuestInfo.All().First(q => q.State == QuestState.Open && q.GiverKind == 'c');
        Ask(Me, VillageNet.Action.QuestAccept, next.Id, p => p.Write(false));
        Assert.Contains("1 job(s) marked done", Play.Run("vd_quest_finish"));
        Assert.Contains($"Reward: {next.Coins} coins", Play.Run("vd_quests claim " + next.Id, ":wait 1"));
        Assert.Equal(next.Coins, Coins);
        Play.Run(":click Close");
    }

    [Fact]
    public void NoCampHoldsTwoFightJobsOfOneKind()
    {
        // Issue 11: a job posted a moment before counts in the same posting pass. Emptied boards fill every slot at once.
        Play.Start("Quests");
        Play.Run("devcommands", "vd_camp_days 20");
        for (int day = 0; day < 20; day++)
        {
            Board();
            Play.Run("vd_skipdays 1", ":wait 1", "vd_quests post", ":wait 1");
            // Only open or active Rescue and Bandits jobs are grouped, keyed by camp id joined to
            // the type. No group may hold two.
            Assert.DoesNotContain(QuestInfo.All().Where(q => (q.State == QuestState.Open || q.State == QuestState.Active) &&
                (q.Type == QuestType.Rescue || q.Type == QuestType.Bandits)).GroupBy(q => q.GiverId + q.Type), g => g.Count() > 1);
        }
    }

    [Fact]
    public void JobRequestsFollowTheRulesForTakingJoiningDeliveringClaimingAndKills()
    {
        Play.Start("Quests");
        Play.Run("devcommands", ":player Bob 5 5");
        long bob = Player.GetAllPlayers().First(p => p != Player.m_localPlayer).GetPlayerID();
        CampInfo camp = FriendlyCamp();
        QuestInfo bandits = Job("0-e", camp, QuestType.Bandits, "", 2, 45);
        bandits.Target = new Vector3(500f, 0f, 500f);
        Board(Job("0-a", camp, QuestType.Deliver, "Flint", 4, 10), Job("0-b", camp, QuestType.Hunt, "Deer", 2, 10),
            Job("0-c", camp, QuestType.Hunt, "Boar", 2, 10), Job("0-d", camp, QuestType.Deliver, "Resin", 4, 10), bandits);

        // The false written here asks to take a job alone. Bob takes 0-a with true, as a shared
        // job.
        System.Action<ZPackage> alone = p => p.Write(false);
        Assert.Contains("job taken", Ask(bob, VillageNet.Action.QuestAccept, "0-a", p => p.Write(true))[0]);
        Assert.Contains("someone already took", Ask(Me, VillageNet.Action.QuestAccept, "0-a", alone)[0]);
        Assert.Contains("that job is gone", Ask(Me, VillageNet.Action.QuestAccept, "nope", alone)[0]);
        Ask(Me, VillageNet.Action.QuestAccept, "0-b", alone);
        Ask(Me, VillageNet.Action.QuestAccept, "0-e", alone);
        // The player took 0-b alone, so Bob can't join it.
        Assert.Contains("isn't open to join", Ask(bob, VillageNet.Action.QuestJoin, "0-b")[0]);

        // Bob's shared job is offered in the player's job window.
        string window = Play.Run(":key F6", ":screen");
        Assert.Contains("Shared jobs you can join", window);
        // Joining Bob's shared 0-a gives the player a third job beside 0-b and 0-e, so a fourth is
        // refused.
        Assert.Contains("you joined: Bring Flint", Play.Run(":click Join"));
        Assert.Contains("you already have 3 jobs", Ask(Me, VillageNet.Action.QuestAccept, "0-c", alone)[0]);

        // Goods for a job you don't hold come back; a delivery beyond the count is returned.
        Assert.StartsWith(QuestNet.GivePrefix + "Resin|3|", Ask(Me, VillageNet.Action.QuestDeliver, "0-d", p => p.Write(3))[0]);
        // 6 are delivered to a job needing 4. The 2 extra are returned first, then the job is
        // done.
        List<string> over = Ask(Me, VillageNet.Action.QuestDeliver, "0-a", p => p.Write(6));
        Assert.StartsWith(QuestNet.GivePrefix + "Flint|2|", over[0]);
        Assert.Contains("job done", over[1]);
        Assert.Contains("isn't finished", Ask(Me, VillageNet.Action.QuestClaim, "0-b")[0]);
        // The reward comes back as a give reply of 10 coins, and only once.
        Assert.StartsWith(QuestNet.GivePrefix + "Coins|10|", Ask(Me, VillageNet.Action.QuestClaim, "0-a")[0]);
        Assert.Contains("already been paid", Ask(Me, VillageNet.Action.QuestClaim, "0-a")[0]);

        // Kills: the right creature for a hunt; bandits only near their camp.
        QuestSim.CreditKill("Boar", Vector3.zero, Me);
        QuestSim.CreditKill("Deer", Vector3.zero, Me);
        QuestSim.CreditKill("VD_Bandit", Vector3.zero, Me);
        QuestSim.CreditKill("VD_Bandit", new Vector3(450f, 0f, 520f), Me);
        Assert.Equal(1, QuestInfo.ById("0-b").Progress);
        Assert.Equal(1, QuestInfo.ById("0-e").Progress);

        // The last player to drop a job puts it back on the board.
        Assert.Contains("you dropped: Hunt 2 Deer", Play.Run(":wait 1", ":click Drop job 1"));
        QuestInfo back = QuestInfo.ById("0-b");
        Assert.Equal(QuestState.Open, back.State);
        Assert.Empty(back.Players);
        Play.Run(":click Close");
    }

    [Fact]
    public void VillagesPayTaxesIntoATreasuryThatTheLeaderRunsAndStorageMembersEmpty()
    {
        Play.Start("Quests");
        Play.Run("devcommands");
        Assert.Contains("you're not in a village", Play.Run("vd_tax"));
        // Founds a village at (60, 60) with three villagers, then waits 31 seconds for a tax
        // payment.
        Play.Run(":goto 60 60", "vd_village_found Taxby", "vd_villager_spawn 3", ":wait 31");
        string tax = Play.Run("vd_tax");
        Assert.Matches("Taxby paid [1-9][0-9]* coins in taxes", tax);
        VillageInfo v = VillageInfo.All().First();
        int treasury = QuestNet.TreasuryOf(v.Id);
        Assert.True(treasury > 0);

        string screen = Play.Run(":key F7", ":screen");
        Assert.Contains($"Treasury: {treasury} coins", screen);
        Assert.Contains("taxes in Taxby are now heavy", Play.Run(":click Heavy"));
        // Takes the whole treasury, so the player's coins equal it.
        Assert.Contains($"Took {treasury} coins from the treasury", Play.Run(":click Take coins"));
        Assert.Equal(treasury, Coins);
        // F7 closes the village window before the ten-day skip.
        Assert.Contains("Taxes: 3 villagers of Taxby paid", Play.Run(":key F7", "vd_skipdays 10", ":wait 1"));

        // Others: a stranger and a member without the Storage permission are refused.
        Play.Run(":player Bob 62 62");
        long bob = Player.GetAllPlayers().First(p => p != Player.m_localPlayer).GetPlayerID();
        // Asks for 999 coins, more than the treasury holds.
        System.Action<ZPackage> all = p => p.Write(999);
        Assert.Contains("aren't allowed", Ask(bob, VillageNet.Action.TreasuryTake, v.Id, all)[0]);
        // Made a member by a direct write, Bob is still refused without the Storage permission and
        // can't change the rate.
        v.Members[bob] = "Bob";
        ModData.ServerApply(v.Key, v.Serialize());
        VillageInfo.Invalidate();
        Assert.Contains("aren't allowed", Ask(bob, VillageNet.Action.TreasuryTake, v.Id, all)[0]);
        Assert.Contains("only the leader", Ask(bob, VillageNet.Action.SetTaxRate, v.Id, p => p.Write(0))[0]);
        v = VillageInfo.ById(v.Id);
        // Granting Storage to all members lets Bob take what is left, capped at the treasury's
        // amount. A second take then finds it empty.
        v.MemberPerms |= VillagePerm.Storage;
        ModData.ServerApply(v.Key, v.Serialize());
        VillageInfo.Invalidate();
        int left = QuestNet.TreasuryOf(v.Id);
        Assert.StartsWith(QuestNet.GivePrefix + "Coins|" + left + "|", Ask(bob, VillageNet.Action.TreasuryTake, v.Id, all)[0]);
        Assert.Contains("treasury is empty", Ask(bob, VillageNet.Action.TreasuryTake, v.Id, all)[0]);

        // No tax at rate None.
        Ask(Me, VillageNet.Action.SetTaxRate, v.Id, p => p.Write(0));
        Assert.Equal(0, QuestSim.CollectTax(v));
    }
}
