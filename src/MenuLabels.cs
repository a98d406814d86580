/*
 * Maps setting key names, enum value names and picker kinds to display text, passing most results
 * through Lang.L. Field looks a setting name up in Keys, then in Additional, and falls back to one
 * shared label. EnumName and Picker use switch expressions instead of tables. Keys is internal and
 * may be read directly, while Additional can only be reached through Field. Every lookup is an
 * exact, case-sensitive string match, except Picker's test for the "Enum:" prefix.
 */
using System;
using System.Collections.Generic;

namespace ValheimUnified;

internal static class MenuLabels
{
    /// <summary>
    /// Setting key names mapped to label text. The dictionary uses the default string comparer,
    /// which is ordinal and case-sensitive, so a key must be written exactly as the caller passes
    /// it ("Width" matches, "width" does not). The collection initializer calls Add for each pair,
    /// so writing the same key twice throws while the static fields are initialised, and every
    /// member of MenuLabels then fails with a TypeInitializationException. Being readonly only
    /// stops the field from being reassigned: entries added or changed at runtime are seen by Field
    /// at once.
    /// </summary>
    internal static readonly Dictionary<string, string> Keys = new()
    {
        { "Enabled", "Функция включена" }, { "ReloadKey", "Перечитать настройки" },
        { "ServerLocksRules", "Хост управляет правилами мира" },
        { "TransactionJournalLimit", "Хранимых подтверждений переноса" },
        { "DetailedFile", "Подробный журнал предупреждений" }, { "InventoryGuard", "Защита инвентаря" },
        { "Width", "Столбцов в инвентаре" }, { "Key9", "Клавиша 9-й ячейки" }, { "Key10", "Клавиша 10-й ячейки" },
        { "Key11", "Клавиша 11-й ячейки" }, { "Key12", "Клавиша 12-й ячейки" },
        { "ExcludedPrefabs", "Исключения" }, { "DescendKey", "Клавиша погружения" },
        { "AscendKey", "Клавиша подъёма" }, { "VerticalSpeed", "Скорость погружения, м/с" },
        { "MaxDepth", "Максимальная глубина, м" }, { "Breathing", "Дыхание и полоса запаса воздуха" },
        { "OxygenSeconds", "Базовый запас воздуха, с" }, { "OxygenPerSkillLevel", "Воздух за уровень Подводника, с" },
        { "OxygenRecovery", "Восстановление воздуха, с/с" }, { "DrowningDamage", "Урон при удушье, в секунду" },
        { "DivingXpPerSecond", "Опыт Подводника, в секунду" }, { "BottomClearance", "Отступ от дна, м" },
        { "StaminaPerSecond", "Расход выносливости под водой, в секунду" }, { "WaterOffset", "Высота предмета над водой, м" },
        { "InteractionRange", "Дальность выбора портала, м" }, { "ClearedMultiplier", "Скорость на утоптанной дороге, множитель" },
        { "PavedMultiplier", "Скорость на мощении, множитель" }, { "FloorMultiplier", "Скорость на полу, множитель" },
        { "IntervalMinutes", "Проверять рейды каждые, мин. (0 — как в игре)" },
        { "ChancePercent", "Шанс рейда, % (-1 — как в игре)" }, { "DurationMultiplier", "Длительность рейдов, множитель" },
        { "DisabledEvents", "Отключённые рейды" }, { "View", "Вид интерфейса" },
        { "MaxLines", "Строк в списке содержимого" }, { "Scale", "Масштаб предпросмотра" },
        { "Craft", "Создание и улучшение из сундуков" }, { "Build", "Строительство из сундуков" },
        { "Range", "Собственный радиус сундуков, м" }, { "UseWorkbenchRadius", "Использовать радиус верстака" },
        { "PlayerBuiltOnly", "Только сундуки игроков" }, { "SupplySmelters", "Снабжать печи и плавильни" },
        { "FeedAnimals", "Кормить животных" }, { "ConsumerInterval", "Проверять потребителей каждые, с" },
        { "Rows", "Ряды сетки" }, { "Columns", "Столбцы сетки" }, { "Spacing", "Расстояние между растениями, м" },
        { "ToggleKey", "Включить или выключить сетку" }, { "PlantsPerFrame", "Посадок за кадр" },
        { "Hammer", "Молот" }, { "Hoe", "Мотыга" }, { "Cultivator", "Культиватор" },
        { "DustPrefabTokens", "Названия эффектов пыли содержат" }, { "OrePrefabs", "Залежи для добычи целиком" },
        { "MaxParts", "Максимум частей одной залежи" }, { "DetectOreDrops", "Распознавать руду автоматически" },
        { "OreDropTokens", "Названия руды содержат" }, { "SharingMode", "Способ обмена картой" },
        { "TransferRange", "Расстояние передачи игроку, м" }, { "IncludeReceivedData", "Передавать ранее полученные данные" },
        { "SharePins", "Делиться метками карты" }, { "SendInterval", "Передавать изменения карты каждые, с" },
        { "Key", "Сложить похожее в ближайшие сундуки" }, { "ButtonSize", "Размер кнопок, px" },
        { "ButtonAppearance", "Оформление кнопок" }, { "AttachToChestUI", "Привязать кнопки к интерфейсу сундука" },
        { "ControlMode", "Кнопки складирования" }, { "StoreAllKey", "Сложить всё в открытый сундук" },
        { "StoreMatchingKey", "Сложить похожее в открытый сундук" }, { "ButtonsOffsetX", "Смещение кнопок по горизонтали, px" },
        { "ButtonsOffsetY", "Смещение кнопок по вертикали, px" }, { "IncludeHotbar", "Складывать предметы панели быстрого доступа" },
        { "CategoryMode", "Структура категорий" }, { "RecipeOrder", "Порядок рецептов" },
        { "DetailedTypes", "Расширенные игровые типы вместо обычных категорий" },
        { "ResetOnStationChange", "Сбрасывать фильтр при смене верстака" }, { "IconSize", "Размер значков, px" },
        { "OffsetX", "Смещение по горизонтали, px" }, { "OffsetY", "Смещение по вертикали, px" },
        { "ModifierKey", "Клавиша для массового сбора" }, { "HarvestRadius", "Радиус массового сбора, м" },
        { "MaxTargets", "Объектов за один сбор" }, { "InteractionsPerFrame", "Взаимодействий за кадр" },
        { "SameItemOnly", "Собирать только такой же предмет" }, { "PickupHarvested", "Подбирать собранный урожай" }
    };

    /// <summary>
    /// Second table, searched by Field only after Keys misses, and private, so it is not visible to
    /// other code. The same duplicate-key rule as Keys applies here. If one name were placed in
    /// both tables, the text from Keys would be shown, because Field checks Keys first. Notes
    /// inside labels, such as a request to restart the world, are plain text and trigger nothing.
    /// </summary>
    private static readonly Dictionary<string, string> Additional = new()
    {
        { "PowerMode", "Режим сил богов" }, { "AllAtOnceStrength", "Сила в режиме «все разом», %" },
        { "PassiveStrength", "Сила в постоянных режимах, %" }, { "PowerRules", "Настройки отдельных сил" },
        { "SwitchWithoutStones", "Переключать силы без камней" }, { "SwitchKey", "Клавиша переключения силы" },
        { "IncludeBeehives", "Собирать мёд из ульев" }, { "ConsumerResultsPerFrame", "Пополняемых устройств за проход" },
        { "ConsumerRange", "Радиус от устройства до сундука, м" }, { "EquipmentMode", "Что можно держать в воде" },
        { "AllowedPrefabs", "Разрешённое снаряжение" }, { "SwimSprintMultiplier", "Ускорение плавания, множитель" },
        { "SwimSprintDrain", "Расход при ускорении, множитель" }, { "SurfaceRest", "Отдых на поверхности" },
        { "RestRecovery", "Выносливость при отдыхе, в секунду" }, { "UnderwaterCamera", "Камера под водой" },
        { "DisableGrass", "Отключить декоративную траву" }, { "DisableLensDirt", "Отключить грязь на линзе" },
        { "SupplyFireplaces", "Снабжать костры и факелы" }, { "SupplyCookingFuel", "Снабжать печи приготовления еды" },
        { "SupplyShields", "Снабжать генераторы щита" }, { "ConsumerBatch", "Единиц в партии" },
        { "LeaveLastItem", "Оставлять последний предмет" }, { "ProtectedFuelPrefabs", "Запрещённое для автоподачи топливо" },
        { "DevicesPerPass", "Устройств за проход" }, { "AutoSpacing", "Расстояние по радиусу роста" },
        { "ExtraSpacing", "Дополнительный зазор, м" }, { "SnapToPlants", "Привязка к соседним посадкам" },
        { "PreviewPerFrame", "Проверок предпросмотра за кадр" }, { "RandomRotation", "Случайные повороты" },
        { "PlantWildResources", "Сажать дикие ресурсы (перезапустите мир)" }, { "WildResourceCost", "Стоимость посадки дикого ресурса" },
        { "WildCultivatedOnly", "Дикие ресурсы только на обработанной почве" }, { "ProtectFavorites", "Защищать избранное и ячейки" },
        { "RestockKey", "Клавиша пополнения стаков" }, { "SortKey", "Клавиша сортировки" },
        { "RestockConsumablesOnly", "Пополнять только расходники и боеприпасы" }, { "SortByDistance", "Ближайшие порталы первыми" },
        { "ReciprocalLink", "Обратная связь свободного портала" }, { "ScrollRows", "Строк на деление колеса" },
        { "AllowRestrictedItems", "Разрешить запрещённые предметы" }, { "ItemAllowList", "Разрешённые дополнительно предметы" },
        { "ItemDenyList", "Запрещённые предметы" }, { "TamedCreatures", "Переносить приручённых" }, { "FollowingOnly", "Только следующих за игроком" },
        { "NamedOnly", "Только с заданным именем" }, { "Enemies", "Переносить неприручённых" },
        { "CreatureAllowList", "Разрешённые существа" }, { "CreatureDenyList", "Запрещённые существа" },
        { "AttachedCarts", "Переносить прицепленную телегу" }, { "ReattachCart", "Прицепить после прибытия, если возможно" },
        { "CaptureRange", "Радиус спутников перед входом, м" }, { "MaxCompanions", "Существ за переход" },
        { "ArrivalRadius", "Радиус безопасного прибытия, м" }, { "Dungeons", "Перенос через подземелья (вход должен быть загружен у хоста)" },
        { "EternalTorches", "Факелы и светильники без топлива" }, { "EternalFires", "Костры и очаги без топлива" },
        { "EternalHotTubs", "Купели без топлива" }, { "EternalOvens", "Печи для еды без топлива" },
        { "SmokeKeepsFire", "Дым не гасит огонь" }, { "RainKeepsFire", "Дождь и ветер не гасят огонь" },
        { "SmelterSpeed", "Скорость переработки, множитель" }, { "SmelterCapacity", "Вместимость сырья и топлива, множитель" },
        { "CookingSpeed", "Скорость готовки, множитель" }, { "FermenterSpeed", "Скорость ферментера, множитель" },
        { "ShowTimers", "Время до готовности в подсказке" }, { "NoRoof", "Станции без крыши" }, { "NoFire", "Станции без огня" },
        { "RepairMode", "Починка" }, { "Multicraft", "Выбор количества при создании" },
        { "MaxCraftAmount", "Наибольшее количество за раз" }, { "NoRainDamage", "Постройки не гниют от дождя и воды" },
        { "InstantRemoveVehicles", "Молот сразу разбирает лодки и телеги" }, { "TrashCan", "Урна в меню молота" },
        { "DespawnMinutes", "Предметы на земле исчезают через, мин. (0 — никогда)" }, { "DespawnInBase", "Удалять и у построек игроков" },
        { "AnyItemOnStands", "Любой предмет на стойку" }, { "InstantArmor", "Мгновенная смена брони" },
        { "ReturnShield", "Щит возвращается в руку сам" }, { "SneakSpeed", "Скорость в скрытности, %" },
        { "MaxLength", "Наибольшая длина имени" }, { "ShowInWindow", "Имя в заголовке открытого сундука" },
        { "SailSpeed", "Сила паруса, %" }, { "PaddleSpeed", "Сила вёсел, %" }, { "FastPaddle", "Быстрая гребля (вторая скорость вёсел)" },
        { "FastPaddleFactor", "Быстрая гребля сильнее, раз" }, { "Rowers", "Гребцы на скамьях помогают" },
        { "RowerBonus", "Прибавка за каждого гребца, %" }, { "RowersAboard", "Гребцы — все на борту, не только сидящие" },
        { "Skill", "Свой навык (Мореход / Картограф)" }, { "SkillSpeed", "Прибавка к скорости при навыке 100, %" },
        { "SkillXp", "Опыт навыка" }, { "ShipExplore", "Обзор карты с мачты корабля" }, { "ShipExploreBonus", "Обзор с корабля, прибавка %" },
        { "SkillExplore", "Обзор с корабля при навыке 100, прибавка %" }, { "ShipRules", "Настройки отдельных кораблей" },
        { "RadiusPercent", "Радиус открытия карты, %" }, { "SkillRadius", "Прибавка радиуса при навыке 100, %" },
        { "Saplings", "Ростки деревьев и кустов" }, { "WildPlants", "Собираемые растения, сажаются готовыми" },
        { "SaplingCost", "Стоимость ростка" }, { "WildCost", "Стоимость посадки растения" },
        { "CultivatedOnly", "Новые посадки только на обработанной земле" }, { "Language", "Язык (Language)" },
        { "Suggestions", "Советов, как поднять уют" }, { "BeeRadius", "Радиус опыления, м" },
        { "BeeYield", "Прибавка урожая за улей, %" }, { "BeeGrowth", "Ускорение роста за улей, %" }, { "BeeHives", "Ульев, дающих прибавку" },
        { "ShowBees", "Пчёлы летают к грядкам" }, { "SurfaceTable", "Таблица покрытий" }, { "PauseButton", "Кнопка настроек в меню паузы" },
        { "EternalHandTorch", "Факел в руке не прогорает" }, { "BeehiveSpeed", "Скорость ульев, множитель" },
        { "SapSpeed", "Скорость сборщиков смолы, множитель" }, { "PaidRepair", "Платная починка" },
        { "RepairCostPercent", "Цена полной починки, % от материалов" }, { "ArmorDurability", "Прочность брони, множитель" },
        { "TrashSlot", "Урна рядом с рюкзаком" }, { "TrashConfirm", "Спрашивать перед удалением" },
        { "ShowPlates", "Таблички над сундуками" }, { "PlateDistance", "Таблички видны с, м" },
        { "ShowSpeed", "Скорость корабля на HUD" }, { "Anchor", "Якорь" }, { "AnchorKey", "Клавиша якоря" },
        { "CargoRows", "Добавочные ряды трюма" }, { "PinPortals", "Метки порталов" }, { "PinDungeons", "Метки подземелий" },
        { "DungeonPinRange", "Метка подземелья с расстояния, м" }, { "PinShip", "Метка оставленного корабля" },
        { "ShowIcon", "Значок эффекта покрытия" }, { "Dust", "Убирать пыль инструментов" }, { "Stamina", "Инструменты без выносливости" },
        { "DustHammer", "Без пыли: молот" }, { "DustHoe", "Без пыли: мотыга" }, { "DustCultivator", "Без пыли: культиватор" },
        { "StaminaHammer", "Без выносливости: молот" }, { "StaminaHoe", "Без выносливости: мотыга" },
        { "StaminaCultivator", "Без выносливости: культиватор" }, { "Share", "Общая карта" }, { "Explore", "Радиус открытия и навык «Картограф»" },
        { "AutoPins", "Автометки на карте" }, { "RepairMinimum", "Минимальная цена починки" }, { "AnyBiome", "Сажать в любом биоме" },
        { "AnyBiomeLevel", "Любой биом с уровня фермерства" }, { "YieldBonus", "Плодовитость при навыке 100, + %" },
        { "GrowthBonus", "Рост быстрее при навыке 100, %" }, { "MenuLayout", "Список функций в меню" },
        { "MenuScale", "Размер текста меню, %" }, { "MenuCollapsed", "Список функций свёрнут" }, { "MenuIcons", "Свои значки функций" }
    };

    /// <summary>
    /// Two chained conditional expressions pick the first table that holds the key, and the out
    /// variable declared in the first TryGetValue is reused by the second. For example,
    /// Field("Width") hits Keys and returns Lang.L of its label. Field("PowerMode") misses Keys,
    /// hits Additional and returns Lang.L of that label. Field("Foo") misses both and returns
    /// Lang.L of the shared fallback label, so an unlisted setting still gets a caption rather than
    /// an empty one. A null key makes Dictionary.TryGetValue throw ArgumentNullException before any
    /// fallback is reached.
    /// </summary>
    internal static string Field(string key) =>
        Keys.TryGetValue(key, out var value) ? Lang.L(value) :
        Additional.TryGetValue(key, out value) ? Lang.L(value) : Lang.L("Дополнительная настройка");

    /// <summary>
    /// Exact string cases in a switch expression. Unknown names fall to the discard arm and come
    /// back unchanged, so EnumName("Foo") returns "Foo", and a null key also reaches that arm and
    /// returns null. This table is separate from Keys, so one name can get different text depending
    /// on how it is used: Field("Hammer") gives the tool label from Keys, while EnumName("Hammer")
    /// gives the repair-mode wording here. One arm returns a fixed string without Lang.L, so its
    /// text is the same whatever Lang.L would produce.
    /// </summary>
    internal static string EnumName(string key) => key switch
    {
        "BuiltIn" => Lang.L("Простые значки"), "WelvotraPng" => "PNG Welvotra", "AdminMenu" => Lang.L("Как в спавнере AdminMenu"),
        "GameTypes" => Lang.L("Расширенные игровые типы"), "SpawnerName" => Lang.L("По названию, как в спавнере"),
        "Native" => Lang.L("Штатный порядок игры"), "All" => Lang.L("Любое снаряжение"), "WeaponsOnly" => Lang.L("Оружие и щиты"),
        "ToolsOnly" => Lang.L("Инструменты"), "Custom" => Lang.L("Выбранные предметы"), "Classic" => Lang.L("Обычный список"),
        "ValheimText" => Lang.L("Текст со цветными числами"), "ChestGrid" => Lang.L("Миниатюра сундука"),
        "TextIcons" => Lang.L("Текст и иконки предметов"), "Dropdown" => Lang.L("Выпадающий список"),
        "Icons" => Lang.L("Иконки категорий слева"), "Hotkeys" => Lang.L("Горячие клавиши"), "Buttons" => Lang.L("Кнопки в инвентаре"),
        "Both" => Lang.L("Кнопки и горячие клавиши"), "Sum" => Lang.L("Сумма уровней"), "Highest" => Lang.L("Максимальный уровень"),
        "Average" => Lang.L("Средний уровень"), "Continuous" => Lang.L("Постоянный обмен"), "Vanilla" => Lang.L("Как в игре"),
        "AllAtOnce" => Lang.L("Все открытые силы разом"), "Passive" => Lang.L("Выбранная сила постоянно"),
        "PassiveAll" => Lang.L("Все открытые силы постоянно"), "OnRequest" => Lang.L("Передача игроку с подтверждением"),
        "None" => Lang.L("Не назначена"), "Left" => Lang.L("Слева"), "Top" => Lang.L("Сверху"),
        "Auto" => Lang.L("Только если нет AdminMenu"), "Always" => Lang.L("Всегда"), "Never" => Lang.L("Не показывать"),
        "Off" => Lang.L("Как в игре (по одному предмету)"), "ButtonAll" => Lang.L("Кнопка чинит всё сразу"),
        "OnEnter" => Lang.L("Всё чинится при подходе к станции"), "ButtonAndEnter" => Lang.L("И кнопка, и при подходе"),
        "Hammer" => Lang.L("Молоток: выбрать предмет (Shift — всё)"), _ => key
    };

    /// <summary>
    /// Returns the prompt shown above a selection list for a given picker kind. Unlike EnumName, an
    /// unknown kind never comes back as-is. It always ends on a generic Lang.L prompt.
    /// </summary>
    internal static string Picker(string kind)
    {
        // The prefix test runs before the switch, so any kind that begins with "Enum:" gets the
        // same prompt whatever follows it, including "Enum:" alone. The ordinal comparison keeps
        // the result independent of the current culture and case-sensitive, so "enum:Mode" falls
        // through to the switch and lands on the generic arm. A null kind throws
        // NullReferenceException here.
        if (kind.StartsWith("Enum:", StringComparison.Ordinal)) return Lang.L("Выберите вариант");
        // The "EquipmentStat" and "Stat" kinds share one arm and therefore one prompt. Matching is
        // exact, so "Item" selects the item prompt, while "Items" or "item" reach the discard arm
        // and get the generic list prompt.
        return kind switch
        {
            "Equipment" => Lang.L("Выберите экипировку"), "EquipmentStat" or "Stat" => Lang.L("Выберите характеристику"),
            "Item" => Lang.L("Выберите предмет"), "Ore" => Lang.L("Выберите залежь руды"), "Plant" => Lang.L("Выберите растение"),
            "Creature" => Lang.L("Выберите существо"), "BossCreature" => Lang.L("Выберите босса"),
            "TameCreature" => Lang.L("Выберите приручаемое существо"), "RaidTemplate" => Lang.L("Выберите рейд"),
            "GlobalKey" => Lang.L("Выберите условие мира"), "Surface" => Lang.L("Выберите поверхность"),
            "Effect" => Lang.L("Выберите эффект"), "SkillGroup" => Lang.L("Выберите несколько навыков"), "Skill" => Lang.L("Выберите навык"),
            "ConditionKind" => Lang.L("Выберите условие запуска"), "PlantTarget" => Lang.L("Выберите деревья и кусты"),
            "WildPlant" => Lang.L("Выберите собираемые растения"), _ => Lang.L("Выберите из списка")
        };
    }
}
