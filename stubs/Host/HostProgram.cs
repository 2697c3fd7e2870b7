// Stand-in for the game program: starts the stand-in world, loads the plug-in as BepInEx does and plays a player's input lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using ValheimDynasty;

public static class HostProgram
{
    public const float Reach = 4f;
    public const float FrameTime = 1f / 30f;
    private const float MaxFrameTime = 0.5f;
    private static readonly Regex Tags = new Regex("</?(b|i|u|s|color|size|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);
    private static bool _running;
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static double _lastFrame;

    /// <summary>A game that other games join, or that joined one, runs in real time, as they do.</summary>
    public static bool RealTime { get; private set; }

    private static readonly Dictionary<string, string> Usages = new Dictionary<string, string>
    {
        { "key", ":key K[+K...]" },
        { "click", ":click LABEL [N]" },
        { "type", ":type LABEL TEXT  (a LABEL with spaces goes in double quotes)" },
        { "screen", ":screen" },
        { "wait", ":wait S" },
        { "goto", ":goto X Z" },
        { "use", ":use [ITEM]" },
        { "attack", ":attack" },
        { "equip", ":equip ITEM" },
        { "eat", ":eat ITEM" },
        { "player", ":player NAME X Z" },
        { "quit", ":quit" },
    };

    /// <summary>Starts the game: solo/host, a server taking joins at port, a client of the server at join; dedicated leaves out the local player.</summary>
    public static void Start(string world, int port = 0, int join = 0, bool dedicated = false)
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        new GameObject("BepInEx_Manager").AddComponent<DynastyPlugin>();
        GameWorld.Start(world, port, join, dedicated);
        _running = true;
        RealTime = port > 0 || join > 0;
        _lastFrame = Clock.Elapsed.TotalSeconds;
        Frames(10, FrameTime);
    }

    /// <summary>Runs one frame while no input line is waiting; false once the world has been left.</summary>
    public static bool Idle()
    {
        Frames(1, FrameTime);
        return _running;
    }

    /// <summary>Runs one input line; false once the world has been left.</summary>
    public static bool Run(string line)
    {
        line = line.Trim();
        if (line.Length == 0)
        {
            return _running;
        }
        if (!line.StartsWith(":"))
        {
            Console.instance.TryRunCommand(line);
            Frames(1, FrameTime);
            return _running;
        }
        int space = line.IndexOf(' ');
        string verb = space < 0 ? line.Substring(1) : line.Substring(1, space - 1);
        string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (verb == "quit")
        {
            Quit();
            return false;
        }
        bool ok = verb switch
        {
            "key" => Key(rest),
            "click" => Click(rest),
            "type" => TypeText(rest),
            "screen" => PrintScreen(),
            "wait" => Wait(args),
            "goto" => Goto(args),
            "use" => Use(rest),
            "attack" => Attack(),
            "equip" => Equip(rest),
            "eat" => Eat(rest),
            "player" => AddPlayer(args),
            _ => false,
        };
        if (!ok)
        {
            System.Console.WriteLine("usage: " + (Usages.TryGetValue(verb, out string usage) ? usage : string.Join(" | ", Usages.Values)));
        }
        return _running;
    }

    public static void Quit()
    {
        if (_running)
        {
            _running = false;
            GameWorld.Quit();
        }
    }

    public static void Frames(int count, float dt)
    {
        for (int i = 0; i < count && _running; i++)
        {
            // In real time each frame first sleeps until 1/30 s after the last one, then takes as
            // dt the time that truly passed, capped at MaxFrameTime, so a 2 s stall still gives a
            // single 0.5 s frame.
            if (RealTime)
            {
                double wait = _lastFrame + FrameTime - Clock.Elapsed.TotalSeconds;
                if (wait > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(wait));
                }
                double now = Clock.Elapsed.TotalSeconds;
                dt = (float)Math.Min(now - _lastFrame, MaxFrameTime);
                _lastFrame = now;
            }
            // Unlike a Unity player, whose frames follow the clock, frames here run only as this
            // loop turns, and outside real time each gets exactly the dt passed in.
            Engine.Frame(dt);
            if (ZNet.instance != null && ZNet.instance.m_serverLost)
            {
                Quit();
            }
        }
    }

    private static bool Key(string rest)
    {
        List<KeyCode> keys = new List<KeyCode>();
        foreach (string name in rest.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Enum.TryParse(name, true, out KeyCode key) || !Enum.IsDefined(key))
            {
                System.Console.WriteLine("host: no key named " + name);
                return false;
            }
            keys.Add(key);
        }
        if (keys.Count == 0)
        {
            return false;
        }
        Engine.HoldKeys(keys.ToArray());
        // A second frame lets the keys go, so the next :key of the same key is a new press.
        Frames(2, FrameTime);
        return true;
    }

    private static bool Click(string rest)
    {
        string label = rest;
        int nth = 1;
        int last = rest.LastIndexOf(' ');
        if (last > 0 && !Engine.ControlDrawn(rest) && int.TryParse(rest.Substring(last + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n))
        {
            label = rest.Substring(0, last).TrimEnd();
            nth = n;
        }
        if (label.Length == 0)
        {
            return false;
        }
        Engine.Click(label, nth);
        Frames(1, FrameTime);
        return true;
    }

    private static bool TypeText(string rest)
    {
        if (rest.Length == 0)
        {
            return false;
        }
        string label;
        string text;
        if (rest.StartsWith("\""))
        {
            int close = rest.IndexOf('"', 1);
            if (close < 0)
            {
                return false;
            }
            label = rest.Substring(1, close - 1);
            text = rest.Substring(close + 1).TrimStart();
        }
        else
        {
            int space = rest.IndexOf(' ');
            label = space < 0 ? rest : rest.Substring(0, space);
            text = space < 0 ? "" : rest.Substring(space + 1);
        }
        Engine.Type(label, text);
        Frames(1, FrameTime);
        return true;
    }

    private static bool PrintScreen()
    {
        foreach (string line in Engine.Screen)
        {
            System.Console.WriteLine(line);
        }
        Hoverable hover = Nearest<Hoverable>();
        if (hover != null)
        {
            // The tags are stripped because the hover text goes to the console here rather than to
            // the game's rich-text UI.
            System.Console.WriteLine("hover: " + Tags.Replace(hover.GetHoverText() ?? "", ""));
        }
        if (Minimap.instance != null)
        {
            foreach (Minimap.PinData pin in Minimap.instance.m_pins)
            {
                System.Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "pin: {0} ({1:0}, {2:0}) {3}", pin.m_name, pin.m_pos.x, pin.m_pos.z, pin.m_type));
            }
        }
        return true;
    }

    private static bool Wait(string[] args)
    {
        if (args.Length != 1 || !float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds <= 0f)
        {
            return false;
        }
        if (RealTime)
        {
            double end = Clock.Elapsed.TotalSeconds + seconds;
            while (_running && Clock.Elapsed.TotalSeconds < end)
            {
                Frames(1, FrameTime);
            }
            return true;
        }
        // Long waits take larger frames so that a few in-game hours stay quick.
        float dt = Mathf.Clamp(seconds / 300f, FrameTime, MaxFrameTime);
        // Game time outruns the clock here: a 3600 s wait gives dt 0.5 and 7200 frames of 0.5 s
        // that run without sleeping, and seconds / count makes the frames add up to exactly the
        // wait.
        int count = Math.Max(1, (int)Math.Ceiling(seconds / dt));
        Frames(count, seconds / count);
        return true;
    }

    private static bool Goto(string[] args)
    {
        if (args.Length != 2 || !TryNumber(args[0], out float x) || !TryNumber(args[1], out float z))
        {
            return false;
        }
        Player player = LocalPlayer();
        if (player == null)
        {
            return true;
        }
        player.transform.position = new Vector3(x, Engine.GroundHeight(x, z), z);
        Frames(1, FrameTime);
        return true;
    }

    private static bool Use(string rest)
    {
        Player player = LocalPlayer();
        if (player == null)
        {
            return true;
        }
        Interactable target = Nearest<Interactable>();
        if (target == null)
        {
            System.Console.WriteLine("host: nothing to use within reach");
            return true;
        }
        if (rest.Length == 0)
        {
            target.Interact(player, false, false);
        }
        else
        {
            ItemDrop.ItemData item = FindItem(player, rest);
            if (item == null)
            {
                return true;
            }
            target.UseItem(player, item);
        }
        Frames(1, FrameTime);
        return true;
    }

    private static bool Attack()
    {
        Player player = LocalPlayer();
        if (player != null)
        {
            player.StartAttack(null, false);
            Frames(30, FrameTime);
        }
        return true;
    }

    private static bool Equip(string rest)
    {
        Player player = LocalPlayer();
        ItemDrop.ItemData item = player == null || rest.Length == 0 ? null : FindItem(player, rest);
        if (item != null)
        {
            player.EquipItem(item);
            Frames(1, FrameTime);
        }
        return rest.Length > 0;
    }

    private static bool Eat(string rest)
    {
        Player player = LocalPlayer();
        ItemDrop.ItemData item = player == null || rest.Length == 0 ? null : FindItem(player, rest);
        if (item != null)
        {
            player.ConsumeItem(player.GetInventory(), item);
            Frames(1, FrameTime);
        }
        return rest.Length > 0;
    }

    private static bool AddPlayer(string[] args)
    {
        if (args.Length != 3 || !TryNumber(args[1], out float x) || !TryNumber(args[2], out float z))
        {
            return false;
        }
        GameWorld.AddPlayer(args[0], x, z);
        Frames(1, FrameTime);
        return true;
    }

    private static bool TryNumber(string text, out float value)
    {
        return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }

    private static Player LocalPlayer()
    {
        if (Player.m_localPlayer == null)
        {
            System.Console.WriteLine("host: there is no local player");
        }
        return Player.m_localPlayer;
    }

    private static ItemDrop.ItemData FindItem(Player player, string name)
    {
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (string.Equals(item.m_shared.m_name, name, StringComparison.OrdinalIgnoreCase)
                || (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return item;
            }
        }
        System.Console.WriteLine("host: no " + name + " in the inventory");
        return null;
    }

    /// <summary>The nearest T within reach of the local player, those in front of it first.</summary>
    private static T Nearest<T>() where T : class
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return null;
        }
        Vector3 position = player.transform.position;
        Vector3 forward = player.transform.forward;
        T best = null;
        float bestScore = float.MaxValue;
        foreach (MonoBehaviour behaviour in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
        {
            if (!(behaviour is T found) || behaviour.gameObject == player.gameObject)
            {
                continue;
            }
            Vector3 offset = behaviour.transform.position - position;
            offset.y = 0f;
            float distance = offset.magnitude;
            if (distance > Reach)
            {
                continue;
            }
            // Unlike the game, which picks what is hovered along the camera's aim, this takes the
            // nearest within 4 m on the ground plane, and adding Reach puts anything in front
            // first: one 3 m ahead scores 3, one 1 m behind scores 5.
            float score = Vector3.Dot(forward, offset) >= 0f ? distance : distance + Reach;
            if (score < bestScore)
            {
                best = found;
                bestScore = score;
            }
        }
        return best;
    }
}
