// Stand-in for the game's Terminal: the console commands (built-ins and registered ones), the cheat switch, running a typed line and printing output lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    public static bool m_cheat;
    public RectTransform m_chatWindow;
    public List<string> m_chatBuffer = new List<string>();

    static Terminal()
    {
        // Anyone can flip this switch in this stub. The game allows it in a multiplayer session
        // only for the host or an admin.
        new ConsoleCommand("devcommands", "turns cheat commands on or off", args =>
        {
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("save", "saves the world now", args =>
        {
            if (ZNet.instance != null)
            {
                ZNet.instance.Save(false);
            }
        });
        new ConsoleCommand("help", "lists the console commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.OrderBy(c => c.Command, StringComparer.Ordinal))
            {
                args.Context.AddString(command.Command + " - " + command.Description + (command.IsCheat ? " (cheat)" : ""));
            }
        });
        new ConsoleCommand("say", "[text] says something in the chat", args =>
        {
            if (Chat.instance != null && args.Length > 1)
            {
                Chat.instance.SendText(args.FullLine.Substring(args[0].Length).Trim());
            }
        });
        new ConsoleCommand("setkey", "[name] sets a world progress key", args =>
        {
            if (args.Length < 2 || ZoneSystem.instance == null)
            {
                args.Context.AddString("Syntax: setkey [name]");
                return;
            }
            ZoneSystem.instance.SetGlobalKey(args[1]);
            args.Context.AddString("Setting global key " + args[1]);
        }, true);
    }

    protected virtual void Awake()
    {
        GameObject window = new GameObject(GetType().Name + "Window");
        m_chatWindow = window.AddComponent<RectTransform>();
        m_chatWindow.SetParent(transform);
        window.SetActive(false);
    }

    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        string[] words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return;
        }
        AddString("> " + text.Trim());
        if (!commands.TryGetValue(words[0], out ConsoleCommand command))
        {
            if (!silentFail)
            {
                AddString("Unknown command: " + words[0]);
            }
            return;
        }
        if (command.IsCheat && !m_cheat && !skipAllowedCheck)
        {
            AddString("'" + command.Command + "' is a cheat command; type devcommands first.");
            return;
        }
        command.RunAction(new ConsoleEventArgs(text.Trim(), this));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        // This stub only stores output in the buffer and writes it to the process console. The
        // game's terminal also shows it in its on-screen text window.
        System.Console.WriteLine(this is Chat ? "[Chat] " + text : text);
    }

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }

        public string[] Args { get; }

        public string FullLine { get; }

        public Terminal Context { get; }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            _action = action;
            commands[command] = this;
        }

        public string Command { get; }

        public string Description { get; }

        public bool IsCheat { get; }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }
}
