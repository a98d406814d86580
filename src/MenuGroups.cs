using BepInEx.Configuration;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Section grouping for the menu – the code is unchanged, only what the settings window shows.
    /// Groups are fixed; anything unassigned lands under "Other".
    /// </summary>
    static class MenuGroups
    {
        /// <summary>
        /// Sections lists the section ids in the order the group shows them.
        /// </summary>
        internal sealed class Group
        {
            internal string Id, Name, Icon;
            internal string[] Sections;
        }

        /// <summary>
        /// The order of this array is the order the groups appear in the menu.
        /// </summary>
        internal static readonly Group[] All =
        {
            new Group { Id = "General",  Name = "Общие",             Icon = "Hammer",
                Sections = new[] { "General", "Diagnostics" } },
            new Group { Id = "Chests",   Name = "Сундуки и инвентарь", Icon = "piece_chest_wood",
                Sections = new[] { "NearbyResources","QuickDeposit","WideInventory","ChestPreview","ChestNames","CraftingFilter" } },
            new Group { Id = "Stations", Name = "Станции и огонь",    Icon = "piece_workbench",
                Sections = new[] { "Workbench", "Production", "Fires" } },
            new Group { Id = "Building", Name = "Стройка и предметы",    Icon = "Hammer",
                Sections = new[] { "Building", "Items", "Tools", "ComfortInfo" } },
            new Group { Id = "Farming",  Name = "Растения и добыча",    Icon = "Cultivator",
                Sections = new[] { "CustomPlants", "Farming", "Pollination", "PlantGrid", "AreaHarvest", "VeinMining" } },
            new Group { Id = "Travel",   Name = "Путешествия и карта",   Icon = "Karve",
                Sections = new[] { "RoadSpeed", "Sailing", "MultiPortal", "TeleportAnything", "Map" } },
            new Group { Id = "Water",    Name = "Вода",                  Icon = "TrophySerpent",
                Sections = new[] { "Diving", "SwimmingEquipment", "FloatingItems" } },
            new Group { Id = "Hero",     Name = "Персонаж и мир",        Icon = "TrophyEikthyr",
                Sections = new[] { "SkillBonuses", "Equipment", "GuardianPowers", "Raids" } }
        };

        /// <summary>
        /// Sections stays empty, so Of can never find a match here. It only receives sections that
        /// no group in All lists.
        /// </summary>
        internal static readonly Group Other = new Group {
            Id = "Other", Name = "Другое", Icon = "Coins", Sections = new string[0] };

        /// <summary>Which group a section is in – or Other if in none.</summary>
        internal static Group Of(string section)
        {
            // If a section is listed in more than one group, the first group in All wins.
            foreach (Group g in All)
                if (Array.IndexOf(g.Sections, section) >= 0) return g;
            return Other;
        }

        /// <summary>
        /// The sections arranged into groups in their place; the ones that fit in no group form Other.
        /// An empty group is not shown at all.
        /// </summary>
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Group, System.Collections.Generic.List<string>>> Arrange(
            System.Collections.Generic.IEnumerable<string> sections)
        {
            // The input is read only once. Every group then probes this list.
            var list   = sections.ToList();
            var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Group, System.Collections.Generic.List<string>>>();
            foreach (Group g in All)
            {
                // Order follows g.Sections rather than the input, and sections not in the input
                // are left out. Example: input {"Fires","Workbench"} gives Stations
                // ["Workbench","Fires"].
                var inGroup = g.Sections.Where(list.Contains).ToList();
                if (inGroup.Count > 0) result.Add(new System.Collections.Generic.KeyValuePair<Group, System.Collections.Generic.List<string>>(g, inGroup));
            }
            // Leftovers keep their input order. An empty input yields an empty result.
            var rest = list.Where(s => Of(s) == Other).ToList();
            if (rest.Count > 0) result.Add(new System.Collections.Generic.KeyValuePair<Group, System.Collections.Generic.List<string>>(Other, rest));
            return result;
        }

        // ----- the groups' icons -----

        /// <summary>What a section shows when the icon list holds no entry for it.</summary>
        internal static readonly System.Collections.Generic.Dictionary<string, string> Defaults =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "General", "Hammer" },
                { "Diagnostics", "SurtlingCore" },
                { "NearbyResources", "piece_chest_wood" }, { "QuickDeposit", "Wood" },
                { "ChestPreview", "piece_chest" }, { "ChestNames", "piece_chest_blackmetal" },
                { "CraftingFilter", "piece_workbench" },
                { "Workbench", "forge" },
                { "Production", "smelter" }, { "Fires", "Torch" },
                { "Building", "Hammer" }, { "Items", "Coins" }, { "Tools", "Hoe" },
                { "Farming", "Barley" }, { "Pollination", "QueenBee" }, { "ComfortInfo", "bed" },
                { "WideInventory", "BeltStrength" },
                { "PlantGrid", "CarrotSeeds" }, { "CustomPlants", "BeechSeeds" },
                { "AreaHarvest", "Raspberry" }, { "VeinMining", "PickaxeIron" },
                { "RoadSpeed", "TrophyDeer" }, { "Sailing", "Karve" },
                { "MultiPortal", "portal_wood" }, { "TeleportAnything", "CopperOre" },
                { "Map", "piece_cartographytable" },
                { "Diving", "TrophySerpent" }, { "SwimmingEquipment", "ShieldBronzeBuckler" },
                { "FloatingItems", "Resin" },
                { "SkillBonuses", "MeadStaminaMedium" }, { "Equipment", "ArmorIronChest" },
                { "GuardianPowers", "TrophyTheElder" }, { "Raids", "TrophyGreydwarfBrute" }
            };

        /// <summary>
        /// This holds the last setting text that was parsed, so the JSON is parsed again only when
        /// that text changes.
        /// </summary>
        static string   iconsRaw;
        static System.Collections.Generic.Dictionary<string, string> icons =
            new System.Collections.Generic.Dictionary<string, string>();
        static readonly System.Collections.Generic.Dictionary<string, Sprite> sprites =
            new System.Collections.Generic.Dictionary<string, Sprite>();
        static ObjectDB db;
        static ZNetScene scene;

        /// <summary>The menu's icons: section id to prefab id. An empty entry falls back to the default.</summary>
        internal static System.Collections.Generic.Dictionary<string, string> Overrides()
        {
            string raw = Settings.Get<string>("General", "MenuIcons");
            // On the first call a null setting equals the null cache, so the empty map is kept.
            if (raw != iconsRaw)
            {
                iconsRaw = raw;
                // JSON "null" and malformed text both give an empty map, so every section falls
                // back to Defaults. The cache still records that text, so it is not parsed again
                // on each call.
                try { icons = JsonConvert.DeserializeObject<System.Collections.Generic.Dictionary<string, string>>(raw)
                          ?? new System.Collections.Generic.Dictionary<string, string>(); }
                catch { icons = new System.Collections.Generic.Dictionary<string, string>(); }
            }
            // This returns the shared cached map. Callers that change it must copy it first, as
            // SetIcon does.
            return icons;
        }

        /// <summary>The prefab to show for a section: what the list says, else the default, else none.</summary>
        internal static string IconOf(string section)
        {
            // A null or empty override counts as absent. A section with no default gives "", and
            // Sprite turns that into null.
            return Overrides().TryGetValue(section, out string prefab) && !string.IsNullOrEmpty(prefab)
                ? prefab : (Defaults.TryGetValue(section, out string d) ? d : "");
        }

        /// <summary>Copy of the map with one section's icon set; empty prefab removes the entry (falls back to the default).</summary>
        internal static string SetIcon(string section, string prefab)
        {
            // The copy leaves the cache untouched. The caller stores the returned JSON, and the
            // cache picks it up when the setting text changes.
            var next = new System.Collections.Generic.Dictionary<string, string>(Overrides());
            if (string.IsNullOrEmpty(prefab)) next.Remove(section); else next[section] = prefab;
            return JsonConvert.SerializeObject(next);
        }

        /// <summary>Sprite of a prefab – item icon if it has one, else a building/station piece icon. Cached, invalidated on world load.</summary>
        internal static Sprite Sprite(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (db != ObjectDB.instance || scene != ZNetScene.instance)   // resolved only once the world is loaded
            { db = ObjectDB.instance; scene = ZNetScene.instance; sprites.Clear(); }
            // Null results are cached too, so a missing prefab is not looked up again until the
            // instances change.
            if (sprites.TryGetValue(prefab, out Sprite s)) return s;

            Sprite icon = null;
            GameObject item = db ? db.GetItemPrefab(prefab) : null;
            ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
            // An item prefab without icons falls through to the piece lookup.
            if (drop && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                icon = drop.m_itemData.GetIcon();
            else
            {
                GameObject piece = scene ? scene.GetPrefab(prefab) : null;
                Piece p = piece ? piece.GetComponent<Piece>() : null;
                icon = p ? p.m_icon : null;
            }
            return sprites[prefab] = icon;
        }
    }
}
