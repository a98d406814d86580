/*
 * Assigns each item a category by first looking up its prefab name in a JSON map from
 * CatalogBridge, used only when FromAdmin recognises the entry, and otherwise falling back to
 * Basic's choice by item type and skill. Refresh rebuilds that map and the set of names that
 * fermenters take as input, which Basic files under Meads. Category and Match only read this state
 * and never refresh it. Until Refresh has run, the map and the set are empty, so every item goes
 * through Basic without the mead rule.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// A category of every item in the game: the catalog's category map where it has one, otherwise the
    /// obvious group by the item's kind and skill.
    /// </summary>
    internal static class ItemCategories
    {
        /// <summary>
        /// Category and Basic only ever return one of these thirteen strings, and Names and the
        /// values of Keys use the same ones, so a new category must be added in all three.
        /// </summary>
        internal static readonly string[] Order =
            {"Melee", "Ranged", "Magic", "Ammo", "Shields", "Armor", "Tools", "Food", "Meads", "Material", "Trophy", "Misc", "Dev"};

        /// <summary>
        /// FromAdmin looks these up by value, so two equal names would make the result depend on
        /// the dictionary's enumeration order.
        /// </summary>
        internal static readonly Dictionary<string, string> Names =
            new Dictionary<string, string>
            {
                ["Melee"] = "Ближний бой", ["Ranged"] = "Дальний бой", ["Magic"] = "Магия",
                ["Ammo"] = "Стрелы и болты", ["Shields"] = "Щиты", ["Armor"] = "Броня и аксессуары",
                ["Tools"] = "Инструменты", ["Food"] = "Еда", ["Meads"] = "Медовухи",
                ["Material"] = "Материалы", ["Trophy"] = "Трофеи", ["Misc"] = "Прочее", ["Dev"] = "Служебные",
            };

        /// <summary>
        /// The whole dictionary is replaced on each rebuild rather than edited in place; keys are
        /// prefab names.
        /// </summary>
        private static Dictionary<string, string> mapped = new Dictionary<string, string>();
        /// <summary>
        /// Names of the GameObjects that some fermenter conversion takes as input.
        /// </summary>
        private static readonly HashSet<string> bases = new HashSet<string>();
        private static ObjectDB db;
        private static ZNetScene scene;
        /// <summary>
        /// Starting at -1 means the first Refresh never matches the snapshot, because real counts
        /// are zero or more.
        /// </summary>
        private static int items = -1, recipes = -1, prefabs = -1;
        private static float next;

        /// <summary>
        /// Skips the rebuild only while the ObjectDB and ZNetScene instances and their three counts
        /// are unchanged and less than three seconds have passed; otherwise it rebuilds everything.
        /// </summary>
        internal static void Refresh()
        {
            var source = ObjectDB.instance;
            var scene2 = ZNetScene.instance;
            // For example, if the item count goes from 500 to 501, the check fails and the rebuild
            // runs at once, even inside the three-second window.
            if (db == source && scene == scene2 && items == (source ? source.m_items.Count : 0) &&
                recipes == (source ? source.m_recipes.Count : 0) && prefabs == (scene2 ? scene2.m_prefabs.Count : 0) &&
                Time.unscaledTime < next) return;
            db = source;
            scene = scene2;
            items = source ? source.m_items.Count : 0;
            recipes = source ? source.m_recipes.Count : 0;
            prefabs = scene2 ? scene2.m_prefabs.Count : 0;
            next = Time.unscaledTime + 3f;
            var fresh = CatalogBridge.CategoryMap();
            // An empty catalog answer gives an empty map, and a JSON null deserializes to null,
            // which the ?? turns into an empty map.
            mapped = string.IsNullOrEmpty(fresh)
                ? new Dictionary<string, string>()
                : JsonConvert.DeserializeObject<Dictionary<string, string>>(fresh) ?? new Dictionary<string, string>();

            // Stays empty when there is no scene.
            bases.Clear();
            if (scene2)
                foreach (var prefab in scene2.m_prefabs)
                {
                    var fermenter = prefab ? prefab.GetComponent<Fermenter>() : null;
                    // Prefabs without a Fermenter, or with no conversion list, add nothing.
                    if (fermenter?.m_conversion == null) continue;
                    foreach (var conversion in fermenter.m_conversion)
                        if (conversion?.m_from) bases.Add(conversion.m_from.gameObject.name);
                }
        }

        /// <summary>Word keys of the categories (cat.food) and the category each of them stands for.</summary>
        internal static readonly Dictionary<string, string> Keys =
            new Dictionary<string, string>
            {
                ["cat.melee"] = "Melee", ["cat.ranged"] = "Ranged", ["cat.magic"] = "Magic", ["cat.ammo"] = "Ammo",
                ["cat.shields"] = "Shields", ["cat.armor"] = "Armor", ["cat.tools"] = "Tools", ["cat.food"] = "Food",
                ["cat.meads"] = "Meads", ["cat.materials"] = "Material", ["cat.trophies"] = "Trophy", ["cat.misc"] = "Misc",
                ["cat.dev"] = "Dev",
            };

        /// <summary>A category of a map entry: "Dev", a word key (cat.food) or a category's Russian name; null for any other.</summary>
        internal static string FromAdmin(string name)
        {
            // "Dev" needs this line: Keys only knows cat.dev, and the Names lookup matches values,
            // not keys. Other English names such as "Food" return null.
            if (name == "Dev") return "Dev";
            // The null check keeps TryGetValue from throwing; a null name then matches no Names
            // value, and FirstOrDefault's default pair has a null Key.
            return name != null && Keys.TryGetValue(name, out var key)
                ? key
                : Names.FirstOrDefault(kv => kv.Value == name).Key;
        }

        internal static string Category(ItemDrop item)
        {
            if (!item || item.m_itemData?.m_shared == null) return "Misc";
            var name = item.gameObject.name;
            // An entry that FromAdmin does not recognise falls through to Basic.
            if (mapped.TryGetValue(name, out var admin))
                if (FromAdmin(admin) is { } category) return category;
            return Basic(item.m_itemData.m_shared, bases.Contains(name));
        }

        /// <summary>A category of an item without a mapped one — by its kind and skill.</summary>
        internal static string Basic(ItemDrop.ItemData.SharedData shared, bool meadBase)
        {
            // The mead-base flag overrides the item type; a Material that a fermenter takes is
            // filed as Meads.
            if (meadBase) return "Meads";
            var skill = shared.m_skillType;
            switch (shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    // The checks run in order, so a magic skill wins over the Bow type, and any
                    // other Bow is Ranged.
                    if (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic) return "Magic";
                    if (skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows || shared.m_itemType == ItemDrop.ItemData.ItemType.Bow) return "Ranged";
                    // A one-handed axe counts as a tool while a two-handed axe stays Melee; any
                    // weapon with the pickaxe skill is a tool.
                    if (skill == Skills.SkillType.Pickaxes || (skill == Skills.SkillType.Axes && shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon))
                        return "Tools";
                    return "Melee";
                case ItemDrop.ItemData.ItemType.Shield:
                    return "Shields";
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return "Ammo";
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return "Armor";
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return "Tools";
                case ItemDrop.ItemData.ItemType.Consumable:
                    // Any positive health, stamina or eitr value makes it Food; a consumable with
                    // all three at zero is Meads.
                    return shared.m_food > 0 || shared.m_foodStamina > 0 || shared.m_foodEitr > 0 ? "Food" : "Meads";
                case ItemDrop.ItemData.ItemType.Material:
                    return "Material";
                case ItemDrop.ItemData.ItemType.Trophy:
                    return "Trophy";
                default:
                    return "Misc";
            }
        }

        /// <summary>
        /// Substring(5) drops "Type:", so "Type:Shield" matches the enum name Shield. The category
        /// must not be null, and this branch reads item.m_itemData.m_shared without the null checks
        /// that Category makes.
        /// </summary>
        internal static bool Match(string category, ItemDrop item) =>
            category == "All" || (category.StartsWith("Type:", StringComparison.Ordinal) && category.Substring(5) == item.m_itemData.m_shared.m_itemType.ToString()) ||
            category == Category(item);
    }
}
