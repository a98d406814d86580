/*
 * Draws the in-game settings window with Unity's immediate-mode GUI and keeps working copies of
 * the mod's config entries and rule lists until the user applies them. Open and Load fill the edit
 * dictionary with each config entry's text and deep-copy the rule lists. The Draw methods then
 * render the header, the navigation, the selected section and its tabs, and write user input back
 * into those copies. Many clicks are only queued in later and run once the frame has been drawn.
 * Apply checks the pending text, writes changed entries to the config file, and either saves a
 * world profile when hosting or writes the rule JSON files, restoring the old config values if a
 * step throws. Pick and PickMany switch the window into a picker that hands chosen ids to a
 * callback, and Reset closes the window and discards pending edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified
{
    internal static partial class SettingsUI
    {
        /// <summary>
        /// Working copy of each equipment-bound section's requirement list, keyed by section name.
        /// LoadEquipment fills it, DrawEquipment edits the lists in place, and StoreEquipment
        /// serializes them into edit as JSON, so nothing reaches the bindings in force until Apply
        /// runs.
        /// </summary>
        static readonly Dictionary<string, List<EquipmentRequirement>> equipmentEdits = new Dictionary<string, List<EquipmentRequirement>>();
        /// <summary>
        /// Index of the highlighted requirement in each section. A missing key means the first row,
        /// and DrawEquipment clamps a stale index into the list's range before using it.
        /// </summary>
        static readonly Dictionary<string, int> equipmentSelection = new Dictionary<string, int>();
        /// <summary>
        /// Stats used by the other bonuses of the requirement being edited. DrawEquipmentPicker
        /// hides them so one row cannot get the same stat twice. The set is rebuilt whenever a
        /// bonus's stat button is clicked.
        /// </summary>
        static HashSet<string> excludedStats = new HashSet<string>();
        static string navSearch = "";
        /// <summary>
        /// Ids of side-navigation groups the user has folded. While the navigation search box holds
        /// text, this set is ignored and every group with a match is drawn open.
        /// </summary>
        static readonly HashSet<string> closedGroups = new HashSet<string>();
        static GUIStyle navLabel, navWrap, navSmall;
        static List<PowerRule> powerEdits = new List<PowerRule>();
        /// <summary>
        /// Maps each raid condition kind to its label text. Condition buttons use it for their
        /// captions, falling back to the raw kind when a key is missing. Its entries, in order, are
        /// also the whole list the ConditionKind picker offers.
        /// </summary>
        static readonly Dictionary<string, string> conditionNames = new Dictionary<string, string>
        {
            {"Kill","Убить существо"}, {"Summon","Призвать босса через алтарь"}, {"Tame","Приручить существо"},
            {"GlobalKey","Ключ мира установлен"}, {"MissingGlobalKey","Ключ мира отсутствует"}, {"KnownItem","Открыт предмет"},
            {"InventoryItem","Предмет в инвентаре"}, {"MinDay","День мира не меньше"}, {"Day","Дневное время"}, {"Night","Ночь"}
        };
        /// <summary>
        /// Index into raids of the raid whose editor is open. DrawRaids clamps it every frame into
        /// 0..Count-1, or to 0 when the list is empty, so a removal never leaves it past the end.
        /// </summary>
        static int selectedRaid;
        internal static bool IsOpen;
        /// <summary>
        /// Time.frameCount at the last Reset that closed an open window; -1 until that first
        /// happens.
        /// </summary>
        internal static int ClosedFrame = -1;
        /// <summary>
        /// Pending text of every config entry, keyed "Section.Key" and held in TOML string form.
        /// The widgets read and change this dictionary rather than the config file, and Apply turns
        /// it back into typed values.
        /// </summary>
        static readonly Dictionary<string, string> edit = new Dictionary<string, string>();
        /// <summary>
        /// Raw text of the numeric fields in the rule editors, keyed by a widget id such as
        /// "raid0duration". Keeping the text between frames lets half-typed input like "1." or "-"
        /// survive. Many keys embed a list position, so the handlers that remove rows clear the
        /// whole dictionary to stop text from sticking to the row that slides into that slot.
        /// </summary>
        static readonly Dictionary<string, string> numbers = new Dictionary<string, string>();
        /// <summary>
        /// Label drawn last for each numbers key, so Apply can name the field whose text will not
        /// parse.
        /// </summary>
        static readonly Dictionary<string, string> numberLabels = new Dictionary<string, string>();
        /// <summary>
        /// Ids of numbers entries that must hold whole numbers; Apply rejects any of them whose
        /// text fails int parsing.
        /// </summary>
        static readonly HashSet<string> integerNumbers = new HashSet<string>();
        /// <summary>
        /// Actions queued while drawing. Draw runs them after the window has been drawn and the GUI
        /// state restored, so the set of controls does not change partway through a frame, and any
        /// exception they throw becomes the status message.
        /// </summary>
        static readonly List<Action> later = new List<Action>();
        /// <summary>
        /// surfaces, skills and raids are deep copies of the live rule lists. Load makes them, the
        /// draw methods edit them in place, and a full Apply serializes them.
        /// </summary>
        static List<SurfaceRule> surfaces;
        /// <summary>
        /// One tile in the skill picker: the id stored in rules (an enum name, "Diving" or a
        /// numeric value), the localized name and description, and an optional icon.
        /// </summary>
        sealed class SkillChoice { internal string Id, Name, Description; internal Sprite Icon; }
        static List<SkillRule> skills;
        static List<RaidRule> raids;
        static bool advanced;
        /// <summary>
        /// Index into the array Tabs returns for the current category; Select resets it to 0
        /// whenever the section changes.
        /// </summary>
        static int menuTab;
        static List<PlantRule> plantEdits;
        /// <summary>
        /// plants holds plantEdits as JSON, refreshed by Load and by a full Apply; category is the
        /// section being shown and search is that section's setting filter.
        /// </summary>
        static string plants, category = "General", search = "";
        /// <summary>
        /// capture is the key of the KeyCode setting waiting for a key press, null when none.
        /// pickerKind names what the open picker lists, and pickerSearch is its filter text.
        /// </summary>
        static string message = "", capture, pickerKind, pickerSearch = "";
        static Vector2 scroll, sideScroll, pickerScroll;
        /// <summary>
        /// Cursor visibility and lock mode from before Open, restored by Reset.
        /// </summary>
        static bool oldVisible;
        static CursorLockMode oldLock;
        /// <summary>
        /// onClosed runs once when the window closes. A non-null select is what puts Draw into
        /// picker mode. selectMany receives the ids of a multi-pick. packConfirm is the unscaled
        /// time until which a second click on the pack button counts as confirmation.
        /// </summary>
        static Action onClosed; static Action<string> select; static Action<string[]> selectMany; static float packConfirm;
        static List<ShipRule> shipEdits = new List<ShipRule>();
        static List<SurfaceRow> groundEdits = new List<SurfaceRow>();
        static readonly List<SkillChoice> skillCatalog = new List<SkillChoice>();
        /// <summary>
        /// selectedSkill is the skill rule expanded in the skill list; groupedSkill is the rule
        /// whose skill set the SkillGroup picker is editing.
        /// </summary>
        static SkillRule selectedSkill, groupedSkill;
        /// <summary>
        /// Tooltip text of the skill tile under the mouse this frame, drawn last by
        /// DrawSkillTooltip; cleared at the start of each Draw.
        /// </summary>
        static string skillHover = "";
        /// <summary>
        /// Tiles of the visual picker, rebuilt by BuildCatalog for each Pick and cleared when the
        /// picker closes.
        /// </summary>
        static List<MenuEntry> catalog = new List<MenuEntry>();
        /// <summary>
        /// catalogGroup is the visual picker's category filter, and "All" shows everything.
        /// hoverName replaces the status line while the mouse is over a labelled control.
        /// </summary>
        static string catalogGroup = "All", hoverName = "";
        static int catalogPage;
        static bool detailedCatalog;
        /// <summary>
        /// Tiles per page of the visual picker.
        /// </summary>
        const int PageSize = 72;
        /// <summary>
        /// Width available to section content, recalculated by Draw every frame; the grid-drawing
        /// methods divide it by their cell widths to decide how many columns fit.
        /// </summary>
        static float contentWidth = 790f;
        /// <summary>
        /// Multi-select state: multiOrder keeps ids in the order picked and multi is a
        /// case-insensitive set of the same ids for quick lookups. Both are null outside PickMany.
        /// </summary>
        static HashSet<string> multi;
        static List<string> multiOrder;

        static void LoadEquipment()
        {
            equipmentEdits.Clear();
            foreach (string section in EquipmentBindings.Sections)
            {
                // Reads the section's saved JSON. If parsing throws, it falls back to a deep copy
                // of the bindings currently in force, or to an empty list when there are none.
                try { equipmentEdits[section] = EquipmentBindings.Parse((string)Settings.Value(section + ".RequiredEquipment")); }
                catch { equipmentEdits[section] = Copy(EquipmentBindings.Get(section) ?? new List<EquipmentRequirement>()); }
            }
            // Indices kept from before the reload may point past the new lists, so every section
            // starts again at its first row.
            equipmentSelection.Clear();
        }
        static void StoreEquipment()
        {
            // Each list is written as JSON and then passed through the TOML converter for strings,
            // so the text has the same form Load produces for that string entry.
            foreach (KeyValuePair<string, List<EquipmentRequirement>> pair in equipmentEdits)
                edit[pair.Key + ".RequiredEquipment"] = TomlTypeConverter.ConvertToString(
                    JsonConvert.SerializeObject(pair.Value), typeof(string));
        }

        static EquipmentRequirement Requirement(string id)
        {
            // The picker's pseudo-id stands for any pickaxe and becomes a Pickaxe kind with a
            // wildcard prefab; any other id is used as an item prefab name.
            return id == "@ANY_PICKAXE"
                ? new EquipmentRequirement { Kind = "Pickaxe", Prefab = "*" }
                : new EquipmentRequirement { Prefab = id };
        }

        static void DrawEquipment(string section)
        {
            List<EquipmentRequirement> rows;
            // Sections missing from equipmentEdits have no equipment binding, so nothing is drawn
            // for them.
            if (!equipmentEdits.TryGetValue(section, out rows)) return;
            GUILayout.Space(15f);
            GUILayout.Label(Lang.L("Привязка к экипированным предметам"));
            GUILayout.Label(rows.Count == 0
                ? Lang.L("Привязок нет — функция работает обычно. Нажмите +, чтобы выбрать предмет.")
                : Lang.L("Нужен хотя бы один предмет из списка, экипированный с подходящим качеством. Предмет в инвентаре не считается."));
            // When rules cannot be changed the widgets are shown but disabled; GUI.enabled is set
            // back to true on both ways out of this method.
            GUI.enabled = RulesEditable;
            // Number of 110-unit cells that fit the content width, at least one; at the default
            // width of 790 that is 7.
            int cells = Math.Max(1, (int)(contentWidth / 110f));
            // The loop runs over Count + 1 slots because the last slot is the add cell, so an
            // empty list still draws one row that holds only +.
            for (int offset = 0; offset <= rows.Count; offset += cells)
            {
                GUILayout.BeginHorizontal();
                for (int index = offset; index < Math.Min(rows.Count + 1, offset + cells); index++)
                {
                    if (index == rows.Count)
                    {
                        if (Cell(Lang.L("Добавить предмет"), null, false, 100f, 106f, "+"))
                            PickMany("Equipment", delegate (string[] ids) { foreach (string id in ids) rows.Add(Requirement(id)); if (ids.Length > 0) equipmentSelection[section] = rows.Count - 1; });
                        continue;
                    }
                    EquipmentRequirement entry = rows[index];
                    int chosen = index;
                    // With no stored selection the first cell is highlighted, which matches the
                    // default used for the detail panel below.
                    bool on = equipmentSelection.TryGetValue(section, out int current) ? current == index : index == 0;
                    if (Cell(entry.Kind == "Pickaxe" ? Lang.L("Любая кирка") : ItemName(entry.Prefab),
                             ItemSprite(entry.Prefab), on, 100f, 106f, entry.Kind == "Pickaxe" ? Lang.L("Кирки") : "?"))
                        Queue(delegate { equipmentSelection[section] = chosen; });
                }
                GUILayout.EndHorizontal();
            }
            if (rows.Count == 0)
            {
                GUI.enabled = true;
                return;
            }
            // Clamps the stored index to the list: with 3 rows left, a stored 4 becomes 2.
            int selected = equipmentSelection.TryGetValue(section, out int c2) ? Math.Max(0, Math.Min(c2, rows.Count - 1)) : 0;
            EquipmentRequirement row = rows[selected];
            // Prefix for this row's numbers keys. It embeds the row index, which is why removing a
            // requirement clears numbers.
            string key = "equipment:" + section + ":" + selected + ":";
            GUILayout.BeginVertical(GUI.skin.box);
            GUILayout.Label(Lang.L("Выбранная привязка: ") + (row.Kind == "Pickaxe" ? Lang.L("любая кирка") : ItemName(row.Prefab)));
            if (GUILayout.Button(Lang.L("Заменить предмет")))
                Pick("Equipment", delegate (string choice)
                {
                    EquipmentRequirement replacement = Requirement(choice);
                    row.Prefab = replacement.Prefab;
                    row.Kind = replacement.Kind;
                    GameObject prefab = ObjectDB.instance?.GetItemPrefab(row.Prefab);
                    // A tool-tier limit is only shown for pickaxes, so a replacement that is
                    // neither the pickaxe kind nor a pickaxe prefab zeroes the tier and drops its
                    // cached text, so old text does not come back if the row later becomes a
                    // pickaxe.
                    if (row.Kind != "Pickaxe" && !EquipmentBindings.IsPickaxe(prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData : null))
                    {
                        row.MinToolTier = 0;
                        numbers.Remove(key + "tier");
                    }
                });
            // Integer parses the field's text and returns the previous quality while the text is
            // not a whole number.
            row.MinQuality = Integer(key + "quality", row.MinQuality, Lang.L("Минимальное качество предмета"));
            GameObject prefabForTier = ObjectDB.instance?.GetItemPrefab(row.Prefab);
            ItemDrop drop = prefabForTier ? prefabForTier.GetComponent<ItemDrop>() : null;
            // The tier field appears for the any-pickaxe kind and for any prefab that
            // EquipmentBindings treats as a pickaxe.
            if (row.Kind == "Pickaxe" || EquipmentBindings.IsPickaxe(drop?.m_itemData))
                row.MinToolTier = Integer(key + "tier", row.MinToolTier, Lang.L("Минимальный класс инструмента"));
            GUILayout.Label(Lang.L("Бонусы при экипировке, пока функция включена"));
            GUILayout.Label(Lang.L("Одинаковая характеристика одного предмета в нескольких привязках берёт наибольший процент. Бонусы разных предметов складываются."));
            foreach (ItemStatBonus bonus in row.Bonuses)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                if (GUILayout.Button(SkillBonuses.StatLabel(bonus.Stat)))
                {
                    // Before the stat picker opens, every stat used by the row's other bonuses is
                    // excluded, so this bonus can keep its own stat but cannot take one already
                    // present on the row.
                    excludedStats = new HashSet<string>(row.Bonuses.Where(delegate (ItemStatBonus b) { return b != bonus; }).Select(delegate (ItemStatBonus b) { return b.Stat; }));
                    Pick("EquipmentStat", delegate (string choice) { bonus.Stat = choice; });
                }
                // The key includes the stat name, so after a bonus changes stat its percent field
                // starts fresh from the stored value.
                bonus.Percent = Number(key + bonus.Stat, bonus.Percent, Lang.L("Прибавка, %"));
                // Removing a bonus clears all numbers, because the text of the remaining fields is
                // keyed by row index and stat.
                if (GUILayout.Button(Lang.L("Удалить бонус"))) Queue(delegate { row.Bonuses.Remove(bonus); numbers.Clear(); });
                GUILayout.EndVertical();
            }
            // First offered stat not yet on this row; it is null once every offered stat is used,
            // which hides the add button.
            string next = SkillBonuses.Offered().Select(delegate (KeyValuePair<string, string> s) { return s.Key; })
                .FirstOrDefault(delegate (string stat) { return !row.Bonuses.Any(delegate (ItemStatBonus b) { return b.Stat == stat; }); });
            if (next != null && GUILayout.Button(Lang.L("+ Добавить характеристику")))
                Queue(delegate { row.Bonuses.Add(new ItemStatBonus { Stat = next }); });
            // Removing the requirement clears numbers, since the rows after it shift down an index
            // and would otherwise pick up its text.
            if (GUILayout.Button(Lang.L("Удалить привязку предмета"))) Queue(delegate { rows.Remove(row); numbers.Clear(); });
            GUILayout.EndVertical();
            GUI.enabled = true;
        }

        static void DrawEquipmentPicker()
        {
            // Offers every stat except those in excludedStats, in the order SkillBonuses.Offered
            // returns them.
            foreach (KeyValuePair<string, string> pair in SkillBonuses.Offered().Where(delegate (KeyValuePair<string, string> s) { return !excludedStats.Contains(s.Key); }))
                Choice(pair.Key, Lang.L(pair.Value), null);
        }

        static bool TopLayout { get { return Settings.Get<MenuLayout>("General", "MenuLayout") == MenuLayout.Top; } }
        static bool Collapsed { get { return Settings.Get<bool>("General", "MenuCollapsed"); } }
        static bool AdminMenuPresent { get { return AdminMenuPlugin.Present; } }

        // The window's size in menu units and its scale at the current resolution.
        internal static Vector2 Window(float screenWidth, float screenHeight, int percent, out float scale)
        {
            // Scale follows screen height against a 900-unit reference times the percent, kept in
            // 0.35..2.5; a 1080-high screen at 100% gives 1.2.
            scale = Mathf.Clamp(screenHeight / 900f * percent / 100f, 0.35f, 2.5f);
            // Width in menu units is the screen minus a 24-pixel margin divided by scale, kept in
            // 760..1500. At 1920x1080 and scale 1.2 that is 1580, clamped to 1500, and the height
            // is 1056 / 1.2 = 880.
            float width = Mathf.Clamp((screenWidth - 24f) / scale, 760f, 1500f);
            float height = Mathf.Clamp((screenHeight - 24f) / scale, 560f, 1000f);
            // When a lower clamp made the window larger than fits, scale shrinks so it still fits
            // inside the margin: on a 700x900 screen the width is forced up to 760 and scale drops
            // from 1 to 676 / 760, about 0.89.
            scale = Math.Min(scale, Math.Min((screenWidth - 24f) / width, (screenHeight - 24f) / height));
            return new Vector2(width, height);
        }

        static void SetLocal(string key, object value)
        {
            // Writes a General entry straight into the live config and mirrors it into edit.
            // Without the mirror, a later full Apply, which rebuilds every value from edit, would
            // put the old value back. A failing save is ignored.
            ConfigEntryBase entry = Settings.Entries["General." + key];
            entry.BoxedValue = value;
            edit["General." + key] = TomlTypeConverter.ConvertToString(value, entry.SettingType);
            try { Plugin.Instance.Config.Save(); } catch { }
        }

        static IEnumerable<string> MenuSections()
        {
            // Each distinct config section once, leaving out Drops and any section Modules reports
            // as yielded.
            return Settings.Entries.Values.Select(delegate (ConfigEntryBase e) { return e.Definition.Section; }).Distinct()
            .Where(delegate (string x) { return x != "Drops" && Modules.Yielded(x) == null; });
        }

        static bool Matches(string section)
        {
            // An empty search matches everything. Otherwise a section matches by its display name
            // or by the label of any of its settings, both compared case-insensitively.
            if (navSearch.Length == 0) return true;
            if (Name(section).IndexOf(navSearch, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return Settings.Entries.Values.Any(delegate (ConfigEntryBase e) { return e.Definition.Section == section && MenuLabels.Field(e.Definition.Key).IndexOf(navSearch, StringComparison.OrdinalIgnoreCase) >= 0; });
        }

        /// <summary>
        /// Switching section is queued, and it also resets the tab, scroll position, setting search
        /// and any pending key capture, so nothing carries over from the previous section.
        /// </summary>
        static void Select(string section) { Queue(delegate { category = section; menuTab = 0; scroll = Vector2.zero; search = ""; capture = null; }); }

        static void Styles()
        {
            // The styles copy GUI.skin.label, so they are built on the first call made while
            // drawing and reused afterwards.
            if (navLabel != null) return;
            navLabel = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip, fontSize = 13, padding = new RectOffset(0, 0, 0, 0) };
            navWrap = new GUIStyle(navLabel) { wordWrap = true, fontSize = 12 };
            navSmall = new GUIStyle(navLabel) { alignment = TextAnchor.MiddleCenter, fontSize = 15, fontStyle = FontStyle.Bold };
        }

        /// <summary>
        /// Draws the section's sprite. Without one, it shows the first letter of the fallback name
        /// in upper case, or ? when that name is empty.
        /// </summary>
        static void Icon(Rect rect, string prefab, string fallback)
        { Sprite sprite = MenuGroups.Sprite(prefab); if (sprite) Sprite(rect, sprite); else GUI.Label(rect, string.IsNullOrEmpty(fallback) ? "?" : fallback.Substring(0, 1).ToUpperInvariant(), navSmall); }

        /// <summary>
        /// Only repaint events set hoverName, and only while the mouse is inside the rectangle;
        /// Draw clears it each frame, so the status line falls back once the mouse leaves.
        /// </summary>
        static void Hover(Rect rect, string text) { Event e = Event.current; if (e.type == EventType.Repaint && rect.Contains(e.mousePosition)) hoverName = text; }

        /// <summary>
        /// Returns a filled dot when the section's pending Enabled text is "true", a hollow dot for
        /// any other value, and an empty string for sections without an Enabled entry.
        /// </summary>
        static string State(string section) { return !edit.TryGetValue(section + ".Enabled", out string value) ? "" : value == "true" ? "● " : "○ "; }

        static bool ModuleButton(string section, bool compact, float width)
        {
            Styles();
            GUIStyle button = category == section ? MenuSkin.Selected : GUI.skin.button;
            // Sections yielded to another module get a suffix after their name.
            string text = Name(section) + (Modules.Yielded(section) != null ? Lang.L(" · планета") : "");
            if (compact)
            {
                Rect rect = GUILayoutUtility.GetRect(width, 40f, GUILayout.Width(width), GUILayout.Height(40f));
                bool clicked = GUI.Button(rect, "", button);
                Icon(new Rect(rect.x + (rect.width - 30f) / 2f, rect.y + 5f, 30f, 30f), MenuGroups.IconOf(section), Name(section));
                // In the compact layout the state dot sits alone in the top-right corner, trimmed
                // of its trailing space, and the full name is only shown through hover.
                string state = State(section); if (state.Length > 0) GUI.Label(new Rect(rect.xMax - 14f, rect.y + 1f, 14f, 14f), state.Trim(), navLabel);
                Hover(rect, State(section) + text);
                return clicked;
            }
            Rect full = GUILayoutUtility.GetRect(width, 36f, GUILayout.Width(width), GUILayout.Height(36f));
            bool result = GUI.Button(full, "", button);
            Icon(new Rect(full.x + 6f, full.y + 4f, 28f, 28f), MenuGroups.IconOf(section), Name(section));
            // The wide layout puts the state dot before the name, so its hover text is the name
            // alone.
            NavText(new Rect(full.x + 40f, full.y, full.width - 44f, full.height), State(section) + text);
            Hover(full, text);
            return result;
        }

        static void NavText(Rect rect, string text)
        { GUIContent content = new GUIContent(text); GUI.Label(rect, text, navLabel.CalcSize(content).x > rect.width ? navWrap : navLabel); }

        /// <summary>
        /// A non-empty arrow marks a foldable group header and draws its text in the heading style;
        /// compact buttons show only the icon and rely on hover for the name.
        /// </summary>
        static bool GroupButton(MenuGroups.Group g, string arrow, bool compact, float width, bool selected)
        {
            Styles(); GUIStyle button = selected ? MenuSkin.Selected : GUI.skin.button;
            if (compact)
            { Rect r = GUILayoutUtility.GetRect(width, 30f, GUILayout.Width(width), GUILayout.Height(30f)); bool c = GUI.Button(r, "", button); Icon(new Rect(r.x + (r.width - 24f) / 2f, r.y + 3f, 24f, 24f), g.Icon, Lang.L(g.Name)); Hover(r, Lang.L(g.Name)); return c; }
            Rect rect = GUILayoutUtility.GetRect(width, 32f, GUILayout.Width(width), GUILayout.Height(32f)); bool clicked = GUI.Button(rect, "", button);
            Icon(new Rect(rect.x + 6f, rect.y + 4f, 24f, 24f), g.Icon, Lang.L(g.Name));
            GUI.Label(new Rect(rect.x + 36f, rect.y, rect.width - 40f, rect.height), arrow + Lang.L(g.Name), arrow.Length > 0 ? MenuSkin.Heading : navLabel); Hover(rect, Lang.L(g.Name)); return clicked;
        }

        static void DrawSideNav(float width)
        {
            // Compact mode shows icon buttons only, with no search box and no group headers.
            bool compact = Collapsed;
            GUILayout.BeginVertical(GUILayout.Width(width));
            if (!compact) { GUILayout.Label(Lang.L("Функции"), MenuSkin.Heading); navSearch = GUILayout.TextField(navSearch ?? ""); }
            sideScroll = GUILayout.BeginScrollView(sideScroll);
            // Entry width leaves room for the scroll view's scrollbar, and more of it in the wide
            // layout.
            float entry = width - (compact ? 6 : 22);
            foreach (KeyValuePair<MenuGroups.Group, List<string>> group in MenuGroups.Arrange(MenuSections()))
            {
                // Groups with no matching sections are skipped entirely.
                List<string> members = group.Value.Where((Func<string, bool>)Matches).ToList();
                if (members.Count == 0) continue;
                // Any search text opens every group, so matches inside folded groups stay visible.
                bool open = navSearch.Length > 0 || !closedGroups.Contains(group.Key.Id);
                if (compact)
                {
                    // In compact mode a thin line separates the groups in place of a header.
                    Rect line = GUILayoutUtility.GetRect(entry, 6f, GUILayout.Width(entry), GUILayout.Height(6f));
                    GUI.Box(new Rect(line.x + 6f, line.y + 2f, line.width - 12f, 1f), "");
                    foreach (string member in members) if (ModuleButton(member, true, entry)) Select(member);
                    continue;
                }
                string id = group.Key.Id;
                // Folding is queued. HashSet.Remove returns false when the id was not folded, and
                // only then is it added, so one click toggles.
                if (GroupButton(group.Key, open ? "▾ " : "▸ ", false, entry, false)) Queue(delegate { if (!closedGroups.Remove(id)) closedGroups.Add(id); });
                if (!open) continue;
                // Sections are indented under their group, and the 14-unit width cut keeps them
                // inside the scroll view.
                foreach (string section in members) { GUILayout.BeginHorizontal(); GUILayout.Space(10f); if (ModuleButton(section, false, entry - 14f)) Select(section); GUILayout.EndHorizontal(); }
            }
            GUILayout.EndScrollView(); GUILayout.EndVertical();
        }

        static void DrawTopNav(float width)
        {
            bool compact = Collapsed;
            List<KeyValuePair<MenuGroups.Group, List<string>>> groups = MenuGroups.Arrange(MenuSections());
            MenuGroups.Group current = MenuGroups.Of(category);
            GUILayout.BeginHorizontal();
            // Group buttons share the row, each kept in 110..190 units; 4 groups across 1400 units
            // ask for 346 and get 190.
            float buttonWidth = compact ? 46f : Mathf.Clamp(width / Math.Max(1, groups.Count) - 4f, 110f, 190f);
            // Buttons per row, at least one; at 190 units plus 4 of spacing, 1400 units hold 7.
            int per = Math.Max(1, (int)(width / (buttonWidth + 4f)));
            int inRow = 0;
            foreach (KeyValuePair<MenuGroups.Group, List<string>> group in groups)
            {
                // A new horizontal row starts once per buttons have been placed.
                if (inRow > 0 && inRow % per == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                inRow++; MenuGroups.Group g = group.Key; string first = group.Value[0];
                // A group button jumps to the group's first section. It is highlighted only when
                // it holds the current category and no search is active.
                if (GroupButton(g, "", compact, buttonWidth, g == current && navSearch.Length == 0)) Select(first);
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // With search text the section row lists matches from every group; otherwise it lists
            // all sections of the current group, unfiltered.
            List<string> members = navSearch.Length > 0
                ? groups.SelectMany(delegate (KeyValuePair<MenuGroups.Group, List<string>> x) { return x.Value; }).Where((Func<string, bool>)Matches).ToList()
                : groups.Where(delegate (KeyValuePair<MenuGroups.Group, List<string>> x) { return x.Key == current; }).SelectMany(delegate (KeyValuePair<MenuGroups.Group, List<string>> x) { return x.Value; }).ToList();
            float size = compact ? 52 : 200;
            int row = Math.Max(1, (int)(width / (size + 4f)));
            // The wide layout keeps 250 units free for the search label and box; at 1400 units
            // that leaves room for 5 section buttons of 200.
            if (!compact) row = Math.Max(1, (int)((width - 250f) / (size + 4f)));
            GUILayout.BeginHorizontal();
            for (int m = 0; m < members.Count; m++)
            {
                if (m > 0 && m % row == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
                if (ModuleButton(members[m], compact, size)) Select(members[m]);
            }
            GUILayout.FlexibleSpace();
            if (!compact) { GUILayout.Label(Lang.L("Найти"), GUILayout.Width(50f)); navSearch = GUILayout.TextField(navSearch ?? "", GUILayout.Width(180f)); }
            GUILayout.EndHorizontal();
            GUILayout.Space(4f);
        }

        static void DrawHeader()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("ValheimUnified", MenuSkin.Title);
            GUILayout.FlexibleSpace();
            GUILayout.Label(Lang.L("Моды Welvotra · ") + "0.12.5", MenuSkin.Hint);
            // The scale, layout and collapse buttons are hidden while a picker is open.
            if (select == null)
            {
                if (GUILayout.Button("A−", GUILayout.Width(44f)))
                    Queue(delegate { SetLocal("MenuScale", Math.Max(50, Settings.Get<int>("General", "MenuScale") - 10)); });
                if (GUILayout.Button("A+", GUILayout.Width(44f)))
                    Queue(delegate { SetLocal("MenuScale", Math.Min(200, Settings.Get<int>("General", "MenuScale") + 10)); });
                if (GUILayout.Button(TopLayout ? Lang.L("Список: сверху") : Lang.L("Список: слева"), GUILayout.Width(150f)))
                    Queue(delegate { SetLocal("MenuLayout", TopLayout ? MenuLayout.Left : MenuLayout.Top); });
                if (GUILayout.Button(Collapsed ? Lang.L("▸ Развернуть") : Lang.L("◂ Свернуть"), GUILayout.Width(130f)))
                    Queue(delegate { SetLocal("MenuCollapsed", !Collapsed); });
            }
            // The close button's label and width depend on AdminMenuPresent; either way it queues
            // Reset.
            if (GUILayout.Button(AdminMenuPresent ? Lang.L("Вернуться в AdminMenu") : Lang.L("Закрыть"), GUILayout.Width(AdminMenuPresent ? 220f : 100f))) Queue(Reset);
            GUILayout.EndHorizontal();
        }

        static void DrawSectionTitle()
        {
            Styles(); GUILayout.BeginHorizontal();
            Icon(GUILayoutUtility.GetRect(40f, 40f, GUILayout.Width(40f), GUILayout.Height(40f)), MenuGroups.IconOf(category), Name(category));
            // The title gets exactly its measured width, so the flexible space pushes the icon
            // buttons to the right edge.
            GUIContent label = new GUIContent(Name(category)); GUILayout.Label(label, MenuSkin.Title, GUILayout.Width(MenuSkin.Title.CalcSize(label).x + 6f));
            GUILayout.FlexibleSpace();
            // The section is captured now, so the icon chosen later goes to this section even if
            // the category has changed by then.
            string section = category;
            if (GUILayout.Button(Lang.L("Сменить значок"), GUILayout.Width(150f))) Pick("Item", delegate (string chosen) { SetLocal("MenuIcons", MenuGroups.SetIcon(section, chosen)); });
            // Restoring the default passes null to SetIcon, and the button is only shown while the
            // section has an icon override.
            if (MenuGroups.Overrides().ContainsKey(section) && GUILayout.Button(Lang.L("Как было"), GUILayout.Width(100f))) Queue(delegate { SetLocal("MenuIcons", MenuGroups.SetIcon(section, null)); });
            GUILayout.EndHorizontal();
        }

        static void LoadPowers()
        {
            // Copies each rule field by field, so editing powerEdits does not change the rules
            // PowerTuning holds.
            powerEdits = PowerTuning.Rules().Select(delegate (PowerRule r) { return new PowerRule { Power = r.Power, Enabled = r.Enabled, Strength = r.Strength, Duration = r.Duration, Cooldown = r.Cooldown }; }).ToList();
        }
        static void StorePowers()
        {
            // Only rules that differ from the defaults are stored (enabled, strength 100, duration
            // and cooldown -1); a rule left at the defaults is dropped from the saved JSON.
            List<PowerRule> stored = powerEdits.Where(delegate (PowerRule r) { return !r.Enabled || r.Strength != 100f || r.Duration != -1f || r.Cooldown != -1f; }).ToList();
            edit["GuardianPowers.PowerRules"] = TomlTypeConverter.ConvertToString(JsonConvert.SerializeObject(stored), typeof(string));
        }

        // The strength as it will stand after Apply — the pending edit, not the value in force.
        static float EditedPercent(string key, int fallback)
        {
            // Reads "GuardianPowers." + key from edit; a missing entry or text that is not an
            // integer gives the fallback.
            return edit.TryGetValue("GuardianPowers." + key, out string text) && int.TryParse(text, out int value) ? value : fallback;
        }

        static void DrawPowers()
        {
            List<StatusEffect> catalog = GuardianPowers.Catalog();
            // Powers are read from the game's status effects, so outside a loaded world only a
            // hint is shown.
            if (catalog.Count == 0) { GUILayout.Label(Lang.L("Список сил появится в загруженном мире."), MenuSkin.Hint); return; }
            // The preview follows the pending mode text; text that does not parse as a PowerMode
            // gives the enum's default value.
            PowerMode mode = edit.TryGetValue("GuardianPowers.PowerMode", out string modeText) && Enum.TryParse(modeText, out PowerMode parsed) ? parsed : default(PowerMode);
            // AllAtOnce uses its own strength percent, the two passive modes share
            // PassiveStrength, and every other mode counts as 100%.
            float modeFactor = mode == PowerMode.AllAtOnce ? EditedPercent("AllAtOnceStrength", 100) / 100f
                : mode == PowerMode.Passive || mode == PowerMode.PassiveAll ? EditedPercent("PassiveStrength", 100) / 100f : 1f;
            GUILayout.Label(Lang.L("Итог = сила режима (") + Math.Round(modeFactor * 100f) + Lang.L("% для «") + MenuLabels.EnumName(mode.ToString()) + Lang.L("») × сила самой силы. Сопротивления остаются при итоге от 50%. Длительность и перезарядка: -1 — как в игре. Сохраните кнопкой «Применить и сохранить»."), MenuSkin.Hint);
            // All power fields are disabled together when the PowerRules entry cannot be edited.
            GUI.enabled = CanEdit("GuardianPowers.PowerRules");
            foreach (StatusEffect effect in catalog)
            {
                PowerRule rule = powerEdits.FirstOrDefault(delegate (PowerRule r) { return r.Power == effect.name; });
                // Effects without a rule get one at the defaults; StorePowers leaves it out of the
                // saved JSON until a field is changed.
                if (rule == null) { rule = new PowerRule { Power = effect.name }; powerEdits.Add(rule); }
                string key = "power:" + effect.name + ":";
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                Sprite(GUILayoutUtility.GetRect(44f, 44f, GUILayout.Width(44f), GUILayout.Height(44f)), effect.m_icon);
                GUILayout.Label(Local(effect.m_name), MenuSkin.Heading, GUILayout.ExpandWidth(false));
                GUILayout.Label(effect.name, MenuSkin.Hint);
                GUILayout.EndHorizontal();
                rule.Enabled = Check(rule.Enabled, Lang.L("Участвует в режимах и переключении без камней"));
                rule.Strength = Number(key + "s", rule.Strength, Lang.L("Сила, % (100 — как в игре, 0 — без эффекта)"));
                rule.Duration = Number(key + "d", rule.Duration, Lang.L("Длительность, с (-1 — как в игре: ") + PowerTuning.BaseTtl(effect).ToString("0") + ")");
                rule.Cooldown = Number(key + "c", rule.Cooldown, Lang.L("Перезарядка, с (-1 — как в игре: ") + PowerTuning.BaseCooldown(effect).ToString("0") + ")");
                // Final strength multiplies the mode factor by the rule's percent, with negative
                // percents counted as 0; AllAtOnce at 50% and a rule at 80% give 0.5 × 0.8 = 40%.
                float eff = modeFactor * Math.Max(0f, rule.Strength) / 100f;
                GUILayout.Label(Lang.L("Итоговая сила: ") + Math.Round(eff * 100f) + "%", MenuSkin.Heading);
                // The description of the effect at that strength is cut to its first 24 lines.
                foreach (string line in PowerTuning.Describe(effect, eff).Take(24)) GUILayout.Label(line, MenuSkin.Hint);
                GUILayout.EndVertical();
            }
            GUI.enabled = true;
        }

        static void DrawRaids()
        {
            GUILayout.Space(15f);
            GUILayout.Label(Lang.L("Конструктор рейдов"));
            GUILayout.Label(Lang.L("Выполнение условий разрешает обычной системе рейдов выбрать событие. Шанс и общий интервал задаются выше."));
            GUI.enabled = RulesEditable;
            // Clamps the selection after removals; with an empty list it becomes 0 and the editor
            // loop below draws nothing.
            selectedRaid = Math.Max(0, Math.Min(selectedRaid, raids.Count - 1));
            GUILayout.Label(Lang.L("Список рейдов"), MenuSkin.Heading);
            // Raid buttons are laid out two per row, each half the content width.
            for (int offset = 0; offset < raids.Count; offset += 2)
            {
                GUILayout.BeginHorizontal();
                for (int i = offset; i < Math.Min(raids.Count, offset + 2); i++)
                {
                    int chosen = i; RaidRule entry = raids[i];
                    // A raid is labelled by its template when it has one, otherwise by its event
                    // id.
                    if (GUILayout.Button((entry.Enabled ? "● " : "○ ") + (i + 1) + ". " + RaidName(string.IsNullOrEmpty(entry.Template) ? entry.Event : entry.Template),
                        selectedRaid == i ? MenuSkin.Selected : GUI.skin.button, GUILayout.Width((contentWidth - 12f) / 2f)))
                        Queue(delegate { selectedRaid = chosen; });
                }
                GUILayout.EndHorizontal();
            }
            int index = 0;
            foreach (RaidRule rule in raids)
            {
                // The loop counts every raid but builds the editor only for the selected one; keys
                // use the raid's position, so deleting a raid clears numbers.
                int current = index++;
                if (current != selectedRaid) continue;
                string key = "raid" + current;
                GUILayout.BeginVertical(GUI.skin.box);
                rule.Enabled = Check(rule.Enabled, Lang.L("Рейд включён"));
                // index has already been incremented, so the heading numbers raids from 1.
                GUILayout.Label(Lang.L("Рейд ") + index + ": " + RaidName(string.IsNullOrEmpty(rule.Template) ? rule.Event : rule.Template), MenuSkin.Heading);
                if (GUILayout.Button(Lang.L("Шаблон: ") + RaidName(string.IsNullOrEmpty(rule.Template) ? rule.Event : rule.Template)))
                    Pick("RaidTemplate", delegate (string chosen) { rule.Template = chosen; if (string.IsNullOrEmpty(rule.Event)) rule.Event = chosen; });
                rule.Duration = Number(key + "duration", rule.Duration, Lang.L("Длительность, сек. (-1 — шаблон)"));
                rule.CooldownMinutes = Number(key + "cooldown", rule.CooldownMinutes, Lang.L("Интервал этого рейда, мин."));
                rule.NearBase = Check(rule.NearBase, Lang.L("Только возле базы игрока"));
                rule.Once = Check(rule.Once, Lang.L("Однократный рейд"));
                // The selection grid returns 0 or 1, stored as "World" or "Player"; any stored
                // value other than "Player" shows as world progress.
                rule.Progress = GUILayout.SelectionGrid(rule.Progress == "Player" ? 1 : 0,
                    new[] { Lang.L("Общий прогресс мира"), Lang.L("Личный прогресс игрока") }, 2) == 1 ? "Player" : "World";
                rule.AnyCondition = GUILayout.SelectionGrid(rule.AnyCondition ? 1 : 0,
                    new[] { Lang.L("Нужны все условия"), Lang.L("Достаточно любого") }, 2) == 1;
                GUILayout.Label(Lang.L("Условия запуска"));
                // Rules loaded without a condition list get an empty one, so adding works.
                if (rule.Conditions == null) rule.Conditions = new List<RaidCondition>();
                int slot = 0;
                // Iterates over a copy of the list, so the edits made by the handlers inside
                // cannot disturb the loop.
                foreach (RaidCondition condition in rule.Conditions.ToList())
                {
                    string keyslot = key + "condition" + slot++;
                    GUILayout.BeginVertical(GUI.skin.box);
                    string name; if (GUILayout.Button(conditionNames.TryGetValue(condition.Kind, out name) ? Lang.L(name) : condition.Kind))
                        Pick("ConditionKind", delegate (string chosen) { condition.Kind = chosen; condition.Target = ""; });
                    if (condition.Kind == "Kill" || condition.Kind == "Tame" || condition.Kind == "Summon")
                    {
                        string kind = condition.Kind;
                        // Taming conditions list only tameable creatures and summon conditions
                        // list only bosses; kill conditions list every creature.
                        DrawCreatureButton(condition.Target, delegate { Pick(kind == "Tame" ? "TameCreature" : kind == "Summon" ? "BossCreature" : "Creature", delegate (string chosen) { condition.Target = chosen; }); });
                        condition.Count = Integer(keyslot, condition.Count, Lang.L("Количество событий"));
                        // The hint only appears for taming under personal progress.
                        if (kind == "Tame" && rule.Progress == "Player") GUILayout.Label(Lang.L("Личный зачёт — ближайшему игроку в 30 м при приручении."));
                    }
                    else if (condition.Kind == "KnownItem" || condition.Kind == "InventoryItem")
                    {
                        ItemCell(condition.Target, delegate { Pick("Item", delegate (string chosen) { condition.Target = chosen; }); });
                        if (condition.Kind == "InventoryItem") condition.Count = Integer(keyslot, condition.Count, Lang.L("Количество в инвентаре"));
                    }
                    else if (condition.Kind == "GlobalKey" || condition.Kind == "MissingGlobalKey")
                    {
                        if (GUILayout.Button(string.IsNullOrEmpty(condition.Target) ? Lang.L("+ Выберите условие мира") : WorldKeyName(condition.Target)))
                            Pick("GlobalKey", delegate (string chosen) { condition.Target = chosen; });
                    }
                    else if (condition.Kind == "MinDay") condition.Count = Integer(keyslot, condition.Count, Lang.L("Номер дня мира"));
                    if (GUILayout.Button(Lang.L("Удалить условие"))) Queue(delegate { rule.Conditions.Remove(condition); numbers.Clear(); });
                    GUILayout.EndVertical();
                }
                if (GUILayout.Button(Lang.L("Добавить условие"))) Queue(delegate { rule.Conditions.Add(new RaidCondition()); });
                GUILayout.Label(Lang.L("Состав рейда"));
                // A null spawn list means the raid uses its template's composition unchanged.
                if (rule.Spawns == null)
                {
                    GUILayout.Label(Lang.L("Состав игрового шаблона"));
                    if (GUILayout.Button(Lang.L("Настроить состав")))
                        Queue(delegate
                        {
                            // The queued action finds the game event matching the template, or the
                            // event id when there is no template, and copies its spawn entries
                            // that have a prefab into editable rows.
                            RandomEvent template = RandEventSystem.instance?.m_events.FirstOrDefault(delegate (RandomEvent e) { return e.m_name == (string.IsNullOrEmpty(rule.Template) ? rule.Event : rule.Template); });
                            // Without a loaded event system or a matching event, the raid gets an
                            // empty custom composition.
                            rule.Spawns = template?.m_spawn.Where(delegate (SpawnSystem.SpawnData s) { return s.m_prefab; }).Select(delegate (SpawnSystem.SpawnData s) { return new RaidSpawn { Prefab = s.m_prefab.name, MaxSpawned = s.m_maxSpawned, GroupMin = s.m_groupSizeMin, GroupMax = s.m_groupSizeMax, MinLevel = s.m_minLevel, MaxLevel = s.m_maxLevel, Interval = s.m_spawnInterval, Chance = s.m_spawnChance }; }).ToList() ?? new List<RaidSpawn>();
                        });
                }
                else
                {
                    int k = 0;
                    foreach (RaidSpawn spawn in rule.Spawns.ToList())
                    {
                        // Spawn keys use the spawn's position, so removing one clears numbers.
                        string keyslot = key + "spawn" + k++;
                        GUILayout.BeginVertical(GUI.skin.box);
                        DrawCreatureButton(spawn.Prefab, delegate { Pick("Creature", delegate (string chosen) { spawn.Prefab = chosen; }); });
                        spawn.MaxSpawned = Integer(keyslot + "count", spawn.MaxSpawned, Lang.L("Максимум одновременно"));
                        spawn.GroupMin = Integer(keyslot + "min", spawn.GroupMin, Lang.L("Размер группы, минимум"));
                        spawn.GroupMax = Integer(keyslot + "max", spawn.GroupMax, Lang.L("Размер группы, максимум"));
                        spawn.MinLevel = Integer(keyslot + "levelmin", spawn.MinLevel, Lang.L("Уровень, минимум"));
                        spawn.MaxLevel = Integer(keyslot + "levelmax", spawn.MaxLevel, Lang.L("Уровень, максимум"));
                        spawn.Interval = Number(keyslot + "interval", spawn.Interval, Lang.L("Период появления, сек."));
                        spawn.Chance = Number(keyslot + "chance", spawn.Chance, Lang.L("Шанс появления, %"));
                        if (GUILayout.Button(Lang.L("Удалить существо"))) Queue(delegate { rule.Spawns.Remove(spawn); numbers.Clear(); });
                        GUILayout.EndVertical();
                    }
                    if (GUILayout.Button(Lang.L("Добавить существо")))
                        PickMany("Creature", delegate (string[] ids) { foreach (string id in ids) rule.Spawns.Add(new RaidSpawn { Prefab = id }); });
                }
                if (GUILayout.Button(Lang.L("Удалить рейд"))) Queue(delegate { raids.Remove(rule); numbers.Clear(); });
                GUILayout.EndVertical();
            }
            if (GUILayout.Button(Lang.L("Создать рейд")))
                Queue(delegate { raids.Add(new RaidRule { Event = "welvotra_raid_" + Guid.NewGuid().ToString("N").Substring(0, 8), Template = RandEventSystem.instance?.m_events.FirstOrDefault(delegate (RandomEvent e) { return e.m_random && e.m_spawn.Count > 0; })?.m_name ?? "army_eikthyr", RequiredKeys = new string[0], ForbiddenKeys = new string[0] }); });
            if (GUILayout.Button(Lang.L("Настроить существующий рейд")))
                Pick("RaidTemplate", delegate (string chosen) { if (!raids.Any(delegate (RaidRule r) { return r.Event == chosen; })) raids.Add(new RaidRule { Event = chosen }); });
            GUI.enabled = true;
        }

        static void DrawCreatureButton(string id, Action click)
        {
            // The prefab lookup tolerates a missing scene or id; without a Character component the
            // cell shows the + prompt.
            GameObject prefab = ZNetScene.instance?.GetPrefab(id); Character data = prefab ? prefab.GetComponent<Character>() : null;
            Sprite preview = prefab ? CatalogBridge.CreatureIcon(prefab) : null;
            GUILayout.BeginHorizontal();
            if (Cell(data ? Local(data.m_name) : Lang.L("Выбрать существо"), preview, false, 94f, 106f, "+")) click();
            GUILayout.BeginVertical();
            GUILayout.Label(data ? Local(data.m_name) : Lang.L("Нажмите ячейку +"), MenuSkin.Heading);
            GUILayout.Label(Lang.L("Выбор существа из каталога с изображениями."), MenuSkin.Hint);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
        }


        static void DrawRaidPicker()
        {
            // The template list offers only events the game can start at random, captioned by
            // their start message.
            if (pickerKind == "RaidTemplate")
            { if (RandEventSystem.instance) foreach (RandomEvent randomEvent in RandEventSystem.instance.m_events.Where(delegate (RandomEvent e) { return e.m_random; })) Choice(randomEvent.m_name, Lang.Game(randomEvent.m_startMessage), null); return; }
            if (pickerKind == "ConditionKind") { foreach (KeyValuePair<string, string> item in conditionNames) Choice(item.Key, Lang.L(item.Value), null); return; }
            if (pickerKind == "GlobalKey")
            {
                // World keys come from those already set in the world plus each creature's defeat
                // key, de-duplicated by the set and sorted by ordinal string order.
                HashSet<string> keys = new HashSet<string>(ZoneSystem.instance?.GetGlobalKeys() ?? new List<string>());
                foreach (GameObject go in CatalogBridge.Creatures())
                { Character character = go ? go.GetComponent<Character>() : null; if (character && !string.IsNullOrEmpty(character.m_defeatSetGlobalKey)) keys.Add(character.m_defeatSetGlobalKey); }
                foreach (string key in keys.OrderBy(delegate (string x) { return x; })) Choice(key, WorldKeyName(key), null); return;
            }
        }

        internal static void Reset()
        {
            // ChestToolbar.Reset runs even when the window is already closed.
            ChestToolbar.Reset();
            if (!IsOpen) return;
            // Restores the cursor state saved by Open and records the frame in which the window
            // closed.
            IsOpen = false; ClosedFrame = Time.frameCount; Cursor.visible = oldVisible; Cursor.lockState = oldLock;
            Ui.ClearFocus(); edit.Clear(); numbers.Clear(); select = null; multi = null; multiOrder = null; selectMany = null;
            // Picker state is cleared before onClosed runs, and onClosed is set to null before it
            // is called, so the callback can reopen the window without being called twice.
            capture = null; Action callback = onClosed; onClosed = null; if (callback != null) callback();
        }
        /// <summary>
        /// Deep copy by a JSON round trip, so edits to the copy never touch the rules in force.
        /// </summary>
        static T Copy<T>(T value) { return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value)); }

        internal static void Load()
        {
            edit.Clear();
            foreach (KeyValuePair<string, ConfigEntryBase> entry in Settings.Entries)
                edit[entry.Key] = TomlTypeConverter.ConvertToString(Settings.Value(entry.Key), entry.Value.SettingType);
            surfaces = Copy(Rules.Surfaces);
            skills = Copy(Rules.Skills);
            // The first skill rule, if any, starts expanded.
            selectedSkill = skills.FirstOrDefault();
            groupedSkill = null;
            // The skill catalog is rebuilt on demand, since the local player and its skills may
            // have changed since the last open.
            skillCatalog.Clear();
            raids = Copy(Rules.Raids);
            plantEdits = Copy(Rules.Plants);
            plants = JsonConvert.SerializeObject(plantEdits);
            // Cached field text belongs to the old copies, and Number only seeds text for keys it
            // has not seen, so without clearing, old text would overwrite the freshly loaded
            // values.
            numbers.Clear();
            numberLabels.Clear();
            integerNumbers.Clear();
            // These load the JSON-backed editors from the config entries that LoadEquipment,
            // LoadPowers and LoadShips read.
            LoadEquipment();
            LoadPowers();
            LoadShips();
        }

        internal static void Open(Action closed = null)
        {
            // When already open, only the close callback is replaced, and only if a new one was
            // given.
            if (IsOpen) { if (closed != null) onClosed = closed; return; }
            // The portal window, the inventory and the large map are closed first so they do not
            // compete with this window for input.
            if (Portals.IsOpen) Portals.Close();
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Minimap.instance && Minimap.instance.m_mode == Minimap.MapMode.Large) Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Load();
            // The cursor state is saved before MenuInput.FreeCursor changes it, so Reset can
            // restore it.
            oldVisible = Cursor.visible; oldLock = Cursor.lockState; MenuInput.FreeCursor(); onClosed = closed; IsOpen = true; message = "";
        }

        /// <summary>
        /// Returns "Live" for every id, so the message after an Apply reports the change as applied
        /// unless a plant change needs a world restart.
        /// </summary>
        internal static string Policy(string id)
        {
            return "Live";
        }
        /// <summary>
        /// WorldRestart and GameRestart ask for a restart; any other policy name reports the change
        /// as applied in the current world.
        /// </summary>
        internal static string PolicyText(string policy)
        {
            return policy == "WorldRestart" ? Lang.L("Перезапустите мир")
                : policy == "GameRestart" ? Lang.L("Перезапустите игру") : Lang.L("Применено в текущем мире");
        }
        internal static void Tick()
        {
            if (!IsOpen) return;
            // The cursor is freed again every frame while the window is open.
            MenuInput.FreeCursor();
            // Escape is ignored while a key is being captured. Otherwise it first leaves an open
            // picker without calling its callbacks, and closes the window only when no picker is
            // open.
            if (Input.GetKeyDown(KeyCode.Escape) && capture == null) { if (select != null) { select = null; catalog.Clear(); multi = null; multiOrder = null; selectMany = null; } else Reset(); return; }
            RaidPictures.Update();
        }
        /// <summary>
        /// A client connected to a host that has not yet sent its settings cannot edit world
        /// settings. Entries the server has sent are read-only, and the lock switch itself is
        /// read-only while a world profile is active.
        /// </summary>
        static bool CanEdit(string id) { if (ZNet.instance && !Network.ServerSide && !Network.Ready && Settings.WorldSetting(Settings.Entries[id])) return false; return !Settings.Remote.ContainsKey(id) && (WorldProfile.Current == null || id != "General.ServerLocksRules"); }
        /// <summary>
        /// Rule editors need a host that has not locked the rules, and, when connected, either the
        /// server side or received host settings.
        /// </summary>
        static bool RulesEditable { get { return !Network.ServerLocked && (!ZNet.instance || Network.ServerSide || Network.Ready); } }
        /// <summary>
        /// Queued actions run after the current frame is drawn; Draw clears the queue at the start
        /// of every frame.
        /// </summary>
        static void Queue(Action action) { later.Add(action); }
        static void Pick(string kind, Action<string> chosen)
        { pickerKind = kind; pickerSearch = ""; pickerScroll = Vector2.zero; select = chosen; BuildCatalog(); }
        static string Name(string s)
        {
            // Maps section ids to display names; an id without a case is shown as it stands.
            switch (s)
            {
                case "General": return Lang.L("Общие");
                case "InventoryGuard": return Lang.L("Защита инвентаря");
                case "WideInventory": return Lang.L("Широкий инвентарь");
                case "Diving": return Lang.L("Погружение и дыхание");
                case "FloatingItems": return Lang.L("Плавучесть предметов");
                case "Raids": return Lang.L("Рейды");
                case "RoadSpeed": return Lang.L("Бег по поверхностям");
                case "SkillBonuses": return Lang.L("Бонусы навыков");
                case "NearbyResources": return Lang.L("Ресурсы сундуков");
                case "ChestPreview": return Lang.L("Содержимое сундука");
                case "SharedMap": return Lang.L("Общая карта");
                case "GuardianPowers": return Lang.L("Силы богов");
                case "SwimmingEquipment": return Lang.L("Снаряжение в воде");
                case "MultiPortal": return Lang.L("Мультипортал");
                case "TeleportAnything": return Lang.L("Телепортация вещей, существ и телег");
                case "PlantGrid": return Lang.L("Сетка посадки");
                case "ToolDust": return Lang.L("Пыль, трава и грязь линзы");
                case "ToolStamina": return Lang.L("Выносливость инструментов");
                case "VeinMining": return Lang.L("Целая залежь руды");
                case "QuickDeposit": return Lang.L("Быстрое складирование");
                case "AreaHarvest": return Lang.L("Массовый сбор");
                case "CraftingFilter": return Lang.L("Фильтр рецептов");
                case "Diagnostics": return Lang.L("Диагностика");
                case "Tools": return Lang.L("Инструменты: пыль и выносливость");
                case "Farming": return Lang.L("Фермерство: навык");
                case "Pollination": return Lang.L("Пчёлы опыляют грядки");
                case "ComfortInfo": return Lang.L("Уют у кровати: разбор и советы");
                case "Map": return Lang.L("Карта: обмен, обзор, метки");
                case "MapPins": return Lang.L("Карта: автометки");
                case "MapRadius": return Lang.L("Карта: радиус открытия");
                case "Fires": return Lang.L("Огонь и топливо");
                case "Production": return Lang.L("Плавильни, печи, ферментер");
                case "Workbench": return Lang.L("Станции, починка, количество");
                case "Building": return Lang.L("Постройки, урна, снос");
                case "Items": return Lang.L("Предметы на земле и стойки");
                case "Equipment": return Lang.L("Броня, щит, скрытность");
                case "ChestNames": return Lang.L("Имена сундуков");
                case "Sailing": return Lang.L("Мореходство");
                case "Cartography": return Lang.L("Картография");
                case "CustomPlants": return Lang.L("Растения: посадки, рост, урожай");
                default: return s;
            }
        }
        static string[] Tabs()
        {
            // Tab 0 is always the plain settings list; the other tab indexes are dispatched by
            // DrawSection according to category.
            switch (category)
            {
                case "Diving": case "VeinMining": return new[] { Lang.L("Параметры"), Lang.L("Экипировка и бонусы") };
                case "RoadSpeed": return new[] { Lang.L("Параметры"), Lang.L("Покрытия"), Lang.L("Свои правила") };
                case "Sailing": return new[] { Lang.L("Параметры"), Lang.L("Корабли") };
                case "Raids": return new[] { Lang.L("Параметры"), Lang.L("Конструктор рейдов") };
                case "CustomPlants": return new[] { Lang.L("Параметры"), Lang.L("Рост, урожай и расстояния") };
                case "GuardianPowers": return new[] { Lang.L("Параметры"), Lang.L("Силы") };
                default: return new[] { Lang.L("Параметры") };
            }
        }
        internal static void Draw()
        {
            if (!IsOpen) return;
            // Queued actions, hover text and skill tooltip are reset for the new frame.
            later.Clear(); hoverName = ""; skillHover = "";
            // GUI skin, matrix and enabled flag are saved here and restored in the finally block,
            // so other GUI code is not affected even when drawing throws.
            GUISkin oldSkin = GUI.skin; Matrix4x4 old = GUI.matrix; bool oldEnabled = GUI.enabled;
            float scale; Vector2 size = Window(Screen.width, Screen.height, Settings.Get<int>("General", "MenuScale"), out scale);
            float w = size.x, h = size.y;
            // Centers the window on screen and scales it, so all the coordinates below are in menu
            // units.
            GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - w * scale) / 2f, (Screen.height - h * scale) / 2f, 0f), Quaternion.identity, new Vector3(scale, scale, 1f));
            GUI.skin = MenuSkin.Get();
            try
            {
                GUI.Box(new Rect(0f, 0f, w, h), "", MenuSkin.Panel);
                GUILayout.BeginArea(new Rect(16f, 12f, w - 32f, h - 24f));
                DrawHeader();
                // The status line tells the user who decides the rules: waiting for host settings,
                // host-locked rules, per-world settings, or defaults outside any world.
                GUILayout.Label(!Network.Ready ? Lang.L("Ожидание настроек хоста…")
                    : Network.ServerLocked ? Lang.L("Правила задаёт хост. Вам доступны настройки отображения и клавиши.")
                    : WorldProfile.WorldId != 0 ? Lang.L("Настройки сохраняются в этом мире. Изменять правила может хост.")
                    : Lang.L("Настройки по умолчанию. Войдите в мир как хост для настройки его правил."), MenuSkin.Hint);
                // Picker mode takes the whole width; in the other layouts contentWidth is set
                // before the section is drawn, so the grids inside see this frame's width.
                if (select != null) { contentWidth = w - 54f; DrawPicker(); }
                else if (TopLayout) { DrawTopNav(w - 32f); contentWidth = w - 54f; GUILayout.BeginVertical(); DrawSection(); GUILayout.EndVertical(); }
                else
                {
                    float nav = Collapsed ? 66 : 262;
                    // Content width in the left layout subtracts the margins and the nav column:
                    // 1500 wide with a 262-unit nav leaves 1500 - 32 - 262 - 32 = 1174.
                    contentWidth = w - 32f - nav - 32f;
                    GUILayout.BeginHorizontal(); DrawSideNav(nav); GUILayout.BeginVertical(); DrawSection(); GUILayout.EndVertical(); GUILayout.EndHorizontal();
                }
                // Hover text has priority over the last message, which has priority over the
                // default hint.
                GUILayout.Label(hoverName.Length > 0 ? hoverName : (message.Length > 0 ? message : Lang.L("Выключатели применяются сразу. Остальные изменения сохраните кнопкой ниже.")), MenuSkin.Hint, GUILayout.Height(40f));
                GUILayout.BeginHorizontal();
                if (select == null)
                {
                    if (GUILayout.Button(Lang.L("Применить и сохранить"), MenuSkin.Selected, GUILayout.Height(38f))) Queue(delegate { Apply(null); });
                    // A first click on the pack button arms a six-second window during which a
                    // second click confirms.
                    bool confirming = Time.unscaledTime < packConfirm;
                    if (GUILayout.Button(confirming ? Lang.L("Да, сохранить в сборку") : Lang.L("Сохранить в сборку"), confirming ? MenuSkin.Selected : GUI.skin.button, GUILayout.Height(38f)))
                    {
                        // Apply runs first so pending edits become the values and rules that
                        // SaveToPack writes.
                        if (confirming) Queue(delegate { Apply(null); SaveToPack(); });
                        else { packConfirm = Time.unscaledTime + 6f; message = Lang.L("Нажмите ещё раз: текущие настройки и правила станут настройками сборки — новые миры начнут с них, вводить заново не придётся."); }
                    }
                    if (GUILayout.Button(Lang.L("Перечитать сохранённые настройки"), GUILayout.Height(38f)))
                        Queue(delegate { Plugin.Reload(); Load(); message = Lang.L("Сохранённые настройки перечитаны."); });
                }
                if (GUILayout.Button(select == null ? Lang.L("Закрыть") : Lang.L("Назад к настройкам"), GUILayout.Height(38f)))
                    Queue(delegate { if (select != null) { select = null; catalog.Clear(); multi = null; multiOrder = null; selectMany = null; } else Reset(); });
                GUILayout.EndHorizontal();
                // The skill tooltip is drawn after the layout area ends, in window coordinates, so
                // it can lie over any control.
                GUILayout.EndArea(); DrawSkillTooltip(w, h);
            }
            finally { GUI.skin = oldSkin; GUI.matrix = old; GUI.enabled = oldEnabled; }
            // Runs a snapshot of the queue, since actions such as Pick or Choose can queue more.
            // Each action has its own try, so one failure does not stop the rest and is shown as
            // the message.
            foreach (Action action in later.ToArray())
                try { action(); }
                catch (Exception exception) { message = exception.Message; Plugin.Log.LogWarning("Settings menu: " + exception.Message); }
            later.Clear();
        }

        static void DrawSection()
        {
            DrawSectionTitle();
            // For a yielded section only a notice is shown, and its toggle, tabs and editors are
            // hidden.
            string yielded = Modules.Yielded(category);
            if (yielded != null)
                GUILayout.Label(yielded + Lang.L(". Настройки этой функции в ValheimUnified не действуют и скрыты; выключать ничего не нужно."), MenuSkin.Hint);
            string enabledId = category + ".Enabled";
            if (yielded == null && Settings.Entries.ContainsKey(enabledId))
            {
                GUI.enabled = CanEdit(enabledId);
                // The Enabled text in edit is always "true" or "false", because it comes from the
                // bool converter or from the assignment just below.
                bool current = bool.Parse(edit[enabledId]);
                bool enabled = Check(current, category == "General" ? Lang.L("Включить все функции ValheimUnified")
                    : Lang.L("Функция включена"));
                if (current != enabled)
                { edit[enabledId] = enabled ? "true" : "false"; Queue(delegate { Apply(enabledId); }); }
                GUI.enabled = true;
            }
            Module module;
            if (Modules.All.TryGetValue(category, out module) && module.Fault != null)
                GUILayout.Label(Lang.L("Функция остановлена: ") + module.Fault + Lang.L(". Подробности есть в журнале."), MenuSkin.Hint);
            // Yielded sections get no tabs; sections with one tab get no tab bar.
            string[] tabs = yielded != null ? new string[0] : Tabs();
            if (tabs.Length > 1)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < tabs.Length; i++)
                {
                    int target = i;
                    if (GUILayout.Button(tabs[i], i == menuTab ? MenuSkin.Selected : GUI.skin.button))
                        Queue(delegate { menuTab = target; scroll = Vector2.zero; search = ""; });
                }
                GUILayout.EndHorizontal();
            }
            // The setting search box belongs to tab 0 and is not shown for skill bonuses, which
            // have their own editor.
            if (yielded == null && menuTab == 0 && category != "SkillBonuses")
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(Lang.L("Поиск настройки"), GUILayout.Width(155f));
                search = GUILayout.TextField(search);
                GUILayout.EndHorizontal();
            }
            scroll = GUILayout.BeginScrollView(scroll);
            if (yielded == null)
            {
                // Skill bonuses replace the settings list on every tab; other sections use tab 0
                // for settings and route higher tabs to their rule editors.
                if (category == "SkillBonuses") DrawSkills();
                else if (menuTab == 0) DrawConfig();
                else if (category == "RoadSpeed") { if (menuTab == 1) DrawGround(); else DrawSurfaces(); }
                else if (category == "Sailing") DrawShips();
                else if (category == "Raids") DrawRaids();
                else if (category == "CustomPlants") DrawPlants();
                else if (category == "GuardianPowers") DrawPowers();
                else if (EquipmentBindings.Sections.Contains(category)) DrawEquipment(category);
            }
            // Diagnostics lists each module with its fault, its yield notice, or whether it is
            // active, in that order of priority.
            if (category == "Diagnostics") foreach (Module module2 in Modules.All.Values)
                    GUILayout.Label(Name(module2.Name) + ": " + (module2.Fault ?? Modules.Yielded(module2.Name) ?? (Modules.Active(module2.Name) ? Lang.L("Включён") : Lang.L("Выключен"))), MenuSkin.Hint);
            GUILayout.EndScrollView();
        }

        static string Help(ConfigEntryBase e)
        {
            // Enabled toggles carry no help text, and list settings only explain that their values
            // are picked from the catalog.
            if (e.Definition.Key == "Enabled") return "";
            if (ConfigList(e.Definition.Section + "." + e.Definition.Key)) return Lang.L("Выбор из игрового каталога; названия вручную вводить не нужно.");
            if (e.Definition.Key == "View") return Lang.L("Выберите удобный вид интерфейса.");
            if (e.Definition.Key == "ControlMode") return Lang.L("Управление складированием выбирает каждый игрок для себя.");
            // Swaps the whole words Range and None in the generated description for translated
            // text, and the plants file name for a pointer to the plant tab.
            return Regex.Replace(Regex.Replace(Settings.Describe(e), @"\bRange\b", Lang.L("собственный радиус")), @"\bNone\b", Lang.L("Не назначена"))
                .Replace("plants.json", Lang.L("список растений на соседней вкладке"));
        }

        // Arrows cycle through the language options, which are read from the enum rather than spelled out here.
        static void LanguageSwitch(string id, string value)
        {
            string[] all = Enum.GetNames(typeof(ModLanguage));
            // An unknown value counts as the first option.
            int index = Math.Max(0, Array.IndexOf(all, value));
            int turn = GUILayout.Button("‹", GUILayout.Width(34f)) ? -1 : 0;
            // The shared label style is centred only for this label and then set back, since
            // GUI.skin.label is used by every other label.
            GUIStyle label = GUI.skin.label; TextAnchor old = label.alignment; label.alignment = TextAnchor.MiddleCenter;
            GUILayout.Label(value == "English" ? "English" : value == "Russian" ? Lang.L("Русский") : Lang.L("Авто (как в игре)"), GUILayout.ExpandWidth(true));
            label.alignment = old;
            if (GUILayout.Button("›", GUILayout.Width(34f))) turn = 1;
            if (turn == 0) return;
            // Wraps around both ends: with 3 options, going back from index 0 gives (0 - 1 + 3) %
            // 3 = 2.
            edit[id] = all[(index + turn + all.Length) % all.Length];
            // The language entry is applied on its own at once, and Lang.Refresh runs after it.
            Queue(delegate { Apply(id); Lang.Refresh(); });
        }

        static void DrawConfig()
        {
            if (category == "Tools" || category == "VeinMining")
            {
                // The extra pattern settings are hidden unless this switch is on.
                advanced = Check(advanced, Lang.L("Дополнительно: шаблоны распознавания эффектов и руды"));
                GUILayout.Label(Lang.L("Обычно достаточно выбора предметов и залежей через ячейки."), MenuSkin.Hint);
            }
            // Settings of the category are listed in the order of their displayed labels.
            foreach (KeyValuePair<string, ConfigEntryBase> item in Settings.Entries.Where(delegate (KeyValuePair<string, ConfigEntryBase> k) { return k.Value.Definition.Section == category; }).OrderBy(delegate (KeyValuePair<string, ConfigEntryBase> k) { return MenuLabels.Field(k.Value.Definition.Key); }))
            {
                ConfigEntryBase entry = item.Value;
                if (category == "CraftingFilter" && entry.Definition.Key == "DetailedTypes") continue;
                // These keys are edited by the section's other tabs or by the header and title
                // buttons, or drawn above as the section toggle.
                if (entry.Definition.Key == "RequiredEquipment" || entry.Definition.Key == "PowerRules" ||
                    entry.Definition.Key == "ShipRules" || entry.Definition.Key == "SurfaceTable" ||
                    entry.Definition.Key == "MenuIcons" || entry.Definition.Key == "MenuCollapsed" || entry.Definition.Key == "Enabled") continue;
                if (!advanced && (entry.Definition.Key == "DustPrefabTokens" || entry.Definition.Key == "OreDropTokens")) continue;
                string text = MenuLabels.Field(entry.Definition.Key);
                // The search looks at the label and the help text together.
                if (search.Length > 0 && (text + Help(entry)).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                bool editable = CanEdit(item.Key);
                // Read-only settings show the value in force rather than the pending text.
                GUI.enabled = editable; string value = editable ? edit[item.Key] : TomlTypeConverter.ConvertToString(Settings.Value(item.Key), entry.SettingType);
                GUILayout.BeginVertical(GUI.skin.box);
                if (ConfigList(item.Key)) DrawConfigList(item.Key, value);
                else if (entry.SettingType == typeof(bool))
                {
                    bool flag = bool.Parse(value);
                    bool changed = Check(flag, text);
                    // Bool settings apply on their own as soon as they change, as the status hint
                    // says.
                    if (changed != flag) { string id = item.Key; edit[id] = changed ? "true" : "false"; Queue(delegate { Apply(id); }); }
                }
                else
                {
                    GUILayout.BeginHorizontal(); GUILayout.Label(text, GUILayout.Width(360f));
                    // Clicking arms capture for this key; the next key-down event stores its
                    // KeyCode name unless it is Escape, which cancels. The event is consumed
                    // either way. Reset writes the entry's default value into edit.
                    if (entry.SettingType == typeof(KeyCode)) { if (GUILayout.Button(capture == item.Key ? Lang.L("Нажмите клавишу; Esc — отмена") : MenuLabels.EnumName(value))) capture = item.Key; if (GUILayout.Button(Lang.L("Сброс"), GUILayout.Width(70f))) edit[item.Key] = entry.DefaultValue.ToString(); if (capture == item.Key && Event.current.type == EventType.KeyDown) { if (Event.current.keyCode != KeyCode.Escape) edit[item.Key] = Event.current.keyCode.ToString(); capture = null; Event.current.Use(); } }
                    else if (entry.SettingType == typeof(ModLanguage)) LanguageSwitch(item.Key, value);
                    else if (entry.SettingType.IsEnum)
                    { if (GUILayout.Button(MenuLabels.EnumName(value))) { string id = item.Key; Pick("Enum:" + entry.SettingType.AssemblyQualifiedName, delegate (string chosen) { edit[id] = chosen; }); } }
                    else edit[item.Key] = Stepper(entry, value);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label(Help(entry), MenuSkin.Hint);
                if (entry.Description.AcceptableValues != null)
                {
                    object range = entry.Description.AcceptableValues;
                    // The range is read through reflection on MinValue and MaxValue, so ranges of
                    // any numeric type are shown.
                    PropertyInfo minimum = range.GetType().GetProperty("MinValue"), maximum = range.GetType().GetProperty("MaxValue");
                    if (minimum != null && maximum != null)
                    {
                        float low = Convert.ToSingle(minimum.GetValue(range, null)), high = Convert.ToSingle(maximum.GetValue(range, null));
                        // The hint shows the same step the arrows use, with a shift-click moving
                        // ten times as far.
                        GUILayout.Label(string.Format(CultureInfo.InvariantCulture, Lang.L("Допустимо: ") + "{0:0.##} - {1:0.##}" + Lang.L(" · шаг ") + "{2:0.##}", low, high, Step(low, high, entry.SettingType == typeof(int))), MenuSkin.Hint);
                    }
                }
                GUILayout.EndVertical(); GUI.enabled = true;
            }
        }

        static void DrawPlants()
        {
            GUILayout.Label(Lang.L("Расстояния отдельных растений"), MenuSkin.Heading);
            GUILayout.Label(Lang.L("Выберите растение через ячейку + и укажите расстояние. Для остальных — радиус роста или общее расстояние. Рост и урожай: -1 / 0 сохраняют игру; для них перезапустите мир."), MenuSkin.Hint);
            // Plant rows are edited only while rules are editable.
            GUI.enabled = RulesEditable;
            foreach (PlantRule row in plantEdits.ToList())
            {
                GUILayout.BeginVertical(GUI.skin.box);
                ItemCell(row.Prefab, delegate { Pick("Plant", delegate (string chosen) { row.Prefab = chosen; }); });
                // Keys use each row's current position in plantEdits, so removing a row clears
                // numbers.
                row.Spacing = Number("plant:" + plantEdits.IndexOf(row), row.Spacing, Lang.L("Расстояние между посадками, м"));
                row.GrowthMin = Number("pgmin:" + plantEdits.IndexOf(row), row.GrowthMin, Lang.L("Минимальное время роста, с (-1 — игра)"));
                row.GrowthMax = Number("pgmax:" + plantEdits.IndexOf(row), row.GrowthMax, Lang.L("Максимальное время роста, с (-1 — игра)"));
                row.GrowRadius = Number("pgradius:" + plantEdits.IndexOf(row), row.GrowRadius, Lang.L("Радиус роста (-1 — игра)"));
                row.Yield = Integer("pgyield:" + plantEdits.IndexOf(row), row.Yield, Lang.L("Урожай (0 — игра)"));
                row.RespawnMinutes = Number("pgrespawn:" + plantEdits.IndexOf(row), row.RespawnMinutes, Lang.L("Повторный сбор, мин. (-1 — игра)"));
                row.AllBiomes = Check(row.AllBiomes, Lang.L("Разрешить все биомы"));
                if (GUILayout.Button(Lang.L("Почва: ") + (!row.Cultivated.HasValue ? Lang.L("как в игре") : row.Cultivated.Value ? Lang.L("культивированная") : Lang.L("любая"))))
                    row.Cultivated = !row.Cultivated.HasValue ? true : row.Cultivated.Value ? false : (bool?)null;
                if (GUILayout.Button(Lang.L("Убрать отдельное расстояние"))) Queue(delegate { plantEdits.Remove(row); numbers.Clear(); });
                GUILayout.EndVertical();
            }
            if (Cell(Lang.L("Добавить растение"), null, false, 100f, 106f, "+"))
                PickMany("Plant", delegate (string[] ids)
                {
                    // Chosen plants that already have a row are skipped, so each prefab appears
                    // once.
                    foreach (string chosen in ids)
                        if (!plantEdits.Any(delegate (PlantRule r) { return r.Prefab == chosen; })) plantEdits.Add(new PlantRule { Prefab = chosen });
                });
            GUI.enabled = true;
        }

        internal static float Step(float min, float max, bool integer)
        {
            // Chooses the largest candidate that still gives at least 30 steps across the range:
            // 0..100 gives 2 (50 steps, while 5 would give only 20), and 0..1 gives 0.02.
            float range = max - min, step = integer ? 1f : .01f;
            foreach (float candidate in new[] { .01f, .02f, .05f, .1f, .2f, .5f, 1f, 2f, 5f, 10f, 20f, 50f, 100f, 200f, 500f })
                if ((!integer || candidate >= 1f) && range / candidate >= 30) step = candidate;
            return step;
        }

        internal static float Next(float current, float min, float max, float step, int dir)
        {
            // Snaps to the step grid and then moves one step, kept inside min and max. With step
            // 2, 7 goes up to 8 and down to 6, and 8 goes up to 10. The 0.0001 guards against
            // float division landing just below a grid point.
            return Mathf.Clamp(dir > 0 ? Mathf.Floor(current / step + .0001f) * step + step : Mathf.Ceil(current / step - .0001f) * step - step, min, max);
        }

        static string Stepper(ConfigEntryBase e, string value)
        {
            AcceptableValueBase range = e.Description.AcceptableValues;
            float min, max; bool integer = e.SettingType == typeof(int);
            // Only float and int ranges get arrows; any other setting is a plain text field.
            if (range is AcceptableValueRange<float> floatRange) { min = floatRange.MinValue; max = floatRange.MaxValue; }
            else if (range is AcceptableValueRange<int> integerRange) { min = integerRange.MinValue; max = integerRange.MaxValue; }
            else return GUILayout.TextField(value);
            int dir = GUILayout.Button("‹", GUILayout.Width(34f)) ? -1 : 0;
            value = GUILayout.TextField(value, GUILayout.Width(90f));
            if (GUILayout.Button("›", GUILayout.Width(34f))) dir = 1;
            if (dir == 0) return value;
            // Text that does not parse starts stepping from the minimum.
            float current; if (!TryNumber(value, out current)) current = min;
            // Holding shift multiplies the step by ten.
            float next = Next(current, min, max, Step(min, max, integer) * (Event.current.shift ? 10 : 1), dir);
            // Focus is dropped so the text field shows the new value rather than the text being
            // typed.
            Ui.ClearFocus();
            // Integers are written without decimals; floats keep at most two decimals in invariant
            // culture.
            return integer ? Mathf.RoundToInt(next).ToString(CultureInfo.InvariantCulture)
                : next.ToString("0.##", CultureInfo.InvariantCulture);
        }

        static string ConfigText(string text, Type type)
        { return type == typeof(float) ? text.Replace(',', '.') : text; }
        static bool TryNumber(string text, out float value)
        { return float.TryParse(ConfigText(text, typeof(float)), NumberStyles.Float, CultureInfo.InvariantCulture, out value) && !float.IsNaN(value) && !float.IsInfinity(value); }
        static float Number(string id, float value, string label)
        {
            GUILayout.BeginHorizontal(); GUILayout.Label(label, GUILayout.Width(360f));
            numberLabels[id] = label;
            // A field's text is seeded from the value only the first time its key is seen; after
            // that the typed text is what counts.
            if (!numbers.ContainsKey(id)) numbers[id] = value.ToString(CultureInfo.InvariantCulture);
            numbers[id] = GUILayout.TextField(numbers[id]); GUILayout.EndHorizontal();
            // While the text does not parse, the previous value is returned, so the rule keeps its
            // last valid number.
            float parsed; return TryNumber(numbers[id], out parsed) && !float.IsNaN(parsed) && !float.IsInfinity(parsed) ? parsed : value;
        }

        static int Integer(string id, int value, string label)
        {
            // Registers the key so Apply refuses non-integer text. "2.5" leaves the previous value
            // in place here and makes Apply fail with a request for a whole number.
            integerNumbers.Add(id);
            Number(id, value, label);
            return int.TryParse(numbers[id], NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : value;
        }

        static void DrawSurfaces()
        {
            // The surface catalog is refreshed every frame this tab is drawn.
            SurfaceCatalog.Refresh();
            GUILayout.Space(15f); GUILayout.Label(Lang.L("Поверхность → эффект (сохраните кнопкой «Применить»)"));
            GUI.enabled = RulesEditable;
            foreach (SurfaceRule rule in surfaces)
            {
                GUILayout.BeginVertical(GUI.skin.box);
                rule.Enabled = Check(rule.Enabled, Lang.L("Правило включено"));
                // A rule whose surface id is not in the catalog shows only a choose button.
                SurfaceChoice surface = SurfaceCatalog.Surfaces.FirstOrDefault(delegate (SurfaceChoice x) { return x.Id == rule.Surface; });
                GUILayout.BeginHorizontal(); if (surface?.Texture) GUILayout.Label(surface.Texture, GUILayout.Width(48f), GUILayout.Height(48f));
                if (GUILayout.Button(surface?.Name ?? Lang.L("Выберите поверхность"))) Pick("Surface", delegate (string choice) { rule.Surface = choice; });
                GUILayout.EndHorizontal();
                EffectChoice effect = SurfaceCatalog.Effects.FirstOrDefault(delegate (EffectChoice x) { return x.Id == rule.Effect; });
                if (GUILayout.Button(effect?.Name ?? Lang.L("Выберите эффект"))) Pick("Effect", delegate (string choice) { rule.Effect = choice; });
                // Only the fields the chosen effect declares are shown; the comfort effect labels
                // its value as a minimum comfort.
                if (effect?.Value == true) rule.Value = Number(rule.Id + "value", rule.Value, rule.Effect == "Comfort" ? Lang.L("Минимальный комфорт") : Lang.L("Изменение скорости, %"));
                if (effect?.Level == true) rule.Level = Integer(rule.Id + "level", rule.Level, Lang.L("Уровень эффекта"));
                if (effect?.SkillPower == true) rule.SkillPower = Number(rule.Id + "power", rule.SkillPower, Lang.L("Сила эффекта (параметр игры)"));
                // Surface field keys use the rule's Id, not its position, so removal does not
                // clear numbers.
                if (GUILayout.Button(Lang.L("Удалить правило"))) Queue(delegate { surfaces.Remove(rule); });
                GUILayout.EndVertical();
            }
            if (GUILayout.Button(Lang.L("Добавить поверхность и эффект"))) Queue(delegate { surfaces.Add(new SurfaceRule()); });
            GUI.enabled = true;
        }

        static string SkillName(string key)
        {
            // The diving skill has its own name, whether stored by that name or by its numeric id.
            if (key == "Diving" || key == DivingSkill.Id.ToString()) return Lang.L("Подводник");
            // Other ids are localized through the game's skill token; ids that do not parse, and a
            // missing localization, both fall back to the raw key.
            try { return Localization.instance?.Localize("$skill_" + SkillBonuses.Parse(key).ToString().ToLowerInvariant()) ?? key; }
            catch { return key; }
        }

        static void DrawPicker()
        {
            GUILayout.Label(MenuLabels.Picker(pickerKind), MenuSkin.Title);
            DrawManyHeader();
            GUILayout.BeginHorizontal(); GUILayout.Label(Lang.L("Поиск"), GUILayout.Width(65f));
            string before = pickerSearch; pickerSearch = GUILayout.TextField(pickerSearch);
            // Typing in the search box goes back to page one and the top of the list.
            if (before != pickerSearch) { catalogPage = 0; pickerScroll = Vector2.zero; }
            if (GUILayout.Button(Lang.L("Очистить"), GUILayout.Width(100f))) { pickerSearch = ""; catalogPage = 0; }
            GUILayout.EndHorizontal();
            // Ore and the visual kinds draw their own scroll views, so they return before the
            // shared one is opened.
            if (pickerKind == "Ore") { DrawOrePicker(); return; }
            if (VisualKind(pickerKind)) { DrawVisualPicker(); return; }
            pickerScroll = GUILayout.BeginScrollView(pickerScroll);
            if (pickerKind == "Surface") { SurfaceCatalog.Refresh(); foreach (SurfaceChoice choice in SurfaceCatalog.Surfaces) Choice(choice.Id, choice.Name, choice.Texture); }
            else if (pickerKind == "Effect")
            {
                SurfaceCatalog.Refresh();
                foreach (EffectChoice row in SurfaceCatalog.Effects)
                { StatusEffect effect = ObjectDB.instance?.m_StatusEffects.FirstOrDefault(delegate (StatusEffect e) { return e && "Status:" + e.name == row.Id; }); SpriteChoice(row.Id, row.Name, effect ? effect.m_icon : null); }
            }
            else if (pickerKind == "Stat") foreach (KeyValuePair<string, string> row in SkillBonuses.Offered()) Choice(row.Key, Lang.L(row.Value), null);
            else if (pickerKind == "Skill" || pickerKind == "SkillGroup") DrawSkillPicker();
            else if (pickerKind.StartsWith("Enum:"))
            { string[] names = Enum.GetNames(Type.GetType(pickerKind.Substring(5))); foreach (string value in names) Choice(value, MenuLabels.EnumName(value), null); }
            else if (pickerKind == "EquipmentStat") DrawEquipmentPicker();
            else DrawRaidPicker();
            GUILayout.EndScrollView();
        }

        static void Choice(string id, string label, Texture texture)
        {
            // Filters on the id and the label run together, so a match may cross from one into the
            // other.
            if (pickerSearch.Length > 0 && (id + label).IndexOf(pickerSearch, StringComparison.OrdinalIgnoreCase) < 0) return;
            GUILayout.BeginHorizontal(); if (texture) GUILayout.Label(texture, GUILayout.Width(48f), GUILayout.Height(48f));
            // Marked rows, shown only in multi-pick mode, get a check mark and the selected style.
            if (GUILayout.Button((Marked(id) ? "✓ " : "") + label, Marked(id) ? MenuSkin.Selected : GUI.skin.button, GUILayout.MinHeight(texture ? 48 : 32))) Choose(id);
            GUILayout.EndHorizontal();
        }

        static void SpriteChoice(string id, string label, Sprite sprite)
        {
            if (pickerSearch.Length > 0 && (id + label).IndexOf(pickerSearch, StringComparison.OrdinalIgnoreCase) < 0) return;
            GUILayout.BeginHorizontal(); Sprite(GUILayoutUtility.GetRect(38f, 38f, GUILayout.Width(38f), GUILayout.Height(38f)), sprite);
            if (GUILayout.Button((Marked(id) ? "✓ " : "") + label, Marked(id) ? MenuSkin.Selected : GUI.skin.button, GUILayout.Height(38f))) Choose(id);
            GUILayout.EndHorizontal();
        }

        static bool RestartNeeded()
        {
            // Compares the plant fields that need a world restart; spacing is left out, so a
            // spacing-only change reports as applied at once.
            Func<PlantRule, object> key = delegate (PlantRule r) { return new { r.Prefab, r.GrowthMin, r.GrowthMax, r.GrowRadius, r.RespawnMinutes, r.Yield, r.Cultivated, r.AllBiomes }; };
            return JsonConvert.SerializeObject(plantEdits.Select(key)) != JsonConvert.SerializeObject(Rules.Plants.Select(key));
        }

        static void Apply(string only)
        {
            // Only a full apply checks for restart-worthy plant changes.
            bool restartNeeded = only == null && RestartNeeded();
            // A full apply first writes the JSON-backed editors into edit, so their entries are
            // validated and saved with everything else.
            if (only == null) { StoreEquipment(); StorePowers(); StoreShips(); plants = JsonConvert.SerializeObject(plantEdits); }
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (KeyValuePair<string, ConfigEntryBase> item in Settings.Entries)
                values[item.Key] = ConfigText(only == null ? edit[item.Key] : TomlTypeConverter.ConvertToString(Settings.Value(item.Key), item.Value.SettingType), item.Value.SettingType);
            if (only != null) values[only] = ConfigText(edit[only], Settings.Entries[only].SettingType);
            Dictionary<ConfigEntryBase, object> changed = new Dictionary<ConfigEntryBase, object>();
            foreach (KeyValuePair<string, string> pair in values)
            {
                // Read-only entries are skipped and keep their values.
                if (!CanEdit(pair.Key)) continue;
                ConfigEntryBase entry = Settings.Entries[pair.Key];
                object proposed = TomlTypeConverter.ConvertToValue(entry.SettingType == typeof(float) ? pair.Value.Replace(',', '.') : pair.Value, entry.SettingType);
                // Any failed check throws ArgumentException before anything is written; Draw shows
                // its message.
                if (proposed is float number && (float.IsNaN(number) || float.IsInfinity(number)))
                    throw new ArgumentException(MenuLabels.Field(entry.Definition.Key) + Lang.L(": недопустимое число"));
                if (entry.Description.AcceptableValues != null && !entry.Description.AcceptableValues.IsValid(proposed))
                    throw new ArgumentException(MenuLabels.Field(entry.Definition.Key) + Lang.L(": значение вне диапазона"));
                FeatureSettings.Validate(pair.Key, proposed);
                changed[entry] = proposed;
            }
            if (only == null)
                foreach (KeyValuePair<string, string> pair in numbers)
                    if (!TryNumber(pair.Value, out _)) throw new ArgumentException(Lang.L("Исправьте числовое поле: ") + (numberLabels.TryGetValue(pair.Key, out string label) ? label : Lang.L("значение")));
            // The world profile carries the world settings from values plus the drop rules, and,
            // for a full apply, the edited rule lists; a single-entry apply keeps the rules in
            // force.
            WorldProfileData pack = new WorldProfileData
            {
                World = WorldProfile.WorldId,
                Settings = Settings.Entries.Where(delegate (KeyValuePair<string, ConfigEntryBase> x) { return Settings.WorldSetting(x.Value); }).ToDictionary(delegate (KeyValuePair<string, ConfigEntryBase> x) { return x.Key; }, delegate (KeyValuePair<string, ConfigEntryBase> x) { return values[x.Key]; }),
                Drops = JsonConvert.SerializeObject(WorldProfile.WorldDrops()),
                Raids = JsonConvert.SerializeObject(only == null ? raids : Rules.Raids), Plants = only == null ? plants : JsonConvert.SerializeObject(Rules.Plants),
                Surfaces = JsonConvert.SerializeObject(only == null ? surfaces : Rules.Surfaces), Skills = JsonConvert.SerializeObject(only == null ? skills : Rules.Skills)
            };
            // Under a host lock the profile keeps no settings and carries the rules in force,
            // whatever was edited here.
            if (Network.ServerLocked) { pack.Settings.Clear(); pack.Raids = JsonConvert.SerializeObject(Rules.Raids); pack.Plants = JsonConvert.SerializeObject(Rules.Plants); pack.Surfaces = JsonConvert.SerializeObject(Rules.Surfaces); pack.Skills = JsonConvert.SerializeObject(Rules.Skills); }
            WorldProfile.Validate(pack);
            // Hosting means server side with a world loaded.
            bool hosted = Network.ServerSide && pack.World != 0;
            if (only == null)
                foreach (KeyValuePair<string, string> pair in numbers.Where(delegate (KeyValuePair<string, string> x) { return integerNumbers.Contains(x.Key); }))
                    if (!int.TryParse(pair.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)) throw new ArgumentException(Lang.L("Нужно целое число: ") + (numberLabels.TryGetValue(pair.Key, out string label) ? label : Lang.L("значение")));
            if (hosted)
            {
                // A hosted profile always turns the lock on, so clients receive the host's rules.
                pack.Settings["General.ServerLocksRules"] = "true";
                // When hosting, world settings go only into the profile, and the local config file
                // keeps its own values for them.
                foreach (ConfigEntryBase drop in changed.Keys.Where(Settings.WorldSetting).ToArray())
                    changed.Remove(drop);
            }
            // Automatic saving is turned off while several entries are assigned, so the file is
            // saved once, and the flag is restored in finally.
            ConfigFile file = Plugin.Instance.Config; bool autoSave = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
            // Snapshot taken before any write, used to restore every changed entry if a later step
            // throws.
            Dictionary<ConfigEntryBase, object> previous = changed.Keys.ToDictionary(delegate (ConfigEntryBase x) { return x; }, delegate (ConfigEntryBase x) { return x.BoxedValue; });
            try
            {
                foreach (KeyValuePair<ConfigEntryBase, object> pair in changed) pair.Key.BoxedValue = pair.Value;
                file.Save();
                // Hosts save the profile; otherwise, for an unlocked full apply, the four rule
                // files are written and the rules reloaded.
                if (hosted) WorldProfile.Save(pack);
                else if (!Network.ServerLocked && only == null)
                {
                    AtomicFile.Write(Path.Combine(Plugin.RulesDir, "raids.json"), pack.Raids); AtomicFile.Write(Path.Combine(Plugin.RulesDir, "plants.json"), pack.Plants);
                    AtomicFile.Write(Path.Combine(Plugin.RulesDir, "surfaces.json"), pack.Surfaces); AtomicFile.Write(Path.Combine(Plugin.RulesDir, "skills.json"), pack.Skills);
                    Rules.Reload();
                }
                Modules.RefreshStates();
                // The server pushes the new settings to clients at once.
                if (Network.ServerSide) Network.ForceSync();
                message = PolicyText(restartNeeded ? "WorldRestart" : Policy(only ?? "*"));
            }
            catch
            {
                // Restores the previous values and tries to save them, ignoring a failing save,
                // then rethrows so Draw shows the original error.
                foreach (KeyValuePair<ConfigEntryBase, object> pair in previous) pair.Key.BoxedValue = pair.Value;
                try { file.Save(); } catch { }
                throw;
            }
            finally { file.SaveOnConfigSet = autoSave; }
        }

        static void SaveToPack()
        {
            // A client that has not yet received its host's settings is refused, since the values
            // in force are not yet known.
            if (ZNet.instance && !Network.ServerSide && !Network.Ready) throw new InvalidOperationException(Lang.L("Дождитесь настроек хоста."));
            // The pack takes the rules currently in force; Draw runs Apply just before, so pending
            // edits are already among them.
            WorldProfileData pack = new WorldProfileData
            {
                Drops = JsonConvert.SerializeObject(Rules.Drops), Raids = JsonConvert.SerializeObject(Rules.Raids),
                Plants = JsonConvert.SerializeObject(Rules.Plants), Surfaces = JsonConvert.SerializeObject(Rules.Surfaces),
                Skills = JsonConvert.SerializeObject(Rules.Skills)
            };
            WorldProfile.Validate(pack);
            ConfigFile file = Plugin.Instance.Config; bool autoSave = file.SaveOnConfigSet; file.SaveOnConfigSet = false;
            Dictionary<ConfigEntryBase, object> previous = new Dictionary<ConfigEntryBase, object>();
            try
            {
                foreach (KeyValuePair<string, ConfigEntryBase> item in Settings.Entries)
                {
                    ConfigEntryBase entry = item.Value;
                    // Only world settings are copied into the config file, and only those whose
                    // value in force differs from the stored one.
                    if (!Settings.WorldSetting(entry)) continue;
                    object value = Settings.Value(item.Key);
                    if (Equals(entry.BoxedValue, value)) continue;
                    // previous counts the entries actually changed and is used both to roll back
                    // and for the message.
                    previous[entry] = entry.BoxedValue; entry.BoxedValue = value;
                }
                file.Save();
                AtomicFile.Write(Path.Combine(Plugin.RulesDir, "drops.json"), pack.Drops);
                AtomicFile.Write(Path.Combine(Plugin.RulesDir, "raids.json"), pack.Raids);
                AtomicFile.Write(Path.Combine(Plugin.RulesDir, "plants.json"), pack.Plants);
                AtomicFile.Write(Path.Combine(Plugin.RulesDir, "surfaces.json"), pack.Surfaces);
                AtomicFile.Write(Path.Combine(Plugin.RulesDir, "skills.json"), pack.Skills);
            }
            catch
            {
                foreach (KeyValuePair<ConfigEntryBase, object> pair in previous) pair.Key.BoxedValue = pair.Value;
                try { file.Save(); } catch { }
                throw;
            }
            finally { file.SaveOnConfigSet = autoSave; }
            // Rules reload and sync only after every write has succeeded.
            Rules.Reload(); Modules.RefreshStates();
            if (Network.ServerSide) Network.ForceSync();
            // Disarms the confirmation, so the next click on the pack button asks again.
            packConfirm = 0f;
            message = Lang.L("Сохранено в сборку: ") + previous.Count + Lang.L(" настроек и правила дропа, рейдов, растений, поверхностей и навыков. Новые миры начнут с них.");
        }

        // --- Ships ---

        static void LoadShips()
        {
            // Unparsable ship rules start as an empty list.
            try { shipEdits = Sailing.Parse(Settings.Get<string>("Sailing", "ShipRules")); } catch { shipEdits = new List<ShipRule>(); }
            try { groundEdits = SurfaceEffects.ParseTable(Settings.Get<string>("RoadSpeed", "SurfaceTable")); }
            catch { groundEdits = SurfaceEffects.Defaults(); }
            // Any surface kind missing from the table gets its default row, so every kind can be
            // edited.
            foreach (string kind in SurfaceEffects.Kinds)
                if (!groundEdits.Any(delegate (SurfaceRow r) { return r.Surface == kind; })) groundEdits.Add(SurfaceEffects.Defaults().First(delegate (SurfaceRow r) { return r.Surface == kind; }));
        }

        static void StoreShips()
        {
            // Only ships with at least one value other than -1 are stored; a ship left at -1
            // everywhere uses the shared values.
            List<ShipRule> stored = shipEdits.Where(delegate (ShipRule r) { return r.Sail != -1 || r.Paddle != -1 || r.Explore != -1 || r.Cargo != -1; }).ToList();
            edit["Sailing.ShipRules"] = TomlTypeConverter.ConvertToString(JsonConvert.SerializeObject(stored), typeof(string));
            edit["RoadSpeed.SurfaceTable"] = TomlTypeConverter.ConvertToString(JsonConvert.SerializeObject(groundEdits), typeof(string));
        }

        static void DrawShips()
        {
            List<GameObject> ships = Sailing.Catalog().ToList();
            // The ship list comes from the loaded game, so outside a world only a hint is shown.
            if (ships.Count == 0) { GUILayout.Label(Lang.L("Список кораблей появится в загруженном мире."), MenuSkin.Hint); return; }
            GUILayout.Label(Lang.L("Проценты отдельного корабля заменяют общие значения со вкладки «Параметры»; -1 — как у всех. Навык, гребцы и быстрая гребля действуют поверх. Сохраните кнопкой «Применить и сохранить»."), MenuSkin.Hint);
            GUI.enabled = CanEdit("Sailing.ShipRules");
            // Ships are sorted by localized piece name, or by prefab name when there is no Piece.
            foreach (GameObject ship in ships.OrderBy(delegate (GameObject s) { return Local(s.GetComponent<Piece>()?.m_name ?? s.name); }))
            {
                ShipRule rule = shipEdits.FirstOrDefault(delegate (ShipRule r) { return r.Ship == ship.name; });
                // Ships without a rule get one at -1, which StoreShips drops unless a field
                // changes.
                if (rule == null) { rule = new ShipRule { Ship = ship.name }; shipEdits.Add(rule); }
                string key = "ship:" + ship.name + ":"; Piece piece = ship.GetComponent<Piece>();
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                Sprite(GUILayoutUtility.GetRect(44f, 44f, GUILayout.Width(44f), GUILayout.Height(44f)), piece ? piece.m_icon : null);
                GUILayout.Label(piece ? Local(piece.m_name) : ship.name, MenuSkin.Heading, GUILayout.ExpandWidth(false));
                GUILayout.Label(ship.name, MenuSkin.Hint);
                GUILayout.EndHorizontal();
                rule.Sail = Number(key + "s", rule.Sail, Lang.L("Парус, % (-1 — общий: ") + Settings.Get<int>("Sailing", "SailSpeed") + ")");
                rule.Paddle = Number(key + "p", rule.Paddle, Lang.L("Вёсла, % (-1 — общий: ") + Settings.Get<int>("Sailing", "PaddleSpeed") + ")");
                // The shared explore value is shown as 100 plus the bonus setting.
                rule.Explore = Number(key + "e", rule.Explore, Lang.L("Обзор карты с корабля, % (-1 — общий: ") + (100 + Settings.Get<int>("Sailing", "ShipExploreBonus")) + ")");
                // The cargo field appears only for ships with a Container somewhere below them,
                // inactive children included.
                if (ship.GetComponentInChildren<Container>(true))
                    rule.Cargo = Integer(key + "c", rule.Cargo, Lang.L("Трюм: добавочные ряды (-1 — общий: ") + Settings.Get<int>("Sailing", "CargoRows") + ")");
                GUILayout.EndVertical();
            }
            GUI.enabled = true;
        }

        static string PlantLabel(string id)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null; if (!prefab) return id;
            // A plant is named after the item its Pickable drops; otherwise CustomPlants names it,
            // and an unknown id is shown as it stands.
            Pickable pickable = prefab.GetComponent<Pickable>(); ItemDrop drop = pickable && pickable.m_itemPrefab ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            return drop ? Local(drop.m_itemData.m_shared.m_name) : CustomPlants.Name(prefab);
        }
        static Sprite PlantSprite(string id)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null; if (!prefab) return null;
            // Prefabs without a Pickable get a rendered picture; pickables use their drop's item
            // icon, or none.
            Pickable pickable = prefab.GetComponent<Pickable>(); if (!pickable) return RaidPictures.Get(prefab); ItemDrop drop = pickable.m_itemPrefab ? pickable.m_itemPrefab.GetComponent<ItemDrop>() : null;
            return drop ? drop.m_itemData.GetIcon() : null;
        }

        static void DrawGround()
        {
            GUILayout.Label(Lang.L("Что даёт каждое покрытие под ногами. Проценты: + быстрее/больше, − меньше. Выносливость — расход на бег (−30 — на треть меньше). Телега — её вес для вас (−20 — легче). По умолчанию — значения SpeedyPaths и прыжки. Свои правила на соседней вкладке действуют вместе с этой таблицей."), MenuSkin.Hint);
            GUI.enabled = CanEdit("RoadSpeed.SurfaceTable");
            // Restoring the defaults also clears numbers, which are keyed by surface; the cached
            // text would otherwise be parsed back over the defaults on the next frame.
            if (GUILayout.Button(Lang.L("Вернуть значения по умолчанию"), GUILayout.Width(330f))) Queue(delegate { groundEdits = SurfaceEffects.Defaults(); numbers.Clear(); });
            foreach (SurfaceRow row in groundEdits)
            {
                string key = "ground:" + row.Surface + ":";
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.Label(SurfaceEffects.KindName(row.Surface), MenuSkin.Heading);
                row.Speed = Number(key + "speed", row.Speed, Lang.L("Скорость, %"));
                row.Stamina = Number(key + "stamina", row.Stamina, Lang.L("Расход выносливости на бег, %"));
                row.Regen = Number(key + "regen", row.Regen, Lang.L("Восстановление выносливости, %"));
                row.Jump = Number(key + "jump", row.Jump, Lang.L("Прыжок, %"));
                row.Carry = Number(key + "carry", row.Carry, Lang.L("Переносимый вес, кг"));
                row.Cart = Number(key + "cart", row.Cart, Lang.L("Вес телеги, %"));
                GUILayout.EndVertical();
            }
            GUI.enabled = true;
        }

        // --- Skill bonuses ---

        static string AggregationName(SkillAggregation mode)
        {
            switch (mode)
            {
                case SkillAggregation.Average: return Lang.L("Средний уровень");
                case SkillAggregation.Highest: return Lang.L("Максимальный уровень");
                // Sum is the default, so any mode other than Average or Highest is labelled as the
                // sum.
                default: return Lang.L("Сумма уровней");
            }
        }

        static void LoadSkillCatalog()
        {
            skillCatalog.Clear();
            // Without a local player, names still come from the enum but descriptions and icons
            // are missing.
            Skills data = Player.m_localPlayer ? Player.m_localPlayer.GetSkills() : null;
            HashSet<Skills.SkillType> seen = new HashSet<Skills.SkillType>();
            // Built-in skills come first with their enum names as ids; diving follows, then skills
            // found only on the player, with numeric ids.
            foreach (Skills.SkillType type in Enum.GetValues(typeof(Skills.SkillType)))
                if (type != Skills.SkillType.None && type != Skills.SkillType.All) AddSkill(type, type.ToString(), data, seen);
            AddSkill(DivingSkill.Type, "Diving", data, seen);
            if (data) foreach (Skills.SkillDef def in data.m_skills) AddSkill(def.m_skill, ((int)def.m_skill).ToString(), data, seen);
        }

        static void AddSkill(Skills.SkillType type, string id, Skills data, HashSet<Skills.SkillType> seen)
        {
            // The seen set keeps one entry per skill type, so a type met again later under a
            // numeric id is skipped.
            if (type == Skills.SkillType.None || type == Skills.SkillType.All || !seen.Add(type)) return;
            Skills.SkillDef def = data ? data.m_skills.FirstOrDefault(delegate (Skills.SkillDef s) { return s.m_skill == type; }) : null;
            // A name still starting with $ was not localized, so a numbered placeholder is shown
            // in its place.
            string name = SkillName(id); if (name.StartsWith("$", StringComparison.Ordinal)) name = Lang.L("Навык мода №") + (int)type;
            string description = string.IsNullOrWhiteSpace(def?.m_description) ? Lang.L("Описание этого навыка отсутствует.") : def.m_description;
            // Descriptions are localized only when the game's localization is loaded.
            if (Localization.instance != null) description = Lang.Game(description);
            skillCatalog.Add(new SkillChoice { Id = id, Name = name, Description = description, Icon = def?.m_icon });
        }

        static SkillChoice SkillInfo(string id)
        {
            Skills.SkillType type;
            // Matches by parsed skill type, so a rule storing a numeric id still finds the tile
            // listed under an enum name; an id that fails to parse gives null.
            try { type = SkillBonuses.Parse(id); } catch { return null; }
            return skillCatalog.FirstOrDefault(delegate (SkillChoice s) { return SkillBonuses.Parse(s.Id) == type; });
        }

        static bool SkillTile(SkillChoice info, bool selected, float size = 46f)
        {
            Rect rect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            string tip = info.Name + "\n" + info.Description;
            // The name and description go into the tooltip text, which is also stored for the
            // custom tooltip when the mouse is over the tile.
            bool clicked = GUI.Button(rect, new GUIContent("", tip), selected ? MenuSkin.CellOn : MenuSkin.Cell);
            if (info.Icon) Sprite(new Rect(rect.x + 5f, rect.y + 5f, size - 10f, size - 10f), info.Icon);
            else GUI.Label(rect, info.Name.Substring(0, Math.Min(2, info.Name.Length)), MenuSkin.CellText);
            if (rect.Contains(Event.current.mousePosition)) { skillHover = tip; hoverName = info.Name; }
            return clicked;
        }

        static void PickSkills(SkillRule rule)
        {
            // A rule's explicit skill list is created from its current selection before the picker
            // edits it.
            if (rule.Skills == null) rule.Skills = SkillBonuses.Selected(rule).ToList();
            // The picker gets a no-op callback, since clicks in group mode change groupedSkill
            // directly.
            groupedSkill = rule; LoadSkillCatalog(); Pick("SkillGroup", delegate { });
        }

        static float CompactNumber(string id, float value, string label)
        {
            // Same caching as Number, drawn inline with a short label so two fields share a row.
            numberLabels[id] = label; if (!numbers.ContainsKey(id)) numbers[id] = value.ToString(CultureInfo.InvariantCulture);
            GUILayout.Label(label, MenuSkin.Hint, GUILayout.Width(110f));
            numbers[id] = GUILayout.TextField(numbers[id], GUILayout.Width(90f));
            float parsed; return TryNumber(numbers[id], out parsed) ? parsed : value;
        }

        static void DrawSkills()
        {
            if (skillCatalog.Count == 0) LoadSkillCatalog();
            GUILayout.Label(Lang.L("Несколько навыков → одна характеристика"), MenuSkin.Hint);
            GUILayout.Label(Lang.L("Значение за уровень применяется к сумме, максимуму или среднему уровню. Предел ограничивает весь бонус этого правила."), MenuSkin.Hint);
            GUI.enabled = RulesEditable;
            // An expanded rule that was removed is dropped from the selection.
            if (selectedSkill != null && !skills.Contains(selectedSkill)) selectedSkill = null;
            int j = 0;
            foreach (SkillRule rule in skills)
            {
                // Keys use the rule's position, so removing a rule clears numbers.
                string key = "skill" + j++;
                List<string> selected = SkillBonuses.Selected(rule).ToList();
                string names = string.Join(", ", selected.Select(SkillName));
                GUILayout.BeginVertical(GUI.skin.box);
                GUILayout.BeginHorizontal();
                // The enable box toggles at once rather than being queued.
                if (GUILayout.Button(rule.Enabled ? "✓" : "", rule.Enabled ? MenuSkin.CheckOn : MenuSkin.Check, GUILayout.Width(26f), GUILayout.Height(26f))) rule.Enabled = !rule.Enabled;
                if (GUILayout.Button(new GUIContent((SkillBonuses.Stats.TryGetValue(rule.Stat, out string stat) ? Lang.L(stat) : rule.Stat) + " · " + selected.Count() + Lang.L(" навыков"), names),
                    selectedSkill == rule ? MenuSkin.Selected : GUI.skin.button)) selectedSkill = selectedSkill == rule ? null : rule;
                if (GUILayout.Button("×", GUILayout.Width(28f))) Queue(delegate { skills.Remove(rule); numbers.Clear(); selectedSkill = null; });
                GUILayout.EndHorizontal();
                if (selectedSkill == rule)
                {
                    // Skill tiles are 60 units wide, so 790 units hold 13 per row, with a final +
                    // cell after them.
                    int cells = Math.Max(1, (int)(contentWidth / 60f));
                    string[] ids = selected.ToArray();
                    for (int offset = 0; offset <= ids.Length; offset += cells)
                    {
                        GUILayout.BeginHorizontal();
                        for (int index = offset; index < Math.Min(ids.Length + 1, offset + cells); index++)
                    {
                        if (index == ids.Length)
                        {
                            if (GUILayout.Button(new GUIContent("+", Lang.L("Выбрать несколько навыков")), MenuSkin.Cell, GUILayout.Width(46f), GUILayout.Height(46f))) PickSkills(rule);
                            continue;
                        }
                        string id = ids[index]; SkillChoice info = SkillInfo(id) ?? new SkillChoice { Id = id, Name = SkillName(id), Description = Lang.L("Навык из сохранённого правила.") };
                        GUILayout.BeginVertical(GUILayout.Width(46f));
                        if (SkillTile(info, true)) PickSkills(rule);
                        // Removal materializes the rule's explicit list first, then removes that
                        // exact id string.
                        if (GUILayout.Button("×", GUILayout.Width(46f), GUILayout.Height(20f))) Queue(delegate { if (rule.Skills == null) rule.Skills = SkillBonuses.Selected(rule).ToList(); rule.Skills.Remove(id); });
                        GUILayout.EndVertical();
                    }
                        GUILayout.EndHorizontal();
                    }
                    GUILayout.BeginHorizontal();
                    if (GUILayout.Button(SkillBonuses.StatLabel(rule.Stat))) Pick("Stat", delegate (string id) { rule.Stat = id; });
                    if (GUILayout.Button(AggregationName(rule.Aggregation), GUILayout.Width(175f))) Pick("Enum:" + typeof(SkillAggregation).AssemblyQualifiedName, delegate (string id) { rule.Aggregation = (SkillAggregation)Enum.Parse(typeof(SkillAggregation), id); });
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal(); rule.Mode = (BonusMode)GUILayout.SelectionGrid((int)rule.Mode, new[] { Lang.L("Число"), Lang.L("Процент") }, 2, GUILayout.Width(170f));
                    rule.PerLevel = CompactNumber(key + "per", rule.PerLevel, Lang.L("За уровень"));
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal(); rule.MaxBonus = CompactNumber(key + "cap", rule.MaxBonus, Lang.L("Предел (0 — нет)"));
                    GUILayout.EndHorizontal();
                    if (ids.Length == 0) GUILayout.Label(Lang.L("Добавьте хотя бы один навык через +."), MenuSkin.Hint);
                }
                else GUILayout.Label(string.Join(", ", selected.Take(3).Select(SkillName)) + (selected.Count() > 3 ? Lang.L(" и ещё ") + (selected.Count() - 3) : "") + " · " + rule.PerLevel.ToString("0.###") + (rule.Mode == BonusMode.Percent ? "%" : "") + Lang.L(" за уровень"), MenuSkin.Hint);
                GUILayout.EndVertical();
            }
            if (GUILayout.Button(Lang.L("+ Добавить свойство навыков"))) Queue(delegate { SkillRule rule = new SkillRule(); skills.Add(rule); selectedSkill = rule; });
            GUI.enabled = true;
        }

        static void DrawSkillPicker()
        {
            if (skillCatalog.Count == 0) LoadSkillCatalog();
            // Group mode needs a rule to edit; otherwise a click makes a single choice.
            bool choosingGroup = pickerKind == "SkillGroup" && groupedSkill != null;
            if (choosingGroup) GUILayout.Label(Lang.L("Нажимайте иконки, чтобы выбрать несколько навыков. Золотая рамка — выбран. Вернитесь к правилу и сохраните изменения."), MenuSkin.Hint);
            SkillChoice[] visible = skillCatalog.Where(delegate (SkillChoice s) { return pickerSearch.Length == 0 || (s.Name + " " + s.Description).IndexOf(pickerSearch, StringComparison.OrdinalIgnoreCase) >= 0; }).ToArray();
            int cells = Math.Max(1, (int)(contentWidth / 62f));
            for (int offset = 0; offset < visible.Length; offset += cells)
            {
                GUILayout.BeginHorizontal();
                foreach (SkillChoice item in visible.Skip(offset).Take(cells))
                {
                    // Selection compares parsed skill types, so enum-named and numeric ids of the
                    // same skill agree.
                    bool selected = choosingGroup && SkillBonuses.Selected(groupedSkill).Any(delegate (string id) { return SkillBonuses.Parse(id) == SkillBonuses.Parse(item.Id); });
                    if (SkillTile(item, selected, 54f)) { if (choosingGroup) Queue(delegate
                    {
                        if (groupedSkill.Skills == null) groupedSkill.Skills = SkillBonuses.Selected(groupedSkill).ToList();
                        // Deselecting removes every id of that skill type; selecting adds the
                        // catalog id.
                        if (selected) groupedSkill.Skills.RemoveAll(delegate (string id) { return SkillBonuses.Parse(id) == SkillBonuses.Parse(item.Id); });
                        else groupedSkill.Skills.Add(item.Id);
                    }); else Choose(item.Id); }
                }
                GUILayout.EndHorizontal();
            }
        }

        static void DrawSkillTooltip(float width, float height)
        {
            if (skillHover.Length == 0) return;
            float tipWidth = Math.Min(360f, width - 24f);
            GUIStyle text = new GUIStyle(GUI.skin.label) { wordWrap = true };
            // Tooltip height fits the wrapped text plus padding, capped by the window height.
            float tipHeight = Math.Min(height - 24f, text.CalcHeight(new GUIContent(skillHover), tipWidth - 20f) + 20f);
            Vector2 p = Event.current.mousePosition;
            // Keeps the tooltip inside the window: in a 1500x880 window, a 360x100 tooltip near
            // the mouse at (1400, 800) moves to (1128, 768).
            Rect rect = new Rect(Mathf.Clamp(p.x + 16f, 12f, width - tipWidth - 12f), Mathf.Clamp(p.y + 20f, 12f, height - tipHeight - 12f), tipWidth, tipHeight);
            GUI.Box(rect, "", MenuSkin.Panel);
            GUI.Label(new Rect(rect.x + 10f, rect.y + 8f, tipWidth - 20f, tipHeight - 16f), skillHover, text);
        }

        static bool VisualKind(string kind)
        {
            // These kinds use the tile catalog with category filters and pages; the others use
            // plain lists.
            return new[] { "Item", "Equipment", "Creature", "TameCreature", "BossCreature", "Ore", "Plant", "PlantTarget", "WildPlant" }.Contains(kind);
        }

        /// <summary>
        /// Without the game's localization, text is returned raw, with null turned into an empty
        /// string.
        /// </summary>
        static string Local(string text) { return Localization.instance == null ? text ?? "" : Lang.Game(text); }

        static string ItemName(string id)
        {
            // Looks in the item database first, then in the scene prefabs, so placeable pieces
            // resolve too.
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(id) ?? ZNetScene.instance?.GetPrefab(id);
            ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null; Piece piece = prefab ? prefab.GetComponent<Piece>() : null;
            // An empty id asks the user to choose; an id with no matching item or piece is
            // reported as unavailable.
            return item ? Local(item.m_itemData.m_shared.m_name) : piece ? Local(piece.m_name) : string.IsNullOrEmpty(id) ? Lang.L("Выберите предмет") : Lang.L("Недоступный предмет");
        }

        static Sprite ItemSprite(string id)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(id) ?? ZNetScene.instance?.GetPrefab(id);
            if (!prefab) return null;
            ItemDrop item = prefab.GetComponent<ItemDrop>();
            // Items use their item icon, and pieces their piece icon.
            return item?.m_itemData.GetIcon() ?? prefab.GetComponent<Piece>()?.m_icon;
        }

        static void BuildCatalog()
        {
            // Each new picker starts on the All group, page one, with detailed types off.
            ItemCategories.Refresh(); catalogGroup = "All"; catalogPage = 0; detailedCatalog = false; catalog.Clear();
            if (!VisualKind(pickerKind)) return;

            if (pickerKind == "Creature" || pickerKind == "TameCreature" || pickerKind == "BossCreature")
            {
                foreach (GameObject go in CatalogBridge.Creatures())
                {
                    Character c = go ? go.GetComponent<Character>() : null;
                    // Players are never offered; tame and boss pickers keep only creatures with
                    // Tameable or the boss flag.
                    if (!c || c is Player) continue;
                    if (pickerKind == "TameCreature" && !go.GetComponent<Tameable>()) continue;
                    if (pickerKind == "BossCreature" && !c.m_boss) continue;
                    catalog.Add(new MenuEntry { Id = go.name, Name = Local(c.m_name), Prefab = go, Creature = true, Group = c.m_boss ? "Bosses" : "Creatures", Type = go.GetComponent<Tameable>() ? "Tameable" : "Wild" });
                }
            }
            else if (pickerKind == "Ore")
            {
                BuildOres(); return;
            }
            else if (pickerKind == "Plant" || pickerKind == "Ore")
            {
                if (ZNetScene.instance) foreach (GameObject go in ZNetScene.instance.m_prefabs)
                    {
                        // For plants, a prefab qualifies with a Plant component or when its name
                        // is in the wild plant list.
                        if (!go || (pickerKind == "Plant" ? !go.GetComponent<Plant>() && !System.Linq.Enumerable.Contains(PlantCatalog.Wild, go.name) : !go.GetComponent<MineRock>() && !go.GetComponent<MineRock5>())) continue;
                        Piece p = go.GetComponent<Piece>(); Sprite iconSprite = p ? p.m_icon : null; string name = p ? Local(p.m_name) : "";
                        if (pickerKind == "Ore") { ItemDrop drop = OreDrop(go); if (drop) { iconSprite = drop.m_itemData.GetIcon(); name = Local(drop.m_itemData.m_shared.m_name) + Lang.L(" — залежь"); } }
                        // Entries without a piece name are named from the prefab name.
                        if (string.IsNullOrEmpty(name)) name = ObjectNames(go.name);
                        catalog.Add(new MenuEntry { Id = go.name, Name = name, Prefab = go, Icon = iconSprite, Group = pickerKind });
                    }
            }
            else if (pickerKind == "PlantTarget")
            {
                // Trees are grouped apart from everything else.
                foreach (GameObject go in CustomPlants.Choices()) catalog.Add(new MenuEntry { Id = go.name, Name = CustomPlants.Name(go), Prefab = go, Model = true, Group = go.GetComponent<TreeBase>() ? "Tree" : "Bush" });
            }
            else if (pickerKind == "WildPlant")
            {
                foreach (GameObject go in CustomPlants.WildChoices())
                {
                    Pickable wild = go.GetComponent<Pickable>();
                    // Wild plants are named after their drop and grouped by whether they regrow.
                    ItemDrop item = wild.m_itemPrefab.GetComponent<ItemDrop>(); catalog.Add(new MenuEntry { Id = go.name, Name = item ? Local(item.m_itemData.m_shared.m_name) : CustomPlants.Short(go.name), Prefab = go, Icon = item ? item.m_itemData.GetIcon() : null, Group = CustomPlants.Regrows(wild) ? "Plant" : "Resource" });
                }
            }
            else foreach (GameObject go in CatalogBridge.Items())
                {
                    ItemDrop item = go ? go.GetComponent<ItemDrop>() : null; if (!item) continue; string type = item.m_itemData.m_shared.m_itemType.ToString();
                catalog.Add(new MenuEntry { Id = go.name, Name = Local(item.m_itemData.m_shared.m_name), Icon = item.m_itemData.GetIcon(), Prefab = go, Type = type, Group = ItemCategories.Category(item) });
                }
            // Duplicate ids keep their first entry, and the list is sorted by name ignoring case
            // in the current culture.
            catalog = catalog.GroupBy(delegate (MenuEntry e) { return e.Id; }).Select(delegate (IGrouping<string, MenuEntry> g) { return g.First(); }).OrderBy(delegate (MenuEntry e) { return e.Name; }, StringComparer.CurrentCultureIgnoreCase).ToList();
            // Plant pickers append a short id to names shared by several entries, so they can be
            // told apart.
            if (pickerKind == "PlantTarget" || pickerKind == "WildPlant") foreach (IGrouping<string, MenuEntry> duplicate in catalog.GroupBy(delegate (MenuEntry e) { return e.Name; }).Where(delegate (IGrouping<string, MenuEntry> g) { return g.Count() > 1; }).ToList()) foreach (MenuEntry item in duplicate) item.Name += " (" + CustomPlants.Short(item.Id) + ")";
        }

        /// <summary>
        /// Strips the sapling_ and MineRock_ prefixes and turns underscores into spaces:
        /// "sapling_foo_bar" becomes "foo bar".
        /// </summary>
        static string ObjectNames(string id) { return (id ?? "").Replace("sapling_", "").Replace("MineRock_", "").Replace("_", " "); }
        static string GroupName(string id)
        {
            switch (id)
            {
                case "All": return Lang.L("Все");
                case "Bosses": return Lang.L("Боссы");
                case "Creatures": return Lang.L("Существа");
                case "Tameable": return Lang.L("Приручаемые");
                case "Wild": return Lang.L("Дикие");
                case "Ore": return Lang.L("Залежи");
                case "Plant": return Lang.L("Растения");
                case "Resource": return Lang.L("Ресурсы");
                case "Tree": return Lang.L("Деревья");
                case "Bush": return Lang.L("Кусты и прочее");
                // Any other id is treated as a crafting category.
                default: return CraftCategories.Name(id);
            }
        }
        /// <summary>
        /// All matches everything; the Tameable group also matches entries typed Tameable, and
        /// "Type:" groups match on the game item type after the prefix.
        /// </summary>
        static bool CatalogMatch(MenuEntry row, string group) { return group == "All" || row.Group == group || (group == "Tameable" && row.Type == group) || (group.StartsWith("Type:", StringComparison.Ordinal) && row.Type == group.Substring(5)); }

        static void DrawVisualPicker()
        {
            // The equipment picker offers the any-pickaxe pseudo-id as an extra button.
            if (pickerKind == "Equipment" && GUILayout.Button(Lang.L("Любая кирка — ограничить по качеству или классу"))) Choose("@ANY_PICKAXE");
            List<MenuEntry> available = catalog.Where(delegate (MenuEntry e) { return pickerSearch.Length == 0 || (e.Name + " " + e.Id).IndexOf(pickerSearch, StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
            // Group buttons cover the search results only, plus Tameable when any creature in them
            // can be tamed.
            List<string> groups = new List<string> { "All" }; groups.AddRange(available.Select(delegate (MenuEntry e) { return e.Group; }).Distinct());
            if (available.Any(delegate (MenuEntry e) { return e.Creature && e.Type == "Tameable"; })) groups.Add("Tameable");
            if (pickerKind == "Item" || pickerKind == "Equipment")
            {
                bool detailed = Check(detailedCatalog, Lang.L("Все игровые типы: шлемы, нагрудники, луки и другие"));
                // Turning the detailed types on or off returns to All and page one.
                if (detailed != detailedCatalog) { detailedCatalog = detailed; catalogGroup = "All"; catalogPage = 0; }
                if (detailedCatalog) groups.AddRange(available.Select(delegate (MenuEntry e) { return "Type:" + e.Type; }).Distinct());
            }
            int cells = Math.Max(1, (int)(contentWidth / 175f));
            for (int offset = 0; offset < groups.Count; offset += cells)
            { GUILayout.BeginHorizontal(); foreach (string group in groups.Skip(offset).Take(cells)) { int count = available.Count(delegate (MenuEntry e) { return CatalogMatch(e, group); }); if (GUILayout.Button(GroupName(group) + " (" + count + ")", catalogGroup == group ? MenuSkin.Selected : GUI.skin.button, GUILayout.Width(contentWidth / cells - 7f))) Queue(delegate { catalogGroup = group; catalogPage = 0; pickerScroll = Vector2.zero; }); } GUILayout.EndHorizontal(); }
            List<MenuEntry> shown = available.Where(delegate (MenuEntry e) { return CatalogMatch(e, catalogGroup); }).ToList();
            // Pages round up: 150 tiles make (150 + 71) / 72 = 3 pages, and none still make one.
            // The page is clamped after a filter shrinks the list.
            int pages = Math.Max(1, (shown.Count + PageSize - 1) / PageSize); catalogPage = Math.Min(catalogPage, pages - 1);
            GUILayout.BeginHorizontal();
            GUI.enabled = catalogPage > 0;
            if (GUILayout.Button(Lang.L("◀ Предыдущая"), GUILayout.Width(170f))) Queue(delegate { catalogPage--; pickerScroll = Vector2.zero; });
            GUI.enabled = true;
            GUILayout.Label(Lang.L("Страница ") + (catalogPage + 1) + " / " + pages + Lang.L(" · найдено ") + shown.Count);
            GUI.enabled = catalogPage + 1 < pages;
            if (GUILayout.Button(Lang.L("Следующая ▶"), GUILayout.Width(170f))) Queue(delegate { catalogPage++; pickerScroll = Vector2.zero; });
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            pickerScroll = GUILayout.BeginScrollView(pickerScroll);
            const float TILE = 90f, GAP = 8f;
            // Tiles per row come from the content width: 1446 units over 98 gives 14.
            int columns = Math.Max(1, (int)(contentWidth / (TILE + GAP)));
            List<MenuEntry> page = shown.Skip(catalogPage * PageSize).Take(PageSize).ToList();
            for (int offset = 0; offset < page.Count; offset += columns)
            {
                GUILayout.BeginHorizontal();
                foreach (MenuEntry entry in page.Skip(offset).Take(columns))
                {
                    // Creatures and model-only prefabs use rendered pictures; items use their
                    // icon.
                    Sprite image = entry.Creature ? CatalogBridge.CreatureIcon(entry.Prefab) : entry.Model ? RaidPictures.Get(entry.Prefab) : entry.Icon;
                    if (Cell(entry.Name, image, Marked(entry.Id), TILE, 100f, entry.Creature || entry.Model ? "…" : "?")) Choose(entry.Id);
                }
                GUILayout.EndHorizontal();
            }
            if (page.Count == 0) GUILayout.Label(Lang.L("Нет подходящих объектов. Измените поиск или категорию."), MenuSkin.Hint);
            GUILayout.EndScrollView();
        }

        static void PickMany(string kind, Action<string[]> chosen, IEnumerable<string> current = null)
        {
            // Pick is given a no-op callback only so the picker opens; the choices go to
            // selectMany.
            Pick(kind, delegate { });
            // Ids given in current start selected, de-duplicated ignoring case.
            multiOrder = (current ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            multi = new HashSet<string>(multiOrder, StringComparer.OrdinalIgnoreCase);
            selectMany = chosen;
        }

        internal static List<string> Toggle(List<string> order, string id)
        {
            // Removes the id ignoring case and appends it only when nothing was removed: with [A,
            // b], toggling B gives [A] and toggling c gives [A, b, c].
            List<string> left = order.Where(delegate (string x) { return !string.Equals(x, id, StringComparison.OrdinalIgnoreCase); }).ToList();
            if (left.Count == order.Count) left.Add(id);
            return left;
        }

        /// <summary>
        /// Always false outside multi-pick mode.
        /// </summary>
        static bool Marked(string id) { return multi != null && multi.Contains(id); }

        /// <summary>
        /// The queued action clears every picker field before calling the callback with the ids in
        /// pick order, so the callback can open another picker.
        /// </summary>
        static void FinishMany() { Queue(delegate { Action<string[]> done = selectMany; string[] ids = (multiOrder ?? new List<string>()).ToArray(); multi = null; multiOrder = null; selectMany = null; select = null; catalog.Clear(); if (done != null) done(ids); }); }

        static void DrawManyHeader()
        {
            if (multi == null) return;
            GUILayout.BeginHorizontal(); GUILayout.Label(Lang.L("Можно выбрать несколько. Выбрано: ") + multi.Count, MenuSkin.Heading);
            if (GUILayout.Button(Lang.L("Готово (") + multi.Count + ")", MenuSkin.Selected, GUILayout.Width(170f), GUILayout.Height(34f))) FinishMany();
            // Clears the selection but stays in the picker.
            if (GUILayout.Button(Lang.L("Снять всё"), GUILayout.Width(130f), GUILayout.Height(34f))) { multiOrder.Clear(); multi.Clear(); }
            GUILayout.EndHorizontal();
        }

        static void Choose(string id)
        {
            // In multi mode a click toggles the id and rebuilds the lookup set.
            if (multi != null) { multiOrder = Toggle(multiOrder, id); multi = new HashSet<string>(multiOrder, StringComparer.OrdinalIgnoreCase); return; }
            // A single choice closes the picker in a queued action, which then runs the stored
            // callback.
            Queue(delegate { Action<string> done = select; select = null; catalog.Clear(); if (done != null) done(id); });
        }
        static void Sprite(Rect rect, Sprite sprite)
        {
            // Draws only the sprite's area of its texture, keeping its aspect ratio: a 64x32
            // sprite in a 90x60 rectangle is drawn 90x45 and centred.
            if (!sprite) return; Rect s = sprite.textureRect; float aspect = s.width / s.height;
            float w = Math.Min(rect.width, rect.height * aspect), h = w / aspect;
            GUI.DrawTextureWithTexCoords(new Rect(rect.center.x - w / 2, rect.center.y - h / 2, w, h), sprite.texture, new Rect(s.x / sprite.texture.width, s.y / sprite.texture.height, s.width / sprite.texture.width, s.height / sprite.texture.height));
        }

        static bool Cell(string label, Sprite sprite, bool selected = false, float width = 90f, float height = 100f, string fallback = "+")
        {
            Rect rect = GUILayoutUtility.GetRect(width, height, GUILayout.Width(width), GUILayout.Height(height));
            bool clicked = GUI.Button(rect, new GUIContent("", label), selected ? MenuSkin.CellOn : MenuSkin.Cell);
            // The image area leaves room for the two-line caption below; a 90x100 cell gets a
            // 74x62 image.
            Rect image = new Rect(rect.x + 8, rect.y + 6, rect.width - 16, rect.height - 38);
            if (sprite) Sprite(image, sprite);
            else GUI.Label(image, fallback, new GUIStyle(MenuSkin.Title) { alignment = TextAnchor.MiddleCenter });
            GUI.Label(new Rect(rect.x + 3, rect.yMax - 32, rect.width - 6, 30), label, MenuSkin.CellText);
            // The label becomes the status-line hover text.
            if (rect.Contains(Event.current.mousePosition)) hoverName = label;
            return clicked;
        }

        static void ItemCell(string id, Action click)
        {
            GUILayout.BeginHorizontal(); if (Cell(string.IsNullOrEmpty(id) ? Lang.L("Выбрать") : ItemName(id), ItemSprite(id), false, 80f, 86f, "+")) click();
            GUILayout.BeginVertical(); GUILayout.Label(string.IsNullOrEmpty(id) ? Lang.L("Нажмите ячейку +") : ItemName(id), MenuSkin.Heading);
            GUILayout.Label(Lang.L("Нажмите ячейку, чтобы выбрать или заменить предмет."), MenuSkin.Hint); GUILayout.EndVertical(); GUILayout.EndHorizontal();
        }

        static bool Check(bool value, string label)
        {
            GUILayout.BeginHorizontal(); bool clicked = GUILayout.Button(value ? "✓" : "", value ? MenuSkin.CheckOn : MenuSkin.Check, GUILayout.Width(24f), GUILayout.Height(24f));
            Rect rect = GUILayoutUtility.GetRect(new GUIContent(label), GUI.skin.label, GUILayout.ExpandWidth(true), GUILayout.MinHeight(26f));
            // A left mouse-up on the label also toggles, but only while GUI is enabled; the event
            // is consumed so no other control reacts to it.
            GUI.Label(rect, label); if (GUI.enabled && Event.current.type == EventType.MouseUp && rect.Contains(Event.current.mousePosition) && Event.current.button == 0) { clicked = true; Event.current.Use(); }
            GUILayout.EndHorizontal(); return clicked ? !value : value;
        }

        /// <summary>
        /// Splits on commas, semicolons and newlines, trims, drops blanks and keeps the first of
        /// names that differ only in case: "Wood; wood,\nStone" gives Wood and Stone.
        /// </summary>
        static string[] Csv(string value) { return value.Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(delegate (string x) { return x.Trim(); }).Where(delegate (string x) { return x.Length > 0; }).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
        /// <summary>
        /// Settings matched here are drawn as item cells instead of text.
        /// </summary>
        static bool ConfigList(string id) { return id.EndsWith(".ExcludedPrefabs", StringComparison.Ordinal) || id == "VeinMining.OrePrefabs" || id == "Raids.DisabledEvents" || id.EndsWith("AllowList", StringComparison.Ordinal) || id.EndsWith("DenyList", StringComparison.Ordinal) || id.EndsWith(".AllowedPrefabs", StringComparison.Ordinal) || id.EndsWith(".ProtectedFuelPrefabs", StringComparison.Ordinal) || id == "CustomPlants.Saplings" || id == "CustomPlants.WildPlants"; }

        static void DrawConfigList(string id, string value)
        {
            // The setting's id decides which picker fills it; anything not matched picks items.
            string type = id == "CustomPlants.Saplings" ? "PlantTarget" : id == "CustomPlants.WildPlants" ? "WildPlant" : id == "Raids.DisabledEvents" ? "RaidTemplate" : id.StartsWith("VeinMining.", StringComparison.Ordinal) ? "Ore" : id.StartsWith("TeleportAnything.Creature", StringComparison.Ordinal) ? "Creature" : "Item";
            string[] items = Csv(value);
            GUILayout.Label(MenuLabels.Field(Settings.Entries[id].Definition.Key), MenuSkin.Heading);
            GUILayout.Label(Lang.L("Нажмите + для выбора. Нажмите заполненную ячейку для замены; × убирает из списка."), MenuSkin.Hint);
            int columns = Math.Max(1, (int)(contentWidth / 110f));
            for (int offset = 0; offset <= items.Length; offset += columns)
            {
                GUILayout.BeginHorizontal();
                for (int index = offset; index < Math.Min(items.Length + 1, offset + columns); index++)
                {
                    if (index == items.Length)
                    {
                        // The add cell opens a multi-pick with the current list preselected, and
                        // the result replaces the whole list.
                        if (Cell(Lang.L("Добавить"), null, false, 94f, 100f, "+")) PickMany(type, delegate (string[] chosen) { edit[id] = string.Join(",", chosen); }, Csv(edit[id]));
                        continue;
                    }
                    string item = items[index]; string label = type == "PlantTarget" || type == "WildPlant" ? PlantLabel(item) : type == "RaidTemplate" ? RaidName(item) : type == "Ore" ? OreName(item) : type == "Creature" ? Local(ZNetScene.instance?.GetPrefab(item)?.GetComponent<Character>()?.m_name ?? item) : ItemName(item);
                    GUILayout.BeginVertical(GUILayout.Width(94f));
                    Sprite icon = type == "RaidTemplate" ? null : type == "PlantTarget" || type == "WildPlant" ? PlantSprite(item) : type == "Ore" ? OreSprite(item) : ItemSprite(item);
                    if (Cell(label, icon, false, 94f, 100f, "?"))
                        Pick(type, delegate (string chosen) { edit[id] = string.Join(",", Csv(edit[id]).Select(delegate (string x) { return x == item ? chosen : x; }).Distinct(StringComparer.OrdinalIgnoreCase)); });
                    // Removal is queued and rebuilds the list from the current text, not from the
                    // array drawn this frame.
                    if (GUILayout.Button(Lang.L("× Убрать"), GUILayout.Width(94f))) Queue(delegate { edit[id] = string.Join(",", Csv(edit[id]).Where(delegate (string x) { return x != item; })); });
                    GUILayout.EndVertical();
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Drop ids counted as plain stone, compared ignoring case.
        /// </summary>
        static readonly HashSet<string> plainStone = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Stone", "Flint", "Grausten" };
        /// <summary>
        /// One minable rock prefab with the ids and names of the items its drop table yields.
        /// </summary>
        internal sealed class OreSource { internal string Id, Name; internal string[] DropIds, DropNames; internal GameObject Prefab; internal Sprite Icon; }
        /// <summary>
        /// Rock prefabs that drop the same items, shown as one row; Stone marks kinds whose drops
        /// are all plain stone.
        /// </summary>
        internal sealed class OreKind { internal string Name, Drops; internal GameObject Prefab; internal bool Stone; internal Sprite Icon; internal readonly List<string> Ids = new List<string>(); }
        static List<OreKind> oreKinds = new List<OreKind>();
        static bool stoneOpen;

        static void BuildOres()
        {
            List<OreSource> sources = new List<OreSource>();
            if (ZNetScene.instance)
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    if (!go) continue;
                    MineRock rock = go.GetComponent<MineRock>(); MineRock5 rock5 = go.GetComponent<MineRock5>();
                    if (!rock && !rock5) continue;
                    // Uses whichever rock component is present; a missing drop table counts as no
                    // drops.
                    List<DropTable.DropData> rows = (rock ? rock.m_dropItems : rock5.m_dropItems)?.m_drops ?? new List<DropTable.DropData>();
                    List<ItemDrop> drops = rows.Select(delegate (DropTable.DropData d) { return d.m_item ? d.m_item.GetComponent<ItemDrop>() : null; })
                        .Where(delegate (ItemDrop i) { return i; }).ToList();
                    string raw = rock ? rock.m_name : rock5.m_name;
                    string name = string.IsNullOrEmpty(raw) ? "" : Local(raw);
                    // A rock whose name is empty or starts with a bracket takes its first drop's
                    // name, or the prefab name when it drops nothing.
                    if (name.Length == 0 || name.StartsWith("[", StringComparison.Ordinal)) name = drops.Count > 0 ? Local(drops[0].m_itemData.m_shared.m_name) : ObjectNames(go.name);
                    sources.Add(new OreSource { Id = go.name, Name = name, DropIds = drops.Select(delegate (ItemDrop i) { return i.name; }).ToArray(), DropNames = drops.Select(delegate (ItemDrop i) { return Local(i.m_itemData.m_shared.m_name); }).ToArray(), Prefab = go, Icon = drops.Count > 0 ? drops[0].m_itemData.GetIcon() : null });
                }
            oreKinds = GroupOres(sources);
            stoneOpen = false;
        }

        /// <summary>
        /// Sources that drop the same items are one kind, listed by name. A kind whose drops are
        /// all plain stone folds under the stone row.
        /// </summary>
        static List<OreKind> GroupOres(List<OreSource> sources)
        {
            List<OreKind> kinds = new List<OreKind>();
            // The grouping key is the lowercase, de-duplicated, sorted drop ids joined by a bar:
            // drops Stone and CopperOre give "copperore|stone". Rocks with no drops share the
            // empty key.
            foreach (IGrouping<string, OreSource> same in sources.GroupBy(delegate (OreSource s) { return string.Join("|", s.DropIds.Select(delegate (string d) { return d.ToLowerInvariant(); }).Distinct().OrderBy(delegate (string d) { return d; }, StringComparer.Ordinal)); }))
            {
                OreSource first = same.First();
                // The first source supplies name, prefab and icon, and drop names from all sources
                // are merged. A kind with no drops also counts as stone, since All is true for an
                // empty list.
                OreKind kind = new OreKind { Name = first.Name, Drops = string.Join(", ", same.SelectMany(delegate (OreSource s) { return s.DropNames; }).Distinct()), Prefab = first.Prefab, Icon = first.Icon, Stone = first.DropIds.All(plainStone.Contains) };
                kind.Ids.AddRange(same.Select(delegate (OreSource s) { return s.Id; }));
                kinds.Add(kind);
            }
            return kinds.OrderBy(delegate (OreKind k) { return k.Name; }, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// A kind counts as chosen only when all its prefab ids are selected.
        /// </summary>
        static bool KindOn(OreKind k) => multi != null && k.Ids.All(delegate (string id) { return multi.Contains(id, StringComparer.OrdinalIgnoreCase); });

        /// <summary>
        /// In single mode the kind's first id is chosen. In multi mode its ids are removed and,
        /// unless it was fully selected, added back at the end, so a partly selected kind becomes
        /// fully selected.
        /// </summary>
        static void ChooseKind(OreKind k) { if (multi == null) Choose(k.Ids[0]); else { bool on = KindOn(k); List<string> order = multiOrder.Where(delegate (string x) { return !k.Ids.Contains(x, StringComparer.OrdinalIgnoreCase); }).ToList(); if (!on) order.AddRange(k.Ids); multiOrder = order; multi = new HashSet<string>(multiOrder, StringComparer.OrdinalIgnoreCase); } }

        static void DrawOrePicker()
        {
            // Search covers the kind's name, drops and prefab ids.
            List<OreKind> shown = oreKinds.Where(delegate (OreKind k) { return pickerSearch.Length == 0 || (k.Name + " " + k.Drops + " " + string.Join(" ", k.Ids)).IndexOf(pickerSearch, StringComparison.OrdinalIgnoreCase) >= 0; }).ToList();
            List<OreKind> stone = shown.Where(delegate (OreKind k) { return k.Stone; }).ToList();
            pickerScroll = GUILayout.BeginScrollView(pickerScroll);
            foreach (OreKind kind in shown.Where(delegate (OreKind k) { return !k.Stone; })) OreRow(kind);
            if (stone.Count > 0)
            {
                if (GUILayout.Button((stoneOpen ? "▼ " : "▶ ") + Lang.L("Обычный камень без руды") + " (" + stone.Count + Lang.L(" видов, вариантов: ") + stone.Sum(delegate (OreKind k) { return k.Ids.Count; }) + ")", GUILayout.Height(34f)))
                    Queue(delegate { stoneOpen = !stoneOpen; });
                // Stone kinds stay folded unless opened or a search is active.
                if (stoneOpen || pickerSearch.Length > 0) foreach (OreKind k in stone) OreRow(k);
            }
            if (shown.Count == 0) GUILayout.Label(Lang.L("Нет подходящих объектов. Измените поиск или категорию."), MenuSkin.Hint);
            GUILayout.EndScrollView();
        }

        static void OreRow(OreKind k)
        {
            bool on = KindOn(k);
            GUILayout.BeginHorizontal();
            Rect cell = GUILayoutUtility.GetRect(76f, 76f, GUILayout.Width(76f), GUILayout.Height(76f));
            if (GUI.Button(cell, GUIContent.none, on ? MenuSkin.CellOn : MenuSkin.Cell)) ChooseKind(k);
            // A rendered picture of the rock is preferred, and the drop icon is the fallback.
            Sprite image = k.Prefab ? RaidPictures.Get(k.Prefab) : null; if (!image) image = k.Icon;
            if (image) Sprite(new Rect(cell.x + 4f, cell.y + 4f, cell.width - 8f, cell.height - 8f), image);
            GUILayout.BeginVertical();
            GUILayout.Label(k.Name + (k.Ids.Count > 1 ? Lang.L(" · вариантов: ") + k.Ids.Count : ""), MenuSkin.Heading);
            GUILayout.Label(k.Drops.Length > 0 ? Lang.L("Добыча: ") + k.Drops : Lang.L("Ничего не выпадает"), MenuSkin.Hint);
            GUILayout.EndVertical();
            if (GUILayout.Button(on ? Lang.L("✓ Выбрано") : Lang.L("Выбрать"), on ? MenuSkin.Selected : GUI.skin.button, GUILayout.Width(130f), GUILayout.Height(34f))) ChooseKind(k);
            GUILayout.EndHorizontal();
        }

        static ItemDrop OreDrop(GameObject obj)
        {
            if (!obj) return null;
            // Uses whichever rock component carries a drop table and returns the first entry whose
            // item has an ItemDrop.
            DropTable table = obj.GetComponent<MineRock>()?.m_dropItems ?? obj.GetComponent<MineRock5>()?.m_dropItems;
            if (table == null) return null;
            foreach (DropTable.DropData data in table.m_drops)
            {
                ItemDrop drop = data.m_item ? data.m_item.GetComponent<ItemDrop>() : null;
                if (drop) return drop;
            }
            return null;
        }
        /// <summary>
        /// Ore is named after its first drop; otherwise the prefab name is tidied.
        /// </summary>
        static string OreName(string id) { ItemDrop drop = OreDrop(ZNetScene.instance?.GetPrefab(id)); return drop ? Local(drop.m_itemData.m_shared.m_name) + Lang.L(" — залежь") : ObjectNames(id); }
        static Sprite OreSprite(string id) { ItemDrop drop = OreDrop(ZNetScene.instance?.GetPrefab(id)); return drop?.m_itemData.GetIcon(); }
        // Raid names are stored as their RandomEvent ID.
        static string RaidName(string id)
        {
            RandomEvent random = RandEventSystem.instance?.m_events.FirstOrDefault(delegate (RandomEvent e) { return e.m_name == id; });
            // An id with no matching event, including any when no event system is loaded, is
            // labelled as a custom raid.
            return random != null ? Local(random.m_startMessage) : Lang.L("Пользовательский рейд");
        }

        static string WorldKeyName(string key)
        {
            switch (key)
            {
                case "defeated_eikthyr": return Lang.L("Эйктюр побеждён");
                case "defeated_gdking": return Lang.L("Древний побеждён");
                case "defeated_bonemass": return Lang.L("Масса Костей побеждена");
                case "defeated_dragon": return Lang.L("Моудер побеждена");
                case "defeated_goblinking": return Lang.L("Яглут побеждён");
                case "defeated_queen": return Lang.L("Королева побеждена");
                case "defeated_fader": return Lang.L("Фейдер побеждён");
                // Keys without a case are shown as tidied text.
                default: return ObjectNames(key);
            }
        }
    }
    /// <summary>
    /// Where the section list is drawn: a left column or a top bar of groups.
    /// </summary>
    internal enum MenuLayout { Left, Top }
}
