/*
 * Drives a scripted game through Play, which starts or restarts a named world, runs console
 * commands and pseudo-commands such as ":wait", ":key" and ":screen", and returns the printed
 * text. The tests then check that text along with static state in ModData, NetSync, WorldLifecycle
 * and ModConfig. Network rules are tested two ways: hand-built packets go straight to the private
 * NetSync.HandleServer as if a peer had sent them, and a separate host process is launched and
 * joined for real.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ValheimDynasty.Core;
using ValheimDynasty.Net;
using Xunit;

public class CoreTests
{
    // Folders.Root is fixed on first use for the whole process, so files are found through it.
    private static string Root => Folders.Root;

    /// <summary>
    /// Looked up once by name through reflection. If the method is renamed this is null, and every
    /// FromPeer call throws.
    /// </summary>
    private static readonly MethodInfo HandleServer = typeof(NetSync).GetMethod("HandleServer", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>A mod message as it goes over the wire: protocol byte, op byte, then the fields.</summary>
    private static ZPackage Msg(byte op, params object[] fields)
    {
        ZPackage pkg = new ZPackage();
        // The protocol byte. One test rewrites this first byte to 2 to check that other protocols
        // are ignored.
        pkg.Write((byte)1);
        pkg.Write(op);
        foreach (object f in fields)
        {
            // Fields are written in argument order, and only these five types are written, so any
            // other value, such as a long or float, is dropped silently. The literal's type
            // matters: 1.0 is written as a double and 1 as an int.
            switch (f)
            {
                case string s: pkg.Write(s); break;
                case bool b: pkg.Write(b); break;
                case int i: pkg.Write(i); break;
                case double d: pkg.Write(d); break;
                case byte y: pkg.Write(y); break;
            }
        }
        return pkg;
    }

    private static void FromPeer(long sender, ZPackage pkg) => HandleServer.Invoke(null, new object[] { sender, pkg });

    [Fact]
    public void WorldDataCommandsSaveAutosaveAndRestoreFromBackup()
    {
        Play.Start("CoreData");
        // The first three commands lack arguments and must print their usage. The 129-character
        // key is one over the 128 limit, so it is refused.
        string run = Play.Run("devcommands", "vd_data_get", "vd_data_set k", "vd_data_remove",
            "vd_data_set " + new string('a', 129) + " v", "vd_data_set k hello world", "vd_data_get k", "vd_data_list",
            "vd_data_remove k", "vd_data_get k", "vd_data_set x 1", "vd_save");
        Assert.Contains("Living World: vd_data_get <key>", run);
        Assert.Contains("vd_data_set <key> <value...>", run);
        Assert.Contains("vd_data_remove <key>", run);
        Assert.Contains("Key must be 1-128 characters", run);
        Assert.Contains("k = hello world", run);
        Assert.Matches("Living World keys: .*\\bk\\b", run);
        Assert.Contains("k is not set.", run);
        Assert.Contains("(console)).", run);

        Assert.Contains("(world save)", Play.Run("vd_data_set y 2", "save", "vd_status"));
        Play.Run("vd_data_set z 3");
        // Moving the next autosave time into the past makes it due on the next frame, so a short
        // wait triggers it instead of the real interval.
        typeof(WorldLifecycle).GetField("_nextAutosaveUtc", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.UtcNow.AddSeconds(-1));
        Play.Run(":wait 0.1");
        Assert.Equal("autosave", ModData.LastSaveReason);
        Assert.False(ModData.IsDirty);

        // w is set after the autosave, and the main file is then overwritten with junk. The
        // restart must therefore load both w and the older x from the backup.
        Play.Run("vd_data_set w 4");
        Play.Quit();
        string file = Path.Combine(Root, "worlds", "CoreData.vdd");
        File.WriteAllText(file, "not a data file");
        Assert.Contains("restoring from backup", Play.Restart("CoreData"));
        string back = Play.Run("vd_data_get w", "vd_data_get x");
        Assert.Contains("w = 4", back);
        Assert.Contains("x = 1", back);
    }

    [Fact]
    public void ServerChecksAdminsClampsSkipsAndLimitsRequests()
    {
        Play.Start("CoreNet", "[4 - Network]", "MaxRequestsPerSecond = 5");
        Assert.Contains("you are the server; nothing to ping.", Play.Run("vd_ping", ":player Ann 5 5"));
        ZNetPeer ann = ZNet.instance.GetPeers()[0];
        double t0 = ZNet.instance.GetTimeSeconds();

        // Ann is not yet an admin, so both this set-data request and the day skip are refused: the
        // key stays unset and the clock moves less than 1800 seconds.
        FromPeer(ann.m_uid, Msg(4, "net", true, "one"));
        FromPeer(ann.m_uid, Msg(7, 2));
        Assert.False(ModData.TryGet("net", out _));
        Assert.True(ZNet.instance.GetTimeSeconds() - t0 < 1800);

        ZNet.instance.m_adminList.Add(ann.m_socket.GetHostName());
        // The two requests above plus the four below would make six in one second, over the limit
        // of five, so a second passes first.
        Play.Run(":wait 1");
        int sent = NetSync.SnapshotsSent;
        FromPeer(ann.m_uid, Msg(4, "net", true, "one"));
        // A 129-character key is refused and a skip of 1000 days is cut to 400. The empty op 1
        // request makes the server send exactly one snapshot.
        FromPeer(ann.m_uid, Msg(4, new string('b', 129), true, "x"));
        FromPeer(ann.m_uid, Msg(7, 1000));
        FromPeer(ann.m_uid, Msg(1));
        string log = Play.Run();
        Assert.Equal("one", ModData.Get("net"));
        Assert.Contains("Ann set world data 'net'.", log);
        Assert.Contains("Ann skipped 400 day(s).", log);
        Assert.DoesNotContain(ModData.Keys(), k => k.Length > 128);
        Assert.Equal(sent + 1, NetSync.SnapshotsSent);

        FromPeer(ann.m_uid, Msg(4, "net", false, ""));
        Assert.False(ModData.TryGet("net", out _));

        ZPackage wrong = Msg(5, 1.0);
        // Rewinding and writing over the first byte turns the protocol into 2, while the rest
        // stays a valid op 5 message.
        wrong.SetPos(0);
        wrong.Write((byte)2);
        FromPeer(ann.m_uid, wrong);
        Assert.Contains("Ignoring Dynasty message with protocol 2", Play.Run());

        Play.Run(":wait 2");
        int dropped = NetSync.RequestsDropped;
        // Eight requests in one second against a limit of five, so the last three are dropped.
        for (int i = 0; i < 8; i++) FromPeer(ann.m_uid, Msg(5, 1.0));
        Assert.Equal(dropped + 3, NetSync.RequestsDropped);
    }

    /// <summary>A server host process on a free port of this machine, its output gathered as it comes.</summary>
    private sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _out = new StringBuilder();
        public readonly int Port;

        public ServerProcess(string world)
        {
            // Binding to port 0 lets the system pick a free port, which is then released so the
            // host can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dir = Path.Combine(Path.GetTempPath(), "vdserver-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(typeof(HostProgram).Assembly.Location);
            start.ArgumentList.Add(world);
            start.ArgumentList.Add("--port");
            start.ArgumentList.Add(Port.ToString());
            _process = Process.Start(start);
            // Output arrives on another thread, hence the lock here and in Output. At end of
            // stream e.Data is null and adds an empty line.
            _process.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // The constructor blocks until the host reports it is listening. It fails the test
            // after 60 seconds, or if the process ends first.
            WaitFor("listening on port");
        }

        public void Type(string line) => _process.StandardInput.WriteLine(line);

        public void WaitFor(string text)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!Output().Contains(text))
            {
                Assert.True(clock.Elapsed.TotalSeconds < 60 && !_process.HasExited, "server never printed: " + text + "\n" + Output());
                Thread.Sleep(50);
            }
        }

        private string Output()
        {
            lock (_out) return _out.ToString();
        }

        public void Dispose()
        {
            // Asks the host to quit by itself first. If it is still running after ten seconds, it
            // is killed along with its child processes.
            if (!_process.HasExited) Type(":quit");
            if (!_process.WaitForExit(10000)) Process.GetProcessById(_process.Id).Kill(true);
        }
    }

    /// <summary>Runs the client's frames in real time until its output, from run on, holds the text.</summary>
    private static string ClientUntil(string text, string run)
    {
        // At most 100 steps of 0.1 seconds. The output of commands already run comes in as run, so
        // text printed there also counts.
        for (int i = 0; i < 100 && !run.Contains(text); i++) run += Play.Run(":wait 0.1");
        Assert.True(run.Contains(text), run);
        return run;
    }

    [Fact]
    public void ClientJoinsAndGetsSnapshotDeltasPongAndRefusals()
    {
        using ServerProcess server = new ServerProcess("CoreJoin");
        server.Type("devcommands");
        server.Type("vd_data_set s 1");
        // The server must hold the key before the client joins, so that the first snapshot can be
        // checked for it.
        server.WaitFor("set s.");
        try
        {
            Assert.Contains("Server config received.", ClientUntil("Received Dynasty world data from server", Play.Join(server.Port, "CoreJoin")));
            string run = Play.Run("vd_status", "vd_data_list");
            Assert.Contains("Role: Client", run);
            Assert.Contains("Snapshot received: True", run);
            Assert.Matches("Living World keys: .*\\bs\\b", run);
            ClientUntil("server round trip", Play.Run("vd_ping"));
            // The server keeps a body for the joined game's player, so the client founds a village of its own.
            ClientUntil("[HUD] founded Clienttown.", Play.Run(":goto 60 60", "vd_village_found Clienttown"));
            server.WaitFor("Village founded: Clienttown by Viking");

            // The client forwards the request and the server refuses it. The server-side check
            // below confirms k was never set.
            Assert.Contains("asked server to set k", ClientUntil("[HUD] only admins can change world data.", Play.Run("devcommands", "vd_data_set k 1")));
            ClientUntil("[HUD] only admins can skip time.", Play.Run("vd_skipdays 1"));
            server.Type("vd_data_get k");
            server.WaitFor("k is not set.");

            server.Type("vd_data_set d 2");
            server.Type("vd_data_remove s");
            // Server-side changes reach the client while frames run. This waits up to 100 steps
            // for s to disappear.
            for (int i = 0; i < 100 && ModData.TryGet("s", out _); i++) Play.Run(":wait 0.1");
            Assert.Equal("2", ModData.Get("d"));
            string screen = Play.Run(":key F8", ":screen");
            Assert.Contains("Server sync: in sync", screen);
            Assert.Contains("Last ping:", screen);
        }
        finally
        {
            // Quits the client even when an assertion fails. The using declaration then stops the
            // server once the method ends.
            Play.Quit();
        }
    }

    [Fact]
    public void SkipDaysRefusesBadCounts()
    {
        Play.Start("CoreSkip");
        string run = Play.Run("devcommands", "vd_skipdays", "vd_skipdays 0", "vd_skipdays two", "vd_status");
        // Each of the three bad forms (no count, 0 and a word) prints the usage line once, and the
        // calendar stays on day 1.
        Assert.Equal(3, Array.FindAll(run.Split('\n'), l => l.TrimEnd().StartsWith("Living World (admin): vd_skipdays <1-400>")).Length);
        Assert.Contains("Spring day 1 (day 1)", run);
    }

    [Fact]
    public void PerfMeasuresOnlyWhileOnAndResets()
    {
        Play.Start("CorePerf");
        // Timing starts only with vd_perf on, so the first report has no frames and the second,
        // after half a second, has some.
        string run = Play.Run("vd_perf", "vd_perf on", ":wait 0.5", "vd_perf");
        Assert.Contains("no frames measured yet", run);
        Assert.Matches("perf over \\d+ frames", run);
        Assert.Contains("WorldLifecycle", run);
        run = Play.Run("vd_perf off", "vd_perf reset", ":wait 0.5", "vd_perf");
        Assert.Contains("timing off.", run);
        Assert.Contains("no frames measured yet", run);
    }

    [Fact]
    public void OverlayKeyTogglesAndTheSettingIsSaved()
    {
        Play.Start("CoreOverlay");
        // The overlay starts hidden. F8 shows it, and the new setting is written to the config
        // file at once; after a restart it shows without a key.
        Assert.DoesNotContain("Role: SoloOrHost", Play.Run(":screen"));
        string shown = Play.Run(":key F8", ":screen");
        Assert.Contains("(unofficial mod, F8 to hide)", shown);
        Assert.Contains("Role: SoloOrHost", shown);
        Assert.Contains("Authority: this game (server)", shown);
        Assert.Matches("Sent: \\d+ snapshots, \\d+ changes; dropped requests: 0", shown);
        Assert.Contains("Calendar: Running", shown);
        Assert.Contains("DebugOverlayVisible = true", File.ReadAllText(Play.CfgPath));
        Play.Restart("CoreOverlay");
        Assert.Contains("Role: SoloOrHost", Play.Run(":screen"));
        Assert.DoesNotContain("Role: SoloOrHost", Play.Run(":key F8", ":screen"));
        Assert.Contains("DebugOverlayVisible = false", File.ReadAllText(Play.CfgPath));
    }

    [Fact]
    public void DevCommandFileRunsEachLineOnceMirrorsTheConsoleAndSkipsTheIntro()
    {
        string start = Play.Start("CoreDev", "[1 - Client]", "DevCommandFile = true", "SkipIntro = true");
        Assert.DoesNotContain("[Intro]", start);
        string file = Path.Combine(Root, "dev_commands.txt");
        Directory.CreateDirectory(Root);
        File.WriteAllLines(file, new[] { "# a note", "", "vd_data_set fromfile yes" });
        string run = Play.Run(":wait 1.5");
        Assert.Contains("DEV> vd_data_set fromfile yes", run);
        Assert.Contains("CONSOLE: Living World: set fromfile.", run);
        Assert.DoesNotContain("DEV> #", run);
        Assert.Equal("yes", ModData.Get("fromfile"));
        // The file is emptied after it is read, so each line runs once.
        Assert.Equal("", File.ReadAllText(file));

        // Turning the settings off at run time stops the file from being read. With SkipIntro off,
        // the game's intro preference is left false.
        ModConfig.DevCommandFile.Value = false;
        ModConfig.SkipIntro.Value = false;
        File.WriteAllText(file, "vd_data_set fromfile no");
        run = Play.Run(":wait 1.5", "vd_status");
        Assert.DoesNotContain("DEV>", run);
        Assert.DoesNotContain("CONSOLE:", run);
        Assert.Equal("yes", ModData.Get("fromfile"));
        Assert.False(PlatformPrefs.GetBool("SkipIntroCinematic", false));
    }

    [Fact]
    public void ShotHidesTheUiWhenCleanWritesThePngAndRestores()
    {
        Play.Start("CoreShot");
        Play.Run(":key F8");
        // With clean, the HUD root is hidden for the capture and shown again once the screenshot
        // is saved. Without it, the overlay stays on screen.
        string during = Play.Run("vd_shot snapA clean", ":screen");
        Assert.DoesNotContain("Role: SoloOrHost", during);
        Assert.False(Hud.instance.m_rootObject.activeSelf);
        string after = Play.Run(":wait 0.5", ":screen");
        Assert.Contains("Saved screenshot", after);
        Assert.Contains("Role: SoloOrHost", after);
        Assert.True(Hud.instance.m_rootObject.activeSelf);
        byte[] png = File.ReadAllBytes(Path.Combine(Root, "shots", "snapA.png"));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, png[..4]);

        Assert.Contains("Role: SoloOrHost", Play.Run("vd_shot snapB", ":screen"));
        Play.Run(":wait 0.5");
        Assert.True(File.Exists(Path.Combine(Root, "shots", "snapB.png")));
        // A name in a folder that doesn't exist writes nothing, and the UI still comes back.
        Assert.Contains("Role: SoloOrHost", Play.Run("vd_shot sub/bad clean", ":wait 0.5", ":screen"));
    }
}
