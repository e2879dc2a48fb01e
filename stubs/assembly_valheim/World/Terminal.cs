// Stand-in for Valheim's console, texts and messages (not the real game): commands by name, one typed
// line run as the console does, words by $token, preferences in memory; output goes to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool m_terminalInitialized;
    public List<string> m_chatBuffer = new List<string>();

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            Command = command.ToLower();
            Description = description;
            this.action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    protected virtual void Awake()
    {
        InitTerminal();
    }

    /// <summary>Registers the built-in commands, once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (m_terminalInitialized) return;
        m_terminalInitialized = true;
        // Only help is registered in this stub; the real InitTerminal registers the game's full
        // set of built-in commands.
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (ConsoleCommand command in commands.Values)
                args.Context?.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>Runs one typed line: the first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        // This stub runs any registered command at once; the real console first checks that the
        // command may run, such as refusing cheat commands while cheats are off.
        try { command.RunAction(args); }
        catch (Exception e) { AddString("Command failed: " + e); }
    }

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        System.Console.WriteLine(text);
    }
}

public class Console : Terminal
{
    public static Console instance;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class Localization
{
    public static Localization m_instance;
    public static event Action OnLanguageChange;
    static readonly Regex s_token = new Regex(@"\$[A-Za-z0-9_]+");

    string m_language = "English";
    readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    /// <summary>The game's own words used by the stand-in, per language.</summary>
    static readonly Dictionary<string, Dictionary<string, string>> s_gameWords = new Dictionary<string, Dictionary<string, string>>
    {
        ["English"] = Words("msg_youdied=You died;msg_skillup=Skill improved;skill_blocking=Blocking;enemy_boar=Boar;" +
            "enemy_neck=Neck;enemy_greyling=Greyling;enemy_deer=Deer;enemy_moose=Moose;enemy_leech=Leech;" +
            "enemy_deathsquito=Deathsquito;enemy_drake=Drake;enemy_seeker=Seeker;enemy_seekerbrood=Brood;" +
            "enemy_seekerbrute=Seeker Soldier;enemy_seekerqueen=The Queen;" +
            "enemy_blob=Blob;enemy_blobelite=Oozer;enemy_blobtar=Growth;enemy_draugr=Draugr;enemy_draugrelite=Draugr Elite;" +
            "enemy_wolf=Wolf;enemy_fenring=Fenring;enemy_fenringcultist=Cultist;enemy_fenringcultist_hildir=Geirrhafa;" +
            "enemy_asksvin=Asksvin;enemy_troll=Troll;enemy_trollfrost=Frost Troll;enemy_bjorn=Bear;enemy_unbjorn=Vile;" +
            "enemy_lox=Lox;enemy_goblinbrute=Fuling Berserker;enemy_goblinbrute_hildir=Thungr;enemy_fallenvalkyrie=Fallen Valkyrie;" +
            "enemy_serpent=Serpent;enemy_bonemawserpent=Bonemaw;enemy_eikthyr=Eikthyr;enemy_bonemass=Bonemass;" +
            "enemy_dragon=Moder;enemy_fader=Fader;skill_swords=Swords;skill_knives=Knives;skill_clubs=Clubs;" +
            "skill_polearms=Polearms;skill_spears=Spears;skill_axes=Axes;skill_bows=Bows;skill_elementalmagic=Elemental Magic;" +
            "skill_bloodmagic=Blood Magic;skill_unarmed=Unarmed;skill_pickaxes=Pickaxes;skill_woodcutting=Wood Cutting;" +
            "skill_crossbows=Crossbows;skill_jump=Jump;skill_sneak=Sneak;skill_run=Run;skill_swim=Swim;skill_fishing=Fishing;" +
            "skill_cooking=Cooking;skill_farming=Farming;skill_crafting=Crafting;skill_ride=Riding"),
        ["Russian"] = Words("msg_youdied=Вы погибли;msg_skillup=Навык улучшен;skill_blocking=Блокирование"),
    };

    static Dictionary<string, string> Words(string pairs)
    {
        var words = new Dictionary<string, string>();
        foreach (string pair in pairs.Split(';')) words[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
        return words;
    }

    public static Localization instance
    {
        get
        {
            if (m_instance == null)
            {
                m_instance = new Localization();
                m_instance.SetupLanguage(PlatformPrefs.GetString("language", "English"));
            }
            return m_instance;
        }
    }

    /// <summary>Loads the game's words of a language.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        // The real Localization reads the game's translation data for each language it ships; this
        // stub knows only the few keys listed above, and any other language leaves the table
        // empty.
        m_language = language;
        m_translations.Clear();
        if (!s_gameWords.TryGetValue(language, out Dictionary<string, string> words)) return false;
        foreach (KeyValuePair<string, string> word in words) m_translations[word.Key] = word.Value;
        return true;
    }

    /// <summary>Switches the language, saves the preference and tells the listeners.</summary>
    public void SetLanguage(string language)
    {
        PlatformPrefs.SetString("language", language);
        SetupLanguage(language);
        OnLanguageChange?.Invoke();
    }

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each known $token; unknown tokens stay as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return s_token.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out string word) ? word : m.Value);
    }
}

public static class PlatformPrefs
{
    static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

    public static string GetString(string key, string defaultValue = "") =>
        s_strings.TryGetValue(key, out string value) ? value : defaultValue;

    public static void SetString(string key, string value) => s_strings[key] = value;
}

public class MessageHud : MonoBehaviour
{
    public static MessageHud instance;

    public enum MessageType { TopLeft = 1, Center = 2 }

    void Awake() => instance = this;

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Prints the localized message.</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool showIconInCenter = false, bool showCount = false)
    {
        string line = Localization.instance.Localize(text);
        if (amount > 1) line += " x" + amount;
        System.Console.WriteLine("[message] " + line);
    }
}
