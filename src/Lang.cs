using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Holds both languages; Text picks one at the moment it is read.
    /// </summary>
    internal struct Phrase
    {
        internal readonly string Ru, En;

        internal Phrase(string ru, string en)
        {
            Ru = ru;
            En = en;
        }

        internal string Text => Lang.English ? En : Ru;
        /// <summary>
        /// From a Russian string the English comes from the word table; without an entry both
        /// halves are the Russian text.
        /// </summary>
        public static implicit operator Phrase(string ru) => new Phrase(ru, ru != null && LangEn.Words.TryGetValue(ru, out var en) ? en : ru);
    }

    /// <summary>The mod's own language: Russian strings, with English taken from the word table.</summary>
    internal static class Lang
    {
        internal static bool English { get; private set; }

        /// <summary>Counts the language switches: when it rises, every string of the mod is taken again.</summary>
        internal static int Generation { get; private set; }

        /// <summary>Override used by Both: 0 follow the language, 1 always Russian, 2 always English.</summary>
        private static int forced;

        /// <summary>Runs over a block of text with both languages forced and keeps both results of it.</summary>
        internal static Phrase Both(Func<string> text)
        {
            try
            {
                // text is called twice, once per language. The finally resets the override even
                // when it throws.
                forced = 1;
                var ru = text();
                forced = 2;
                return new Phrase(ru, text());
            }
            finally { forced = 0; }
        }

        internal static event Action Changed;

        internal static string L(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // English is chosen by the setting unless Both forces a language; strings missing from
            // the tables come back unchanged.
            if (forced == 0 ? English : forced == 2)
                return LangEn.Words.TryGetValue(text, out var en) ? en : text;
            return Russian.TryGetValue(text, out var ru) ? ru : text;
        }

        /// <summary>Returns the string as is.</summary>
        internal static string Ru(string text) => text;

        private static Dictionary<string, string> russian;
        /// <summary>
        /// Built once on first use from the word table.
        /// </summary>
        private static Dictionary<string, string> Russian => russian ?? (russian = Reverse());

        /// <summary>The Russian for each English string of the word table.</summary>
        private static Dictionary<string, string> Reverse()
        {
            var reverse = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var pair in LangEn.Words)
                if (!reverse.ContainsKey(pair.Value)) reverse[pair.Value] = pair.Key;
            return reverse;
        }

        /// <summary>The game's language setting; English when it cannot be read.</summary>
        internal static string GameLanguage()
        {
            try { return PlatformPrefs.GetString("language", "English"); }
            catch { return "English"; }
        }

        private static System.Reflection.FieldInfo translationsField;

        /// <summary>Reads the language setting; on a switch rewrites the game words and tells the listeners.</summary>
        internal static void Refresh()
        {
            var value = ModLanguage.Auto;
            if (Settings.Entries.TryGetValue("General.Language", out ConfigEntryBase entry) &&
                entry.BoxedValue is ModLanguage ml) value = ml;
            // A missing setting or one of another type counts as Auto; Auto means English unless
            // the game language is Russian, in any letter case.
            var updated = value == ModLanguage.English || (value == ModLanguage.Auto &&
                !string.Equals(GameLanguage(), "Russian", StringComparison.OrdinalIgnoreCase));
            // The first call always counts as a switch, so Generation becomes 1 and every game
            // word is written.
            var switched = updated != English || Generation == 0;
            if (switched) { English = updated; Generation++; }
            // Without a switch the words are written only if the game's table has lost them.
            if (tokens.Count > 0) WriteWords(switched);
            // Listeners are not called on the first call or when nothing changed; each runs in its
            // own try, so one failure does not stop the rest.
            if (!switched || Generation == 1 || Changed == null) return;
            foreach (Action handler in Changed.GetInvocationList())
                try { handler(); }
                catch (Exception e) { Plugin.Log.LogWarning("Language switch: " + e.Message); }
        }

        private static readonly Dictionary<string, Dictionary<string, string>> gameWords =
            new Dictionary<string, Dictionary<string, string>>();
        private static readonly Regex word = new Regex(@"\$([A-Za-z0-9_]+)");

        /// <summary>A text with its $words taken from the game's table in our language when the game language does not match ours.</summary>
        internal static string Game(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            var localization = Localization.instance;
            var language = English ? "English" : "Russian";
            // With the same language as the game, or no $word in the text, the game's own Localize
            // is enough.
            if (string.Equals(GameLanguage(), language, StringComparison.OrdinalIgnoreCase) || text.IndexOf('$') < 0)
                return localization.Localize(text);
            var table = GameWords(language);
            return table == null ? localization.Localize(text) : localization.Localize(
                word.Replace(text, m => table.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value));
        }

        /// <summary>The game's word table in another language: its CSVs are loaded into a fresh table by reflection, and the live one is put back.</summary>
        private static Dictionary<string, string> GameWords(string language)
        {
            // A failed load is kept as null too, so it is not tried again.
            if (gameWords.TryGetValue(language, out var done)) return done;
            Dictionary<string, string> table = null;
            try
            {
                var localization = Localization.instance;
                var flags = BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance;
                var settings = typeof(Localization).GetField("m_localizationSettings", flags)?.GetValue(null) as LocalizationSettings;
                var field = typeof(Localization).GetField("m_translations", flags);
                if (settings != null && field != null)
                {
                    var keep = field.GetValue(localization);
                    var fresh = new Dictionary<string, string>();
                    // LoadCSV fills the fresh table while it is live; the finally puts the game's
                    // own table back even if a load throws.
                    field.SetValue(localization, fresh);
                    try { foreach (var asset in settings.Localizations) localization.LoadCSV(asset, language); }
                    finally { field.SetValue(localization, keep); }
                    table = fresh;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Game words in " + language + " not read: " + e.Message); }
            gameWords[language] = table;
            return table;
        }

        /// <summary>A game word that follows the switch: written into the game's live word table.</summary>
        internal static string Token(string key, Func<string> text)
        {
            // Characters outside A-Za-z0-9_ become underscores, so "vu.cat food" turns into
            // "vu_cat_food", a name the $word pattern matches.
            key = Regex.Replace(key, "[^A-Za-z0-9_]", "_");
            // The text function is kept so the word can be written again on a switch.
            tokens[key] = text;
            var words = Words();
            if (words != null) Write(words, key, text);
            return "$" + key;
        }

        private static readonly Dictionary<string, Func<string>> tokens = new Dictionary<string, Func<string>>();

        private static Dictionary<string, string> Words()
        {
            if (translationsField == null) translationsField = typeof(Localization).GetField("m_translations",
                BindingFlags.Instance | BindingFlags.NonPublic);
            return translationsField == null ? null : translationsField.GetValue(Localization.instance) as Dictionary<string, string>;
        }

        private static void Write(Dictionary<string, string> table, string key, Func<string> text)
        {
            // The text is taken in the current language; if it throws, the warning is logged and
            // the old value stays.
            try { table[key] = text(); }
            catch (Exception e) { Plugin.Log.LogWarning("Game word " + key + ": " + e.Message); }
        }

        /// <summary>
        /// Writes every game word into the game's table: all of them on a switch, otherwise only when the first
        /// one is missing from it.
        /// </summary>
        private static void WriteWords(bool all)
        {
            var table = Words();
            if (table == null) return;
            // The first key stands for all: present means return, missing means write every word.
            if (!all) foreach (var key in tokens.Keys)
                    if (!table.ContainsKey(key)) break; else return;
            foreach (var entry in tokens) Write(table, entry.Key, entry.Value);
        }
    }
    internal enum ModLanguage { Auto, English, Russian }
}
