// Stand-in for the game's console and chat: Terminal with its command registry, Console and Chat.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Each ConsoleCommand adds itself, keyed by its lowercased name, to a shared static table when it
/// is constructed. TryRunCommand splits the line on spaces, looks up the first word and refuses
/// unknown, cheat, server-only or admin-only commands before running the action. Console registers
/// its commands in Awake, and Chat keeps timed NPC texts that Update prunes.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        public bool OnlyAdmin;
        public bool IsSecret;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command.ToLowerInvariant();
            Description = description;
            m_action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            OnlyAdmin = onlyAdmin;
            IsSecret = isSecret;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    public static bool m_cheat;
    public List<string> m_chatBuffer = new List<string>();

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        if (m_chatBuffer.Count > 200)
        {
            m_chatBuffer.RemoveAt(0);
        }
        // Lines go to standard output, not to an on-screen window as in the game.
        System.Console.WriteLine(text);
    }

    public bool TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0)
        {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        if (command.IsCheat && !m_cheat)
        {
            AddString("Cheats are not enabled");
            return false;
        }
        if (command.OnlyServer && ZNet.instance != null && !ZNet.instance.IsServer())
        {
            AddString("Command only available on the server");
            return false;
        }
        if (command.OnlyAdmin && ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost())
        {
            AddString("Command requires admin rights");
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;

    public void Awake()
    {
        instance = this;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret).OrderBy(c => c.Command))
            {
                args.Context.AddString(command.Command + " - " + command.Description);
            }
        });
        new ConsoleCommand("devcommands", "Toggles cheats", args =>
        {
            if (ZNet.instance != null && !ZNet.instance.LocalPlayerIsAdminOrHost())
            {
                args.Context.AddString("Only admins can enable dev commands");
                return;
            }
            m_cheat = !m_cheat;
            args.Context.AddString("Dev commands: " + m_cheat);
        });
        new ConsoleCommand("debugmode", "Toggles debug mode", args =>
        {
            Player.m_debugMode = !Player.m_debugMode;
            args.Context.AddString("Debugmode " + Player.m_debugMode);
        }, true);
        new ConsoleCommand("setkey", "Sets a global key", args =>
        {
            if (args.Length > 1)
            {
                ZoneSystem.instance?.SetGlobalKey(args[1]);
                args.Context.AddString("Setting global key " + args[1]);
            }
        }, true);
    }

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5))
        {
            m_visible = !m_visible;
        }
    }

    public static bool IsVisible() => instance != null && instance.m_visible;
}

public class Chat : Terminal
{
    public class NpcText
    {
        public GameObject m_talker;
        public string m_topic;
        public string m_text;
        public float m_timeout;
    }

    public static Chat instance;
    public List<NpcText> m_npcTexts = new List<NpcText>();
    public bool m_chatting;

    public void Awake() => instance = this;

    public void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static bool IsChatting() => instance != null && instance.m_chatting;

    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
    {
        // Only the localized text and an expiry time are kept and printed; offset, cullDistance
        // and large are ignored, whereas the game uses them to place and size floating text.
        ClearNpcText(talker);
        m_npcTexts.Add(new NpcText { m_talker = talker, m_topic = Localization.instance.Localize(topic), m_text = Localization.instance.Localize(text), m_timeout = Time.time + ttl });
        System.Console.WriteLine("[" + Localization.instance.Localize(topic) + "] " + Localization.instance.Localize(text));
    }

    public void ClearNpcText(GameObject talker) => m_npcTexts.RemoveAll(t => t.m_talker == talker);

    public void Update() => m_npcTexts.RemoveAll(t => t.m_talker == null || Time.time > t.m_timeout);
}
