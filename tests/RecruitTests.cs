/*
 * Drives a running game session through text commands to check wandering traders: when and where
 * they spawn, their map pins and notices, and the talk screen's trade, favour and recruitment
 * paths. It also covers camp dwellers, lost villagers, the per-player talk lock, and how a far
 * village's reported beds reach the screen. Each test starts a world with Play.Start, then passes
 * console commands and pseudo-commands such as :wait, :goto, :click and :screen to Play.Run, and
 * searches the returned text. Several tests write ZDO keys on a wanderer, or mod data, so that the
 * screen shows a chosen case. Most pass NoWanderers, so only the wanderers a test spawns exist.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Quests;
using ValheimDynasty.Recruitment;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;
using Xunit;

public class RecruitTests
{
    /// <summary>
    /// Settings section and line passed to Play.Start to switch off natural wanderer spawns, so
    /// Single and Last over VillagerCharacter.All see only the wanderers the test spawned by
    /// command.
    /// </summary>
    private static readonly string[] NoWanderers = { "[12 - Recruitment]", "EnableWanderers = false" };

    /// <summary>
    /// Invariant culture for coordinates written into :goto commands, so a decimal point never
    /// becomes a comma under another locale.
    /// </summary>
    private static readonly System.IFormatProvider Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The local player's ID, compared with the owner of a wanderer's talk lock and with the follow
    /// key.
    /// </summary>
    private static long Me => Player.m_localPlayer.GetPlayerID();

    /// <summary>
    /// CountItems matches the item's shared name token rather than the prefab name, so the token is
    /// looked up first; this throws if the prefab is unknown or has no ItemDrop.
    /// </summary>
    private static int Count(string prefab)
    {
        string token = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        return Player.m_localPlayer.GetInventory().CountItems(token);
    }

    /// <summary>The label of the first button on screen whose label matches the pattern.</summary>
    private static string Button(string pattern)
    {
        // Buttons appear on screen as labels in square brackets, so the pattern is searched inside
        // brackets and group 1 is the bare label that a test then passes to :click. The pattern is
        // spliced in as a regex: "Pay \d+ coins to join" returns, for example, "Pay 37 coins to
        // join" for whatever price is shown.
        Match m = Regex.Match(string.Join("\n", UnityEngine.Engine.Screen), @"\[(" + pattern + @")\]");
        Assert.True(m.Success, "no button " + pattern);
        return m.Groups[1].Value;
    }

    /// <summary>
    /// Single throws unless exactly one villager's talk lock belongs to the local player, so this
    /// also checks that vd_talk locked one wanderer.
    /// </summary>
    private static VillagerCharacter TalkingWith() =>
        VillagerCharacter.All.Single(v => v != null && Wanderer.TalkingTo(v) == Me);

    [Fact]
    public void WanderersComeByDayNearThePlayerWithPinAndNotice()
    {
        // Ten wanderers a day, so that one turns up within the polling loop's budget below.
        Play.Start("Alpha", "[12 - Recruitment]", "WanderersPerDay = 10");
        // None by night (from 0.76 of the day), then some once the day comes.
        ZNet.instance.SetNetTime(1800.0 * 1.76);
        Assert.DoesNotContain("A wandering trader appears", Play.Run(":wait 600"));
        string seen = "";
        // Polls one minute at a time for at most 40 game minutes, gathering output, and stops as
        // soon as the notice shows.
        for (int i = 0; i < 40 && !seen.Contains("A wandering trader appears"); i++) seen += Play.Run(":wait 60");
        Assert.Contains("A wandering trader appears", seen);
        // The named notice follows the appearance message a little later, so a few more seconds
        // are gathered before checking it.
        seen += Play.Run(":wait 3");
        Assert.Contains("a wandering trader, is passing nearby", seen);
        Assert.Contains("pin: Wandering trader: ", Play.Run(":screen"));
        // The dev command spawns three at once, and its reply carries the count and the hint on
        // how to talk.
        string near = Play.Run("devcommands", "vd_wanderer_spawn 3 10", ":wait 2");
        Assert.Contains("3 wandering trader(s) appeared", near);
        Assert.Contains("and press E to talk, trade or recruit.", near);

        // Only dry Meadows or Black Forest ground away from villages.
        Play.Run(":goto 60 60", "vd_village_found Spot");
        Assert.False(WandererSpawner.GoodSpot(new Vector3(60f, 0f, 60f)));
        Assert.True(WandererSpawner.GoodSpot(new Vector3(-700f, 0f, 0f)));
        Assert.False(WandererSpawner.GoodSpot(new Vector3(-1200f, 0f, 0f)));
        // Samples 72 points, one every 5 degrees on a 70 m circle round the origin, and takes the
        // lowest ground, which the test expects to be wet; a spot there must fail.
        Vector3 pond = Enumerable.Range(0, 72).Select(a => Quaternion.Euler(0f, a * 5f, 0f) * new Vector3(0f, 0f, 70f))
            .OrderBy(p => ZoneSystem.instance.GetGroundHeight(p)).First();
        Assert.False(WandererSpawner.GoodSpot(pond));
    }

    [Fact]
    public void AWandererIsAnnouncedByItsOwnNameThoughThePinsRunOnTheFrameItSpawns()
    {
        // Issue 11: as a natural spawn in the same frame as the pins' pass, before the wanderer's Start names it.
        Play.Start("Alpha", NoWanderers);
        // Spawns through the spawner's own call, the path that natural spawns take, instead of
        // through the dev command.
        VillagerCharacter w = WandererSpawner.Spawn(Player.m_localPlayer.transform.position, 55f, 85f);
        // WandererPins spaces out its passes with the private static _next time. Setting it to
        // zero by reflection makes each Tick below run a full pass at once, and renaming that
        // field breaks this test.
        var next = typeof(WandererPins).GetField("_next", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        next.SetValue(null, 0f);
        WandererPins.Tick();
        // The notice must carry the wanderer's real name, and the camp-found message must come
        // too, although the pass ran before the wanderer was named.
        string seen = Play.Run(":wait 3");
        Assert.Contains(w.VillagerName + ", a wandering trader, is passing nearby", seen);
        Assert.Contains("You found ", seen);

        // A pass while the player is gone (dead, not yet back) keeps the pins: none doubled, no camp found again.
        Player me = Player.m_localPlayer;
        // Clearing m_localPlayer acts like a dead player who has not yet respawned; it is put back
        // at once so that the later passes find the player.
        Player.m_localPlayer = null;
        next.SetValue(null, 0f);
        WandererPins.Tick();
        Player.m_localPlayer = me;
        next.SetValue(null, 0f);
        // A second full pass with the player back must neither add a second pin for the wanderer
        // nor announce again a camp already found.
        WandererPins.Tick();
        string screen = Play.Run(":wait 0.1", ":screen");
        Assert.DoesNotContain("You found ", screen);
        // A doubled pin would match this pattern twice.
        Assert.Single(Regex.Matches(screen, "pin: Wandering trader: " + w.VillagerName));
        string[] camps = Regex.Matches(screen, "pin: Camp: .*").Select(m => m.Value).ToArray();
        Assert.NotEmpty(camps);
        // Every camp pin line must be distinct, so no camp is pinned twice.
        Assert.Equal(camps.Distinct(), camps);
    }

    [Fact]
    public void TalkToAWandererTradeDoTheFavourAndRecruit()
    {
        Play.Start("Alpha", NoWanderers);
        // Founds Testby at (200, 0), steps 5 m away, spawns two wanderers, and gives the coins,
        // wood and meat that the trade and the favour below spend.
        Play.Run("devcommands", ":goto 200 0", "vd_village_found Testby", ":goto 195 0", "vd_wanderer_spawn 2 5",
            "vd_give Coins 200", "vd_give Wood 20", "vd_give RawMeat 1");
        foreach (VillagerCharacter w in VillagerCharacter.All.Where(Wanderer.Is))
        {
            // Fixes each wanderer's favour and stock in its ZDO so the buttons are known: a favour
            // of 20 Wood, and goods as item:count:price, here 2 Honey at 5 coins.
            w.Zdo.Set(Wanderer.KFavor, "Wood:20");
            w.Zdo.Set(Wanderer.KGoods, "Honey:2:5");
        }
        Play.Run("vd_talk");
        VillagerCharacter a = TalkingWith();
        // After the two questions the screen must show Wary at standing 3, short of the 25 that
        // trust needs.
        string s = Play.Run(":click \"Tell me about yourself.\"", ":click \"Tell me about yourself.\"", ":wait 0.1", ":screen");
        Assert.Contains("they think you're Wary (3)", s);
        Assert.Contains("[needed] They trust you (standing 3 / 25)", s);

        // Sells the one RawMeat for 2 coins and buys one Honey for 5: 200 + 2 − 5 = 197 coins, and
        // the stock string drops from Honey:2:5 to Honey:1:5.
        Play.Run(":click Sell 1 for 2 1", ":click Buy 1 for 5 1");
        Assert.Equal(197, Count("Coins"));
        Assert.Equal(0, Count("RawMeat"));
        Assert.Equal(1, Count("Honey"));
        Assert.Equal("Honey:1:5", a.Zdo.GetString(Wanderer.KGoods, ""));

        // The favour button's label goes on past the count, so it is found on the current screen
        // by pattern; [^\]]+ stops at the closing bracket.
        Play.Run(":screen", ":click " + Button("Give 20 [^\\]]+"));
        s = Play.Run(":wait 0.1", ":screen");
        // Handing over all 20 Wood completes the favour and turns trust from needed to met.
        Assert.Contains("You've already helped me", s);
        Assert.Contains("[ok] They trust you", s);
        Assert.Equal(0, Count("Wood"));
        // Joining by trust clears the wanderer flag, closes the screen and gives the new villager
        // the job the wanderer preferred.
        Assert.Contains("joins Testby!", Play.Run(":click Ask them to join"));
        Assert.False(Wanderer.Is(a));
        Assert.False(TalkScreen.IsOpen);
        Assert.Equal(Wanderer.PreferredJob(a), a.Job);

        // The other one doesn't know you: it joins for coins.
        VillagerCharacter b = VillagerCharacter.All.Single(Wanderer.Is);
        // Standing 1 m from b makes vd_talk pick it rather than a.
        Play.Run(":goto " + (b.transform.position.x + 1f).ToString(Inv) + " " + b.transform.position.z.ToString(Inv), "vd_talk", ":screen");
        Assert.Same(b, TalkingWith());
        Assert.NotSame(a, b);
        // The price differs between wanderers, so the label is read off the screen and the coin
        // check uses Wanderer.Price(b).
        string pay = Button(@"Pay \d+ coins to join");
        Assert.Contains("joins Testby!", Play.Run(":click " + pay));
        Assert.Equal(197 - Wanderer.Price(b), Count("Coins"));
        Assert.False(Wanderer.Is(b));
    }

    [Fact]
    public void TalkToSettledCampAndLostVillagers()
    {
        Play.Start("Alpha", NoWanderers);
        Play.Run("devcommands", ":goto 200 0", "vd_village_found Testby", "vd_villager_spawn 1", ":use");
        // A settled villager's screen shows its kind, happiness and what the village needs, and
        // Goodbye closes it.
        string s = Play.Run(":screen", ":click Goodbye");
        Assert.Contains("Villager · ", s);
        Assert.Contains("happiness 60%", s);
        Assert.Contains("What the village needs", s);

        // A camp dweller: news, chat (standing once a day) and joining for coins.
        Match m = Regex.Match(Play.Run("vd_camps"), @"^  (\d+)\. (\S+) \(Camp", RegexOptions.Multiline);
        Play.Run("vd_camp_goto " + m.Groups[1].Value, ":wait 10", "vd_give Coins 200", "vd_talk");
        CampInfo camp = CampInfo.All().First(c => c.Name == m.Groups[2].Value);
        // The population is read before joining, so that the drop by one can be checked.
        int people = camp.People;
        s = Play.Run(":click \"How is the camp doing?\"", ":click \"Tell me about yourself.\"", ":screen");
        Assert.Contains("Lives in " + camp.Name, s);
        Assert.Contains("There are " + people + " of us", s);
        Assert.Contains("I've lived at " + camp.Name, Play.Run(":wait 0.1", ":screen"));
        // Standing is kept per camp and per player; after the two questions it must be 2.
        Assert.Equal(2f, CampInfo.Rep(camp.Id, Me));
        Assert.Contains(" leaves " + camp.Name + " to join Testby!", Play.Run(":click " + Button(@"Pay \d+ coins to join")));
        Assert.Equal(people - 1, CampInfo.ById(camp.Id).People);
        Assert.False(TalkScreen.IsOpen);

        // A lost villager follows only someone holding the job. Camps post jobs by chance: a press fills their boards.
        // The job is another camp's: one from this camp would count its lost villager home at once.
        Play.Run("vd_quests post");
        // GiverKind 'c' picks a job posted by a camp. First throws if no other camp has an open
        // job.
        QuestInfo q = QuestInfo.All().First(x => x.GiverKind == 'c' && x.State == QuestState.Open && x.GiverId != camp.Id);
        Play.Run("vd_wanderer_spawn 1 4");
        VillagerCharacter lost = VillagerCharacter.All.Last(Wanderer.Is);
        // Writing the quest ID under KLost on the spawned wanderer makes it that quest's lost
        // villager.
        lost.Zdo.Set(QuestWorld.KLost, q.Id);
        // Beside it, so that vd_talk picks it rather than a camp dweller standing nearer.
        string beside = ":goto " + (lost.transform.position.x + 1f).ToString(Inv) + " " + lost.transform.position.z.ToString(Inv);
        s = Play.Run(beside, "vd_talk", ":screen");
        Assert.Contains("Lost villager from " + q.GiverName, s);
        Assert.Contains("Take the job at " + q.GiverName + " first", s);
        // The lost villager offers to follow only once the job is held, so the job is accepted
        // directly before clicking.
        QuestNet.Accept(q.Id, false);
        Play.Run(":wait 1", ":click \"Follow me home.\"");
        // Following stores the player's ID under KFollow; "Wait here." sets it back to 0.
        Assert.Equal(Me, lost.Zdo.GetLong(QuestWorld.KFollow, 0));
        Assert.False(TalkScreen.IsOpen);
        // Recomputed because the follower has moved since the first talk.
        beside = ":goto " + (lost.transform.position.x + 1f).ToString(Inv) + " " + lost.transform.position.z.ToString(Inv);
        Play.Run(beside, "vd_talk", ":click \"Wait here.\"");
        Assert.Equal(0L, lost.Zdo.GetLong(QuestWorld.KFollow, 0));
    }

    [Fact]
    public void TalkLockEscapeGoodbyeAndWalkingAway()
    {
        Play.Start("Alpha", NoWanderers);
        Play.Run("devcommands", "vd_wanderer_spawn 1 3");
        VillagerCharacter w = VillagerCharacter.All.Single(Wanderer.Is);
        // A lock held for another player ID makes the wanderer busy both through vd_talk and when
        // used directly.
        Assert.True(Wanderer.TryLockTalk(w, 4242));
        Assert.Contains("Busy talking to someone", Play.Run("vd_talk", ":screen"));
        Assert.Contains("is busy talking to someone else", Play.Run(":use"));
        Assert.False(TalkScreen.IsOpen);

        // The other's lock lapses after 20 s; ours is kept while the screen stays open.
        Play.Run(":wait 21", "vd_talk", ":wait 25");
        Assert.True(TalkScreen.IsOpen);
        Assert.Equal(Me, Wanderer.TalkingTo(w));
        // While we hold the lock, the other ID can neither take it nor release it.
        Assert.False(Wanderer.TryLockTalk(w, 4242));
        Wanderer.Unlock(w, 4242);
        Assert.Equal(Me, Wanderer.TalkingTo(w));

        // Escape, Goodbye and walking 20 m away each close the screen and set the lock back to 0.
        Play.Run(":key Escape");
        Assert.False(TalkScreen.IsOpen);
        Assert.Equal(0L, Wanderer.TalkingTo(w));
        Play.Run("vd_talk", ":click Goodbye");
        Assert.False(TalkScreen.IsOpen);
        Play.Run("vd_talk");
        Vector3 p = Player.m_localPlayer.transform.position;
        Play.Run(":goto " + (p.x + 20f).ToString(Inv) + " " + p.z.ToString(Inv));
        Assert.False(TalkScreen.IsOpen);
        Assert.Equal(0L, Wanderer.TalkingTo(w));
    }

    [Fact]
    public void AFarVillagesReportedBedsAndPeopleReachTheTalkScreen()
    {
        Play.Start("Alpha", NoWanderers);
        // The village reports its beds every 30 s from a scan up to 5 s old: in 37 s one report sees the new beds.
        Play.Run("devcommands", ":goto 200 0", "vd_village_found Testby", "vd_villager_spawn 1",
            "vd_place bed 3 0", "vd_place bed 3 3", "vd_place bed 3 -3", ":wait 37", ":goto 0 0");
        // At the origin the village is not loaded, so the counts come from its report: three beds
        // and one villager leave two free.
        VillageInfo village = VillageInfo.All().Single();
        Assert.False(Wanderer.Loaded(village));
        Assert.Equal(2, Wanderer.FreeBeds(village));
        Assert.Equal(1, Wanderer.VillagersIn(village));
        string s = Play.Run("vd_wanderer_spawn 1 5", "vd_talk", ":screen");
        Assert.Contains("[ok] Room in the village (1/", s);
        Assert.DoesNotContain("No free bed yet", s);

        // Overwriting the report under vstats.<id> changes FreeBeds at once, which shows that it
        // reads the stored figures rather than a scan.
        ModData.Set("vstats." + village.Id, "5|6");
        Assert.Equal(0, Wanderer.FreeBeds(village));
    }
}
