using System;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the plug-in the way stubs/Host does, in a fresh working folder, and plays a player's
/// input lines through the host, returning what the game and the plug-in printed meanwhile.
/// </summary>
internal static class Play
{
    public const string CfgName = "com.fenvorio.livingworld.cfg";
    private static StringWriter _out;
    private static bool _on;
    public static string Dir;

    public static string CfgPath => Path.Combine(Dir, "BepInEx", "config", CfgName);

    /// <summary>A new world in a new folder; cfg lines ("[section]", "key = value") are written first.</summary>
    public static string Start(string world = "Test", params string[] cfg)
    {
        NewFolder(cfg);
        return Restart(world);
    }

    /// <summary>A new game in a new folder that joins the server at that port on this machine as a client.</summary>
    public static string Join(int port, string world)
    {
        NewFolder();
        return Restart(world, port);
    }

    private static void NewFolder(params string[] cfg)
    {
        Quit();
        Dir = Path.Combine(Path.GetTempPath(), "vdtest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Dir, "BepInEx", "config"));
        if (cfg.Length > 0) File.WriteAllLines(CfgPath, cfg);
    }

    /// <summary>Starts the world again in the same folder, as a player coming back.</summary>
    public static string Restart(string world = "Test", int join = 0)
    {
        Quit();
        Directory.SetCurrentDirectory(Dir);
        // The plug-in keeps its data folder for the run, as one game process has one; each test world has its own.
        typeof(ValheimDynasty.DynastyPlugin).Assembly.GetType("ValheimDynasty.Core.Folders")
            .GetField("_root", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
        _out = new StringWriter();
        System.Console.SetOut(_out);
        // Loading a world takes the game a while; caches the plug-in keeps for half a second expire meanwhile.
        UnityEngine.Engine.Frame(1f);
        HostProgram.Start(world, join: join);
        _on = true;
        return Take();
    }

    public static string Run(params string[] lines)
    {
        foreach (string line in lines) HostProgram.Run(line);
        return Take();
    }

    public static string Quit()
    {
        if (!_on) return "";
        _on = false;
        HostProgram.Quit();
        return Take();
    }

    private static string Take()
    {
        string s = _out.ToString();
        _out.GetStringBuilder().Clear();
        return s;
    }
}
