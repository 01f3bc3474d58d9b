// Stand-in for the game's own code: Terminal and its command table, Console, Localization, MessageHud.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context) { FullLine = line; Args = line.Split(' '); Context = context; }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public List<string> m_tabOptions;
        readonly ConsoleEvent m_action;

        /// <summary>
        /// None of the flags is kept: only the name, the description, the action and the option
        /// fetcher are stored, so cheat, server-only and admin-only commands are treated like any
        /// other.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool onlyInWorld = false,
            ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            m_tabOptionsFetcher = optionsFetcher;
            commands[command.ToLower()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        new ConsoleCommand("raiseskill", "[skill] [amount]", args =>
        {
            if (args.Length > 2 && Player.m_localPlayer != null && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                Player.m_localPlayer.GetSkills().CheatRaiseSkill(args[1], value);
            else args.Context.AddString("Syntax: raiseskill [skill] [amount]");
        }, isCheat: true);
        new ConsoleCommand("resetskill", "[skill]", args =>
        {
            if (args.Length > 1 && Player.m_localPlayer != null) Player.m_localPlayer.GetSkills().CheatResetSkill(args[1]);
            else args.Context.AddString("Syntax: resetskill [skill]");
        }, isCheat: true);
    }

    /// <summary>
    /// Any registered command runs with no allowed check, and skipAllowedCheck is ignored; the
    /// game's terminal refuses cheat commands while cheats are off.
    /// </summary>
    public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string name = text.Split(' ')[0];
        if (commands.TryGetValue(name.ToLower(), out ConsoleCommand command)) command.RunAction(new ConsoleEventArgs(text, this));
        else if (!silentFail) AddString("'" + name + "' is not a recognized command.");
    }

    public void AddString(string text) => HostLog.Print("[console] " + text);
}

public partial class Console : Terminal
{
    public static Console instance;

    public void Awake()
    {
        instance = this;
        InitTerminal();
    }

    public void Print(string text) => AddString(text);
}

public partial class Localization
{
    static Localization m_instance;
    static readonly Regex s_word = new Regex(@"\$([^ (){}\[\]+\-!?/\\&%,.:=<>\n]+)");
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance
    {
        get
        {
            if (m_instance == null) { m_instance = new Localization(); m_instance.SetupLanguage("English"); }
            return m_instance;
        }
    }

    // The game loads the language's words here; the stand-in has only the few the mod's messages use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        m_translations.Clear();
        m_translations["msg_skillup"] = "Skill improved";
        foreach (string biome in new[] { "Meadows", "Black Forest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "Deep North" })
            m_translations["biome_" + biome.Replace(" ", "").ToLowerInvariant()] = biome;
        return true;
    }

    public void AddWord(string key, string value) => m_translations[key] = value;

    // "$word" becomes its translation, or "[word]" when there is none.
    public string Localize(string text) =>
        text == null ? "" : s_word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out string v) ? v : "[" + m.Groups[1].Value + "]");
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;

    public void Awake() => instance = this;

    /// <summary>
    /// This stub only logs the localized text, with " xN" added when amount is above 1, and ignores
    /// the icon; the game shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        HostLog.Print((type == MessageType.Center ? "[center] " : "[topleft] ") + Localization.instance.Localize(text) + (amount > 1 ? " x" + amount : ""));
}
