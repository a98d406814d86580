/*
 * Widens the local player's inventory grid from 8 up to 12 columns and keeps the interface and
 * related data in step with the chosen width. Tick runs at most four times a second. It reads
 * Columns, sets the inventory width through Apply and Fit, shifts and widens the inventory panel
 * through Layout, registers the extra hotbar buttons and hooks another plugin's equipment panel.
 * Reset undoes both the width and the layout. Nested helpers handle container panels wider than
 * their view, that plugin's slot cells below the grid, parking of items past column 8, grave
 * widths, and hotbar key names and binding paths.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace AlraRen
{
    internal static class Wide
    {
        /// <summary>
        /// Column count of the unmodified grid. It is the lower bound of Columns and the base from
        /// which every extra width is measured.
        /// </summary>
        internal const int Vanilla = 8;
        /// <summary>
        /// Upper bound of Columns; Graves.Width and the hotbar loop in Buttons also stop at it.
        /// </summary>
        internal const int Most = 12;

        /// <summary>
        /// By default the feature is off and 12 columns are wanted; being delegates, these can be
        /// pointed at settings without this class knowing them.
        /// </summary>
        internal static Func<bool> On = () => false;
        internal static Func<int> Wanted = () => Most;
        /// <summary>
        /// Harmony instance used to patch the other plugin; while it is null, SlotPanel.Ensure does
        /// nothing and tries again on a later tick.
        /// </summary>
        internal static Harmony Patcher;
        /// <summary>
        /// Maps a hotbar slot number to its key; Pressed treats KeyCode.None as no key.
        /// </summary>
        internal static Func<int, KeyCode> KeyFor = Default;
        /// <summary>
        /// Sink for status messages; by default they are discarded.
        /// </summary>
        internal static Action<string> Log = _ => { };
        /// <summary>
        /// Unscaled time before which Tick returns at once.
        /// </summary>
        private static float next;

        internal static int Columns
        {
            // When on, the wanted count is clamped into 8 to 12, so a wanted 15 gives 12 and a
            // wanted 5 gives 8; when off, the grid stays at 8.
            get { return !On() ? Vanilla : Mathf.Clamp(Wanted(), Vanilla, Most); }
        }

        // The default keys of hotbar slots 9 to 12.
        internal static KeyCode Default(int slot)
        {
            switch (slot)
            {
                case 9: return KeyCode.Alpha9;
                case 10: return KeyCode.Alpha0;
                case 11: return KeyCode.Minus;
                case 12: return KeyCode.Equals;
                // Any other slot, including 1 to 8, has no default key; Path turns the resulting
                // None into null.
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// Short text for a key. Alpha3 gives "3" and Keypad4 gives "N4", minus and equals give
        /// their sign, None gives an empty string, and any other key gives its enum name.
        /// </summary>
        internal static string Label(KeyCode key)
        {
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                // The digit keys are consecutive in KeyCode, so the offset from Alpha0 is the
                // digit itself.
                return ((int)key - (int)KeyCode.Alpha0).ToString();
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return "N" + ((int)key - (int)KeyCode.Keypad0);
            }
            switch (key)
            {
                case KeyCode.Minus: return "-";
                case KeyCode.Equals: return "=";
                case KeyCode.None: return "";
                default: return key.ToString();
            }
        }

        // The same key, in the text the game keeps its key bindings in, so the
        // buttons are in the game's options and can be rebound.
        internal static string Path(KeyCode key)
        {
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                return "<Keyboard>/" + ((int)key - (int)KeyCode.Alpha0);
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return "<Keyboard>/numpad" + ((int)key - (int)KeyCode.Keypad0);
            }
            // Letters and function keys use their lowercased enum names: KeyCode.Q gives
            // "<Keyboard>/q" and KeyCode.F5 gives "<Keyboard>/f5".
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                return "<Keyboard>/" + key.ToString().ToLowerInvariant();
            }
            if (key >= KeyCode.F1 && key <= KeyCode.F12)
            {
                return "<Keyboard>/" + key.ToString().ToLowerInvariant();
            }
            switch (key)
            {
                case KeyCode.Minus: return "<Keyboard>/minus";
                case KeyCode.Equals: return "<Keyboard>/equals";
                case KeyCode.LeftBracket: return "<Keyboard>/leftBracket";
                case KeyCode.RightBracket: return "<Keyboard>/rightBracket";
                case KeyCode.Backslash: return "<Keyboard>/backslash";
                case KeyCode.BackQuote: return "<Keyboard>/backquote";
                // Null means the key has no binding path here, and Buttons then skips registering
                // that button.
                default: return null;
            }
        }

        // Grid width of an inventory. Anything found past it is moved to an
        // empty cell that fits it; what finds none is counted.
        internal static int Fit(Inventory inv, int width)
        {
            inv.m_width = width;
            List<ItemDrop.ItemData> homeless = new List<ItemDrop.ItemData>();
            foreach (ItemDrop.ItemData item in inv.m_inventory)
            {
                // Only the column is tested, so shrinking from 12 to 10 collects the items in
                // columns 10 and 11.
                if (item.m_gridPos.x >= width)
                {
                    homeless.Add(item);
                }
            }
            if (homeless.Count == 0)
            {
                return 0;
            }
            int dropped = 0;
            foreach (ItemDrop.ItemData item in homeless)
            {
                // The item leaves the list while its cell is searched and is added back at the end
                // of the list whether or not a cell was found, so no item leaves the inventory
                // here.
                inv.m_inventory.Remove(item);
                Vector2i cell = inv.FindEmptySlot(inv.TopFirst(item));
                // A cell is accepted only inside the new width; a negative x, or one at or past
                // the width, counts as no cell found.
                if (cell.x >= 0 && cell.x < width)
                {
                    item.m_gridPos = cell;
                }
                else
                {
                    // An item with no cell keeps its old position past the width, and the count is
                    // returned so the caller can deal with it.
                    dropped++;
                }
                inv.m_inventory.Add(item);
            }
            inv.Changed(false, false);
            return dropped;
        }

        internal static void Apply(Player p, int width)
        {
            // This is Unity's overloaded truth test, so a destroyed player is skipped as well as a
            // null one.
            if (!p)
            {
                return;
            }
            Inventory inv = p.GetInventory();
            // Nothing is done when the width already matches, which keeps the repeated calls from
            // Tick cheap.
            if (inv == null || inv.m_width == width)
            {
                return;
            }
            // Measured before the width changes, because only a narrowing can leave items outside
            // the grid.
            bool narrowed = width < inv.m_width;
            inv.m_width = width;
            if (p == Player.m_localPlayer)
            {
                // For the local player, the other plugin's slot cells are told about the new width
                // before items are fitted.
                SlotRows.Follow();
            }
            int dropped = Fit(inv, width);
            if (narrowed)
            {
                Log("Inventory narrowed to " + width + " columns; " +
                    (dropped > 0
                        ? dropped + " item(s) without a free cell dropped next to the player."
                        : "every item found a free cell."));
                if (dropped > 0)
                {
                    // Called only when Fit reported items without a cell; those items still sit
                    // past the width.
                    p.DropInvalidItems();
                }
            }
        }

        // The player panel is widened by what the extra columns add to it, and
        // what lies to its right is moved along by as much. Every change is
        // kept, so it can be undone when the column count changes.
        private static int laidColumns = Vanilla;
        /// <summary>
        /// Every rect moved or resized for the current layout, with its amounts, in the order the
        /// changes were applied.
        /// </summary>
        private static readonly List<Saved> saved = new List<Saved>();
        /// <summary>
        /// The gui instance the saved changes belong to; a new instance starts with no records.
        /// </summary>
        private static InventoryGui laid;
        /// <summary>
        /// One recorded change: the amount added to anchoredPosition.x and the amount added to
        /// sizeDelta.x of a single rect.
        /// </summary>
        private sealed class Saved
        {
            internal RectTransform Rect;
            internal float Pos;
            internal float Size;
        }

        /// <summary>
        /// Moves r horizontally and widens it, then records both amounts so Undo can subtract
        /// exactly the same values. A missing or destroyed rect is neither changed nor recorded.
        /// </summary>
        private static void Add(List<Saved> list, RectTransform r, float pos, float size)
        {
            if (!r)
            {
                return;
            }
            r.anchoredPosition += new Vector2(pos, 0f);
            r.sizeDelta += new Vector2(size, 0f);
            list.Add(new Saved { Rect = r, Pos = pos, Size = size });
        }

        /// <summary>
        /// Subtracts each recorded change, skipping rects destroyed since, then empties the list.
        /// The changes are relative, so clearing the list keeps them from being subtracted twice.
        /// </summary>
        private static void Undo(List<Saved> list)
        {
            foreach (Saved p in list)
            {
                if (p.Rect)
                {
                    p.Rect.anchoredPosition -= new Vector2(p.Pos, 0f);
                    p.Rect.sizeDelta -= new Vector2(p.Size, 0f);
                }
            }
            list.Clear();
        }

        // Only parts not stretched by their anchors are widened, growing to the
        // right.
        private static void Widen(List<Saved> list, float extra, params RectTransform[] parts)
        {
            foreach (RectTransform r in parts)
            {
                if (r && r.anchorMin.x == r.anchorMax.x)
                {
                    // Moving by extra times the pivot keeps the left edge fixed. With pivot 0.5
                    // and extra 280, the rect grows 140 on each side and moves right by 140, so
                    // only its right edge advances, by 280.
                    Add(list, r, extra * r.pivot.x, extra);
                }
            }
        }

        private static void Layout(InventoryGui gui, int columns)
        {
            // A different gui instance means the old rects belong to a discarded panel, so the
            // records are dropped without undoing them.
            if (gui != laid)
            {
                laid = gui;
                laidColumns = Vanilla;
                saved.Clear();
            }
            // The layout already matches this column count, so nothing changes.
            if (columns == laidColumns)
            {
                return;
            }
            // Earlier changes are undone before new ones are made, so going from 10 to 12 columns
            // does not stack on top of the 10-column shift.
            Undo(saved);
            laidColumns = columns;
            // At 8 columns or fewer, the undo alone restores the original layout.
            if (columns <= Vanilla)
            {
                return;
            }
            RectTransform window = gui.m_player;
            InventoryGrid grid = gui.m_playerGrid;
            if (!window || !grid)
            {
                return;
            }
            // The panel grows by one element step per added column; 12 columns with an element
            // space of 70 give 280.
            float extra = (columns - Vanilla) * grid.m_elementSpace;
            RectTransform root = window.parent as RectTransform;
            // Right edge of the panel in its parent's space: its local x plus the rect's right
            // edge measured from the pivot.
            float right = window.localPosition.x + window.rect.xMax;
            if (root)
            {
                foreach (Transform child in root)
                {
                    RectTransform t = child as RectTransform;
                    if (!t || t == window)
                    {
                        continue;
                    }
                    // Only what lies to the right of the panel moves.
                    if (t.localPosition.x + t.rect.xMin < right - 2f)
                    {
                        continue;
                    }
                    // Siblings are only moved, never resized. A sibling whose left edge lies up to
                    // 2 units left of the panel's right edge still counts as being to its right.
                    Add(saved, t, extra, 0f);
                }
            }
            // The panel, the grid's rect and the grid root are widened; any of them that stretches
            // with its anchors is skipped by Widen.
            Widen(saved, extra, window,
                grid.transform as RectTransform, grid.m_gridRoot);
        }

        // Does its work at most four times a second.
        internal static void Tick()
        {
            // Using unscaled time keeps the throttle running even while the game's time scale is
            // zero.
            if (Time.unscaledTime < next)
            {
                return;
            }
            next = Time.unscaledTime + 0.25f;

            Player p = Player.m_localPlayer;
            // Read once so that Apply and Layout use the same width in this pass.
            int columns = Columns;
            if (p)
            {
                Apply(p, columns);
            }
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                Layout(gui, columns);
            }
            // Buttons.Ensure runs on every pass, even before a player exists; SlotPanel.Ensure
            // waits until there is one.
            Buttons.Ensure();
            if (p)
            {
                SlotPanel.Ensure();
            }
        }

        internal static void Reset()
        {
            // Cleared so the next Ensure looks for the panel again; its check for existing patches
            // keeps a second postfix from being added.
            SlotPanel.done = false;
            Player p = Player.m_localPlayer;
            if (p)
            {
                // Narrowing to 8 moves or drops the items past column 8, as Apply does for any
                // narrowing.
                Apply(p, Vanilla);
            }
            InventoryGui gui = InventoryGui.instance;
            if (gui)
            {
                // Laying out with 8 columns undoes every recorded panel change.
                Layout(gui, Vanilla);
            }
        }

        internal static bool Pressed(int slot)
        {
            KeyCode key = KeyFor(slot);
            // GetKeyDown is true only in the frame the key goes down, so holding the key triggers
            // once.
            return key != KeyCode.None && Input.GetKeyDown(key);
        }

        // A container can be wider than its view holds; the panel is then
        // widened by the missing columns, and a scrollbar on its right side
        // moves along.
        internal static class ContainerView
        {
            /// <summary>
            /// The gui this widening belongs to; a different instance resets the state without
            /// undoing.
            /// </summary>
            private static InventoryGui laid;
            /// <summary>
            /// Extra width currently added to the container panel; zero when nothing is widened.
            /// </summary>
            private static float applied;
            private static readonly List<Saved> parts = new List<Saved>();

            /// <summary>
            /// Width to add so all columns fit. The view holds floor((view + 1) / space) columns,
            /// the 1 absorbing rounding: a 559-wide view with space 70 shows 8, so 10 columns need
            /// 140 more. A zero or NaN space, or a grid that already fits, gives 0.
            /// </summary>
            internal static float Extra(int columns, float view, float space)
            {
                if (!(space > 0f))
                {
                    return 0f;
                }
                int shown = Mathf.FloorToInt((view + 1f) / space);
                if (columns <= shown)
                {
                    return 0f;
                }
                return (columns - shown) * space;
            }

            internal static void Fit(InventoryGui gui)
            {
                InventoryGrid grid = gui.m_containerGrid;
                RectTransform window = gui.m_container;
                if (!grid || !window)
                {
                    return;
                }
                if (gui != laid)
                {
                    laid = gui;
                    applied = 0f;
                    parts.Clear();
                }
                RectTransform area = grid.transform as RectTransform;
                Inventory inv = gui.m_currentContainer ? gui.m_currentContainer.GetInventory() : null;
                // The current view width minus what was already added gives the unwidened width,
                // so the result does not feed on its own earlier widening.
                float extra = inv != null && area
                    ? Extra(inv.GetWidth(), area.rect.width - applied, grid.m_elementSpace)
                    : 0f;
                // Differences under half a unit are ignored, so the same container does not redo
                // its layout on every call.
                if (Mathf.Abs(extra - applied) < 0.5f)
                {
                    return;
                }
                Undo(parts);
                applied = extra;
                grid.m_width = 0;
                // With no container, no grid rect, or a grid that fits, the panel stays at its
                // original size after the undo.
                if (extra <= 0f)
                {
                    return;
                }
                Widen(parts, extra, window, area, grid.m_gridRoot);
                RectTransform bar = grid.m_scrollbar ? grid.m_scrollbar.transform as RectTransform : null;
                RectTransform holder = bar ? bar.parent as RectTransform : null;
                // Only a scrollbar pinned to a single horizontal anchor below 1, and lying in the
                // right half of its parent, is moved.
                if (bar && holder && bar.anchorMin.x == bar.anchorMax.x && bar.anchorMin.x < 1f)
                {
                    if (bar.localPosition.x > holder.rect.center.x)
                    {
                        // If its parent is one of the widened rects, the anchor point already
                        // moves by extra times anchorMin.x. Adding extra times (1 - anchorMin.x)
                        // carries the bar the full extra, so anchor 0.25 with extra 140 adds 105.
                        Add(parts, bar, extra * (1f - bar.anchorMin.x), 0f);
                    }
                }
            }
        }

        // The panel of Equipment and Quick Slots is moved along with the extra
        // columns: its base position is shifted, and a position the player
        // drags it to is stored without the shift.
        internal static class SlotPanel
        {
            /// <summary>
            /// Plugin id looked up in the loader's plugin table; the panel is hooked only when that
            /// plugin is loaded and has an instance.
            /// </summary>
            private const string Guid = "randyknapp.mods.equipmentandquickslots";
            /// <summary>
            /// Set once an attempt has been made, whether it succeeded or not; Reset clears it.
            /// </summary>
            internal static bool done;
            /// <summary>
            /// The other plugin's static nullable Vector2 field holding a dragged position, read by
            /// Base and read and written by Dropped.
            /// </summary>
            private static System.Reflection.FieldInfo drag;

            internal static void Ensure()
            {
                // Without a Harmony instance the attempt waits, and done stays false.
                if (done || Patcher == null)
                {
                    return;
                }
                // Set before the lookup so that a failing lookup is not retried on every tick.
                done = true;
                try
                {
                    PluginInfo found;
                    if (!Chainloader.PluginInfos.TryGetValue(Guid, out found) ||
                        !found.Instance)
                    {
                        return;
                    }
                    System.Type panel = found.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.EquipmentPanel");
                    System.Reflection.PropertyInfo place = panel?.GetProperty("PanelBase",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                    System.Reflection.MethodInfo base_ = place?.GetGetMethod(true);
                    System.Reflection.MethodInfo dropped_ = panel?
                        .GetNestedType("PanelDragHandle",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Public)
                        ?.GetMethod("OnEndDrag",
                            System.Reflection.BindingFlags.Instance |
                            System.Reflection.BindingFlags.Public |
                            System.Reflection.BindingFlags.NonPublic);
                    drag = panel?.GetField("_dragPosition",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                    // Both hooks rely on these types: Base adds to a Vector2 result, and both read
                    // the field as a nullable Vector2.
                    if (base_ == null || base_.ReturnType != typeof(Vector2) ||
                        dropped_ == null || drag == null ||
                        drag.FieldType != typeof(Vector2?))
                    {
                        Log("Equipment and Quick Slots: its panel layout changed; its panel is not moved for the extra columns.");
                        return;
                    }
                    // A method this mod has patched already is not patched again.
                    {
                        HarmonyLib.Patches existing = HarmonyLib.Harmony.GetPatchInfo(base_);
                        if (existing != null)
                        {
                            foreach (HarmonyLib.Patch post in existing.Postfixes)
                            {
                                if (post.owner == Patcher.Id && post.PatchMethod.Name == "Base")
                                {
                                    return;
                                }
                            }
                        }
                    }
                    // The getter of the panel's base position gets Base as a postfix, and the end
                    // of a drag gets Dropped as a prefix.
                    Patcher.Patch(base_, postfix: new HarmonyLib.HarmonyMethod(
                        typeof(SlotPanel), "Base"));
                    Patcher.Patch(dropped_, prefix: new HarmonyLib.HarmonyMethod(
                        typeof(SlotPanel), "Dropped"));
                    Log("Equipment and Quick Slots: its panel follows the inventory width.");
                }
                catch (Exception e)
                {
                    // Reflection errors usually arrive wrapped, so the inner message is logged
                    // when there is one.
                    Log("Equipment and Quick Slots panel not moved: " +
                        (e.InnerException ?? e).Message);
                }
            }

            /// <summary>
            /// Extra columns times the element space: width 12 with space 70 gives 280, and 8
            /// columns or fewer give 0.
            /// </summary>
            internal static float Shift(int width, float space)
            {
                return width > Vanilla ? (width - Vanilla) * space : 0f;
            }

            /// <summary>
            /// Shift for the local player's current inventory width; zero when the gui, grid,
            /// player or inventory is missing, so the hooks then add nothing.
            /// </summary>
            private static Vector2 Offset()
            {
                InventoryGui gui = InventoryGui.instance;
                Player p = Player.m_localPlayer;
                if (!gui || !gui.m_playerGrid || !p || p.GetInventory() == null)
                {
                    return Vector2.zero;
                }
                return new Vector2(Shift(p.GetInventory().GetWidth(),
                    gui.m_playerGrid.m_elementSpace), 0f);
            }

            /// <summary>
            /// Postfix on the panel's base-position getter; __result holds the value the getter
            /// returned and can be replaced here.
            /// </summary>
            private static void Base(ref Vector2 __result)
            {
                // Errors are swallowed, so the getter still returns its own value if the field
                // cannot be read.
                try
                {
                    // A position the player dragged the panel to is left as
                    // it is.
                    if (drag.GetValue(null) == null)
                    {
                        __result = __result + Offset();
                    }
                }
                catch
                {
                }
            }

            // Runs before the mod ends the drag, so the position it keeps is
            // the one without the shift.
            private static void Dropped()
            {
                try
                {
                    // A boxed Vector2 when a drag position is stored, and null otherwise.
                    object held = drag.GetValue(null);
                    if (held is Vector2 p)
                    {
                        // The current shift is taken off the stored position, so a stored x of 500
                        // with a shift of 280 becomes 220.
                        drag.SetValue(null, p - Offset());
                    }
                }
                catch
                {
                }
            }
        }

        // The slot cells Equipment and Quick Slots keeps below the inventory's
        // rows, which follow the inventory width.
        internal static class SlotRows
        {
            private const string Guid = "randyknapp.mods.equipmentandquickslots";
            /// <summary>
            /// Custom-data key whose value Loaded compares with slot IDs to find an item's slot.
            /// </summary>
            private const string SlotNote = "eaqs_slot";
            /// <summary>
            /// Length the other plugin's slot array must have; any other length disables this
            /// class.
            /// </summary>
            internal const int Count = 24;

            /// <summary>
            /// Ready resolves the reflection once; later calls only report whether it succeeded,
            /// and Fail can switch it off by clearing slots.
            /// </summary>
            private static bool tried;
            private static Array slots;
            /// <summary>
            /// Reflected members of the other plugin's slot set and of a single slot, all filled in
            /// by Ready.
            /// </summary>
            private static System.Reflection.PropertyInfo rows;
            private static System.Reflection.PropertyInfo id;
            private static System.Reflection.PropertyInfo cell;
            private static System.Reflection.PropertyInfo active;
            private static System.Reflection.MethodInfo update;
            private static System.Reflection.MethodInfo changed;
            private static System.Reflection.MethodInfo fits;
            private static System.Reflection.MethodInfo clear;
            private static System.Reflection.FieldInfo loaded;

            /// <summary>
            /// Looks up the slot-set type, its static slot array and every member used below,
            /// checking each type. Only a complete match stores the array in slots.
            /// </summary>
            private static bool Ready()
            {
                if (tried)
                {
                    return slots != null;
                }
                tried = true;
                try
                {
                    PluginInfo found;
                    if (!Chainloader.PluginInfos.TryGetValue(Guid, out found) ||
                        !found.Instance)
                    {
                        return false;
                    }
                    System.Type set = found.Instance.GetType().Assembly
                        .GetType("EquipmentAndQuickSlots.Slots");
                    System.Type each = set?.GetNestedType("Slot",
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic);
                    Array row = set?.GetField("slots",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(null) as Array;
                    const System.Reflection.BindingFlags any =
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic;
                    rows = set?.GetProperty("VisibleRows", any);
                    update = set?.GetMethod("UpdateSlotsGridPosition", any,
                        null, new[] { typeof(bool) }, null);
                    changed = set?.GetMethod("OnVisibleRowsChanged", any,
                        null, Type.EmptyTypes, null);
                    clear = set?.GetMethod("ClearCachedItems", any,
                        null, Type.EmptyTypes, null);
                    loaded = set?.GetField("loadedPlayer", any);
                    const System.Reflection.BindingFlags inner =
                        System.Reflection.BindingFlags.Instance |
                        System.Reflection.BindingFlags.Public |
                        System.Reflection.BindingFlags.NonPublic;
                    id = each?.GetProperty("ID", inner);
                    cell = each?.GetProperty("GridPosition", inner);
                    active = each?.GetProperty("IsActive", inner);
                    fits = each?.GetMethod("ItemFits", inner,
                        null, new[] { typeof(ItemDrop.ItemData) }, null);
                    if (row == null || row.Length != Count ||
                        rows?.PropertyType != typeof(int) ||
                        update == null || changed == null || clear == null ||
                        loaded?.FieldType != typeof(Player) ||
                        id?.PropertyType != typeof(string) ||
                        cell?.PropertyType != typeof(Vector2i) ||
                        active?.PropertyType != typeof(bool) ||
                        fits?.ReturnType != typeof(bool))
                    {
                        Log("Equipment and Quick Slots: its slot cells changed; they are not moved for the extra columns.");
                        return false;
                    }
                    slots = row;
                    Log("Equipment and Quick Slots: its slot cells follow the inventory width.");
                    return true;
                }
                catch (Exception e)
                {
                    Log("Equipment and Quick Slots slot cells not moved: " +
                        (e.InnerException ?? e).Message);
                    return false;
                }
            }

            /// <summary>
            /// Clearing slots makes Ready return false from then on, since tried stays set.
            /// </summary>
            private static void Fail(Exception ex)
            {
                slots = null;
                Log("Equipment and Quick Slots slot cells no longer moved: " +
                    (ex.InnerException ?? ex).Message);
            }

            /// <summary>
            /// Has the other plugin recompute its rows after the inventory width changes; Apply
            /// calls it only for the local player.
            /// </summary>
            internal static void Follow()
            {
                if (!Ready())
                {
                    return;
                }
                try
                {
                    changed.Invoke(null, null);
                }
                catch (Exception e)
                {
                    Fail(e);
                }
            }

            /// <summary>
            /// Puts items lying below the grid's visible rows back into the slot cells their notes
            /// name. Items that cannot be placed there get a free cell inside the width.
            /// </summary>
            internal static void Loaded(Player p)
            {
                if (!p || !Ready())
                {
                    return;
                }
                // Players other than the local one are handled only while FejdStartup.instance
                // exists.
                if (p != Player.m_localPlayer && !FejdStartup.instance)
                {
                    return;
                }
                Inventory inv = p.GetInventory();
                if (inv == null)
                {
                    return;
                }
                object was = loaded.GetValue(null);
                // For another player, the plugin's loadedPlayer field points at p during the work
                // and is set back in finally.
                bool away = p != Player.m_localPlayer;
                try
                {
                    if (away)
                    {
                        loaded.SetValue(null, p);
                    }
                    // Has the plugin recompute slot positions before any are read, passing false
                    // as its single argument.
                    update.Invoke(null, new object[] { false });
                    int rows = (int)SlotRows.rows.GetValue(null);
                    Dictionary<string, object> named = new Dictionary<string, object>();
                    HashSet<Vector2i> regioned = new HashSet<Vector2i>();
                    // Collects the active slots: each cell they occupy, and the first slot found
                    // for each ID, so later duplicates are ignored.
                    foreach (object row in slots)
                    {
                        if (row == null || !(bool)active.GetValue(row, null))
                        {
                            continue;
                        }
                        regioned.Add((Vector2i)cell.GetValue(row, null));
                        string name = (string)id.GetValue(row, null);
                        if (name != null && !named.ContainsKey(name))
                        {
                            named[name] = row;
                        }
                    }
                    List<ItemDrop.ItemData> homeless = new List<ItemDrop.ItemData>();
                    // An item's target is the cell of the slot its note names, but only if that
                    // slot is active and ItemFits accepts the item; otherwise it is null.
                    int kept = Place(inv.m_inventory, rows, item =>
                    {
                        string name;
                        object to;
                        return item.m_customData != null &&
                            item.m_customData.TryGetValue(SlotNote, out name) &&
                            name != null && named.TryGetValue(name, out to) &&
                            (bool)fits.Invoke(to, new[] { (object)item })
                                ? (Vector2i?)cell.GetValue(to, null)
                                : null;
                    }, regioned.Contains, homeless);
                    // Items Place could not seat get the first free cell FindEmptySlot offers
                    // inside the width; those with none keep their position.
                    foreach (ItemDrop.ItemData item in homeless)
                    {
                        Vector2i c = inv.FindEmptySlot(inv.TopFirst(item));
                        if (c.x >= 0 && c.x < inv.m_width)
                        {
                            item.m_gridPos = c;
                            kept++;
                        }
                    }
                    // The plugin's item cache is cleared after the moves, whether or not any item
                    // moved.
                    clear.Invoke(null, null);
                    if (kept > 0)
                    {
                        Log("Equipment and Quick Slots: " + kept + " item(s) put back into their slots for " +
                            inv.m_width + " columns.");
                        inv.Changed(false, false);
                    }
                }
                catch (Exception e)
                {
                    Fail(e);
                }
                finally
                {
                    // Restoring the previous field value is attempted even after a failure, and
                    // errors from the restore are ignored.
                    if (away)
                    {
                        try
                        {
                            loaded.SetValue(null, was);
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // Items below the inventory's rows go to the cell their slot names;
            // a cell two items claim goes to the first. The others keep a free
            // slot cell they already sit in, or end up homeless.
            internal static int Place(List<ItemDrop.ItemData> items, int rows,
                Func<ItemDrop.ItemData, Vector2i?> target, Func<Vector2i, bool> isCell,
                List<ItemDrop.ItemData> homeless)
            {
                // Counts only items whose position actually changed.
                int kept = 0;
                HashSet<Vector2i> taken = new HashSet<Vector2i>();
                List<ItemDrop.ItemData> carried = new List<ItemDrop.ItemData>();
                foreach (ItemDrop.ItemData item in items)
                {
                    // Items inside the visible rows are left alone.
                    if (item == null || item.m_gridPos.y < rows)
                    {
                        continue;
                    }
                    Vector2i? place = target(item);
                    // HashSet.Add returns false for a cell already claimed, so the first claimant
                    // wins and later ones are carried to the second pass.
                    if (place != null && taken.Add(place.Value))
                    {
                        if (!item.m_gridPos.Equals(place.Value))
                        {
                            item.m_gridPos = place.Value;
                            kept++;
                        }
                    }
                    else
                    {
                        carried.Add(item);
                    }
                }
                foreach (ItemDrop.ItemData item in carried)
                {
                    // A carried item keeps its cell only if that is a slot cell nobody has
                    // claimed, and the check claims it. Two items both naming (3,5) leave the
                    // second item at (4,5) if that is a free slot cell; otherwise it is homeless.
                    if (!isCell(item.m_gridPos) || !taken.Add(item.m_gridPos))
                    {
                        homeless.Add(item);
                    }
                }
                // Homeless items are left for the caller to place.
                return kept;
            }
        }

        // Items past the vanilla columns of the player's inventory are parked
        // below the grid for a while, and put back afterwards.
        internal static class Parking
        {
            // The cell a parked item came from, kept in its custom data.
            internal const string Note = "welvotra.cell";
            // Parked items go to rows below everything else.
            internal const int Below = 1000;
            /// <summary>
            /// Player whose inventory Before parks; all other inventories are ignored.
            /// </summary>
            internal static Player Saver;
            /// <summary>
            /// Items parked by the last Before, or null when nothing is parked; After consumes it.
            /// </summary>
            private static List<ItemDrop.ItemData> parked;

            /// <summary>
            /// Moves each item at column 8 or beyond into column 0 of consecutive rows starting at
            /// Below, noting its cell. An item at (10,2) gets the note "10,2" and goes to (0,1000),
            /// the next to (0,1001). Returns null if nothing moved.
            /// </summary>
            internal static List<ItemDrop.ItemData> Park(List<ItemDrop.ItemData> items)
            {
                List<ItemDrop.ItemData> away = null;
                int n = 0;
                foreach (ItemDrop.ItemData item in items)
                {
                    // Rows at or past Below are already parked and are skipped, so parking twice
                    // does not overwrite a note.
                    if (item != null && item.m_gridPos.x >= Vanilla &&
                        item.m_gridPos.y >= 0 && item.m_gridPos.y < Below)
                    {
                        if (item.m_customData == null)
                        {
                            item.m_customData = new Dictionary<string, string>();
                        }
                        item.m_customData[Note] = item.m_gridPos.x + "," + item.m_gridPos.y;
                        item.m_gridPos = new Vector2i(0, Below + n++);
                        if (away == null)
                        {
                            away = new List<ItemDrop.ItemData>();
                        }
                        away.Add(item);
                    }
                }
                return away;
            }

            // The note is always removed; only an item that is still parked
            // gets its cell back.
            internal static int Restore(List<ItemDrop.ItemData> items)
            {
                int back = 0;
                foreach (ItemDrop.ItemData item in items)
                {
                    string was;
                    if (item?.m_customData != null &&
                        item.m_customData.TryGetValue(Note, out was))
                    {
                        item.m_customData.Remove(Note);
                        if (item.m_gridPos.y >= Below)
                        {
                            string[] parts = was.Split(',');
                            int x, y;
                            // A malformed note or a negative coordinate leaves the item where it
                            // is; only restored items are counted.
                            if (parts.Length == 2 && int.TryParse(parts[0], out x) &&
                                int.TryParse(parts[1], out y) && x >= 0 && y >= 0)
                            {
                                item.m_gridPos = new Vector2i(x, y);
                                back++;
                            }
                        }
                    }
                }
                return back;
            }

            /// <summary>
            /// Parks only the saver's inventory, and only when nothing is parked yet, so a second
            /// call before After does nothing.
            /// </summary>
            internal static void Before(Inventory inv)
            {
                if (!Saver || inv != Saver.m_inventory || parked != null)
                {
                    return;
                }
                parked = Park(inv.m_inventory);
            }

            /// <summary>
            /// Restores what Before parked and clears the list even when nothing was parked, so the
            /// next Before can run.
            /// </summary>
            internal static void After()
            {
                if (parked != null)
                {
                    Restore(parked);
                }
                parked = null;
            }
        }

        // A grave whose inventory is wider than its container keeps that
        // width, also in its ZDO.
        internal static class Graves
        {
            /// <summary>
            /// Uses the grave's Container, falling back to a component lookup, and raises the
            /// container's width to the inventory's when the inventory is wider.
            /// </summary>
            internal static void Buried(TombStone grave)
            {
                Container c = grave.m_container
                    ? grave.m_container : grave.GetComponent<Container>();
                Inventory inv = c ? c.GetInventory() : null;
                if (inv == null || inv.m_width <= c.m_width)
                {
                    return;
                }
                c.m_width = inv.m_width;
                ZNetView nview = c.m_nview;
                // Only the owner of a valid net view writes the ZDO; otherwise the wider width is
                // set only on the local container.
                if (!nview || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }
                ZDO z = nview.GetZDO();
                // The width is stored under the container's field name, with the two flags set
                // alongside it.
                z.Set("HasFields", true);
                z.Set("HasFieldsContainer", true);
                z.Set("Container.m_width", c.m_width);
            }

            // Widened to hold every item that lies past it, up to the widest
            // grid.
            internal static int Width(int own, List<ItemDrop.ItemData> items)
            {
                // The width only grows. Own width 8 with items at columns 9 and 11 gives 12; an
                // item at column 12 or beyond is ignored, so the result exceeds 12 only if own
                // already does.
                int width = own;
                foreach (ItemDrop.ItemData item in items)
                {
                    if (item != null && item.m_gridPos.x >= width && item.m_gridPos.x < Most)
                    {
                        width = item.m_gridPos.x + 1;
                    }
                }
                return width;
            }
        }

        internal static class Buttons
        {
            /// <summary>
            /// Input instance the reflected members were read from; a new instance triggers a fresh
            /// lookup.
            /// </summary>
            private static object input;
            private static System.Reflection.MethodInfo add;
            private static System.Collections.IDictionary buttons;
            /// <summary>
            /// Once set, Ensure stops trying for good.
            /// </summary>
            private static bool broken;

            internal static void Ensure()
            {
                if (broken)
                {
                    return;
                }
                try
                {
                    // The game's input class is found by name through reflection.
                    Type in_ = AccessTools.TypeByName("ZInput");
                    object now = in_?.GetProperty("instance",
                        System.Reflection.BindingFlags.Static |
                        System.Reflection.BindingFlags.Public)?.GetValue(null);
                    if (now == null)
                    {
                        return;                // too early: no input yet
                    }
                    // Members are looked up again only when the input instance has changed.
                    if (now != input)
                    {
                        input = now;
                        buttons = in_.GetField("m_buttons",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance)?.GetValue(now) as System.Collections.IDictionary;
                        add = in_.GetMethod("AddButton",
                            System.Reflection.BindingFlags.NonPublic |
                            System.Reflection.BindingFlags.Instance, null,
                            new[] { typeof(string), typeof(string), typeof(bool),
                                typeof(bool), typeof(bool),
                                typeof(float), typeof(float) }, null);
                    }
                    if (buttons == null || add == null)
                    {
                        broken = true;                // the game's layout changed
                        Log("Hotbar9-12 not added to the game's input (its layout changed); the keys still work.");
                        return;
                    }
                    // Hotbar9-12 with their default keys, unless already there.
                    for (int k = Vanilla + 1; k <= Most; k++)
                    {
                        string name = "Hotbar" + k;
                        // Binding path of the default key: slot 10 maps to Alpha0 and so to
                        // "<Keyboard>/0".
                        string path = Path(Default(k));
                        // Checking the dictionary first lets Ensure run on every tick without
                        // adding a button twice; the last five arguments are fixed values.
                        if (path != null && !buttons.Contains(name))
                        {
                            add.Invoke(input, new object[] { name, path, false,
                                true, false, 0f, 0f });
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure stops further attempts; Pressed reads the keys directly, so they
                    // keep working.
                    broken = true;
                    Log("Hotbar9-12 not added to the game's input: " +
                        (e.InnerException ?? e).Message + "; the keys still work.");
                }
            }
        }
    }
}
