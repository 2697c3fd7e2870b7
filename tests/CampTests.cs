using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimDynasty.Camps;
using ValheimDynasty.Core;
using ValheimDynasty.Villagers;
using ValheimDynasty.Villages;
using Xunit;

/// <summary>
/// Camps (JOBS 32-35): generation and daily life, camp life near the player with raids and
/// bandits, trade and standing, and the war with its fall into ruins and return of settlers.
/// Camp names and which camps are bandits follow the world name's hash, so each test finds its
/// camp from vd_camps. Each test has its own world name: the plug-in keeps its data folder for
/// the whole process.
/// </summary>
public class CampTests
{
    private static CampInfo _camp;

    /// <summary>Goes (vd_camp_goto) to the nearest camp vd_camps lists as friendly and waits for it to come alive.</summary>
    private static string GoToFriendlyCamp()
    {
        string list = Play.Run("vd_camps");
        Match m = Regex.Matches(list, @"^  (\d+)\. (\S+) \((\w+)\)", RegexOptions.Multiline).First(x => x.Groups[3].Value != "bandits");
        string run = Play.Run("vd_camp_goto " + m.Groups[1].Value, ":wait 10");
        _camp = Camp(m.Groups[2].Value);
        return run;
    }

    private static CampInfo Camp(string name)
    {
        CampInfo.Invalidate();
        return CampInfo.All().First(c => c.Name == name);
    }

    private static float Rep(CampInfo c) => CampInfo.Rep(c.Id, Player.m_localPlayer.GetPlayerID());

    private static int Tagged<T>(CampInfo c) where T : Component =>
        Object.FindObjectsOfType<T>().Count(x => CampMaterializer.CampOf(x) == c.Id);

    private static int Bandits(CampInfo c) =>
        Character.GetAllCharacters().Count(x => !x.IsDead() && x.m_name == "Bandit" && CampMaterializer.CampOf(x) == c.Id);

    /// <summary>Stands 1.5 m outside the camp's chest, away from its people.</summary>
    private static void BesideChest(CampInfo c)
    {
        Container chest = Object.FindObjectsOfType<Container>().First(x => CampMaterializer.CampOf(x) == c.Id);
        Vector3 away = chest.transform.position - c.Center;
        away.y = 0f;
        Vector3 p = chest.transform.position + away.normalized * 1.5f;
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0.##} {1:0.##}", p.x, p.z));
    }

    [Fact]
    public void CampsAreGeneratedOnceGrowStarveAndTurnToBandits()
    {
        string start = Play.Start("CampGen");
        int placed = int.Parse(Regex.Match(start, @"Camps: placed (\d+) camp\(s\)").Groups[1].Value);
        Assert.True(placed > 0);
        string names = string.Join(",", CampInfo.All().Select(c => c.Name).OrderBy(n => n));
        Play.Restart("CampGen");
        Assert.DoesNotContain("Camps: placed", Play.Run("devcommands", "vd_camps"));
        Assert.Equal(names, string.Join(",", CampInfo.All().Select(c => c.Name).OrderBy(n => n)));

        // Bandits sent on a camp far from the player loot its stores two days on.
        string raid = Play.Run("vd_camp_raid", "vd_skipdays 2");
        string target = Regex.Match(raid, @"bandits are heading for (\S+)\.").Groups[1].Value;
        Assert.Matches($@"Bandits( from \S+)? raided {target}: stores looted", raid);

        string days = Play.Run("vd_camp_days 10");
        Assert.Contains("camps lived 10 more day(s)", days);
        Assert.Matches(@"Camp \S+ grew into a (Camp|Settlement|Hamlet)", days);

        // One person and no food at a tenth of the growth speed: starves out, and bandits move in.
        CampInfo poor = CampInfo.All().First(c => !c.Hostile);
        poor.People = 1;
        poor.Food = 0f;
        Play.Run("vd_data_set " + poor.Key + " " + poor.Serialize());
        CampConfig.GrowthSpeed.Value = 0.1f;
        string starve = Play.Run("vd_camp_days 1", "vd_camps");
        Assert.Contains($"Camp {poor.Name} is starving; down to 0.", starve);
        Assert.Contains($"Camp {poor.Name} collapsed and bandits moved in.", starve);
        Assert.Contains($"{poor.Name} (bandits): 3 people", starve);

        string more = Play.Run("vd_camp_goto 99", "vd_camp_rep -20", "vd_camps_regen", "vd_camps");
        Assert.Contains("no such camp", more);
        Assert.Matches(@"standing with \S+ -20", more);
        Assert.Contains($"placed {placed} camp(s)", more);
        Assert.DoesNotContain($"{poor.Name} (bandits): 3 people", more.Substring(more.IndexOf("> vd_camps\n")));
    }

    [Fact]
    public void CampLifeNearThePlayerRaidsAndBandits()
    {
        Play.Start("CampLife", "[13 - Camps]", "RaidChancePerDay = 1");
        Play.Run("devcommands");
        string arrive = GoToFriendlyCamp();
        CampInfo camp = _camp;
        Assert.Contains($"Camp {camp.Title}: marked in the world.", arrive);
        Assert.Contains($"Camp {camp.Title}: stores delivered", arrive);
        Assert.Contains($"a villager is home ({camp.People}/{camp.People})", arrive);
        Assert.Equal(1, Tagged<VillageTotem>(camp));
        Assert.Equal(1, Tagged<Container>(camp));
        Assert.Equal(camp.People, VillagerCharacter.All.Count(v => v != null && v.CampId == camp.Id));

        // Bandits head for this camp and come when the player is near; killing them earns standing.
        // Looked at once they have come and taken up their weapons, before the camp's people (or they and the player) have fought.
        string raid = Play.Run("vd_camp_raid");
        for (int i = 0; i < 30 && !raid.Contains(" are attacking "); i++) raid += Play.Run(":wait 0.1");
        raid += Play.Run(":wait 0.5", "vd_bandits");
        Assert.Contains("bandits are heading for " + camp.Name, raid);
        Assert.Matches($@"Bandits( from \S+)? are attacking {camp.Name}! Help them!", raid);
        Assert.Matches(@"Bandit: health 60/60, (Club|AxeStone|KnifeFlint|SpearFlint),", raid);
        Character bandit = Character.GetAllCharacters().First(c => c.m_name == "Bandit");
        Assert.NotEqual("", bandit.GetComponent<ZNetView>().GetZDO().GetString("vdyn_hair", ""));
        Assert.Contains(camp.Name + " is grateful (+6 standing)", Play.Run("vd_kill_bandits"));
        Assert.True(Rep(camp) >= 6f);

        // A raid from nowhere near the camp: bandits killed within 35 m of it still count.
        string stray = Play.Run("vd_raid 2 4", "vd_kill_bandits");
        Assert.Contains("2 bandits are coming from 4 m away", stray);
        Assert.Contains(camp.Name + " is grateful (+4 standing)", stray);

        // A bandit camp keeps its bandits and a fire; bandit camps raid a village in range.
        // A player the raiders killed respawns first, so the respawn does not carry them off mid-watch.
        for (int i = 0; i < 24 && Player.m_localPlayer.IsDead(); i++) Play.Run(":wait 0.5");
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0} {1:0}", camp.Center.x + 150f, camp.Center.z));
        Play.Run("vd_village_found Raidby", "vd_camp_war", ":wait 3");
        Assert.True(Camp(camp.Name).Hostile);
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0} {1:0}", camp.Center.x, camp.Center.z - 18f));
        for (int i = 0; i < 16 && Bandits(camp) < camp.People; i++) Play.Run(":wait 0.5");
        Assert.Equal(camp.People, Bandits(camp));
        // One fire pit stands there through several passes (watched from out of the bandits' sight), and one
        // that has burnt out is fed, not laid again.
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0} {1:0}", camp.Center.x, camp.Center.z - 80f), ":wait 6");
        Fireplace pit = Assert.Single(Object.FindObjectsOfType<Fireplace>(), f => Vector3.Distance(f.transform.position, camp.Center) < 15f);
        pit.GetComponent<ZNetView>().GetZDO().Set("fuel", 0f);
        Play.Run(":wait 6");
        Assert.Single(Object.FindObjectsOfType<Fireplace>(), f => Vector3.Distance(f.transform.position, camp.Center) < 15f);
        Assert.True(pit.IsBurning());
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0} {1:0}", camp.Center.x + 150f, camp.Center.z));
        string village = Play.Run("vd_skipdays 1", ":wait 3");
        Assert.Contains($"Bandits from {camp.Name} are heading for Raidby.", village);
        Assert.Matches(@"Raiders from \S+ are attacking Raidby!", village);
    }

    [Fact]
    public void CampTradeBuySellSuppliesAndStanding()
    {
        Play.Start("CampTrade");
        Play.Run("devcommands");
        GoToFriendlyCamp();
        CampInfo camp = _camp;
        Play.Run("vd_give Coins 50", "vd_give RawMeat 2", "vd_talk");
        string screen = Play.Run(":screen");
        Assert.Contains("Lives in " + camp.Title, screen);
        Assert.Contains("Their store  (you have 50 coins)", screen);
        Assert.Contains("[Ask for supplies (allies only: 0 / 60)] (disabled)", screen);

        // Wood ×10 for 3 coins; one raw meat sold for 2.
        Assert.Matches(@"Wood ×10  \(\d+ spare\)  \[Buy for 3\]", screen);
        Play.Run(":click Buy for 3 1", ":click Sell 1 for 2 1", ":wait 0.1");
        Inventory inv = Player.m_localPlayer.GetInventory();
        Assert.Equal(10, inv.CountItems("$item_wood"));
        Assert.Equal(1, inv.CountItems("$item_boar_meat"));
        Assert.Equal(49, inv.CountItems("$item_coins"));
        Assert.Equal(0.5f, Rep(camp));

        // Allies (60) get a quarter off and may ask for supplies once a day.
        Play.Run("vd_camp_rep 50", "vd_camp_rep 10", ":wait 0.1");
        screen = Play.Run(":screen");
        Assert.Contains("you have 49 coins, 25% friend discount", screen);
        Play.Run(":click \"Could you spare some supplies?\"", ":wait 0.1");
        screen = Play.Run(":screen");
        Assert.Contains("\"Of course, friend. Take these:", screen);
        Assert.Contains("[Ask for supplies (already helped today)] (disabled)", screen);
    }

    [Fact]
    public void AttackButtonWarFallIntoRuinsAndReturnOfSettlers()
    {
        Play.Start("CampWar");
        Play.Run("devcommands");
        GoToFriendlyCamp();
        CampInfo camp = _camp;
        int people = camp.People;
        string war = Play.Run("vd_talk", ":click Attack " + camp.Name, ":click Really attack " + camp.Name + "? Click again");
        Assert.Contains($"{camp.Name} takes up arms against you! ({people} fighters)", war);
        camp = Camp(camp.Name);
        Assert.True(camp.Hostile);
        Assert.Equal(Player.m_localPlayer.GetPlayerID().ToString(), ModData.Get("vwar." + camp.Id));
        Assert.Equal(-100f, Rep(camp));
        Assert.All(CampInfo.All().Where(c => c.Id != camp.Id), c => Assert.Equal(-15f, Rep(c)));

        // Its people come out as bandits; killing each costs the camp one person, and at none it falls.
        Play.Run(":wait 2.5");
        Assert.Equal(people, Bandits(camp));
        string fall = Play.Run("vd_kill_bandits", "vd_camps");
        Assert.Contains($"{camp.Name}: {people - 1} fighters left.", fall);
        Assert.Contains($"{camp.Name} has fallen. It's yours to loot.", fall);
        Assert.Contains($"{camp.Name} (ruins): 0 people", fall);
        camp = Camp(camp.Name);
        Assert.True(CampWar.Ruined(camp));
        Assert.Equal("5", ModData.Get(CampWar.RuinKey(camp.Id)));
        Assert.Null(ModData.Get("vwar." + camp.Id));
        // A late blow on the fallen camp neither costs a person nor restarts its ruin days.
        CampWar.OnFighterKilled(camp);
        Assert.Equal(0, Camp(camp.Name).People);
        Assert.Equal("5", ModData.Get(CampWar.RuinKey(camp.Id)));

        // FallenTownEmptyDays (5): four days on it is still in ruins, on the fifth settlers move in.
        Assert.Contains($"{camp.Name} (ruins): 0 people", Play.Run("vd_camp_days 4", "vd_camps"));
        Assert.Equal("1", ModData.Get(CampWar.RuinKey(camp.Id)));
        string back = Play.Run("vd_camp_days 1", "vd_camps");
        Assert.Contains($"Camp {camp.Name}: new settlers moved into the ruins (3 people).", back);
        Assert.Matches($@"{camp.Name} \((Campsite|Camp)\): 3 people", back);
        Assert.Null(ModData.Get(CampWar.RuinKey(camp.Id)));
        Assert.Null(ModData.Get("vwar." + camp.Id));
        Play.Run(string.Format(CultureInfo.InvariantCulture, ":goto {0:0} {1:0}", camp.Center.x, camp.Center.z - 18f), ":wait 8");
        Assert.Equal(3, VillagerCharacter.All.Count(v => v != null && !v.IsDead() && v.CampId == camp.Id));
    }

    [Fact]
    public void SmashingOrRobbingACampStartsAWarOnlyByThePlayerAndWhenAllowed()
    {
        Play.Start("CampRob");
        Play.Run("devcommands");
        GoToFriendlyCamp();
        CampInfo first = _camp;
        BesideChest(first);
        // A camp villager's blow on the chest is no war.
        WearNTear chest = Object.FindObjectsOfType<WearNTear>().First(x => CampMaterializer.CampOf(x) == first.Id && x.GetComponent<Container>() != null);
        HitData hit = new HitData();
        hit.m_damage.m_blunt = 1f;
        hit.SetAttacker(VillagerCharacter.All.First(v => v != null && v.CampId == first.Id));
        chest.Damage(hit);
        Assert.False(Camp(first.Name).Hostile);
        Assert.Contains($"War on camp {first.Name}: robbed their chest", Play.Run(":use"));
        Assert.True(Camp(first.Name).Hostile);

        GoToFriendlyCamp();
        CampInfo second = _camp;
        BesideChest(second);
        Assert.Contains($"War on camp {second.Name}: smashed their building", Play.Run(":attack"));
        Assert.True(Camp(second.Name).Hostile);

        Play.Start("CampPeace", "[13 - Camps]", "AllowAttackingTowns = false");
        Play.Run("devcommands");
        GoToFriendlyCamp();
        CampInfo peace = _camp;
        BesideChest(peace);
        string tried = Play.Run(":use", ":attack", "vd_talk", ":screen");
        Assert.DoesNotContain("takes up arms", tried);
        Assert.DoesNotContain("[Attack ", tried);
        Assert.Contains("Lives in " + peace.Title, tried);
        Assert.False(Camp(peace.Name).Hostile);
    }
}
