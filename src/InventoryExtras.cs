/*
 * Adds favorites, restocking and sorting to the inventory screen. Favorites come in two kinds: a
 * flag in an item's own custom data, or an "x,y" cell string kept in a semicolon-joined list in
 * the player's custom data. Both are read by Protected and by the sort filters. Alt-clicks reach
 * Toggle through the FavoriteHooks prefix, and the tooltip postfix marks flagged items. Restock
 * and Sort act on the chest that is open, and only after access, ownership and ward checks. Sort
 * gives the items it orders to the first free cells that are not blocked, using Positions and
 * Free.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified;

internal static class InventoryExtras
{
    /// <summary>
    /// ItemKey is stored on the item itself, so the flag travels with the item. SlotKey lists
    /// protected backpack cells as "x,y" strings joined by ';'.
    /// </summary>
    private const string ItemKey = "VU.Favorite", SlotKey = "VU.FavoriteSlots";
    internal const int NativeRows = 4;
    internal static int Rows(Player p) => Rows(p.TryGetUniqueKeyValue("invrows", out var value) ? value : null, p.GetInventory().GetHeight());
    /// <summary>
    /// A parsed value is clamped to 0..9, an absent or unparsable one falls back to 4, and the
    /// result never exceeds the real height. For example, saved "12" with height 5 gives min(9, 5)
    /// = 5.
    /// </summary>
    internal static int Rows(string saved, int height)
        => Math.Min(saved != null && int.TryParse(saved, out var rows) ? Mathf.Clamp(rows, 0, 9) : NativeRows, height);
    /// <summary>
    /// Builds a new set on each call, so any change has to be joined back into m_customData, as
    /// Toggle does.
    /// </summary>
    private static HashSet<string> Slots(Player p)
        => p.m_customData.TryGetValue(SlotKey, out var value) ? new HashSet<string>(value.Split(';')) : new HashSet<string>();
    private static string Slot(Vector2i v) => v.x + "," + v.y;
    /// <summary>
    /// Requires the ProtectFavorites setting. Either the item's flag or a protected entry for the
    /// cell it currently occupies is enough.
    /// </summary>
    internal static bool Protected(Player p, ItemDrop.ItemData i)
        => Settings.Get<bool>("QuickDeposit", "ProtectFavorites") && (i.m_customData.ContainsKey(ItemKey) || Slots(p).Contains(Slot(i.m_gridPos)));
    internal static bool Consumable(ItemDrop.ItemData i)
        => i.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.Consumable;

    /// <summary>
    /// Returns true when the click was used up, and the prefix then skips vanilla selection.
    /// Ctrl+Alt toggles protection for the cell at pos, even an empty one. Alt alone toggles the
    /// flag on the clicked item.
    /// </summary>
    internal static bool Toggle(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        if (!Modules.Active("QuickDeposit") || !Settings.Get<bool>("QuickDeposit", "ProtectFavorites") || grid != gui.m_playerGrid ||
            !InventoryLayers.Available(gui) || !(Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) || Deposit.Pending || Resources.Pending) return false;
        var p = Player.m_localPlayer; if (!p) return false;
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            // HashSet.Add returns false when the cell is already present, so the same click
            // removes it instead. Together that makes a toggle.
            var slots = Slots(p); if (!slots.Add(Slot(pos))) slots.Remove(Slot(pos));
            p.m_customData[SlotKey] = string.Join(";", slots);
            Util.Message(slots.Contains(Slot(pos)) ? Lang.L("Ячейка защищена от складирования и сортировки") : Lang.L("Защита ячейки снята"));
        }
        else if (item != null)
        {
            // Remove returns true only when the flag existed, so an unflagged item gets "1"
            // written in.
            if (!item.m_customData.Remove(ItemKey)) item.m_customData[ItemKey] = "1";
            Util.Message(item.m_customData.ContainsKey(ItemKey) ? Lang.L("Предмет отмечен как избранный") : Lang.L("Предмет убран из избранного"));
        }
        // Changed makes the grid redraw and also fires InventoryCountHooks, which invalidates
        // container counts.
        p.GetInventory().Changed();
        return true;
    }

    /// <summary>
    /// Tops up backpack stacks from the open chest, up to each item's stack limit, and reports the
    /// total number of items moved.
    /// </summary>
    internal static void Restock()
    {
        var p = Player.m_localPlayer; var gui = InventoryGui.instance;
        var chest = gui ? gui.m_currentContainer : null;
        if (!Util.Local(p) || !InventoryLayers.Available(gui) || !chest || !chest.IsOwner() || !chest.CheckAccess(p.GetPlayerID()) || !ChestAccess.PlayerAllowed(chest, p.GetPlayerID()) || !Network.Ward(chest.transform.position, p.GetPlayerID()) ||
            Deposit.Pending || Resources.Pending) { Util.Message(Lang.L("Для пополнения откройте разрешённый сундук.")); return; }
        int moved = 0; var backpack = Backpack.Of(p);
        foreach (var item in p.GetInventory().GetAllItems().Where(backpack.Holds).ToArray())
        {
            // Skip equipped and eligibility-disabled rows.
            if (item.m_equipped || Settings.Get<bool>("QuickDeposit", "RestockConsumablesOnly") && !Consumable(item)) continue;
            // If a stack is already at or over its limit, needed is zero or negative and the inner
            // loop exits at once.
            int needed = Stacks.Limit(p.GetInventory(), item) - item.m_stack;
            foreach (var source in chest.GetInventory().GetAllItems().ToArray())
            {
                if (needed <= 0) break;
                // Clones are compared with the favorite flag removed, so a flagged backpack stack
                // still matches an unflagged chest stack. The real items keep their flags.
                var restock = item.Clone(); var from = source.Clone();
                restock.m_customData.Remove(ItemKey); from.m_customData.Remove(ItemKey);
                if (!ExactInventory.Same(restock, from)) continue;
                // For example, needed 30 against chest stacks of 20 and 50 takes 20 and then 10.
                int take = Math.Min(needed, source.m_stack);
                // The backpack stack only grows when the chest removal succeeded.
                if (chest.GetInventory().RemoveItem(source, take)) { item.m_stack += take; needed -= take; moved += take; }
            }
        }
        p.GetInventory().Changed(); chest.Save(); Util.Message(Lang.L("Пополнено предметов: ") + moved);
    }

    private static string LocalName(string raw) => Localization.instance.Localize(raw);

    /// <summary>
    /// Orders by item type, then by localized name ignoring case in the current culture, then by
    /// quality with the highest first.
    /// </summary>
    internal static ItemDrop.ItemData[] Ordered(IEnumerable<ItemDrop.ItemData> rows, Func<string, string> translate)
        => rows.OrderBy(i => i.m_shared.m_itemType).ThenBy(i => translate(i.m_shared.m_name), StringComparer.CurrentCultureIgnoreCase)
            .ThenByDescending(i => i.m_quality).ToArray();

    /// <summary>
    /// Lists cells in row-major order, starting at firstRow.
    /// </summary>
    internal static Vector2i[] Positions(int width, int height, int firstRow, IEnumerable<Vector2i> blocked, int count)
    {
        var cells = new List<Vector2i>();
        for (int y = firstRow; y < height; y++)
            for (int x = 0; x < width; x++) cells.Add(new Vector2i(x, y));
        return Free(cells, blocked, count);
    }

    /// <summary>
    /// Returns null when fewer than count cells are free. Callers then leave every position as it
    /// was.
    /// </summary>
    internal static Vector2i[] Free(IEnumerable<Vector2i> cells, IEnumerable<Vector2i> blocked, int count)
    {
        var occupied = new HashSet<Vector2i>(blocked);
        var free = cells.Where(c => !occupied.Contains(c)).Take(count).ToArray();
        return free.Length >= count ? free : null;
    }

    internal static void Sort(bool chestOnly = false)
    {
        var p = Player.m_localPlayer; var gui = InventoryGui.instance;
        // Sorting is refused while a drag is in progress.
        if (!Util.Local(p) || Deposit.Pending || Resources.Pending || !InventoryLayers.Available(gui) || gui.m_dragGo) return;
        var chest = gui.m_currentContainer; if (chestOnly && !chest) return;
        if (chest)
        {
            // The player must also be within the GUI's auto-close distance of the chest.
            if (!chest.IsOwner() || !chest.CheckAccess(p.GetPlayerID()) || !Network.Ward(chest.transform.position, p.GetPlayerID()) || Vector3.Distance(p.transform.position, chest.transform.position) > gui.m_autoCloseDistance)
            { Util.Message(Lang.L("Дождитесь открытия доступного сундука.")); return; }
            var inv = chest.GetInventory();
            // Equipped items and, when ProtectFavorites is on, flagged items are left out of the
            // chest sort. Merged reports through changed whether any stacks were combined.
            var items = Ordered(Stacks.Merged(inv, inv.GetAllItems().Where(i =>
                !i.m_equipped && (!Settings.Get<bool>("QuickDeposit", "ProtectFavorites") || !i.m_customData.ContainsKey(ItemKey))), out var changed), LocalName);
            // Cells held by items that are not being sorted count as blocked, so those items stay
            // where they are.
            var cells = Positions(inv.GetWidth(), inv.GetHeight(), 0, inv.GetAllItems().Except(items).Select(i => i.m_gridPos), items.Length);
            // When there is no room, positions are untouched. A merge that already happened is
            // still announced with Changed.
            if (cells == null) { if (changed) inv.Changed(); return; }
            for (int i = 0; i < items.Length; i++) items[i].m_gridPos = cells[i];
            inv.Changed(); Util.Message(Lang.L("Сундук отсортирован")); return;
        }
        var my = p.GetInventory();
        var protectedSlots = Settings.Get<bool>("QuickDeposit", "ProtectFavorites") ? Slots(p) : new HashSet<string>();
        // Backpack-only sorting deliberately leaves hotbar slots in place.
        bool hotbar = Settings.Get<bool>("QuickDeposit", "IncludeHotbar"); var backpack = Backpack.Of(p);
        // Row 0 is the hotbar. Listing starts at row 1 unless IncludeHotbar is set.
        var allCells = backpack.Cells(hotbar ? 0 : 1);
        // One snapshot also combines loose duplicate stacks as a separate move.
        var mine = Ordered(Stacks.Merged(my, my.GetAllItems().Where(i =>
            !i.m_equipped && backpack.Holds(i) && !Protected(p, i) && i.m_gridPos.y > 0 | hotbar), out var myChanged), LocalName);
        var blocked = my.GetAllItems().Except(mine).Select(i => i.m_gridPos).ToHashSet();
        // Protected cells are blocked even when they are empty, so no sorted item is placed in
        // them.
        foreach (var cell in allCells) if (protectedSlots.Contains(Slot(cell))) blocked.Add(cell);
        var myCells = Free(allCells, blocked, mine.Length);
        if (myCells == null) { if (myChanged) my.Changed(); return; }
        for (int i = 0; i < mine.Length; i++) mine[i].m_gridPos = myCells[i];
        my.Changed(); Util.Message(Lang.L("Рюкзак отсортирован; защищённые ячейки сохранены"));
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class FavoriteHooks
{
    /// <summary>
    /// Modules.Try defaults to false, so if the module fails or is off, the vanilla OnSelectedItem
    /// still runs.
    /// </summary>
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
        => !Modules.Try("QuickDeposit", () => InventoryExtras.Toggle(__instance, grid, item, pos), false);
}

[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
internal static class FavoriteTooltipHooks
{
    /// <summary>
    /// Appends the favorite note to flagged items. Any failure falls back to the unchanged tooltip.
    /// </summary>
    private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
    {
        var original = __result;
        __result = Modules.Try("QuickDeposit", () => __instance.m_customData.ContainsKey("VU.Favorite") ? original + Lang.L("\n<color=#ffc85a>Избранное · не складывать автоматически</color>") : original, original);
    }
}
