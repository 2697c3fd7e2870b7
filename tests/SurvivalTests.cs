/*
 * Covers the calendar, seasonal weather and frost, and the survival needs of hunger, thirst and
 * energy, mostly by starting a world, running commands through Play.Run and matching the printed
 * status lines. GameCalendar.Compute and the weather-table parser are also called directly with
 * chosen inputs. Needs are checked while awake, sitting, swimming and sleeping, at low and empty
 * values, with food, drink and the waterskin, and across a restart. Further tests cover the
 * waterskin recipe, the HUD lines and the F9 guide with its one-time hint.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using ValheimDynasty;
using ValheimDynasty.Core;
using ValheimDynasty.Needs;
using ValheimDynasty.Seasons;
using Xunit;

public class SurvivalTests
{
    /// <summary>
    /// Joins the screen's lines so that text running over several lines can be searched.
    /// </summary>
    private static string Screen() => string.Join("\n", Engine.Screen);

    /// <summary>The host's ":goto" to the pond printed in the [World] line at start.</summary>
    private static string GotoPond(string start)
    {
        // The start output names the pond's coordinates as integers that may be negative; they are
        // turned into a :goto command.
        Match pond = Regex.Match(start, @"a pond lies at \((-?\d+), (-?\d+)\)");
        return ":goto " + pond.Groups[1].Value + " " + pond.Groups[2].Value;
    }

    [Fact]
    public void CalendarFollowsDaysPerSeasonAndAnnouncesSeasons()
    {
        // Two days a season: skipping 2 days from day 1 reaches day 3, the first day of summer.
        Play.Start("Alpha", "[3 - Calendar]", "DaysPerSeason = 2");
        Assert.Contains("Spring, day 1 of 2  ·  Year 1", Play.Run(":screen"));
        string run = Play.Run("devcommands", "vd_skipdays 2", ":wait 1", "vd_status", ":screen");
        Assert.Contains("Summer has come.", run);
        Assert.Contains("Calendar: Year 1, Summer day 1 (day 3)", run);
        Assert.Contains("Summer, day 1 of 2  ·  Year 1", run);
        // Six more days reach day 9: (9 − 1) / 2 = 4 seasons on, so summer, autumn and winter pass
        // and year 2 begins in spring.
        run = Play.Run("vd_skipdays 6", ":wait 1", "vd_status");
        Assert.Contains("Spring has come. Year 2. Time to plant.", run);
        Assert.Contains("Year 2, Spring day 1 (day 9)", run);
        // The world's clock is saved with the world, so the calendar goes on after coming back.
        Play.Restart("Alpha");
        Assert.Contains("Year 2, Spring day 1 (day 9)", Play.Run("vd_status"));
    }

    [Fact]
    public void CalendarMathGuardsItsInputs()
    {
        // 72000 s at 1800 s a day is 40 whole days, so this is day 41. A year of four 10-day
        // seasons holds 40 days, which puts day 41 on day 1 of spring in year 2.
        GameCalendar.Compute(72000, 1800, 10, out long day, out long year, out Season season, out int dos);
        Assert.Equal((41L, 2L, Season.Spring, 1), (day, year, season, dos));
        // 7.5 days in with 2 days a season: day 8 is the second day of the fourth season, winter,
        // still in year 1.
        GameCalendar.Compute(1800 * 7.5, 1800, 2, out day, out year, out season, out dos);
        Assert.Equal((8L, 1L, Season.Winter, 2), (day, year, season, dos));
        // No day length, no days per season and negative time fall back instead of dividing by zero.
        GameCalendar.Compute(-5, 0, 0, out day, out year, out season, out dos);
        Assert.Equal((1L, 1L, Season.Spring, 1), (day, year, season, dos));
        // 5400 s with zero lengths gives day 4 and winter, which matches 1800 s days and one day
        // per season: day 4 is then the fourth season.
        GameCalendar.Compute(3 * 1800, 0, 0, out day, out year, out season, out dos);
        Assert.Equal((4L, 1L, Season.Winter, 1), (day, year, season, dos));
    }

    [Fact]
    public void WinterBringsMildSnowAndFrostKillsCrops()
    {
        // Four days a season: skipping 12 days from day 1 lands on day 13, the first day of
        // winter.
        Play.Start("Alpha", "[3 - Calendar]", "DaysPerSeason = 4");
        // Tills and plants two carrot saplings at (60, 60), then steps beside them so their hover
        // text shows their state.
        Play.Run("devcommands", ":goto 60 60", "vd_place cultivate 2", "vd_place sapling_carrot 2", ":wait 2", ":goto 60 61");
        Assert.Contains("Sapling carrot (Healthy", Play.Run(":screen"));
        Assert.Contains("Spring Meadows: 4 options", Play.Run("vd_weather"));
        string run = Play.Run("vd_skipdays 12", ":wait 2", "vd_weather", ":screen");
        Assert.Contains("Winter has come.", run);
        // Winter weather here is a mild variant: cold but not freezing by day, and freezing at
        // night.
        Assert.Matches(@"weather VD_Mild_\w+ \(cold True, freezing False, freezing at night True\), season Winter", run);
        Assert.Contains("Sapling carrot (TooCold)", run);
        // Frost takes time: after one more day the carrots are still TooCold, and after two they
        // are gone.
        Assert.Contains("Sapling carrot (TooCold)", Play.Run("vd_skipdays 1", ":wait 2", ":screen"));
        Assert.DoesNotContain("Sapling carrot", Play.Run("vd_skipdays 1", ":wait 3", ":screen"));
    }

    [Fact]
    public void WeatherTablesAndBiomesParseFromTheSettings()
    {
        Play.Start("Alpha");
        // At x 700 the Black Forest gets its spring table; at x 1500 the Mountain biome is left to
        // the game.
        Assert.Contains("last: Spring BlackForest: 4 options", Play.Run(":goto 700 0", ":wait 2", "vd_weather"));
        Assert.Contains("last: biome Mountain not seasonal", Play.Run(":goto 1500 0", ":wait 2", "vd_weather"));
        Play.Run(":goto 0 0", ":wait 1");
        // The parse rules this string shows: a missing weight counts as 1, a weight that isn't a
        // number (abc) also gives 1, weight 0 drops the entry, and an empty name is skipped.
        SeasonsConfig.SpringWeather.Value = "Clear:3, Rain, Misty:abc, Snow:0, :2";
        SeasonsModule.WeatherTable table = SeasonsModule.CurrentWeather();
        Assert.Equal(new[] { "Clear", "Rain", "Misty" }, table.Names);
        Assert.Equal(new[] { 3f, 1f, 1f }, table.Weights);
        // A table whose only entry has weight 0 comes out null.
        SeasonsConfig.SpringWeather.Value = "Snow:0";
        Assert.Null(SeasonsModule.CurrentWeather());
        // Vanilla weather for an empty table: the picker keeps the game's list.
        Assert.Contains("Spring: vanilla weather", Play.Run(":wait 1", "vd_weather"));
        // Biome names match regardless of case, and unknown names are ignored; an empty list makes
        // no biome seasonal.
        SeasonsConfig.Biomes.Value = "swamp, Nowhere";
        Assert.True(SeasonsModule.AppliesTo(Heightmap.Biome.Swamp));
        Assert.False(SeasonsModule.AppliesTo(Heightmap.Biome.Meadows));
        SeasonsConfig.Biomes.Value = "";
        Assert.False(SeasonsModule.AppliesTo(Heightmap.Biome.Swamp));
        Play.Quit();
    }

    [Fact]
    public void NeedsDrainWithTimeAndAreSavedOnTheCharacter()
    {
        string start = Play.Start("Alpha");
        // 600 s is a third of an 1800 s day, so from 50 the drains of 20, 30 and 23.3 leave 30, 20
        // and 27.
        string run = Play.Run("vd_needs", "devcommands", "vd_needs_set 50 50 50", ":wait 600", "vd_needs");
        Assert.Contains("Hunger 100%, Thirst 100%, Energy 100%", run);
        // A third of a day awake: 60, 90 and 70 a day.
        Assert.Contains("Hunger 30%, Thirst 20%, Energy 27%", run);
        // Sitting: hunger and thirst drain, energy comes back 5 an hour.
        Assert.Contains("Hunger 40%, Thirst 35%, Energy 70%", Play.Run("vd_needs_set 50 50 50", ":key X", ":wait 300", ":key X", "vd_needs"));
        // Swimming in the pond doubles thirst and energy drain.
        Assert.Contains("Hunger 40%, Thirst 20%, Energy 27%", Play.Run("vd_needs_set 50 50 50", GotoPond(start), ":wait 300", "vd_needs"));
        // Arguments that aren't numbers, or too few of them, print the usage; values out of range
        // are clamped to 0 and 100.
        Assert.Contains("vd_needs_set <hunger> <thirst> <energy>", Play.Run("vd_needs_set 1 x 3", "vd_needs_set 1 2"));
        Assert.Contains("Hunger 0%, Thirst 100%, Energy 100%", Play.Run("vd_needs_set -5 250 100"));
        // The restart must bring back exactly these values, which shows that they are kept with
        // the character.
        Play.Run(":goto 0 0", "vd_needs_set 41 42 43", ":wait 5.5");
        Play.Restart("Alpha");
        Assert.Contains("Hunger 41%, Thirst 42%, Energy 43%", Play.Run("vd_needs"));
    }

    [Fact]
    public void SleepingThroughTheNightHalvesDrainAndRestoresEnergy()
    {
        Play.Start("Alpha");
        // Waits 900 s before lying down, then resets the needs to 50 so that only the night's
        // drain counts.
        Play.Run("devcommands", "vd_place bed 2", ":goto 0 1", ":use", ":wait 900", "vd_needs_set 50 50 50", ":use");
        Assert.True(Player.m_localPlayer.InBed());
        // The clock at the moment of sleeping, so that the length of the skipped night can be
        // measured.
        double asleep = ZNet.instance.GetTimeSeconds();
        // Once everyone sleeps the game skips to morning; the whole night is credited at the sleeping rates.
        string run = Play.Run(":wait 5", "vd_needs", "vd_status");
        Assert.False(Player.m_localPlayer.InBed());
        Assert.Contains("Spring day 2 (day 2)", run);
        // Night length in days. The expected drain is 30 hunger and 45 thirst a day, half the
        // waking 60 and 90, with ±1 allowed for rounding.
        double night = (ZNet.instance.GetTimeSeconds() - asleep) / 1800.0;
        Match m = Regex.Match(run, @"Hunger (\d+)%, Thirst (\d+)%, Energy 100%");
        Assert.True(m.Success, run);
        Assert.InRange(int.Parse(m.Groups[1].Value), 50 - 30 * night - 1, 50 - 30 * night + 1);
        Assert.InRange(int.Parse(m.Groups[2].Value), 50 - 45 * night - 1, 50 - 45 * night + 1);
    }

    [Fact]
    public void LowNeedsDebuffAndEmptyNeedsHurt()
    {
        Play.Start("Alpha");
        Player p = Player.m_localPlayer;
        SEMan se = p.GetSEMan();
        // 20 hunger and 10 energy are low enough for the debuffs; 50 thirst is not.
        Play.Run("devcommands", "vd_needs_set 20 50 10");
        Assert.True(se.HaveStatusEffect(NeedsItems.HungryHash));
        Assert.False(se.HaveStatusEffect(NeedsItems.ThirstyHash));
        Assert.True(se.HaveStatusEffect(NeedsItems.ExhaustedHash));
        float health = p.GetHealth();
        // Two empty needs at 6 a minute each make 0.2 health a second, so the window of 0.9 to 1.3
        // fits 4.5 to 6.5 s of damage.
        string run = Play.Run("vd_needs_set 0 0 50", ":wait 6");
        Assert.Contains("You are starving and dehydrated!", run);
        // Energy at 50 lifts the exhausted effect.
        Assert.False(se.HaveStatusEffect(NeedsItems.ExhaustedHash));
        // 6 a minute for each empty need, over the 5 s or more gathered.
        Assert.InRange(health - p.GetHealth(), 0.9f, 1.3f);
        health = p.GetHealth();
        Play.Run("vd_needs_set 50 50 50", ":wait 6");
        // With every need at 50, no damage is dealt at all.
        Assert.Equal(health, p.GetHealth());
        Assert.False(se.HaveStatusEffect(NeedsItems.HungryHash));
        // A hit that would leave almost nothing kills, and the needs come back at the respawn level.
        p.SetHealth(0.8f);
        run = Play.Run("vd_needs_set 0 50 50", ":wait 6", "vd_needs");
        Assert.True(p.IsDead());
        // After death all three needs restart at 60.
        Assert.Contains("Hunger 60%, Thirst 60%, Energy 60%", run);
    }

    [Fact]
    public void EatingAndDrinkingRaiseNeeds()
    {
        string start = Play.Start("Alpha");
        Play.Run("devcommands", "vd_needs_set 50 50 50", "vd_give CookedMeat 1", "vd_give CarrotSoup 1", "vd_give MeadTasty 1", "vd_give VD_WaterskinFull 1");
        // From 50 and 50: meat adds 16 hunger, the soup 24 hunger and 15 thirst, the mead 20
        // thirst.
        Assert.Contains("Hunger 66%, Thirst 50%", Play.Run(":eat CookedMeat", "vd_needs"));
        Assert.Contains("Hunger 90%, Thirst 65%", Play.Run(":eat CarrotSoup", "vd_needs"));
        Assert.Contains("Hunger 90%, Thirst 85%", Play.Run(":eat MeadTasty", "vd_needs"));
        // The first Y drinks the full waterskin up to 100 thirst. The second, after the 1.1 s
        // wait, is refused because the player isn't thirsty.
        string run = Play.Run(":key Y", "vd_needs", ":wait 1.1", ":key Y");
        Assert.Contains("You drink from your waterskin.", run);
        Assert.Contains("Thirst 100%", run);
        Assert.Contains("You're not thirsty.", run);
        // At 50 thirst, with an empty skin and no water underfoot, drinking is refused.
        Assert.Contains("No water. Stand in water", Play.Run("vd_needs_set 50 50 50", ":wait 1.1", ":key Y"));
        // In the pond, Y drinks the water (50 to 75) and fills the empty skin, leaving exactly one
        // full skin and no empty one.
        run = Play.Run(GotoPond(start), ":wait 1.1", ":key Y", "vd_needs");
        Assert.Contains("You drink the water. Filled 1 waterskin.", run);
        Assert.Contains("Thirst 75%", run);
        Inventory inv = Player.m_localPlayer.GetInventory();
        Assert.Single(inv.GetAllItems(), i => NeedsItems.Is(i, "VD_WaterskinFull"));
        Assert.DoesNotContain(inv.GetAllItems(), i => NeedsItems.Is(i, "VD_WaterskinEmpty"));
    }

    [Fact]
    public void OnlyTheEmptyWaterskinIsCraftable()
    {
        Play.Start("Alpha");
        ObjectDB db = ObjectDB.instance;
        // The empty skin's recipe is 4 leather scraps at the workbench; the full skin has no
        // recipe and does not stack.
        Recipe empty = db.GetRecipe(db.GetItemPrefab("VD_WaterskinEmpty").GetComponent<ItemDrop>().m_itemData);
        Assert.Equal("piece_workbench", empty.m_craftingStation.name);
        Assert.Equal(("LeatherScraps", 4), (empty.m_resources.Single().m_resItem.name, empty.m_resources.Single().m_amount));
        Assert.Null(db.GetRecipe(db.GetItemPrefab("VD_WaterskinFull").GetComponent<ItemDrop>().m_itemData));
        Assert.Equal(1, db.GetItemPrefab("VD_WaterskinFull").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
        Play.Quit();
    }

    [Fact]
    public void HudShowsBarsAndSeasonLineAsConfigured()
    {
        Play.Start("Alpha");
        // Needs round to the nearest percent on the HUD: 12.4 shows 12 and 99.6 shows 100.
        string screen = Play.Run("devcommands", "vd_needs_set 12.4 50 99.6", ":screen");
        Assert.Contains("Spring, day 1 of 10  ·  Year 1", screen);
        Assert.Contains("Hunger  12%\nThirst  50%\nEnergy  100%", screen.Replace("\r", ""));
        // Each start with a client setting turned off hides just that line and keeps the other.
        Play.Start("Alpha", "[1 - Client]", "ShowNeedsBars = false");
        screen = Play.Run(":screen");
        Assert.Contains("Spring, day 1 of 10", screen);
        Assert.DoesNotContain("Hunger", screen);
        Play.Start("Alpha", "[1 - Client]", "ShowSeason = false");
        screen = Play.Run(":screen");
        Assert.DoesNotContain("Spring, day", screen);
        Assert.Contains("Hunger  100%", screen);
    }

    [Fact]
    public void GuideOpensWithTenTabsAndHintsOncePerCharacter()
    {
        Play.Start("Alpha");
        // The hint must come between 10 and 13 s after start.
        Assert.DoesNotContain("Press F9 any time for the guide", Play.Run(":wait 10"));
        Assert.Contains("Living World is installed. Press F9 any time for the guide.", Play.Run(":wait 3"));
        Play.Run(":key F9");
        string[] tabs = { "Start here", "Keys", "Your village", "Villagers & jobs", "Building & growth", "Wandering traders & camps",
            "Jobs, taxes & trade", "Raids & war", "Survival & seasons", "Settings & servers" };
        // Each tab shows as a bracketed button.
        foreach (string tab in tabs) Assert.Contains("[" + tab + "]", Engine.Screen);
        Play.Run(":click Start here");
        Assert.Contains("Your first hour", Screen());
        Play.Run(":click Survival & seasons");
        Assert.Contains("Drink with [Y]", Screen());
        // F9 toggles the guide, and Escape also closes it.
        Play.Run(":key F9");
        Assert.DoesNotContain("Living World — Guide", Screen());
        Play.Run(":key F9");
        Assert.Contains("Living World — Guide", Screen());
        Play.Run(":key Escape");
        Assert.DoesNotContain("Living World — Guide", Screen());
        Play.Restart("Alpha");
        // After a restart with the same character the hint does not come again.
        Assert.DoesNotContain("Press F9", Play.Run(":wait 13"));
    }
}
