/*
 * Each frame, this class lays out chest-side controls on the game's inventory screen: five
 * quick-deposit buttons and a chest access toggle with a popup of access modes and a rename entry.
 * Tick is the driver: PrepareAccess creates or tears down the access panel, then the deposit
 * buttons are either attached beside the shrunken native take-all and stack-all buttons or laid
 * out as a row under the player grid. AttachedSlots, ReservedViewport and HeaderTitle compute that
 * header layout, and the viewport and title are moved to fit it. RestoreNative and Reset put the
 * native buttons, title and viewport back whenever attachment or the panels go away.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ValheimUnified.InventoryLayers;

namespace ValheimUnified
{
    internal static class ChestToolbar
    {
        /// <summary>
        /// Tooltip for deposit action 4 while a chest is open; otherwise hints[4] is used.
        /// </summary>
        const string chestSortHint = "Сортировать содержимое открытого сундука. Предметы остаются в сундуке; количества и свойства сохраняются.";

        /// <summary>
        /// Reused every frame so layout does not allocate; slotBuffer holds all eight attached
        /// slots, buttonBuffer the five deposit rects.
        /// </summary>
        private static readonly Rect[] slotBuffer = new Rect[8];
        private static readonly Rect[] buttonBuffer = new Rect[5];
        /// <summary>
        /// Slot indices for the left header group: 0 is native take-all, 2 to 4 are deposit actions
        /// 0 to 2. The right group is native stack-all (1), deposit actions 3 and 4 (5, 6) and the
        /// access toggle (7).
        /// </summary>
        private static readonly int[] leftIds = { 0, 2, 3, 4 };
        private static readonly int[] rightIds = { 1, 5, 6, 7 };
        /// <summary>
        /// Indexed by the integer value of ChestAccess.Mode; PresentAccess clamps that value to
        /// 0..3 before lookup.
        /// </summary>
        private static readonly string[] modes = { "Мой сундук", "Все игроки", "Объекты и животные", "Общий" };
        /// <summary>
        /// glyphs, names and hints are parallel arrays indexed by the deposit action number passed
        /// to Deposit.Choose.
        /// </summary>
        private static readonly InventoryGlyph[] glyphs = { InventoryGlyph.StoreAll, InventoryGlyph.StoreMatching, InventoryGlyph.Nearby, InventoryGlyph.Restock, InventoryGlyph.Sort };
        private static readonly string[] names = { "Сложить всё", "Сложить похожие", "Ближайшие сундуки", "Пополнить рюкзак", "Сортировать рюкзак" };
        private static readonly string[] hints =
        {
            "Сложить всё в открытый сундук. Учитывает избранное, защищённые ячейки и панель быстрого доступа.",
            "Сложить похожие в открытый сундук. Учитывает защиту предметов и ячеек Unified.",
            "Сложить похожие в ближайшие сундуки в настроенном радиусе.",
            "Пополнить существующие стаки рюкзака из открытого сундука.",
            "Сортировать рюкзак. Защищённые ячейки и надетые предметы сохраняют свои места."
        };

        /// <summary>
        /// Set to Time.frameCount on each frame PresentAccess runs; the negative start value
        /// matches no frame Unity reports.
        /// </summary>
        internal static int AccessFrame = -10;
        private static InventoryPanel access, deposit;
        private static Container tracked;
        private static bool expanded;
        private static InventoryButton toggle;
        private static NativeMiniButton take, stack;
        private static NativeRectAnchor title, viewPose;
        private static RectTransform viewport;
        private static TextOverflowModes titleOverflow;

        /// <summary>
        /// Full teardown: native controls restored first, then both panels destroyed and all
        /// tracking cleared.
        /// </summary>
        internal static void Reset()
        {
            RestoreNative();
            access?.Destroy(); deposit?.Destroy();
            deposit = null; access = null; tracked = null; viewport = null; expanded = false;
        }

        private static void RestoreNative()
        {
            // title is tested again below before being nulled, so the saved overflow mode is
            // written back only if it was changed.
            take?.Restore(); stack?.Restore(); title?.Restore(); viewPose?.Restore(); viewPose = null;
            if (title != null && deposit?.Gui && deposit.Gui.m_containerName) deposit.Gui.m_containerName.overflowMode = titleOverflow;
            stack = null; take = null; title = null;
        }

        // Left group of four and right group of three or four, wrapping into rows when the span is too narrow.
        internal static Rect[] AttachedSlots(Rect left, Rect right, Rect panel, Rect clip, float scale, bool includeAccess, float size, Rect[] destination = null)
        {
            // Worked example at scale 1, size 40, includeAccess: gap 4, count 8. A span of 300
            // gives floor(304/44)=6 columns and 2 rows; a span of 400 gives 9, capped to 8, so 1
            // row.
            var gap = 4f * scale;
            var rightCount = includeAccess ? 4 : 3;
            var count = 4 + rightCount;
            var width = Math.Max(size, right.xMax - left.x);
            var columns = Math.Max(1, Math.Min(count, (int)Math.Floor((width + gap) / (size + gap))));
            var rows = (count + columns - 1) / columns;
            var top = Math.Min(left.y, right.y);
            // Keep the rows above the container viewport and below the top of the panel.
            if (clip.width > 0 && clip.height > 0)
                top = Math.Max(panel.y + gap, Math.Min(top, clip.y - rows * size - (rows - 1) * gap - gap));
            // A supplied destination must hold at least count entries; with 7 slots, index 7 keeps
            // whatever it held before.
            var result = destination ?? new Rect[count];
            if (rows == 1)
            {
                for (var i = 0; i < 4; i++) result[leftIds[i]] = new Rect(left.x + i * (size + gap), top, size, size);
                // The right group is right-aligned to the stack button's right edge: with 4
                // buttons of 40 and gap 4, it starts 172 left of right.xMax.
                var x = right.xMax - (size * rightCount + gap * (rightCount - 1));
                for (var i = 0; i < rightCount; i++) result[rightIds[i]] = new Rect(x + i * (size + gap), top, size, size);
            }
            else for (var i = 0; i < count; i++)
                {
                    // When wrapping, slots run in reading order take, left deposits, stack, right
                    // deposits, access, filling each row from left.x.
                    var destinationId = i < 4 ? leftIds[i] : rightIds[i - 4];
                    result[destinationId] = new Rect(left.x + i % columns * (size + gap), top + i / columns * (size + gap), size, size);
                }
            return result;
        }

        internal static Rect ReservedViewport(Rect original, Rect[] slots, float scale, int count)
        {
            var top = original.y;
            // Pushes the viewport top 4*scale below the lowest of the first count slots; e.g. slot
            // yMax 140 at scale 1 over a viewport at 100..500 gives 144..500, height 356, and
            // never less than 1.
            for (var i = 0; i < count; i++) top = Math.Max(top, slots[i].yMax + 4f * scale);
            return new Rect(original.x, top, original.width, Math.Max(1f, original.yMax - top));
        }

        /// <summary>
        /// The title moves above the buttons when the header wrapped (take and stack on different
        /// rows) or when the gap between slot 4 and slot 1, minus 12*scale, is under 96*scale, i.e.
        /// under 108 pixels at scale 1.
        /// </summary>
        internal static bool TitleAbove(Rect[] slots, float scale) =>
            slots[0].y != slots[1].y || slots[1].x - slots[4].xMax - 12f * scale < 96f * scale;

        internal static Rect HeaderTitle(Rect original, Rect[] slots, Rect panel, float scale)
        {
            var left = slots[4].xMax + 6f * scale;
            var right = slots[1].x - 6f * scale;
            var height = Math.Max(original.height, 24f * scale);
            // Above: centred on the panel with 6*scale margins, its bottom 4*scale above the first
            // row. Otherwise it fills the gap between the groups, vertically centred on the take
            // slot.
            if (TitleAbove(slots, scale))
            {
                var width = Math.Max(1f, panel.width - 12f * scale);
                return new Rect(panel.center.x - width / 2f, slots[0].y - height - 4f * scale, width, height);
            }
            var availableWidth = Math.Max(1f, right - left);
            return new Rect(left, slots[0].center.y - height / 2f, availableWidth, height);
        }

        private static bool Visible(InventoryGui gui) => InventoryLayers.Available(gui) && Util.Local(Player.m_localPlayer);

        internal static Rect Footer(Rect grid, float width, float height, float scale, float screenWidth, float screenHeight)
        {
            // Sits 6*scale below the grid, kept 4 pixels inside the screen; Math.Max keeps the
            // clamp range valid when the rect is wider or taller than the screen.
            return new Rect(Mathf.Clamp(grid.x, 4f, Math.Max(4f, screenWidth - width - 4f)),
                            Mathf.Clamp(grid.yMax + 6f * scale, 4f, Math.Max(4f, screenHeight - height - 4f)),
                            width, height);
        }

        private static bool PrepareAccess(InventoryGui gui, Container chest)
        {
            // Tombstones and invalid or unnetworked containers get no access controls, and any
            // existing panel is dropped.
            if (!(Modules.Active("NearbyResources") && chest && chest.m_nview && chest.m_nview.IsValid() && !chest.GetComponent<TombStone>()))
            {
                access?.Destroy(); access = null; tracked = null; expanded = false;
                return false;
            }
            // Rebuilt when the inventory GUI instance changes. Button order fixes the indices
            // PresentAccess uses: 0 toggle, 1 to 4 modes, 5 rename.
            if (access == null || access.Gui != gui)
            {
                access?.Destroy();
                access = new InventoryPanel(gui, "chest access", "NearbyResources");
                toggle = access.Add(gui.m_takeAllButton, Lang.L("Доступ"), () => expanded = !expanded);
                for (int m = 0; m < 4; m++)
                {
                    // The copy gives each lambda its own mode; the handler acts only if the open
                    // container is still the tracked one, so a stale click cannot change another
                    // chest.
                    int mode = m; access.Add(gui.m_takeAllButton, Lang.L(modes[m]),
                        () => { if (gui.m_currentContainer == tracked) ChestAccess.ChooseMode(mode); expanded = false; });
                }
                access.Add(gui.m_takeAllButton, Lang.L("Имя и цвет…"), () => { expanded = false; if (gui.m_currentContainer == tracked) ChestNames.Open(tracked); });
            }
            // Switching chests collapses the popup and re-reads the scroll viewport for the new
            // container grid.
            if (tracked != chest)
            {
                tracked = chest;
                expanded = false;
                viewport = gui.m_containerGrid.GetComponentInParent<ScrollRect>()?.viewport;
            }
            return true;
        }

        private static void PresentAccess(InventoryGui gui, Container chest, Rect rect, float scale)
        {
            toggle.Place(rect);
            var mode = (int)ChestAccess.Mode(chest);
            // Owner name comes from the chest's synced ZDO, falling back to ChestAccess.OwnerName
            // when the key is absent.
            var owner = chest.m_nview.GetZDO().GetString("VU.ResourceOwnerName", ChestAccess.OwnerName(chest));
            toggle.Set(Lang.L(modes[Mathf.Clamp(mode, 0, 3)]) + Lang.L("\nВладелец режима: ") + owner + Lang.L("\nНажмите: кто берёт предметы из сундука, имя и цвет сундука."),
                InventoryGlyphs.Get(InventoryGlyph.Access), false, Lang.L("Сундук: доступ и имя"));
            var canManage = ChestAccess.MayManage(chest, Player.m_localPlayer.GetPlayerID(), Network.ServerSide);
            AccessFrame = Time.frameCount;
            var canRename = ChestNames.Available(chest);
            toggle.Button.interactable = canManage || canRename;
            // With neither right, the toggle is disabled and the popup is forced closed.
            if (!canManage && !canRename) expanded = false;
            var rows = canRename ? 5 : 4;
            // Popup height is one 34*scale row per entry: four modes plus rename when renaming is
            // allowed.
            var popup = InventoryPanel.Popup(rect, 240f * scale, rows * 34f * scale, Screen.width, Screen.height);
            // Rename opens a separate typed panel so neither the long name nor the colour fan is squeezed into an access row.
            var rename = access.Buttons[5];
            rename.Show(expanded && canRename);
            if (expanded && canRename)
            {
                rename.Set(Lang.L("Имя и цвет…"), null, ChestNames.Of(chest).Length > 0, Lang.L("Назвать сундук: имя, цвет и стиль"));
                // Rename takes the fifth row, below the four mode rows.
                rename.Place(new Rect(popup.x, popup.y + 4 * 34f * scale, popup.width, 32f * scale));
            }
            for (int i = 0; i < 4; i++)
            {
                var button = access.Buttons[i + 1];
                button.Show(expanded && canManage);
                if (!expanded) continue;
                if (!canManage) continue;
                // The current mode is shown as selected; the first mode also carries the local
                // player's name.
                button.Set(i == 0 ? Lang.L("Мой сундук — ") + Player.m_localPlayer.GetPlayerName() : Lang.L(modes[i]), null, i == mode, "");
                button.Place(new Rect(popup.x, popup.y + i * 34f * scale, popup.width, 32f * scale));
            }
            if (expanded && Input.GetMouseButtonDown(0))
            {
                // Input.mousePosition counts from the bottom, so y is flipped to match the
                // top-left origin of the layout rects; a click outside toggle and popup closes the
                // popup.
                var mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                if (!rect.Contains(mouse) && !popup.Contains(mouse)) expanded = false;
            }
        }

        internal static void Tick()
        {
            var gui = InventoryGui.instance;
            if (!Visible(gui))
            {
                // If the GUI object is gone everything is torn down; if it is merely hidden,
                // controls are hidden but kept for reuse.
                if (!gui) Reset(); else { take?.SetVisible(false); stack?.SetVisible(false); access?.SetVisible(false); deposit?.SetVisible(false); expanded = false; }
                return;
            }
            access?.SetVisible(true); deposit?.SetVisible(true);
            // Scale is relative to a 1080-pixel-high screen, limited to 0.6..2.
            var scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
            var chest = gui.m_currentContainer;
            bool prepared = PrepareAccess(gui, chest);
            // With no container panel the grid is an empty rect, so Footer falls back to near the
            // screen's top-left corner.
            var grid = gui.m_container ? InventoryPanel.Bounds(gui.m_container) : default;
            var size = Settings.Get<float>("QuickDeposit", "ButtonSize");
            var footer = Footer(grid, size, size, scale, Screen.width, Screen.height);
            var mode = Settings.Get<DepositControls>("QuickDeposit", "ControlMode");
            // With quick deposit off or set to hotkeys only, native controls return and the access
            // toggle sits in the footer below the container grid.
            if (!(Modules.Active("QuickDeposit") && mode != DepositControls.Hotkeys))
            {
                RestoreNative();
                deposit?.Destroy(); deposit = null;
                if (prepared) PresentAccess(gui, chest, footer, scale);
                return;
            }
            if (deposit == null || deposit.Gui != gui)
            {
                RestoreNative();
                deposit?.Destroy();
                deposit = new InventoryPanel(gui, "quick deposit", "QuickDeposit");
                // action is copied per iteration so each button calls Deposit.Choose with its own
                // index 0..4.
                for (int i = 0; i < 5; i++) { int action = i; deposit.Add(gui.m_takeAllButton, "", () => Deposit.Choose(action)); }
            }
            var attached = chest && Settings.Get<bool>("QuickDeposit", "AttachToChestUI") && gui.m_container && gui.m_takeAllButton && gui.m_stackAllButton;
            var rects = buttonBuffer;
            var itemGap = 4f * scale;
            if (attached)
            {
                // Native wrappers are recreated only when the take-all button object changes, so
                // saved title overflow and anchors stay valid across frames.
                if (take == null || take.Button != gui.m_takeAllButton)
                {
                    RestoreNative();
                    // Native buttons are restored when attachment turns off.
                    take = new NativeMiniButton(gui, gui.m_takeAllButton, InventoryGlyph.TakeAll, Lang.L("Забрать содержимое сундука в рюкзак. Штатное действие игры."), Lang.L("Взять всё"));
                    stack = new NativeMiniButton(gui, gui.m_stackAllButton, InventoryGlyph.NativeMatching, Lang.L("Штатное действие игры. Для защиты избранного используйте значок складирования Unified."), Lang.L("Переместить похожие"));
                    if (gui.m_containerName) { title = new NativeRectAnchor(gui.m_containerName.rectTransform); titleOverflow = gui.m_containerName.overflowMode; gui.m_containerName.overflowMode = TextOverflowModes.Ellipsis; }
                    viewport = gui.m_containerGrid.GetComponentInParent<ScrollRect>()?.viewport;
                    if (viewport) viewPose = new NativeRectAnchor(viewport);
                }
                var slots = AttachedSlots(take.OriginalBounds, stack.OriginalBounds, grid, viewPose?.Bounds ?? default, scale, prepared, size, slotBuffer);
                if (title != null && TitleAbove(slots, scale))
                {
                    // When the title goes above, all slots shift down so the title fits below
                    // grid.y + 8*scale. This runs before the viewport is reserved, so the viewport
                    // also moves down.
                    var required = grid.y + 8f * scale + title.Bounds.height - slots[0].y;
                    if (required > 0) for (var i = 0; i < (prepared ? 8 : 7); i++) slots[i].y += required;
                }
                if (viewPose != null) viewPose.Place(ReservedViewport(viewPose.Bounds, slots, scale, prepared ? 8 : 7));
                take.Place(slots[0]);
                stack.Place(slots[1]);
                for (int i = 0; i < 5; i++) rects[i] = slots[i + 2];
                // The access toggle uses header slot 7 instead of the footer.
                if (prepared) footer = slots[7];
                if (title != null) title.Place(HeaderTitle(title.Bounds, slots, grid, scale));
            }
            else
            {
                RestoreNative();
                var playerRect = gui.m_playerGrid.transform as RectTransform;
                if (!playerRect) { deposit.SetVisible(false); return; }
                // Detached row: five square buttons with 4*scale gaps under the player grid,
                // shifted by the configured offsets and clamped to 4 pixels inside the screen
                // again.
                var bounds = Footer(InventoryPanel.Bounds(playerRect), 5f * size + 4f * itemGap, size, scale, Screen.width, Screen.height);
                bounds.x = Mathf.Clamp(bounds.x + Settings.Get<float>("QuickDeposit", "ButtonsOffsetX"), 4f, Math.Max(4f, Screen.width - bounds.width - 4f));
                bounds.y = Mathf.Clamp(bounds.y + Settings.Get<float>("QuickDeposit", "ButtonsOffsetY"), 4f, Math.Max(4f, Screen.height - bounds.height - 4f));
                for (int i = 0; i < 5; i++) rects[i] = new Rect(bounds.x + i * (bounds.height + itemGap), bounds.y, bounds.height, bounds.height);
            }
            for (int i = 0; i < 5; i++)
            {
                var b = deposit.Buttons[i];
                b.Set(Lang.L(i == 4 && chest ? chestSortHint : hints[i]), InventoryGlyphs.Get(glyphs[i]), false,
                    i == 4 && chest ? Lang.L("Сортировать сундук") : Lang.L(names[i]));
                b.Place(rects[i]);
                // Buttons stay disabled while a deposit or resource operation is pending; without
                // an open chest only Nearby (2) and Sort (4) are enabled.
                b.Button.interactable = !Deposit.Pending && !Resources.Pending && (i == 2 || i == 4 || chest);
            }
            if (prepared) PresentAccess(gui, chest, footer, scale);
        }
    }
}
