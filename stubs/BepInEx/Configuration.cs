// Stand-in for the BepInEx mod loader, written from this plug-in's calls; not the real loader.
// ConfigFile keeps bound entries and writes them to a real text file: "[Section]" headers, "## "
// description lines, "# " type/default/range lines and "Key = value" lines. Keys in the file
// that nothing binds are kept as orphans and written back on Save.

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        bool loading;

        // Values in an existing file are read now; a missing file is only written by Save (or by
        // Bind while SaveOnConfigSet is on).
        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            Reload();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        // Raw "Key = value" texts of the file that no entry binds (src reaches this by reflection).
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        // Binding a pair again returns the entry bound first.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            // Unlike BepInEx, which throws ArgumentException at Bind for a setting type it cannot
            // convert, this stub binds any type. It fails only when Save converts the value, which
            // Bind itself runs while SaveOnConfigSet is on.
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (OrphanedEntries.TryGetValue(definition, out string text))
            {
                // A value the type cannot read leaves the default, which the next Save writes.
                try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(text, typeof(T)); } catch (Exception) { }
                OrphanedEntries.Remove(definition);
            }
            entries[definition] = entry;
            if (SaveOnConfigSet) Save();
            return entry;
        }

        // Re-reads the file: bound entries take its values (SettingChanged for each that changed),
        // the other keys become the orphans. Entries missing from the file keep their values.
        public void Reload()
        {
            Dictionary<ConfigDefinition, string> values = Read();
            OrphanedEntries.Clear();
            loading = true;
            try
            {
                foreach (KeyValuePair<ConfigDefinition, string> pair in values)
                {
                    if (!entries.TryGetValue(pair.Key, out ConfigEntryBase entry)) { OrphanedEntries[pair.Key] = pair.Value; continue; }
                    try { entry.BoxedValue = TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType); } catch (Exception) { }
                }
            }
            finally { loading = false; }
        }

        public void Save()
        {
            var text = new StringBuilder();
            var sections = entries.Keys.Concat(OrphanedEntries.Keys).Select(d => d.Section).Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                if (text.Length > 0) text.Append('\n');
                text.Append('[').Append(section).Append("]\n");
                var keys = entries.Keys.Concat(OrphanedEntries.Keys).Where(d => d.Section == section).OrderBy(d => d.Key, StringComparer.Ordinal);
                foreach (ConfigDefinition definition in keys)
                {
                    text.Append('\n');
                    if (!entries.TryGetValue(definition, out ConfigEntryBase entry))
                    {
                        text.Append(definition.Key).Append(" = ").Append(OrphanedEntries[definition]).Append('\n');
                        continue;
                    }
                    string description = entry.Description.Description ?? "";
                    foreach (string line in description.Replace("\r", "").Split('\n'))
                        if (line.Length > 0) text.Append("## ").Append(line).Append('\n');
                    text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    else if (entry.SettingType.IsEnum)
                        text.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(entry.SettingType))).Append('\n');
                    text.Append(definition.Key).Append(" = ").Append(TomlTypeConverter.ConvertToString(entry.BoxedValue, entry.SettingType)).Append('\n');
                }
            }
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            // Values set while binding (before the entry is registered) are not changes.
            if (!entries.TryGetValue(entry.Definition, out ConfigEntryBase bound) || bound != entry) return;
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet && !loading) Save();
        }

        // A missing file reads as empty. Comment lines start with '#'.
        Dictionary<ConfigDefinition, string> Read()
        {
            var values = new Dictionary<ConfigDefinition, string>();
            if (!File.Exists(ConfigFilePath)) return values;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int split = line.IndexOf('=');
                if (split <= 0) continue;
                values[new ConfigDefinition(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
            return values;
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
        public ConfigEntryBase ChangedSetting { get; }
    }

    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        /// <summary>
        /// Unlike BepInEx, whose ConfigDefinition throws for a section or key with characters such
        /// as =, [, ], quotes, backslash or line breaks, or with leading or trailing spaces, this
        /// stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
        }

        internal ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        // An auto-property on purpose: src rewrites "<Description>k__BackingField" by reflection.
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        // Setting clamps through the acceptable values; a real change raises the file's
        // SettingChanged and saves while SaveOnConfigSet is on.
        public T Value
        {
            get => value;
            set
            {
                T next = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(this.value, next)) return;
                this.value = next;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue)
        {
            // BepInEx also throws when minValue equals maxValue. This stub accepts an equal pair,
            // which clamps every value to that one number.
            if (minValue.CompareTo(maxValue) > 0) throw new ArgumentException("minValue must not be greater than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }

        public override bool IsValid(object value) => value is T v && v.CompareTo(MinValue) >= 0 && v.CompareTo(MaxValue) <= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    // Text forms of the setting types src binds: string, bool, int, float and enums (KeyCode
    // included) by member name, [Flags] as "A, B". Numbers use the invariant culture.
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Unlike this converter, the BepInEx one also covers other numeric types such as long and
        /// double, and Unity colors and vectors.
        /// </summary>
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return Convert.ToInt32(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return Convert.ToSingle(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.ToObject(valueType, value).ToString();
            throw new ArgumentException("No text form for settings of type " + valueType);
        }

        // Text the type cannot read throws (FormatException / ArgumentException).
        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            throw new ArgumentException("No text form for settings of type " + valueType);
        }

        // One value per line in the file: backslash, line breaks and tabs are escaped.
        static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var result = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { result.Append(c); continue; }
                char next = s[++i];
                switch (next)
                {
                    case '\\': result.Append('\\'); break;
                    case 'n': result.Append('\n'); break;
                    case 'r': result.Append('\r'); break;
                    case 't': result.Append('\t'); break;
                    default: result.Append(c).Append(next); break;
                }
            }
            return result.ToString();
        }
    }
}
