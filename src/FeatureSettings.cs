/*
 * Declares each configuration entry with its default, allowed range and description through
 * Settings.Bind, and decides which entries each player keeps for themselves. Readers elsewhere,
 * such as Farming, look entries up by the exact section and key strings written here. A renamed
 * key must therefore change in both places. Local answers, per entry, whether it stays with the
 * player. Validate runs the parsers for the two JSON-valued entries before a value is taken.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// Every module's settings with their defaults, ranges and descriptions, and which of them belong to each player alone.
/// </summary>
internal static class FeatureSettings
{
    /// <summary>
    /// Bind gives each name here an Enabled switch. General and RoadSpeed entries are bound below
    /// without being listed here, so that loop gives them no switch.
    /// </summary>
    internal static readonly string[] Sections =
    {
        "Fires", "Production", "Workbench", "Building", "Items", "Equipment", "ChestNames", "Sailing", "Map", "Tools",
        "CustomPlants", "Farming", "Pollination", "ComfortInfo", "WideInventory"
    };

    // Settings kept per player rather than taken from the host.
    private static readonly HashSet<string> local = new()
    {
        "WideInventory.Key9",
        "WideInventory.Key10",
        "WideInventory.Key11",
        "WideInventory.Key12",
        "Building.TrashConfirm",
        "ChestNames.ShowPlates",
        "ChestNames.PlateDistance",
        "Sailing.ShowSpeed",
        "Map.PinPortals",
        "Map.PinDungeons",
        "Map.PinShip",
        "Map.DungeonPinRange",
        "RoadSpeed.ShowIcon",
        "Pollination.ShowBees",
        "MultiPortal.ScrollRows"
    };

    /// <summary>
    /// Booleans carry no range, hence the null.
    /// </summary>
    private static void Bool(string s, string k, bool v, Phrase d) => Settings.Bind(s, k, v, d, null);

    /// <summary>
    /// The range lo..hi travels with the entry as a BepInEx AcceptableValueRange. Every call below
    /// has its default inside that range.
    /// </summary>
    private static void Float(string s, string k, float v, float lo, float hi, Phrase d) =>
        Settings.Bind(s, k, v, d, new AcceptableValueRange<float>(lo, hi));

    /// <summary>
    /// Works like Float for whole numbers, and is used for percentages and counts.
    /// </summary>
    private static void Int(string s, string k, int v, int lo, int hi, Phrase d) =>
        Settings.Bind(s, k, v, d, new AcceptableValueRange<int>(lo, hi));

    internal static void Bind()
    {
        // Runs first so every listed section has its Enabled entry. All default to false, so each
        // module starts switched off.
        foreach (string s in Sections)
        {
            // One text serves all sections, so the description is a lambda that joins the section
            // name in. The other entries pass a fixed Phrase cast from a string.
            Bool(s, "Enabled", false, Lang.Both(() =>
                Lang.L("Независимый выключатель модуля ") + s + Lang.L(". После установки все функции выключены: каждый включает нужное сам.")));
        }

        // MenuLayout and PauseButton sit in General, where Local keeps them per player:
        // PauseButton by its full name, MenuLayout by the Menu prefix.
        Choice("General", "MenuLayout", MenuLayout.Left, (Phrase)"Где список функций в меню Unified: слева или сверху. Для каждого игрока своё.");
        // Bound directly rather than through Int, to the same effect: 50..200 percent around a
        // default of 100.
        Settings.Bind("General", "MenuScale", 100, (Phrase)"Размер текста меню Unified, %. Меньше — больше помещается на маленьком экране. Для каждого игрока своё.",
            new AcceptableValueRange<int>(50, 200));
        // MenuCollapsed and MenuIcons also start with Menu, so Local keeps them per player along
        // with MenuScale.
        Settings.Bind("General", "MenuCollapsed", false, (Phrase)"Список функций свёрнут до значков.", null);
        // Stored as a string whose default is an empty JSON object.
        Settings.Bind("General", "MenuIcons", "{}", (Phrase)"Свои значки функций (выбираются в меню).", null);
        Choice("General", "PauseButton", PauseButton.Always, (Phrase)"Кнопка «Настройки Unified» в меню паузы (Esc), рядом с «Настройки» и кнопками других модов: всегда, только без AdminMenu или нет. Для каждого игрока своё.");

        Bool("Fires", "EternalTorches", true, (Phrase)"Факелы, светильники и жаровни горят без топлива.");
        Bool("Fires", "EternalFires", true, (Phrase)"Костры и очаги горят без топлива.");
        Bool("Fires", "EternalHotTubs", true, (Phrase)"Купели греются без топлива.");
        Bool("Fires", "EternalOvens", true, (Phrase)"Печи для еды работают без топлива.");
        Bool("Fires", "SmokeKeepsFire", true, (Phrase)"Дым под крышей не гасит костры, печи обжига и плавильни.");
        Bool("Fires", "RainKeepsFire", true, (Phrase)"Дождь и сильный ветер не гасят и не ослабляют огонь.");
        Bool("Fires", "EternalHandTorch", true, (Phrase)"Факел в руке не прогорает.");

        // The speed multipliers share 0.1..20 with 1 as the default. Capacity has a floor of 0.5
        // instead, so it can at most be halved.
        Float("Production", "SmelterSpeed", 1f, 0.1f, 20f, (Phrase)"Скорость плавилен, печей обжига, мельниц, прялок, очистителей и других перерабатывающих устройств, множитель.");
        Float("Production", "SmelterCapacity", 1f, 0.5f, 20f, (Phrase)"Вместимость сырья и топлива этих устройств, множитель.");
        Float("Production", "CookingSpeed", 1f, 0.1f, 20f, (Phrase)"Скорость приготовления еды на огне и в печах, множитель.");
        Float("Production", "FermenterSpeed", 1f, 0.1f, 20f, (Phrase)"Скорость ферментера, множитель.");
        Float("Production", "BeehiveSpeed", 1f, 0.1f, 20f, (Phrase)"Скорость ульев, множитель.");
        Float("Production", "SapSpeed", 1f, 0.1f, 20f, (Phrase)"Скорость сборщиков смолы, множитель.");
        Bool("Production", "ShowTimers", true, (Phrase)"Время до готовности в подсказке плавилен, печей, жаровен и ферментера.");

        Bool("Workbench", "NoRoof", true, (Phrase)"Станции работают без крыши.");
        Bool("Workbench", "NoFire", true, (Phrase)"Станции, которым нужен огонь, работают без огня.");
        Choice("Workbench", "RepairMode", RepairMode.Hammer, (Phrase)"Починка: молоток на курсоре (выбрать предмет, Shift — всё), кнопка чинит всё, всё при подходе к станции, или как в игре.");
        Bool("Workbench", "PaidRepair", true, (Phrase)"Платная починка: часть материалов рецепта предмета, пропорционально износу.");
        Float("Workbench", "RepairCostPercent", 25f, 1f, 200f, (Phrase)"Цена полной починки, % от материалов, потраченных на создание и улучшения предмета.");
        Bool("Workbench", "RepairMinimum", true, (Phrase)"Даже слабый износ стоит хотя бы 1 единицу основного материала (которого в рецепте больше всего). Выключено — мелкий износ может чиниться бесплатно.");
        Float("Workbench", "ArmorDurability", 1f, 1f, 5f, (Phrase)"Прочность брони при платной починке, множитель (1 — как в игре).");
        Bool("Workbench", "Multicraft", true, (Phrase)"Выбор количества при создании предметов (кнопки над «Создать»).");
        Int("Workbench", "MaxCraftAmount", 100, 2, 999, (Phrase)"Наибольшее количество за раз.");

        Bool("Building", "NoRainDamage", true, (Phrase)"Постройки не гниют от дождя и воды.");
        Bool("Building", "InstantRemoveVehicles", true, (Phrase)"Молот сразу разбирает лодки и телеги (без людей на борту) с возвратом материалов.");
        Bool("Building", "TrashSlot", true, (Phrase)"Урна рядом с рюкзаком: взять предмет и нажать на неё.");
        // Listed in local, so each player keeps their own value. The other Building entries follow
        // the host.
        Bool("Building", "TrashConfirm", true, (Phrase)"Спрашивать подтверждение (второе нажатие) перед удалением. Shift — без вопроса. Для каждого игрока своё.");
        Bool("Building", "TrashCan", true, (Phrase)"Урна в меню молота (мебель): всё, что осталось в ней, удаляется при закрытии.");

        // The upper bound, 10080 minutes, is seven days (7 × 24 × 60).
        Float("Items", "DespawnMinutes", 60f, 0f, 10080f, (Phrase)"Через сколько минут исчезают предметы на земле; 0 — никогда. В игре — 60.");
        Bool("Items", "DespawnInBase", false, (Phrase)"Удалять и у построек игроков. В игре там не удаляются.");
        Bool("Items", "AnyItemOnStands", true, (Phrase)"Любой предмет можно повесить на обычную стойку для предметов.");

        Bool("Equipment", "InstantArmor", true, (Phrase)"Броня и одежда надеваются и снимаются мгновенно.");
        Bool("Equipment", "ReturnShield", true, (Phrase)"Щит сам возвращается в руку, когда после двуручного оружия берёте одноручное.");
        // The only range here that goes below zero: -50..200 around a default of 25.
        Float("Equipment", "SneakSpeed", 25f, -50f, 200f, (Phrase)"Скорость в скрытности, %; 0 — как в игре.");

        Int("ChestNames", "MaxLength", 32, 8, 64, (Phrase)"Наибольшая длина имени сундука.");
        Bool("ChestNames", "ShowInWindow", true, (Phrase)"Показывать имя в заголовке открытого сундука.");
        Bool("ChestNames", "ShowPlates", true, (Phrase)"Табличка с именем над сундуком, видна без наведения. Для каждого игрока своё.");
        // Both plate entries are in local, so each player picks their own. MaxLength and
        // ShowInWindow are not listed.
        Float("ChestNames", "PlateDistance", 10f, 2f, 40f, (Phrase)"С какого расстояния видны таблички, м. Для каждого игрока своё.");

        Int("Sailing", "SailSpeed", 100, 10, 500, (Phrase)"Сила паруса всех кораблей, %.");
        Int("Sailing", "PaddleSpeed", 100, 10, 500, (Phrase)"Сила вёсел всех кораблей, %.");
        Bool("Sailing", "ShowSpeed", true, (Phrase)"Скорость корабля в км/ч на HUD рулевого. Для каждого игрока своё.");
        Bool("Sailing", "Anchor", true, (Phrase)"Якорь: рулевой бросает и поднимает его клавишей, корабль стоит на месте.");
        // Defaults to B, and as a Choice it accepts any Unity KeyCode.
        Choice("Sailing", "AnchorKey", KeyCode.B, (Phrase)"Бросить или поднять якорь (у руля).");
        Int("Sailing", "CargoRows", 0, 0, 10, (Phrase)"Добавочные ряды трюма всех кораблей; у отдельных — во вкладке «Корабли». Уменьшение прячет вещи из лишних рядов до возврата.");
        Bool("Sailing", "FastPaddle", true, (Phrase)"Вторая скорость вёсел между обычной греблей и парусом.");
        Float("Sailing", "FastPaddleFactor", 1.8f, 1f, 5f, (Phrase)"Во сколько раз быстрая гребля сильнее обычной.");
        Bool("Sailing", "Rowers", true, (Phrase)"Игроки на скамьях корабля помогают грести.");
        Int("Sailing", "RowerBonus", 15, 0, 100, (Phrase)"Прибавка к вёслам за каждого гребца, %.");
        Bool("Sailing", "RowersAboard", false, (Phrase)"Гребцами считаются все на борту, кроме рулевого, а не только сидящие.");
        Bool("Sailing", "Skill", true, (Phrase)"Навык «Мореход»: растёт, пока вы правите идущим кораблём.");
        Int("Sailing", "SkillSpeed", 25, 0, 200, (Phrase)"Прибавка к парусу и вёслам при навыке 100, %.");
        Float("Sailing", "SkillXp", 4f, 0f, 60f, (Phrase)"Опыт навыка за минуту управления.");
        Bool("Sailing", "ShipExplore", true, (Phrase)"С корабля (мачта) карта открывается дальше.");
        Int("Sailing", "ShipExploreBonus", 50, 0, 500, (Phrase)"Прибавка радиуса открытия карты на корабле, %.");
        Int("Sailing", "SkillExplore", 50, 0, 500, (Phrase)"Ещё прибавка радиуса на корабле при «Мореходе» 100, %, если включены и мачта, и навык.");
        // A JSON array string whose default is empty. Validate passes any new value through
        // Sailing.Parse.
        Settings.Bind("Sailing", "ShipRules", "[]", (Phrase)"Настройки отдельных кораблей (JSON): парус, вёсла и обзор, %. Настраивается во вкладке «Корабли».", null);

        Int("Map", "RadiusPercent", 100, 25, 500, (Phrase)"Радиус открытия карты, % от игры.");
        Bool("Map", "PinPortals", true, (Phrase)"Метки порталов на карте (с названиями). Для каждого игрока своё.");
        Bool("Map", "PinDungeons", true, (Phrase)"Метка подземелья, когда вы подошли к входу. Для каждого игрока своё.");
        Float("Map", "DungeonPinRange", 40f, 10f, 200f, (Phrase)"С какого расстояния ставится метка подземелья, м.");
        Bool("Map", "PinShip", true, (Phrase)"Метка корабля, который вы оставили; убирается, когда вы снова на борту. Для каждого игрока своё.");
        Bool("Map", "Skill", true, (Phrase)"Навык «Картограф»: растёт при открытии новых мест.");
        Int("Map", "SkillRadius", 50, 0, 500, (Phrase)"Прибавка радиуса при навыке 100, %.");
        Float("Map", "SkillXp", 0.5f, 0f, 10f, (Phrase)"Опыт за каждое открытие новой местности (не чаще раза в 2 с).");

        // Farming reads this switch together with AnyBiomeLevel. A crop is freed when the switch
        // is on and the planter's stored level is at least that level. At the default 50, level 50
        // qualifies and level 49 does not.
        Bool("Farming", "AnyBiome", true, (Phrase)"С уровня фермерства ниже культуры сажаются и растут в любом биоме, не боятся жары и холода.");
        Int("Farming", "AnyBiomeLevel", 50, 1, 100, (Phrase)"С какого уровня навыка «Фермерство» можно сажать в любом биоме.");
        // Farming.Extra scales this by level/100 and the amount. At the default 100, level 50 and
        // amount 1 the exact extra is 0.5: no whole part, plus one more when the roll is under
        // 0.5. At level 100 the extra is exactly one.
        Int("Farming", "YieldBonus", 100, 0, 300, (Phrase)"Плодовитость: прибавка урожая при навыке 100, % (в игре — шанс 25 % на +1).");
        // The cap of 90 matches the floor in Farming.GrowthFactor. At level 100 and 90 percent the
        // factor is 1 − 0.9 = 0.1. At the default 50 and level 100, grow time halves.
        Int("Farming", "GrowthBonus", 50, 0, 90, (Phrase)"Растения фермера растут быстрее: при навыке 100 время роста меньше на этот %, по уровню посадившего.");

        // Not in local, so the host's width applies to every player. Only the key entries below
        // are personal.
        Int("WideInventory", "Width", 12, 8, 12, (Phrase)"Ширина инвентаря игрока, столбцов: 8 как в игре, до 12. Столбцы 9-12 - ячейки панели быстрого доступа на клавишах 9, 0, -, =. Сундуки не меняются. Перед удалением мода верните 8 и зайдите в мир. Хост задаёт всем игрокам.");
        // One key entry per extra column, 9 to 12, matching the widest Width. The names built as
        // Key9..Key12 must match the entries in local.
        foreach (int slot in new[] { 9, 10, 11, 12 })
        {
            // Each slot's default key comes from AlraRen.Wide.Default. The description joins the
            // slot number in through a lambda.
            Settings.Bind("WideInventory", "Key" + slot, AlraRen.Wide.Default(slot), Lang.Both(() =>
                Lang.L("Клавиша ячейки панели быстрого доступа ") + slot + Lang.L(". Для каждого игрока своё.")), null);
        }

        Int("ComfortInfo", "Suggestions", 4, 0, 10, (Phrase)"Сколько советов показывать в подсказке кровати: пустые группы уюта и вещи лучше нынешних из известных вам построек. 0 - без советов.");

        Float("Pollination", "BeeRadius", 10f, 2f, 30f, (Phrase)"Улей опыляет грядки в этом радиусе, м. На планете расстояние берётся по поверхности.");
        Int("Pollination", "BeeYield", 20, 0, 200, (Phrase)"Прибавка урожая грядки за каждый работающий улей рядом, %: 20 - в среднем на пятую часть больше. 0 - без прибавки.");
        Int("Pollination", "BeeGrowth", 10, 0, 50, (Phrase)"На сколько процентов быстрее растут посадки за каждый работающий улей рядом. 0 - как без пчёл. Рост не короче десятой части обычного.");
        Int("Pollination", "BeeHives", 3, 1, 10, (Phrase)"Сколько ульев рядом учитывается; их прибавки складываются. Улей работает, если делает мёд: подходящий биом и открытое небо.");
        Bool("Pollination", "ShowBees", true, (Phrase)"Пчёлы из работающих ульев днём летают к грядкам и обратно. Только вид; для каждого игрока своё.");

        // Both lists default to an empty string and carry no range.
        Settings.Bind("CustomPlants", "Saplings", "", (Phrase)"Деревья и кусты, для которых в культиваторе есть росток. Выбор ячейками в меню.", null);
        Settings.Bind("CustomPlants", "WildPlants", "", (Phrase)"Собираемые растения, которые сажаются сразу готовыми. Выбор ячейками в меню.", null);
        Int("CustomPlants", "SaplingCost", 3, 1, 100, (Phrase)"Стоимость ростка в материале, который даёт это дерево или куст.");
        Int("CustomPlants", "WildCost", 5, 1, 100, (Phrase)"Стоимость посадки собираемого растения в его урожае.");
        Bool("CustomPlants", "CultivatedOnly", false, (Phrase)"Ростки деревьев и кустов только на обработанной земле.");
        Bool("CustomPlants", "WildCultivatedOnly", true, (Phrase)"Собираемые растения только на обработанной земле.");

        // RoadSpeed is not in Sections, so Bind gives it no Enabled switch. ShowIcon is in local
        // and stays per player.
        Bool("RoadSpeed", "ShowIcon", true, (Phrase)"Значок эффекта покрытия с его бонусами (как в UsefulPaths). Для каждого игрока своё.");
        // Its default comes from SurfaceEffects.DefaultTable, and Validate runs
        // SurfaceEffects.ParseTable on any new value.
        Settings.Bind("RoadSpeed", "SurfaceTable", SurfaceEffects.DefaultTable(), (Phrase)"Таблица покрытий (JSON): скорость, расход выносливости на бег, восстановление, прыжок, %, переносимый вес, кг, и лёгкость телеги, %. Настраивается во вкладке «Покрытия».", null);
    }

    /// <summary>
    /// Used for enums and KeyCode. It binds with no range, so the type alone limits the value.
    /// </summary>
    private static void Choice<T>(string s, string k, T v, Phrase d) => Settings.Bind(s, k, v, d, null);

    // The menu's own settings, the language and the listed ones stay with each player.
    internal static bool Local(ConfigEntryBase e) =>
        e.Definition.Section == "General"
            && (e.Definition.Key == "PauseButton" || e.Definition.Key == "Language" || e.Definition.Key.StartsWith("Menu", StringComparison.Ordinal))
        || local.Contains(e.Definition.Section + "." + e.Definition.Key);

    // Parses the JSON settings so a malformed value is caught before it is taken.
    internal static void Validate(string key, object value)
    {
        // Keys arrive as Section.Key, the same form local uses. Any other key passes without a
        // check.
        if (key == "Sailing.ShipRules")
        {
            // The parsed result is not kept, because the call is made only for its check. The cast
            // assumes the value is a string.
            Sailing.Parse((string)value);
            return;
        }

        if (key == "RoadSpeed.SurfaceTable")
        {
            // Same for the surface table; no return is needed because nothing follows.
            SurfaceEffects.ParseTable((string)value);
        }
    }
}
