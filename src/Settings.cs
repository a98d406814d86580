/*
 * Holds the mod's BepInEx configuration and resolves each setting read to one effective value: a
 * server-sent value in Remote wins, then a world or session value in WorldValues, then the local
 * cfg entry. Init binds all entries once, keyed "section.key". It keeps their Phrase texts so the
 * descriptions can be rewritten when the language changes, then hands off to feature bindings,
 * migrations and rule loading. Get caches each read in a per-section slot stamped with Stamp, and
 * any cfg change, Apply or ClearRemote bumps Stamp so the next read fetches again. Snapshot and
 * Apply carry the world-level subset of settings between server and client as a JSON map of TOML
 * strings, and DefaultConfig renders a reference cfg of defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// All state is static and shared, so Init must run before Bind, Value or Get: those read Entries
/// or dereference file.
/// </summary>
internal static class Settings
{
    /// <summary>
    /// Every bound entry, stored by its "section.key" id. Value and Get use the indexer, so an
    /// unknown id throws KeyNotFoundException there, and a second Bind of the same pair replaces
    /// the earlier entry.
    /// </summary>
    internal static readonly Dictionary<string, ConfigEntryBase> Entries = new();
    // Серверные значения: ключ — ID записи. Приоритет над значениями мира и локальным файлом.
    internal static readonly Dictionary<string, object> Remote = new();
    /// <summary>
    /// Sections that WorldSetting treats as per-player: every key in them except Enabled stays out
    /// of server snapshots.
    /// </summary>
    internal static readonly HashSet<string> LocalSections = new()
    { "Diagnostics", "ChestPreview", "CraftingFilter", "ComfortInfo" };
    /// <summary>
    /// Set by Init. Bind and Redescribe use it with the null-forgiving operator, so calling them
    /// before Init throws a NullReferenceException.
    /// </summary>
    private static ConfigFile? file;
    /// <summary>
    /// Keeps each entry's Phrase so its text can be read again in the current language. Describe
    /// prefers it, and Redescribe copies it into BepInEx.
    /// </summary>
    private static readonly Dictionary<ConfigEntryBase, Phrase> Descriptions = new();

    // Значения мира/сессии; проверяются после серверных.
    internal static readonly Dictionary<string, object> WorldValues = new();

    // Идентификатор записи: section + "." + key. Кэшируется.
    private static readonly Dictionary<string, Dictionary<string, Slot>> ids = new();

    /// <summary>
    /// Gates the Get cache. While false, every Get re-reads Remote, WorldValues or the entry,
    /// though it still records the fresh value in its slot.
    /// </summary>
    internal static bool Live;
    /// <summary>
    /// Cache generation: a slot's value is reused only when its Seen equals Stamp. Slots start at
    /// -1, so a fresh slot misses on its first read.
    /// </summary>
    internal static int Stamp;

    // Выключатель всей системы.
    internal static bool Global => Get<bool>("General", "Enabled") && Network.Ready;

    /// <summary>
    /// Registers one entry through BepInEx with the Phrase's current text and an optional range. It
    /// then records the entry under the same "s.k" id that Id and Get build, and keeps the Phrase
    /// for later language changes.
    /// </summary>
    internal static void Bind<T>(string s, string k, T value, Phrase text,
        AcceptableValueBase? range = null)
    {
        var entry = file!.Bind(s, k, value, new ConfigDescription(text.Text, range));
        Entries[$"{s}.{k}"] = entry;
        Descriptions[entry] = text;
    }

    /// <summary>
    /// Falls back to BepInEx's own description for entries that were not registered through Bind
    /// and so have no Phrase.
    /// </summary>
    internal static string Describe(ConfigEntryBase e) =>
        Descriptions.TryGetValue(e, out Phrase d) ? d.Text : e.Description.Description;

    // Смена языка Auto/English/Русский: тексты описаний — записи ConfigEntryBase
    // BepInEx, без открытого сетера; имя задано автоматическим свойством.
    private static void Redescribe()
    {
        // BepInEx exposes Description without a public setter, so the auto-property's backing
        // field is written by reflection.
        FieldInfo? setter = typeof(ConfigEntryBase).GetField(
            "<Description>k__BackingField",
            BindingFlags.Instance | BindingFlags.NonPublic);
        // When the field is absent, the method logs a warning and returns, leaving every
        // description as it was; nothing throws.
        if (setter == null)
        {
            Plugin.Log.LogWarning("Config descriptions keep their language: BepInEx field not found.");
            return;
        }
        // Each replacement keeps the entry's AcceptableValues and Tags, so the range checks in
        // Apply and the range lines in DefaultConfig are unaffected; only the text changes.
        foreach (KeyValuePair<ConfigEntryBase, Phrase> pair in Descriptions)
        {
            ConfigDescription d = pair.Key.Description;
            setter.SetValue(pair.Key,
                new ConfigDescription(pair.Value.Text, d.AcceptableValues, d.Tags));
        }
        // Saving rewrites the cfg so the comment text in the file matches the new language.
        file!.Save();
    }

    // Серверное значение приоритетно, затем значение мира; иначе — локальный cfg.
    internal static object Value(string id) =>
        Remote.TryGetValue(id, out object? remote) ? remote :
        WorldValues.TryGetValue(id, out object? world) ? world : Entries[id].BoxedValue;

    // Сбрасывает кэш значений Get.
    internal static void Touch() => Stamp++;

    // Кэш значения записи на пару раздел/ключ.
    private class Slot { internal string Id = null!; internal ConfigEntryBase? Entry; internal int Seen = -1; }
    /// <summary>
    /// Get caches only in this typed form. A plain Slot created by Id is upgraded to Slot&lt;T&gt;
    /// on the first Get. A slot already typed for another T is left as is, and that Get reads
    /// uncached every time.
    /// </summary>
    private sealed class Slot<T> : Slot { internal T Value = default!; }
    /// <summary>
    /// Returns the section's slot map, creating an empty one on first use, so callers never see
    /// null.
    /// </summary>
    private static Dictionary<string, Slot> Keys(string s)
    {
        if (!ids.TryGetValue(s, out Dictionary<string, Slot>? sec)) ids[s] = sec = new();
        return sec;
    }

    /// <summary>
    /// Returns a cached "s.k" string, creating an untyped Slot so repeated calls don't build the
    /// string again. For example, Id("Map", "Share") yields "Map.Share", and later calls return
    /// that same instance.
    /// </summary>
    internal static string Id(string s, string k)
    {
        Dictionary<string, Slot> sec = Keys(s);
        if (!sec.TryGetValue(k, out Slot? slot)) sec[k] = slot = new Slot { Id = $"{s}.{k}" };
        return slot.Id;
    }

    /// <summary>
    /// Resolves the value in the same order as Value, but typed and cached. The (T) casts unbox, so
    /// asking for a type other than the stored one, such as Get&lt;int&gt; on a float entry, throws
    /// InvalidCastException.
    /// </summary>
    internal static T Get<T>(string s, string k)
    {
        Dictionary<string, Slot> sec = Keys(s);
        // A first read for the pair creates the typed slot directly.
        if (!sec.TryGetValue(k, out Slot? raw))
            sec[k] = raw = new Slot<T> { Id = $"{s}.{k}" };
        Slot<T>? slot = raw as Slot<T>;
        // The exact type check upgrades only the untyped Slot from Id, carrying its Id over. A
        // Slot<U> for some other type is never overwritten.
        if (slot == null && raw.GetType() == typeof(Slot))
            sec[k] = raw = slot = new Slot<T> { Id = raw.Id };
        // Example: with Live true, Stamp 4 and slot.Seen 4, the cached value is returned. After a
        // cfg edit, Touch makes Stamp 5, the check fails, and the value is read again.
        if (slot != null && Live && slot.Seen == Stamp) return slot.Value;
        // Упакованное значение из серверного кэша / WorldValues.
        T v = Remote.TryGetValue(raw.Id, out object? r) || WorldValues.TryGetValue(raw.Id, out r)
            ? (T)r!
            : (raw.Entry ??= Entries[raw.Id]) is ConfigEntry<T> t ? t.Value : (T)raw.Entry!.BoxedValue;
        // Only a Slot<T> stores the result, stamped with the current generation. The Entry lookup
        // above is kept on the slot of either type, so Entries is indexed once per pair.
        if (slot != null) { slot.Value = v; slot.Seen = Stamp; }
        return v;
    }
    internal static KeyCode Key(string s, string k) => Get<KeyCode>(s, k);
    /// <summary>
    /// Global is checked first, so the section's Enabled is read only when the master switch is on
    /// and the network is ready. A section with no Enabled entry, and no remote or world value for
    /// it, then throws from the Entries lookup.
    /// </summary>
    internal static bool Enabled(string s) => Global && Get<bool>(s, "Enabled");

    private static void Bool(string s, string k, bool v, Phrase d) => Bind(s, k, v, d);
    /// <summary>
    /// Float and Int attach an inclusive AcceptableValueRange. Apply uses it to reject out-of-range
    /// server values, and DefaultConfig prints it.
    /// </summary>
    private static void Float(string s, string k, float v, float lo, float hi, Phrase d) =>
        Bind(s, k, v, d, new AcceptableValueRange<float>(lo, hi));
    private static void Int(string s, string k, int v, int lo, int hi, Phrase d) =>
        Bind(s, k, v, d, new AcceptableValueRange<int>(lo, hi));

    /// <summary>
    /// Binds in a fixed order: language first, then every core entry, then feature settings,
    /// migrations and rule loading.
    /// </summary>
    internal static void Init(ConfigFile cfg)
    {
        // Subscribing Touch here means that a value change on any entry in this file bumps Stamp
        // and invalidates every cached Get at once.
        file = cfg;
        // Изменение записи сбрасывает кэш Get.
        cfg.SettingChanged += (_, _) => Touch();
        Bind("General", "Language", ModLanguage.Auto,
            "Язык мода: Auto — как у игры (русский, если игра на русском, иначе английский), "
            + "English или Russian. Для каждого игрока своё.");
        Lang.Refresh();
        // The language entry was bound before the language was known, so it is described again.
        Redescribe();
        // При смене языка обновить описания.
        Lang.Changed += Redescribe;
        Bool("General", "Enabled", true, "Общий выключатель функций.");
        Bind("General", "ReloadKey", KeyCode.F8, "Перечитать cfg и JSON, повторить запуск исправленных модулей.");
        Bool("General", "ServerLocksRules", true, "Сервер задаёт клиентам настройки функций и JSON. При false локальные параметры свободны; сетевые действия всё равно проверяет сервер.");
        Bool("Diagnostics", "DetailedFile", true, "Сохранять подробности предупреждений в diagnostic.log.");
        Bool("Diagnostics", "InventoryGuard", true,
            "Защита инвентаря: сбой чужого кода при изменении инвентаря не обрывает перенос предмета; пустые и сломанные записи в списках построек и рецептов убираются с записью в журнал; предметы, оказавшиеся вдвоём в одной ячейке, раскладываются по свободным. Для каждого игрока своё.");

        // Функции выключены по умолчанию; каждая включается независимо.
        string[] legacy =
        {
            "SwimmingEquipment", "Diving", "FloatingItems", "MultiPortal", "RoadSpeed", "Raids",
            "Drops", "ChestPreview", "NearbyResources", "PlantGrid", "VeinMining",
            "QuickDeposit", "SkillBonuses", "CraftingFilter", "AreaHarvest", "TeleportAnything",
            "GuardianPowers"
        };
        // Each listed section gets an Enabled switch that defaults to false. The text is passed as
        // a lambda, so it can be built again with the section name in whichever language Lang.L
        // returns at that time.
        foreach (string s in legacy) Bool(s, "Enabled", false, Lang.Both(() =>
            Lang.L("Независимый выключатель модуля ") + s +
            Lang.L(". После установки все функции выключены: каждый включает нужное сам.")));
        Bind("GuardianPowers", "PowerMode", PowerMode.Vanilla,
            "Силы богов: как в игре; все открытые силы разом по клавише силы; "
            + "выбранная сила действует постоянно; все открытые силы постоянно. "
            + "Открытые — те, что игрок хоть раз взял у камня.");
        Bool("GuardianPowers", "SwitchWithoutStones", true,
            "Переключать открытые силы клавишей, не подходя к камням.");
        Bind("GuardianPowers", "SwitchKey", KeyCode.H,
            "Следующая открытая сила богов.");
        Int("GuardianPowers", "AllAtOnceStrength", 100, 10, 300,
            "Сила всех эффектов в режиме «все открытые силы разом», %. 50 — вдвое слабее.");
        Int("GuardianPowers", "PassiveStrength", 100, 10, 300,
            "Сила эффектов в постоянных режимах, %. 50 — вдвое слабее.");
        // Defaults to an empty JSON array. Apply runs server copies of this string through
        // PowerTuning.Parse before accepting them.
        Bind("GuardianPowers", "PowerRules", "[]",
            "Настройки отдельных сил (JSON): участие, сила %, длительность и перезарядка. "
            + "Настраивается во вкладке «Силы».");
        Bind("SwimmingEquipment", "ExcludedPrefabs", "",
            "Предметы с обычным запретом экипировки в воде; prefab ID через запятую.");
        // One RequiredEquipment JSON entry is bound for each section that EquipmentBindings lists.
        // Apply checks server copies with EquipmentBindings.Parse.
        foreach (string s in EquipmentBindings.Sections)
            Bind(s, "RequiredEquipment", "[]",
                "Привязки экипировки: JSON списка Prefab/Kind/MinQuality/MinToolTier/Bonuses. "
                + "Пустой список — без ограничений; заполненный — нужен любой подходящий "
                + "экипированный предмет. Настраивается ячейками + в меню.");
        Bind("Diving", "DescendKey", KeyCode.LeftControl, "Погружение.");
        Bind("Diving", "AscendKey", KeyCode.Space, "Подъём.");
        Float("Diving", "VerticalSpeed", 2f, 0.1f, 10f, "Вертикальная скорость, м/с.");
        Float("Diving", "MaxDepth", 30f, 1f, 200f, "Максимальная глубина под поверхностью воды.");
        Bool("Diving", "Breathing", true, "Запас дыхания под водой и отдельная полоса HUD.");
        Float("Diving", "OxygenSeconds", 60f, 5f, 600f, "Базовый запас дыхания, секунды.");
        Float("Diving", "OxygenPerSkillLevel", 0.6f, 0f, 10f, "Секунды дыхания за уровень Подводника.");
        Float("Diving", "OxygenRecovery", 10f, 0.1f, 100f, "Восстановление дыхания, секунд запаса в секунду на поверхности.");
        Float("Diving", "DrowningDamage", 5f, 0f, 100f, "Урон в секунду после исчерпания дыхания.");
        Float("Diving", "DivingXpPerSecond", 0.1f, 0f, 10f, "Прогресс Подводника за секунду реального погружения.");
        Float("Diving", "BottomClearance", 0.7f, 0.1f, 3f, "Отступ от дна.");
        Float("Diving", "StaminaPerSecond", 1f, 0f, 30f, "Дополнительная выносливость в секунду под водой.");
        Bind("FloatingItems", "ExcludedPrefabs", "",
            "Исключения плавучести, prefab ID через запятую.");
        Float("FloatingItems", "WaterOffset", 0.7f, -2f, 3f, "Высота предмета относительно воды.");
        Float("MultiPortal", "InteractionRange", 5f, 1f, 10f, "Допустимое расстояние выбора назначения.");
        // The range starts at the sentinel 0 so that the "keep original" value passes range
        // checks.
        Float("Raids", "IntervalMinutes", 0f, 0f, 1440f, "Интервал проверки рейда; 0 сохраняет исходное значение.");
        // The range starts at -1 so that the sentinel -1 is itself a valid value under
        // AcceptableValueRange.
        Float("Raids", "ChancePercent", -1f, -1f, 100f, "Вероятность рейда; -1 сохраняет исходное значение.");
        Float("Raids", "DurationMultiplier", 1f, 0.05f, 20f, "Множитель длительности.");
        Bind("Raids", "DisabledEvents", "", "Запрещённые ID событий через запятую. Дополнительные правила raids.json.");
        Float("Drops", "CreatureMultiplier", 1f, 0f, 100f, "Множитель количества дропа существ.");
        Float("Drops", "WorldMultiplier", 1f, 0f, 100f, "Множитель дропа мировых DropTable.");
        Int("Drops", "MaxStacks", 100, 1, 1000, "Лимит числа физических стаков за операцию.");
        Bind("ChestPreview", "View", ChestView.TextIcons, "Вид: Classic, ValheimText, ChestGrid, TextIcons.");
        Int("ChestPreview", "MaxLines", 16, 1, 64, "Число строк списка содержимого.");
        Float("ChestPreview", "Scale", 1f, 0.5f, 2f, "Масштаб окна предпросмотра.");
        Bool("NearbyResources", "Craft", true, "Крафт и улучшения из сундуков.");
        Bool("NearbyResources", "Build", true, "Стройка из сундуков.");
        Float("NearbyResources", "Range", 10f, 1f, 50f, "Радиус доступа к ресурсам.");
        Bool("NearbyResources", "UseWorkbenchRadius", true, "Брать ресурсы из сундуков внутри зоны ближайшего верстака; false — свой радиус Range от игрока.");
        Bool("NearbyResources", "PlayerBuiltOnly", true, "Только созданные игроками сундуки.");
        Bool("NearbyResources", "SupplySmelters", true,
            "Печи, плавильни, углежогки и другие Smelter сами берут топливо и сырьё из сундуков с "
            + "режимом «Объекты и животные» или «Общий» в радиусе ConsumerRange.");
        Bool("NearbyResources", "FeedAnimals", true,
            "Голодные приручённые животные едят из сундуков с режимом «Объекты и животные» или «Общий» в радиусе ConsumerRange.");
        Float("NearbyResources", "ConsumerRange", 10f, 1f, 50f,
            "Радиус от печи, костра или животного до сундука, м. Отдельно от радиуса крафта.");
        Float("NearbyResources", "ConsumerInterval", 2f, 0.5f, 60f,
            "Как часто каждое устройство проверяет, чего ему не хватает, секунды. "
            + "Пока устройство пополняется, проверка идёт чаще.");
        Int("PlantGrid", "Rows", 3, 1, 20, "Число рядов.");
        Int("PlantGrid", "Columns", 3, 1, 20, "Число столбцов.");
        Float("PlantGrid", "Spacing", 2f, 0.5f, 20f, "Расстояние между посадками; plants.json переопределяет по prefab.");
        Bind("PlantGrid", "ToggleKey", KeyCode.F6, "Включить/выключить сетку в текущей сессии.");
        Int("PlantGrid", "PlantsPerFrame", 2, 1, 10, "Число посадок за кадр.");
        Bool("Tools", "Dust", true, "Убирать пыль и облака от молота, мотыги и культиватора.");
        Bool("Tools", "Stamina", true, "Работа молотом, мотыгой и культиватором без затрат выносливости.");
        // Adds the per-tool keys DustHammer, StaminaHammer, DustHoe, StaminaHoe, DustCultivator
        // and StaminaCultivator beside the general Dust and Stamina switches.
        foreach (string tool in new[] { "Hammer", "Hoe", "Cultivator" })
        {
            Bool("Tools", $"Dust{tool}", true, "Убрать только пыль выбранного инструмента.");
            Bool("Tools", $"Stamina{tool}", true, "Работа выбранным инструментом без затрат выносливости.");
        }
        Bind("Tools", "DustPrefabTokens", "dust,build,place,terraform,cultivate",
            "Токены известных пылевых vfx. Уточняйте список, чтобы не скрывать другие эффекты.");
        Bind("VeinMining", "OrePrefabs",
            "MineRock_Copper,MineRock_Iron,MineRock_Meteorite,silvervein_frac,rock3_silver_frac,rock4_copper_frac,FlametalRockstand_frac",
            "Разрешённые ID залежей Valheim 1.0.17. Дополняйте фактическими prefab новых/модовых руд.");
        Int("VeinMining", "MaxParts", 256, 1, 512, "Лимит частей одной залежи.");
        Bool("VeinMining", "DetectOreDrops", true,
            "Автоматически распознавать залежи MineRock/MineRock5 по prefab дропа с токеном Ore; "
            + "исключения имеют приоритет.");
        Bind("VeinMining", "OreDropTokens", "Ore,Obsidian,Scrap,Softtissue,BlackMarble",
            "Токены prefab добываемой руды для автоматического распознавания через запятую.");
        Bind("VeinMining", "ExcludedPrefabs", "",
            "Залежи, которые нужно добывать обычным способом, prefab через запятую.");
        Bool("Map", "Share", true, "Общая карта: обмен открытой местностью и метками между игроками.");
        Bool("Map", "Explore", true, "Радиус открытия карты и навык «Картограф».");
        Bool("Map", "AutoPins", true, "Автоматические метки: порталы, подземелья, оставленный корабль.");
        Bind("Map", "SharingMode", MapSharingMode.Continuous,
            "Постоянный обмен или передача выбранному игроку с его подтверждением. Режим задаёт хост.");
        Float("Map", "TransferRange", 5, 1, 20,
            "Расстояние между игроками при предложении и принятии карты. Наведитесь на игрока и нажмите игровую клавишу взаимодействия.");
        Bool("Map", "IncludeReceivedData", true,
            "При ручной передаче включать также ранее полученные области и сохранённые метки.");
        Bool("Map", "SharePins", false,
            "Делиться пользовательскими метками. Исследованная территория передаётся независимо.");
        Float("Map", "SendInterval", 1f, 0.25f, 10f, "Период отправки накопленных клеток в режиме постоянного обмена.");
        Bind("QuickDeposit", "Key", KeyCode.G, "Сложить одинаковые предметы в ближайшие сундуки.");
        Float("QuickDeposit", "Range", 10f, 1f, 50f, "Радиус складирования.");
        Float("QuickDeposit", "ButtonSize", 56f, 32f, 96f,
            "Фиксированный размер миниатюр в экранных пикселях. Не уменьшается автоматически; "
            + "в узкой шапке кнопки переносятся. Локально, применяется сразу.");
        Bind("QuickDeposit", "ButtonAppearance", ButtonAppearance.WelvotraPng,
            "Оформление миниатюр: PNG Welvotra, встроенные в DLL, или простые значки. "
            + "Локально для игрока; без перезапуска мира.");
        Bool("QuickDeposit", "AttachToChestUI", true,
            "При открытом сундуке размещать миниатюры рядом со штатными кнопками, включая "
            + "сортировку сундука. При false — свободная панель под рюкзаком. Локальное оформление.");
        Bind("QuickDeposit", "ControlMode", DepositControls.Both,
            "Управление: Hotkeys, Buttons или Both. Локальный выбор игрока.");
        // None is an ordinary KeyCode default. Like every key whose name ends in "Key", these
        // hotkeys are excluded from server snapshots by WorldSetting.
        Bind("QuickDeposit", "StoreAllKey", KeyCode.None, "Сложить всё в открытый сундук; None — без клавиши.");
        Bind("QuickDeposit", "StoreMatchingKey", KeyCode.None, "Сложить похожие предметы в открытый сундук.");
        Bool("QuickDeposit", "UseWorkbenchRadius", false, "Искать сундуки в зоне ближайшего верстака; false — собственный Range.");
        Float("QuickDeposit", "ButtonsOffsetX", 0f, -1000f, 1000f, "Смещение кнопок инвентаря по горизонтали.");
        Float("QuickDeposit", "ButtonsOffsetY", 8f, -1000f, 1000f, "Смещение кнопок инвентаря по вертикали.");
        Bool("QuickDeposit", "IncludeHotbar", false, "Включать панель быстрого доступа.");
        Bind("QuickDeposit", "ExcludedPrefabs", "", "Защищённые/избранные предметы: prefab ID через запятую.");
        Bind("CraftingFilter", "View", CraftFilterView.Icons,
            "Вид фильтра: Dropdown — выпадающий список, Icons — значки слева от рецептов.");
        Bind("CraftingFilter", "CategoryMode", CraftCategoryMode.AdminMenu,
            "Структура категорий: как в спавнере AdminMenu (по умолчанию) или расширенные игровые типы. "
            + "Выбирается каждым игроком для себя.");
        Bind("CraftingFilter", "RecipeOrder", CraftRecipeOrder.SpawnerName,
            "Порядок рецептов: по локализованному названию, как в спавнере, или штатная сортировка игры. "
            + "Не меняет требования, доступность и ресурсы.");
        Bool("CraftingFilter", "DetailedTypes", false,
            "Устаревший ключ для совместимости старых cfg; больше не выбирает категории. "
            + "Используйте CategoryMode в меню.");
        Bool("CraftingFilter", "ResetOnStationChange", true,
            "При смене верстака или вкладки крафт/улучшение возвращаться ко всем рецептам.");
        Float("CraftingFilter", "IconSize", 28f, 18f, 56f,
            "Размер значка в пикселях при высоте экрана 1080.");
        Float("CraftingFilter", "OffsetX", 0f, -500f, 500f, "Смещение фильтра по горизонтали, пиксели.");
        Float("CraftingFilter", "OffsetY", 0f, -500f, 500f, "Смещение фильтра по вертикали, пиксели.");
        Bind("AreaHarvest", "ModifierKey", KeyCode.LeftShift,
            "Удерживать вместе с игровой клавишей взаимодействия (обычно E). None отключает "
            + "массовый сбор с клавиатуры; обычное взаимодействие сохраняется.");
        Float("AreaHarvest", "HarvestRadius", 8f, 1f, 30f,
            "Радиус массового сбора от игрока, м. Собираются Pickable и PickableItem: "
            + "ягоды, грибы, камни, ветки и урожай, включая совместимые предметы других модов.");
        Int("AreaHarvest", "MaxTargets", 128, 1, 512,
            "Максимум объектов за один массовый сбор, включая выбранный объект.");
        Int("AreaHarvest", "InteractionsPerFrame", 4, 1, 16,
            "Дополнительных взаимодействий за кадр; очередь ограничивает нагрузку.");
        Bool("AreaHarvest", "IncludeBeehives", true,
            "Массовый сбор также забирает готовый мёд из доступных ульев штатным взаимодействием.");
        Bool("AreaHarvest", "SameItemOnly", false,
            "Собирать только объекты с тем же основным предметом, что у выбранного куста или предмета.");
        Bool("AreaHarvest", "PickupHarvested", true,
            "Подбирать новые предметы от сбора штатным механизмом игры. Старые предметы на земле "
            + "не затрагиваются; при полном инвентаре урожай остаётся на земле.");
        Bind("AreaHarvest", "ExcludedPrefabs", "", "Предметы, исключённые из массового сбора; выбор ячейками в меню.");
        Bind("SwimmingEquipment", "EquipmentMode", SwimEquipmentMode.All,
            "Что можно держать в воде; исключения имеют приоритет.");
        Bind("SwimmingEquipment", "AllowedPrefabs", "", "Разрешённые предметы режима выбора.");
        Float("Diving", "SwimSprintMultiplier", 2f, 1f, 4f, "Множитель скорости с игровой кнопкой бега в воде.");
        Float("Diving", "SwimSprintDrain", 3f, 1f, 10f, "Множитель расхода выносливости при ускорении.");
        Bool("Diving", "SurfaceRest", true, "Восстанавливать выносливость, стоя без движения на поверхности воды.");
        Float("Diving", "RestRecovery", 3f, 0f, 20f, "Выносливость в секунду отдыха на поверхности.");
        Bool("Diving", "UnderwaterCamera", true, "Разрешить камере опуститься под воду при погружении.");
        Bool("Tools", "DisableGrass", false, "Отключить декоративную растительность локально; ягоды, грибы и предметы сохраняются.");
        Bool("Tools", "DisableLensDirt", true, "Отключить грязь на линзе bloom; вернуть при выключении функции.");
        Bool("NearbyResources", "SupplyFireplaces", true, "Подавать топливо в костры, очаги, факелы и жаровни.");
        Bool("NearbyResources", "SupplyCookingFuel", true, "Подавать топливо в печи приготовления еды.");
        Bool("NearbyResources", "SupplyShields", true, "Подавать разрешённое топливо в генераторы щита.");
        Int("NearbyResources", "ConsumerBatch", 20, 1, 100, "Максимум единиц одной партии топлива/руды.");
        Bool("NearbyResources", "LeaveLastItem", false, "Оставлять одну единицу каждого предмета при автоматической подаче.");
        Bind("NearbyResources", "ProtectedFuelPrefabs", "FineWood,RoundLog", "Дорогие виды древесины, которые автоподача не расходует.");
        Int("NearbyResources", "ConsumerResultsPerFrame", 4, 1, 16,
            "Сколько устройств пополняется за один проход (4 раза в секунду). "
            + "Ограничивает всплески эффектов на большой базе.");
        Int("NearbyResources", "DevicesPerPass", 16, 1, 128,
            "Максимум потребителей за проход; остальные обрабатываются по очереди.");
        Bool("PlantGrid", "AutoSpacing", true, "По умолчанию учитывать радиус роста растения; отдельное правило имеет приоритет.");
        Float("PlantGrid", "ExtraSpacing", 0.05f, 0f, 5f, "Дополнительный зазор при автоматическом расстоянии.");
        Bool("PlantGrid", "SnapToPlants", true, "Привязывать сетку к ближайшей существующей посадке того же типа.");
        Int("PlantGrid", "PreviewPerFrame", 20, 1, 100, "Проверок и значков предпросмотра за кадр.");
        Bool("PlantGrid", "RandomRotation", false, "Случайный поворот каждой дополнительной посадки.");
        Bool("QuickDeposit", "ProtectFavorites", true, "Не складывать избранные предметы и защищённые ячейки. Alt + ЛКМ — отметить предмет; Ctrl + Alt + ЛКМ — ячейку.");
        Bind("QuickDeposit", "RestockKey", KeyCode.None, "Пополнить свои существующие стаки из открытого сундука.");
        Bind("QuickDeposit", "SortKey", KeyCode.None, "Сортировать открытый сундук; без сундука — рюкзак с сохранением защищённых ячеек.");
        Bool("QuickDeposit", "RestockConsumablesOnly", true, "Пополнять только расходуемые предметы, стрелы и болты.");
        Bool("MultiPortal", "SortByDistance", false, "Сортировать назначения по расстоянию вместо названия.");
        Bool("MultiPortal", "ReciprocalLink", false, "При выборе связывать обратно ещё не настроенный портал.");
        Int("MultiPortal", "ScrollRows", 3, 1, 10,
            "Сколько строк списка порталов прокручивает одно деление колеса мыши. Для каждого игрока своё.");
        Bool("TeleportAnything", "AllowRestrictedItems", true,
            "Разрешить запрещённые для обычного портала предметы (руда, слитки и т. п.), "
            + "кроме исключений. Меняет сам признак предмета, как TeleportEverything.");
        Bind("TeleportAnything", "ItemAllowList", "", "Если заполнено — разрешать дополнительно только эти предметы.");
        Bind("TeleportAnything", "ItemDenyList", "", "Всегда запрещать эти предметы; приоритет над разрешениями и улучшенным порталом.");
        Bool("TeleportAnything", "TamedCreatures", false, "Переносить приручённых существ рядом с игроком.");
        Bool("TeleportAnything", "FollowingOnly", true, "Из приручённых переносить только следующих за игроком.");
        Bool("TeleportAnything", "NamedOnly", false, "Переносить только существ с заданным именем.");
        Bool("TeleportAnything", "Enemies", false, "Разрешить перенос неприручённых существ; осторожно при включении.");
        Bind("TeleportAnything", "CreatureAllowList", "", "Ограничить список переносимых существ; пусто — любой подходящий вид.");
        Bind("TeleportAnything", "CreatureDenyList", "", "Исключённые существа.");
        Bool("TeleportAnything", "AttachedCarts", false, "Переносить телегу, которую тащит игрок, вместе с её грузом.");
        Bool("TeleportAnything", "ReattachCart", true, "При возможности снова прицепить телегу после прибытия.");
        Float("TeleportAnything", "CaptureRange", 10, 1, 20, "Радиус существ и телег перед входом в портал.");
        Int("TeleportAnything", "MaxCompanions", 12, 1, 50, "Лимит существ за один переход.");
        Float("TeleportAnything", "ArrivalRadius", 10, 3, 20, "Радиус безопасного размещения после прибытия.");
        Bool("TeleportAnything", "Dungeons", false, "Разрешить тот же перенос при входах в подземелье. По умолчанию только порталы.");

        // Feature entries, migrations and rules run only after everything above is already in
        // Entries. Rules.Reload comes last.
        FeatureSettings.Bind();
        Migrations.Config(cfg);
        Migrations.Defaults();
        Rules.Reload();
    }

    /// <summary>
    /// Splits on comma, semicolon or newline, drops empty pieces and compares the trimmed items
    /// case-insensitively. For example, InList("copper", "Iron; Copper ,") yields the pieces "Iron"
    /// and " Copper " and matches the second. An empty csv gives false.
    /// </summary>
    internal static bool InList(string value, string csv) => csv.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        .Any(x => string.Equals(x.Trim(), value, StringComparison.OrdinalIgnoreCase));

    // Настройки мира: сервер передаёт их клиентам.
    internal static bool WorldSetting(ConfigEntryBase e) =>
        !(e.Definition.Key.EndsWith("Key") || FeatureSettings.Local(e)
            || (e.Definition.Section == "Tools" && (e.Definition.Key == "DisableGrass" || e.Definition.Key == "DisableLensDirt"))
            || (e.Definition.Section == "QuickDeposit" && (e.Definition.Key == "ControlMode" || e.Definition.Key == "ButtonAppearance" || e.Definition.Key == "ButtonSize" || e.Definition.Key == "AttachToChestUI" || e.Definition.Key.StartsWith("ButtonsOffset")))
            || LocalSections.Contains(e.Definition.Section) && e.Definition.Key != "Enabled");
    /// <summary>
    /// WorldSetting keeps an entry local when its key ends in "Key", when FeatureSettings.Local
    /// says so, when it is one of the listed Tools or QuickDeposit display keys, or when it is in
    /// LocalSections and is not Enabled (&amp;&amp; binds tighter than ||). So ChestPreview.Enabled
    /// is sent, while ChestPreview.Scale and QuickDeposit.Key are not. Snapshot sends the effective
    /// values, so a value already received from a server is echoed back, converted to TOML text.
    /// </summary>
    internal static string Snapshot() =>
        JsonConvert.SerializeObject(Entries.Where(x => WorldSetting(x.Value))
            .ToDictionary(x => x.Key, x => TomlTypeConverter.ConvertToString(Value(x.Key), x.Value.SettingType)));
    // All keys first: one bad string leaves the previous state.
    internal static void Apply(string json)
    {
        // Every value is converted and checked into a separate dictionary first. Any exception
        // below leaves Remote exactly as it was.
        var raw = JsonConvert.DeserializeObject<Dictionary<string, string>>(json)!;
        var values = new Dictionary<string, object>();
        foreach (KeyValuePair<string, string> x in raw)
        {
            // Keys this client doesn't know, or doesn't treat as world settings, are skipped
            // without error.
            if (!Entries.TryGetValue(x.Key, out ConfigEntryBase? entry) || !WorldSetting(entry)) continue;
            // Converts the TOML text to the entry's type. A malformed value throws here.
            object v = TomlTypeConverter.ConvertToValue(x.Value, entry.SettingType);
            // Uses the same AcceptableValues as the local entry. For example, a Diving.MaxDepth of
            // "500" fails the 1–200 range and rejects the whole snapshot.
            if (entry.Description.AcceptableValues?.IsValid(v) == false) throw new ArgumentException("Out-of-range server setting " + x.Key);
            // The JSON-valued settings are parsed only to validate them; their return values are
            // not used here.
            if (EquipmentBindings.IsSetting(x.Key)) EquipmentBindings.Parse((string)v);
            if (x.Key == "GuardianPowers.PowerRules") PowerTuning.Parse((string)v);
            // FeatureSettings.Validate gets the final check on each key before it is staged.
            FeatureSettings.Validate(x.Key, v); values[x.Key] = v;
        }
        // Remote is replaced, not merged: a key missing from this snapshot falls back to
        // WorldValues or the local cfg. Touch then drops the cached Get values.
        Remote.Clear(); foreach (var x in values) Remote[x.Key] = x.Value; Touch();
    }
    // Конец сессии: Get снова возвращает локальные значения.
    internal static void ClearRemote() { Remote.Clear(); Touch(); }

    /// <summary>
    /// Renders a reference cfg of default values, not current ones. Sections and keys are sorted by
    /// name instead of bind order, and each key carries its current-language description, its type
    /// name and, when it has one, its range text.
    /// </summary>
    internal static string DefaultConfig()
    {
        // The header's second part goes through Lang.L, so it follows the selected language.
        var sb = new System.Text.StringBuilder("# ValheimUnified 0.12.5" + Lang.L("; Valheim 1.0.17\n# Меню: AdminMenu → Моды Welvotra. F8: перечитать cfg/JSON.\n"));
        foreach (IGrouping<string, ConfigEntryBase> g in Entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key))
        {
            sb.Append($"\n[{g.Key}]\n");
            foreach (ConfigEntryBase e in g.OrderBy(e => e.Definition.Key))
            {
                sb.Append("\n# " + e.Description.Description + "\n# Setting type: " + e.SettingType.Name + "\n");
                // Only entries with AcceptableValues, such as those from Float and Int, get a
                // range line.
                if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString() + "\n");
                // Defaults are written with TomlTypeConverter, the same converter Snapshot uses
                // for live values.
                sb.Append(e.Definition.Key + " = " + TomlTypeConverter.ConvertToString(e.DefaultValue, e.SettingType) + "\n");
            }
        }
        return sb.ToString();
    }
}
