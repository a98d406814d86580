using BepInEx.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

namespace ValheimUnified
{
    /// <summary>
    /// Setting renames across versions. When a setting is moved, the old config entry is orphaned –
    /// without this the value users had changed would just be lost.
    /// </summary>
    static class Migrations
    {
        /// <summary>
        /// Keys are the old "Section.Key" and values the new one. Rewrite applies these before
        /// Upgrade.
        /// </summary>
        internal static readonly Dictionary<string, string> Renamed = new Dictionary<string, string>
        {
            // the names the settings had before they were merged into shared sections
            { "ToolDust.Enabled", "Tools.Dust" },
            { "ToolDust.Hammer", "Tools.DustHammer" },
            { "ToolDust.Hoe", "Tools.DustHoe" },
            { "ToolDust.Cultivator", "Tools.DustCultivator" },
            { "ToolDust.DustPrefabTokens", "Tools.DustPrefabTokens" },
            { "ToolDust.DisableGrass", "Tools.DisableGrass" },
            { "ToolDust.DisableLensDirt", "Tools.DisableLensDirt" },

            { "ToolStamina.Enabled", "Tools.Stamina" },
            { "ToolStamina.Hammer", "Tools.StaminaHammer" },
            { "ToolStamina.Hoe", "Tools.StaminaHoe" },
            { "ToolStamina.Cultivator", "Tools.StaminaCultivator" },

            { "SharedMap.Enabled", "Map.Share" },
            { "SharedMap.SharingMode", "Map.SharingMode" },
            { "SharedMap.TransferRange", "Map.TransferRange" },
            { "SharedMap.IncludeReceivedData", "Map.IncludeReceivedData" },
            { "SharedMap.SharePins", "Map.SharePins" },
            { "SharedMap.SendInterval", "Map.SendInterval" },

            { "Cartography.Enabled", "Map.Explore" },
            { "Cartography.RadiusPercent", "Map.RadiusPercent" },
            { "Cartography.Skill", "Map.Skill" },
            { "Cartography.SkillRadius", "Map.SkillRadius" },
            { "Cartography.SkillXp", "Map.SkillXp" },
            { "Cartography.PinPortals", "Map.PinPortals" },
            { "Cartography.PinDungeons", "Map.PinDungeons" },
            { "Cartography.DungeonPinRange", "Map.DungeonPinRange" },
            { "Cartography.PinShip", "Map.PinShip" },

            // wild plants were a switch plus a list, the switch is gone
            { "PlantGrid.WildResourceCost", "CustomPlants.WildCost" },
            { "PlantGrid.WildCultivatedOnly", "CustomPlants.WildCultivatedOnly" }
        };

        /// <summary>
        /// Retired entries are dropped and have no target.
        /// </summary>
        internal static readonly HashSet<string> Retired = new HashSet<string> {
            "RoadSpeed.ClearedMultiplier", "RoadSpeed.PavedMultiplier", "RoadSpeed.FloorMultiplier",
            "General.PauseMenuButton"
        };

        /// <summary>
        /// Defaults shipped earlier, and what they are now. A setting that still holds the old one was never touched
        /// by its owner. Keys are the section.key of the entry, the value pairs the old default with the current one.
        /// </summary>
        static readonly Dictionary<string, KeyValuePair<string, string>> Raised = new Dictionary<string, KeyValuePair<string, string>>
        {
            { "VeinMining.OreDropTokens", new KeyValuePair<string, string>("Ore,Obsidian", Migrations.OreTokens) },
            { "VeinMining.MaxParts", new KeyValuePair<string, string>("128", "256") }
        };

        /// <summary>Moves settings still on an old shipped default to the current one.</summary>
        internal static void Defaults()
        {
            // Any failure only logs, and startup goes on.
            try
            {
                var current = new Dictionary<string, string>();
                // Only keys present as entries are checked. Values are turned into TOML text so
                // they compare with the shipped strings.
                foreach (var kv in Raised) if (Settings.Entries.TryGetValue(kv.Key, out ConfigEntryBase e))
                    current[kv.Key] = TomlTypeConverter.ConvertToString(e.BoxedValue, e.SettingType);
                // Nothing is written when no setting still holds an old default.
                if (Upgrade(current) == 0) return;
                foreach (var kv in current)
                {
                    // This lookup cannot miss, because current only holds keys found in Entries
                    // above.
                    ConfigEntryBase e = Settings.Entries[kv.Key];
                    object next = TomlTypeConverter.ConvertToValue(kv.Value, e.SettingType);
                    // The equality check skips writes that would not change the value.
                    if (!Equals(e.BoxedValue, next)) { e.BoxedValue = next; Plugin.Log.LogInfo("Setting " + kv.Key + " raised from the old default to " + kv.Value + "."); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Default upgrade skipped: " + e.Message); }
        }

        /// <summary>
        /// Raises the settings that are still on the default they shipped with. The old value is compared with its
        /// spaces removed, and only by the key.
        /// </summary>
        internal static int Upgrade(Dictionary<string, string> s)
        {
            int n = 0;
            foreach (var r in Raised)
                if (s.TryGetValue(r.Key, out string v) && (v ?? "").Replace(" ", "") == r.Value.Key)
                { s[r.Key] = r.Value.Value; n++; }
            return n;
        }

        /// <summary>
        /// Renames, drops retired settings, raises old defaults and folds the wild plants switch into the list.
        /// With world set, machine specific settings are not carried over. Returns how many changes were made.
        /// </summary>
        internal static int Rewrite(Dictionary<string, string> s, bool world = false)
        {
            // Each old key found adds to n, even when its value is not carried over.
            int n = 0;
            foreach (var kv in Renamed)
                if (s.TryGetValue(kv.Key, out string v))
                {
                    s.Remove(kv.Key);
                    // A value already under the new name wins. With world set, Personal targets
                    // are dropped.
                    if (!s.ContainsKey(kv.Value) && (!world || !Personal.Contains(kv.Value))) s[kv.Value] = v;
                    n++;
                }
            foreach (string k in Retired) if (s.Remove(k)) n++;
            n += Upgrade(s);
            // The switch is always removed. Only a value bool.TryParse reads as true extends the
            // list.
            if (s.TryGetValue(WildSwitch, out string on))
            {
                s.Remove(WildSwitch);
                n++;
                if (bool.TryParse(on, out bool enabled) && enabled)
                {
                    var plants = CustomPlants.Csv(s.TryGetValue(WildList, out string l) ? l : "").ToList();
                    // Wild plants are appended only if missing, so existing order is kept and no
                    // duplicates are added.
                    foreach (string p in PlantCatalog.Wild) if (!plants.Contains(p)) plants.Add(p);
                    s[WildList] = string.Join(",", plants);
                }
            }
            return n;
        }

        // settings machine specific, not something a player wants to copy between computers
        static readonly HashSet<string> Personal = new HashSet<string> {
            "Tools.DisableGrass", "Tools.DisableLensDirt",
            "Map.PinPortals", "Map.PinDungeons", "Map.DungeonPinRange", "Map.PinShip"
        };

        const string WildSwitch = "PlantGrid.PlantWildResources";
        const string WildList   = "CustomPlants.WildPlants";
        /// <summary>The ore tokens the current default carries.</summary>
        internal const string OreTokens = "Ore,Obsidian,Scrap,Softtissue,BlackMarble";

        /// <summary>
        /// Moves what the config file holds under the old names into the new entries. An entry its owner already
        /// changed keeps its value, except the wild plants list, which the old switch extends.
        /// </summary>
        internal static void Config(ConfigFile cfg)
        {
            try
            {
                // OrphanedEntries is reached by reflection. If the property is absent, orphans is
                // null and nothing is moved.
                var orphans = typeof(ConfigFile).GetProperty("OrphanedEntries", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                              ?.GetValue(cfg) as Dictionary<ConfigDefinition, string>;
                if (orphans == null || orphans.Count == 0) return;

                // Keys are flattened to "Section.Key" so they match Renamed, Retired and Raised.
                var had = orphans.ToDictionary(kv => kv.Key.Section + "." + kv.Key.Key, kv => kv.Value);
                // A separate copy is used so had still shows which keys came from the file.
                var work = new Dictionary<string, string>(had);
                // The present list is seeded so the old switch extends the owner's list rather
                // than an empty one.
                if (Settings.Entries.TryGetValue(WildList, out ConfigEntryBase wildListEntry))
                    work[WildList] = TomlTypeConverter.ConvertToString(wildListEntry.BoxedValue, typeof(string));
                if (Rewrite(work) == 0) return;

                int moved = 0;
                foreach (var kv in work)
                    if (!had.ContainsKey(kv.Key) && Settings.Entries.TryGetValue(kv.Key, out ConfigEntryBase entry))
                        try
                        {
                            object next = TomlTypeConverter.ConvertToValue(kv.Value, entry.SettingType);
                            // An entry its owner changed keeps its value. The wild list is exempt
                            // because it already holds the present value.
                            if (kv.Key != WildList && !Equals(entry.BoxedValue, entry.DefaultValue)) continue;
                            if (Equals(entry.BoxedValue, next)) continue;
                            entry.BoxedValue = next;
                            moved++;
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("Setting move" + kv.Key + " skipped:" + e.Message); }

                // This edits cfg's own orphan map, so the old names are not written back by Save.
                // ToList avoids changing the map while iterating it.
                foreach (var k in orphans.Keys.ToList())
                    if (Renamed.ContainsKey(k.Section + "." + k.Key) || Retired.Contains(k.Section + "." + k.Key) || k.Section + "." + k.Key == WildSwitch)
                        orphans.Remove(k);

                // The file is saved even when moved is 0, so the old names are dropped from it.
                cfg.Save();
                Plugin.Log.LogInfo("Settings moved to new sections (Tools, Map, Plants):" + moved + ".");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Old settings were not moved:" + e.Message); }
        }
    }
}
