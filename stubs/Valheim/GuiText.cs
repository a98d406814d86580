// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// The console and chat (Terminal and its command table) and the localization of "$word" texts.

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;

/// <summary>
/// A text terminal. Commands register themselves in one static table when constructed;
/// InitTerminal (run by the first terminal's Awake) creates the built-in ones. TryRunCommand runs a
/// console line; what commands print goes to m_chatBuffer.
/// </summary>
public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>The words of the line; Args[0] is the command.</summary>
        public string[] Args { get; }
        public string FullLine { get; }
        public Terminal Context { get; }
        public int Length => Args.Length;
    }

    public class ConsoleCommand
    {
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            IsCheat = isCheat;
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public string Command { get; }
        public string Description { get; }
        public bool IsCheat { get; }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    static bool initialized;

    /// <summary>Every line printed to this terminal, in order.</summary>
    public List<string> m_chatBuffer = new List<string>();

    protected virtual void Awake() => InitTerminal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitTerminal()
    {
        if (initialized) return;
        initialized = true;
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (var command in commands.Values) args.Context.AddString(command.Command + " - " + command.Description);
        });
    }

    /// <summary>Runs a console line such as "vu status"; false if no command has its first word.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args.Args[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) AddString("Unknown command: " + args.Args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }

    public void AddString(string text) => m_chatBuffer.Add(text);
}

/// <summary>The console; F5 opens and closes it.</summary>
public class Console : Terminal
{
    public static Console instance { get; private set; }
    public bool m_visible;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.F5)) m_visible = !m_visible;
    }

    public static bool IsVisible() => instance && instance.m_visible;
}

/// <summary>The chat; Return starts and ends typing a line.</summary>
public class Chat : Terminal
{
    public static Chat instance { get; private set; }
    public bool m_focused;

    protected override void Awake()
    {
        instance = this;
        base.Awake();
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Return)) m_focused = !m_focused;
    }

    public bool HasFocus() => m_focused;
}

/// <summary>
/// Game texts: Localize replaces each "$word" by its translation; unknown words stay as they are.
/// The plug-in reads and writes the word table m_translations and the static
/// m_localizationSettings by reflection as non-public fields, so they stay private here.
/// </summary>
public class Localization
{
    static Localization m_instance;
    static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    static readonly Regex word = new Regex(@"\$([A-Za-z0-9_]+)");

    Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return word.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var value) ? value : m.Value);
    }

    /// <summary>
    /// Reads a CSV word table: the first row names the languages of the columns after the key
    /// column; each later row is a word and its translations.
    /// </summary>
    public bool LoadCSV(string file, string language)
    {
        var rows = Rows(file);
        if (rows.Count == 0) return false;
        int column = rows[0].IndexOf(language);
        if (column < 1) return false;
        for (int i = 1; i < rows.Count; i++)
            if (rows[i].Count > column && rows[i][0].Length > 0) m_translations[rows[i][0]] = rows[i][column];
        return true;
    }

    /// <summary>Splits CSV text into rows of fields; quoted fields may hold commas, line breaks and "" quotes.</summary>
    static List<List<string>> Rows(string text)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                if (c == '"' && i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                else if (c == '"') quoted = false;
                else field.Append(c);
            }
            else if (c == '"') quoted = true;
            else if (c == ',') { row.Add(field.ToString()); field.Clear(); }
            else if (c == '\n')
            {
                row.Add(field.ToString().TrimEnd('\r'));
                field.Clear();
                rows.Add(row);
                row = new List<string>();
            }
            else field.Append(c);
        }
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        return rows;
    }
}

/// <summary>The game's word tables, the text of one CSV file each (the game keeps them as text assets).</summary>
public class LocalizationSettings
{
    public List<string> Localizations = new List<string>();
}

/// <summary>Localizes the text of its object once, when it wakes.</summary>
public class Localize : MonoBehaviour
{
    void Awake()
    {
        var text = GetComponent<TMP_Text>();
        if (text) text.text = Localization.instance.Localize(text.text);
    }
}
