/*
 * Maps item type names to craft filter category ids and display names. Group folds an item type
 * into a category id from Names. Match tests a type against a filter id, which is "All", a
 * category id or "Type:" plus a raw type. Name turns any such id into text through Lang.L.
 */
using UnityEngine;

namespace ValheimUnified;

internal sealed class CraftCategory
{
    internal string Id;
    internal string Name;
    internal Sprite Icon;
    internal int Count;
}

internal static class CraftCategories
{
    internal static readonly Dictionary<string, string> Names = new()
    {
        { "All", "Все рецепты" }, { "Weapons", "Оружие" }, { "Armor", "Броня" }, { "Ammo", "Стрелы и боеприпасы" },
        { "Shields", "Щиты" }, { "Food", "Еда и напитки" }, { "Tools", "Инструменты" }, { "Material", "Материалы" },
        { "Trophy", "Трофеи" }, { "Utility", "Аксессуары" }, { "Fish", "Рыба" }, { "Customization", "Внешность" },
        { "Misc", "Прочее" }
    };

    internal static readonly Dictionary<string, string> Types = new()
    {
        { "None", "Без типа" }, { "Material", "Материалы" }, { "Consumable", "Расходуемые предметы" },
        { "OneHandedWeapon", "Одноручное оружие" }, { "TwoHandedWeapon", "Двуручное оружие" },
        { "TwoHandedWeaponLeft", "Двуручное оружие левой руки" }, { "Bow", "Луки и арбалеты" }, { "Shield", "Щиты" },
        { "Helmet", "Шлемы" }, { "Chest", "Нагрудники" }, { "Legs", "Штаны" }, { "Hands", "Перчатки" },
        { "Shoulder", "Плащи" }, { "Ammo", "Стрелы и снаряды" }, { "AmmoNonEquipable", "Бросаемые боеприпасы" },
        { "Customization", "Внешность" }, { "Trophy", "Трофеи" }, { "Torch", "Факелы" }, { "Misc", "Прочее" },
        { "Utility", "Аксессуары" }, { "Trinket", "Обереги" }, { "Tool", "Инструменты" },
        { "Attach_Atgeir", "Алебарды" }, { "Fish", "Рыба" }
    };

    /// <summary>
    /// Listed types map to grouped ids. Any other type that is itself a category id, such as
    /// Material, Trophy or Fish, maps to itself, and unknown types fall to Misc. For example,
    /// Consumable gives Food and an unrecognised type gives Misc.
    /// </summary>
    internal static string Group(string type)
    {
        switch (type)
        {
            case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft": case "Bow": case "Attach_Atgeir": return "Weapons";
            case "Helmet": case "Chest": case "Hands": case "Legs": case "Shoulder": return "Armor";
            case "Ammo": case "AmmoNonEquipable": return "Ammo";
            case "Shield": return "Shields";
            case "Consumable": return "Food";
            case "Torch": case "Tool": return "Tools";
            case "Utility": case "Trinket": return "Utility";
            case "None": return "Misc";
            default: return Names.ContainsKey(type) ? type : "Misc";
        }
    }

    /// <summary>
    /// "Type:Bow" matches only Bow, while "Weapons" matches Bow and every other type that Group
    /// sends to Weapons.
    /// </summary>
    internal static bool Match(string category, string type) => category == "All" || category == Group(type) || category == "Type:" + type;

    /// <summary>
    /// Lookup goes first to ItemCategories.Names, then to the category names here, then to the type
    /// names after a 5-character "Type:" prefix is stripped. An id found nowhere comes back raw
    /// without the prefix, so "Type:Foo" yields "Foo".
    /// </summary>
    internal static string Name(string id)
    {
        if (ItemCategories.Names.TryGetValue(id, out var catalogName)) return Lang.L(catalogName);
        if (Names.TryGetValue(id, out var name)) return Lang.L(name);
        var type = id.StartsWith("Type:") ? id.Substring(5) : id;
        return Types.TryGetValue(type, out name) ? Lang.L(name) : type;
    }
}
