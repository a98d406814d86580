/*
 * Handles a per-world rule profile on the server side. Tick reads the current world ID, loads a
 * JSON file named after it once per world, validates it and installs its setting overrides and
 * rule lists, then forces a network sync. Validate throws ArgumentException on the first bad
 * setting or row, and also on an oversized client snapshot, so a failing profile installs nothing.
 * Save, Reload and Remove write, re-read, or back up and delete the file of the loaded world, and
 * Reset drops everything when the side changes or the world changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using UnityEngine;
using HarmonyLib;

namespace ValheimUnified;

internal static class WorldProfile
{
    /// <summary>
    /// The installed profile, or null when there is none; ApplyRules does nothing while it is null.
    /// </summary>
    internal static WorldProfileData Current;
    /// <summary>
    /// loaded is the world ID, with 0 meaning none. attempted is set before the file is read, so a
    /// missing or failing file is not retried for the same world.
    /// </summary>
    static long loaded; static bool attempted;
    internal static long WorldId
    {
        get
        {
            if (!ZNet.instance) return 0;
            try { return ZNet.instance.GetWorldUID(); }
            catch (NullReferenceException) { return 0; }
        }
    }
    /// <summary>
    /// For example, world 12345 maps to world-settings/12345.json under RulesDir; the invariant
    /// culture keeps the digits independent of the locale.
    /// </summary>
    static string PathFor(long world) => Path.Combine(Plugin.RulesDir, "world-settings", world.ToString(CultureInfo.InvariantCulture) + ".json");

    internal static void Tick()
    {
        if (Network.ShuttingDown) return;
        // On a client, any loaded profile is dropped.
        if (!Network.ServerSide)
        {
            if (loaded != 0) Reset();
            return;
        }
        long id = WorldId;
        if (id == 0 || loaded == id && attempted) return;
        // Resetting first keeps the previous world's overrides from surviving.
        Reset(); loaded = id; attempted = true;
        string path = PathFor(id);
        if (!File.Exists(path)) return;
        WorldProfileData data = WorldProfileCodec.Read(File.ReadAllText(path), id);
        Dictionary<string, object> values = Validate(data);
        Install(data, values);
        Plugin.Log.LogInfo("World rules loaded: " + id);
        Network.ForceSync();
    }

    /// <summary>
    /// Returns the typed override values keyed by setting name, after checking the settings, each
    /// row list and the total size.
    /// </summary>
    internal static Dictionary<string, object> Validate(WorldProfileData data)
    {
        Dictionary<string, object> next = new Dictionary<string, object>();
        foreach (KeyValuePair<string,string> pair in data.Settings)
        {
            // Only known settings marked as world settings may be overridden.
            if (!Settings.Entries.TryGetValue(pair.Key, out var entry) || !Settings.WorldSetting(entry))
                throw new ArgumentException(Lang.L("Неизвестный или локальный параметр: ") + pair.Key);
            object value = BepInEx.Configuration.TomlTypeConverter.ConvertToValue(pair.Value, entry.SettingType);
            if (value is float number && (float.IsNaN(number) || float.IsInfinity(number)))
                throw new ArgumentException(Lang.L("Недопустимое число: ") + pair.Key);
            if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(value))
                throw new ArgumentException(Lang.L("Значение вне диапазона: ") + pair.Key);
            // The parse result is not kept here; the call is made only for its effect.
            if (EquipmentBindings.IsSetting(pair.Key)) EquipmentBindings.Parse((string)value);
            if (pair.Key == "GuardianPowers.PowerRules") PowerTuning.Parse((string)value);
            FeatureSettings.Validate(pair.Key, value);
            next[pair.Key] = value;
        }
        List<SurfaceRule> surfaces = WorldProfileCodec.Rows<SurfaceRule>(data.Surfaces);
        List<SkillRule> skills = WorldProfileCodec.Rows<SkillRule>(data.Skills);
        SurfaceEffects.Validate(surfaces);
        SkillBonuses.Validate(skills);
        List<DropRule> drops = WorldProfileCodec.Rows<DropRule>(data.Drops);
        List<RaidRule> raids = WorldProfileCodec.Rows<RaidRule>(data.Raids);
        List<PlantRule> plants = WorldProfileCodec.Rows<PlantRule>(data.Plants);
        // Kind must be Creature or World, Chance in [0,1], Min <= Max <= 10000, and levels from 1
        // in order; an empty Item needs ReplaceAll, and ReplaceAll needs Creature with a source
        // other than "*".
        foreach (DropRule d in drops)
            if ((d.Kind != "Creature" && d.Kind != "World") || (string.IsNullOrWhiteSpace(d.Item) && !d.ReplaceAll) ||
                float.IsNaN(d.Chance) || d.Chance < 0 || d.Chance > 1 || d.Min < 0 || d.Max < d.Min || d.Max > 10000 ||
                d.MinLevel < 1 || d.MaxLevel < d.MinLevel || d.ReplaceAll && (d.Kind != "Creature" || d.Source == "*"))
                throw new ArgumentException(Lang.L("Некорректное правило дропа."));
        foreach (PlantRule p in plants) PlantRules.Validate(p);
        // Duration must lie in [-1, 7200]; a raid can list at most 256 spawn groups, each with
        // bounded counts, levels, interval and percent chance.
        foreach (RaidRule d in raids)
        {
            RaidProgress.Validate(d);
            if (string.IsNullOrWhiteSpace(d.Event) || float.IsNaN(d.Duration) || float.IsInfinity(d.Duration) || d.Duration < -1 || d.Duration > 7200)
                throw new ArgumentException(Lang.L("Некорректное правило рейда."));
            if (d.Spawns != null)
            {
                if (d.Spawns.Count > 256) throw new ArgumentException(Lang.L("Слишком много существ рейда."));
                foreach (RaidSpawn s in d.Spawns)
                    if (s == null || string.IsNullOrWhiteSpace(s.Prefab) || s.MaxSpawned < 1 || s.MaxSpawned > 100 ||
                        s.GroupMin < 1 || s.GroupMax < s.GroupMin || s.GroupMax > 20 || s.MinLevel < 1 ||
                        s.MaxLevel < s.MinLevel || s.MaxLevel > 10 || float.IsNaN(s.Interval) ||
                        float.IsInfinity(s.Interval) || s.Interval < 1 || s.Interval > 600 ||
                        float.IsNaN(s.Chance) || s.Chance < 0 || s.Chance > 100)
                        throw new ArgumentException(Lang.L("Некорректная группа существ рейда."));
            }
        }
        // Encodes every world setting, using the override where one exists and the current value
        // otherwise, so the size check measures what clients would receive.
        string encoded = Newtonsoft.Json.JsonConvert.SerializeObject(Settings.Entries.Where(x=>Settings.WorldSetting(x.Value)).ToDictionary(x=>x.Key, x=>BepInEx.Configuration.TomlTypeConverter.ConvertToString(next.ContainsKey(x.Key)?next[x.Key]:x.Value.BoxedValue, x.Value.SettingType)));
        if (Newtonsoft.Json.JsonConvert.SerializeObject(new ServerSnapshot{Version="0.12.5",Locked=true,Config=encoded,Drops=drops,Raids=raids,Plants=plants,Surfaces=surfaces,Skills=skills}).Length > 256000)
            throw new ArgumentException(Lang.L("Правила слишком велики для передачи клиентам."));
        return next;
    }
    /// <summary>
    /// Clearing WorldValues first lets settings missing from the new profile fall back to their
    /// normal values before the rule lists and module states are refreshed.
    /// </summary>
    static void Install(WorldProfileData profile, Dictionary<string,object> values)
    {
        Current = profile;
        Settings.WorldValues.Clear();
        Settings.Touch();
        foreach (KeyValuePair<string,object> item in values) Settings.WorldValues[item.Key] = item.Value;
        ApplyRules();
        Modules.RefreshStates();
    }

    /// <summary>
    /// Returns a new empty list when no profile is installed.
    /// </summary>
    internal static List<DropRule> WorldDrops() => Current == null ? new List<DropRule>() : WorldProfileCodec.Rows<DropRule>(Current.Drops);

    internal static void ApplyRules()
    {
        if (Current == null) return;
        // World drop rules are merged with the game's drops.
        Rules.Drops = Rules.MergeDrops(WorldDrops(), Rules.GameDrops);
        Rules.Raids = WorldProfileCodec.Rows<RaidRule>(Current.Raids);
        Rules.Plants = WorldProfileCodec.Rows<PlantRule>(Current.Plants);
        Rules.Surfaces = WorldProfileCodec.Rows<SurfaceRule>(Current.Surfaces);
        Rules.Skills = WorldProfileCodec.Rows<SkillRule>(Current.Skills);
    }

    /// <summary>
    /// Validation runs before writing, so a rejected profile never reaches disk; the indented JSON
    /// is also limited to 240000 characters.
    /// </summary>
    internal static void Save(WorldProfileData profile)
    {
        Dictionary<string, object> values = Validate(profile);
        string json = Newtonsoft.Json.JsonConvert.SerializeObject(profile, Newtonsoft.Json.Formatting.Indented);
        if (json.Length > 240000) throw new ArgumentException(Lang.L("Размер правил превышает 240000 символов."));
        Directory.CreateDirectory(Path.GetDirectoryName(PathFor(profile.World)));
        AtomicFile.Write(PathFor(profile.World), json);
        Install(profile, values);
        Network.ForceSync();
    }

    /// <summary>
    /// Works only on the server side with a world loaded; a missing file clears Current and the
    /// overrides.
    /// </summary>
    internal static void Reload()
    {
        if (!Network.ServerSide || loaded == 0) return;
        string path = PathFor(loaded);
        if (!File.Exists(path)) { Current = null; Settings.WorldValues.Clear(); Settings.Touch(); return; }
        WorldProfileData data = WorldProfileCodec.Read(File.ReadAllText(path), loaded);
        Dictionary<string,object> values = Validate(data);
        Install(data, values);
    }

    /// <summary>
    /// Overwrites any earlier .bak copy before deleting, then falls back to the reloaded default
    /// rules and syncs clients.
    /// </summary>
    internal static void Remove()
    {
        string path = PathFor(loaded);
        if (File.Exists(path)) { File.Copy(path, path + ".bak", true); File.Delete(path); }
        Current = null; Settings.WorldValues.Clear(); Settings.Touch(); Rules.Reload(); Modules.RefreshStates(); Network.ForceSync();
    }

    /// <summary>
    /// Rules.Reload runs only when a profile had been installed.
    /// </summary>
    internal static void Reset()
    {
        bool wasActive=Current!=null;
        Current=null; loaded=0; attempted=false; Settings.WorldValues.Clear(); Settings.Touch();
        if(wasActive) Rules.Reload();
    }
}
