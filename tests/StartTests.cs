/*
 * Checks the mod's start-up: the load banner, vd_status, that quitting writes the world's .vdd
 * file and the config, and that restarting into another world in the same process loads that
 * world's data rather than the last one's.
 */
using System.IO;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsReportsStatusSkipsDaysAndSavesOnQuit()
    {
        string start = Play.Start("Alpha");
        Assert.Contains("Living World 0.19.0 loaded", start);
        // The first skip is refused until devcommands is typed, so only the second runs: day 1
        // plus 2 is day 3.
        string run = Play.Run("vd_status", "vd_skipdays 2", "devcommands", "vd_skipdays 2", "vd_status");
        Assert.Contains("Role: SoloOrHost", run);
        Assert.Contains("World data: Alpha", run);
        Assert.Contains("type devcommands first", run);
        Assert.Contains("skipped 2 day(s)", run);
        Assert.Contains("Spring day 3 (day 3)", run);
        Play.Quit();
        Assert.True(File.Exists(Path.Combine(Play.Dir, "BepInEx", "config", "LivingWorld", "worlds", "Alpha.vdd")));
        Assert.True(File.Exists(Play.CfgPath));
    }

    [Fact]
    public void ASecondWorldInTheSameProcessLoadsItsOwnData()
    {
        Play.Start("Alpha");
        Play.Run("devcommands", "vd_data_set marker alpha");
        Play.Restart("Beta");
        string beta = Play.Run("vd_status", "vd_data_get marker");
        Assert.Contains("World data: Beta", beta);
        Assert.Contains("marker is not set", beta);
        Play.Restart("Alpha");
        Assert.Contains("marker = alpha", Play.Run("vd_data_get marker"));
    }
}
