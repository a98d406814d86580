/*
 * Narrows the crafting and upgrade recipe lists to one chosen category and draws clickable
 * category controls beside the recipe list. A Harmony prefix on UpdateRecipeList hands the recipes
 * to Apply, which rebuilds the category list with counts and returns the filtered recipes. The
 * postfix then runs SortRows to reorder the rows. Maintain runs Tick, which applies pending clicks
 * and setting changes by asking for a panel update, and then Present, which builds or reuses an
 * InventoryPanel and lays its buttons out as an icon column or a dropdown. All of these share the
 * static fields below.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimUnified;

internal static class CraftFilter
{
    /// <summary>
    /// gui, station and tab hold the context of the last Apply call. A change in any of them closes
    /// the dropdown and resets the scroll offset.
    /// </summary>
    private static InventoryGui gui;
    private static CraftingStation station;
    private static bool tab;
    private static string selected = "All";
    /// <summary>
    /// A category clicked in the panel; Tick moves it into selected and requests a refresh.
    /// </summary>
    private static string pending;
    private static bool dropdown;
    private static bool refresh;
    /// <summary>
    /// Index of the first category shown; the icon column and the dropdown share it.
    /// </summary>
    private static int first;
    private static readonly List<CraftCategory> categories = new();
    private static string lastMode;
    private static string lastOptions;
    /// <summary>
    /// builtOptions and builtCount describe the categories the current panel was built for. -1
    /// matches no count, so the next Present rebuilds.
    /// </summary>
    private static InventoryPanel panel;
    private static string builtOptions;
    private static int builtCount = -1;

    /// <summary>
    /// Destroys the panel and clears the selection. If the inventory is open, Tick redraws the
    /// crafting panel on its next run.
    /// </summary>
    internal static void Reset()
    {
        ResetUI();
        if (gui && InventoryGui.IsVisible())
            refresh = true;
        selected = "All";
        pending = null;
        dropdown = false;
        categories.Clear();
        first = 0;
    }

    /// <summary>
    /// Item type enum name; "Type:" plus this name forms a category id in GameTypes mode.
    /// </summary>
    private static string Type(Recipe recipe)
        => recipe.m_item.m_itemData.m_shared.m_itemType.ToString();

    /// <summary>
    /// Returns the recipes unchanged when there is no local player. Otherwise it records the
    /// category counts in categories and returns only the recipes matching selected.
    /// </summary>
    internal static List<Recipe> Apply(InventoryGui target,
        List<Recipe> recipes)
    {
        if (!Player.m_localPlayer)
            return recipes;

        CraftingStation current =
            Player.m_localPlayer.GetCurrentCraftingStation();
        bool craft = target.InCraftTab();
        if (gui != target
            || station != current
            || tab != craft)
        {
            // Keeps the current category across stations unless ResetOnStationChange is set.
            if (Settings.Get<bool>(
                    "CraftingFilter",
                    "ResetOnStationChange"))
                selected = "All";
            dropdown = false;
            first = 0;
        }
        gui = target;
        station = current;
        tab = craft;

        Recipe[] available = recipes
            .Where(r =>
            {
                if (!(r && r.m_item))
                    return false;
                // Upgrade tab: a recipe counts only for items with more than one quality level
                // that the player carries. The carried copy must also be below max quality, or the
                // station must be an upgrader, or the NoUpgradeCost global key must be set.
                if (!craft)
                    return r.m_item.m_itemData.m_shared.m_maxQuality > 1
                        && Player.m_localPlayer.GetInventory().GetAllItems()
                            .Any(i => i.m_shared.m_name
                                    == r.m_item.m_itemData.m_shared.m_name
                                && (i.m_quality
                                        < i.m_shared.m_maxQuality
                                    || (current && current.m_upgrader)
                                    || ZoneSystem.instance.GetGlobalKey(
                                        GlobalKeys.NoUpgradeCost)));
                return !r.m_noCraftOnlyUpgrade;
            })
            .ToArray();
        ItemCategories.Refresh();
        categories.Clear();
        // "All" is always first, and its count is the number of recipes that passed the checks
        // above.
        categories.Add(new CraftCategory
        {
            Id = "All",
            Name = CraftCategories.Name("All"),
            Count = available.Length
        });
        if (Settings.Get<CraftCategoryMode>(
                "CraftingFilter",
                "CategoryMode") == CraftCategoryMode.GameTypes)
        {
            // One category per item type that has recipes, sorted by display name; its icon comes
            // from the first recipe in the group.
            foreach (IGrouping<string, Recipe> group in available
                .GroupBy(Type)
                .OrderBy(g => CraftCategories.Name("Type:" + g.Key)))
                categories.Add(new CraftCategory
                {
                    Id = "Type:" + group.Key,
                    Name = CraftCategories.Name("Type:" + group.Key),
                    Icon = group.First().m_item.m_itemData.GetIcon(),
                    Count = group.Count()
                });
        }
        else
        {
            Dictionary<string, Recipe[]> groups = available
                .GroupBy(r => ItemCategories.Category(r.m_item))
                .ToDictionary(g => g.Key, g => g.ToArray());
            // Walks ItemCategories.Order so categories keep that order; ids with no recipes are
            // left out.
            foreach (string id in ItemCategories.Order)
                if (groups.TryGetValue(id, out Recipe[] rows))
                    categories.Add(new CraftCategory
                    {
                        Id = id,
                        Name = Lang.L(ItemCategories.Names[id]),
                        Icon = rows[0].m_item.m_itemData.GetIcon(),
                        Count = rows.Length
                    });
        }
        // Falls back to "All" when the chosen category has no recipes here, for example a type id
        // after moving to a station that crafts none of that type.
        if (!categories.Any(c => c.Id == selected))
            selected = "All";
        if (selected == "All")
            return recipes;

        // Filters the full incoming list, not available, by ItemCategories.Match on the selected
        // id.
        return recipes.Where(r => r && r.m_item
            && ItemCategories.Match(selected, r.m_item)).ToList();
    }

    internal static void Maintain()
    {
        // An exception from either step goes to Modules.Fault instead of propagating.
        try
        {
            Tick();
            Present();
        }
        catch (Exception e)
        {
            Modules.Fault("CraftingFilter", "Refresh", e, null);
        }
    }

    internal static void Tick()
    {
        InventoryGui target = InventoryGui.instance;
        if (!target || !InventoryGui.IsVisible())
        {
            dropdown = false;
            return;
        }
        // The choice is applied here, outside the button callback, and the dropdown closes.
        if (pending != null)
        {
            selected = pending;
            pending = null;
            refresh = true;
            dropdown = false;
        }
        string mode =
            Settings.Get<CraftCategoryMode>("CraftingFilter",
                "CategoryMode").ToString();
        // A new category mode changes the id scheme, so the selection and scroll offset go back to
        // the start.
        if (mode != lastMode)
        {
            lastMode = mode;
            selected = "All";
            first = 0;
            dropdown = false;
            refresh = true;
        }
        // Joins the three settings into one string so a change to any of them triggers a single
        // redraw.
        string options = mode
            + Settings.Get<CraftRecipeOrder>("CraftingFilter",
                "RecipeOrder")
            + Settings.Get<bool>("CraftingFilter", "ResetOnStationChange");
        if (options != lastOptions)
        {
            lastOptions = options;
            refresh = true;
        }
        if (refresh)
        {
            refresh = false;
            target.UpdateCraftingPanel(false);
        }
    }

    internal static void SortRows(InventoryGui target)
    {
        // Uses the localized item name; if it is empty or still begins with "$", the game object's
        // name is used instead.
        string Name(InventoryGui.RecipeDataPair row)
        {
            ItemDrop item = row.Recipe.m_item;
            string key = item.m_itemData.m_shared.m_name;
            string name = Localization.instance != null
                ? Localization.instance.Localize(key)
                : key;
            if (!string.IsNullOrEmpty(name) && !name.StartsWith("$"))
                return name;
            return item.gameObject.name;
        }

        // Sorts only under the default order (SpawnerName = 0), with a local player and at least
        // two rows.
        if (Settings.Get<CraftRecipeOrder>("CraftingFilter",
                "RecipeOrder") != default(CraftRecipeOrder)
            || !Player.m_localPlayer
            || target.m_availableRecipes.Count < 2)
            return;
        InventoryGui.RecipeDataPair[] sorted = CraftOrdering
            .ByName(target.m_availableRecipes,
                Name,
                row => row.ItemData?.m_quality ?? 0)
            .ToArray();
        // Replaces the list contents in place so the InventoryGui keeps the same list object.
        target.m_availableRecipes.Clear();
        target.m_availableRecipes.AddRange(sorted);
        // Moves each row to match its new index, e.g. the third row (i = 2) goes to y = -2 *
        // m_recipeListSpace.
        for (int i = 0; i < sorted.Length; ++i)
            if (sorted[i].InterfaceElement
                && sorted[i].InterfaceElement.transform
                    is RectTransform rectTransform)
                rectTransform.anchoredPosition =
                    new Vector2(0f,
                        -i * target.m_recipeListSpace);
    }

    private static void ResetUI()
    {
        panel?.Destroy();
        panel = null;
        builtCount = -1;
    }

    /// <summary>
    /// Places the icon column centred under the repair button when it is shown, or else just left
    /// of the viewport. For viewport (500,200,300,400), no repair button, size 40, gap 4, zero
    /// offsets and a 1920x1080 screen, the result is Rect(456,200,40,400).
    /// </summary>
    internal static Rect IconArea(Rect viewport, Rect repair,
        bool repairVisible, float size, float gap, float offsetX,
        float offsetY, float screenWidth, float screenHeight)
    {
        float x = repairVisible
            ? repair.center.x - size / 2f
            : viewport.x - size - gap;
        float y = Math.Max(viewport.y,
            repairVisible ? repair.yMax + gap : viewport.y);
        // Keeps a 4-pixel margin from the screen edges; the inner Max prevents an inverted range
        // on tiny screens.
        float left = Mathf.Clamp(x + offsetX, 4f,
            Math.Max(4f, screenWidth - size - 4f));
        float top = Mathf.Clamp(y + offsetY, 4f,
            Math.Max(4f, screenHeight - size - 4f));
        // Runs down to the viewport bottom or the screen margin, whichever is higher, but is never
        // shorter than one icon.
        return new Rect(left, top, size,
            Math.Max(size,
                Math.Min(viewport.yMax, screenHeight - 4f) - top));
    }

    /// <summary>
    /// Rebuilds the panel only when its layout key or the GUI changes, then shows the buttons this
    /// frame needs and hides the others.
    /// </summary>
    private static void Present()
    {
        InventoryGui target = InventoryGui.instance;
        if (!Modules.Active("CraftingFilter") || !target
            || !InventoryGui.IsVisible()
            || !target.m_crafting.gameObject.activeInHierarchy
            || categories.Count == 0)
        {
            ResetUI();
            return;
        }
        // Hides the panel without destroying it, so it can reappear without a rebuild.
        if (!InventoryLayers.Available(target))
        {
            panel?.SetVisible(false);
            dropdown = false;
            return;
        }
        panel?.SetVisible(true);
        ScrollRect scrollRect =
            target.m_recipeListRoot.GetComponentInParent<ScrollRect>();
        RectTransform viewport = scrollRect && scrollRect.viewport
            ? scrollRect.viewport
            : target.m_recipeListRoot.parent as RectTransform;
        if (!viewport)
            return;
        Rect bounds = InventoryPanel.Bounds(viewport);
        // Scales from a 1080-pixel-high screen, e.g. 1440 gives about 1.33, limited to 0.6–2.
        float scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
        float size = Settings.Get<float>("CraftingFilter", "IconSize")
            * scale;
        float gap = 4f * scale;
        RectTransform repair = target.m_repairButton
            ? target.m_repairButton.transform as RectTransform
            : null;
        bool repairVisible = repair && repair.gameObject.activeInHierarchy;
        Rect area = IconArea(bounds,
            repair ? InventoryPanel.Bounds(repair) : bounds,
            repairVisible, size, gap,
            Settings.Get<float>("CraftingFilter", "OffsetX"),
            Settings.Get<float>("CraftingFilter", "OffsetY"),
            Screen.width, Screen.height);
        bool icons = Settings.Get<CraftFilterView>("CraftingFilter", "View")
            == CraftFilterView.Icons;
        // The view mode plus the ordered ids; any difference forces a rebuild.
        string key = icons + "/"
            + string.Join(";", categories.Select(c => c.Id));

        if (panel == null || panel.Gui != target
                          || builtCount != categories.Count
                          || builtOptions != key)
        {
            ResetUI();
            panel = new InventoryPanel(target, "craft filter",
                "CraftingFilter");
            builtCount = categories.Count;
            builtOptions = key;
            // Button indices: 0 is the up arrow, 1..Count are categories in list order, Count+1 is
            // the down arrow and Count+2 is the dropdown toggle. The layout code below relies on
            // this order.
            panel.Add(target.m_tabCraft, "▲",
                () => first = Math.Max(0, first - 1));
            foreach (CraftCategory category in categories)
            {
                // Each callback stores its own category id into pending instead of changing
                // selected directly.
                string id = category.Id;
                panel.Add(target.m_tabCraft, category.Name,
                    () =>
                {
                    pending = id;
                    dropdown = false;
                });
            }
            panel.Add(target.m_tabCraft, "▼",
                () => first = Math.Min(
                    categories.Count - 1, first + 1));
            panel.Add(target.m_tabCraft, Lang.L("Фильтр ▾"),
                () => dropdown = !dropdown);
        }

        HashSet<InventoryButton> displayed = new();
        if (icons)
        {
            // Fits as many icons as the area allows, e.g. height 400, size 40, gap 4 gives 404 /
            // 44 = 9. With 12 categories the column scrolls, leaving 7 slots for categories, and
            // first is clamped to 0–5.
            int visible = Math.Max(1,
                (int)((area.height + gap) / (size + gap)));
            bool scroll = categories.Count > visible;
            int capacity = Math.Max(1,
                visible - (scroll ? 2 : 0));
            first = Mathf.Clamp(first, 0,
                Math.Max(0, categories.Count - capacity));
            float y = area.y;
            if (scroll)
            {
                InventoryButton button = panel.Buttons[0];
                Show(button, displayed);
                button.Place(new Rect(area.x, y, size, size));
                // The arrows stay visible but are disabled at either end of the list.
                button.Button.interactable = first > 0;
                y += size + gap;
            }
            for (int i = first; i < Math.Min(categories.Count,
                     first + capacity); ++i)
            {
                InventoryButton button = panel.Buttons[i + 1];
                CraftCategory category = categories[i];
                Show(button, displayed);
                button.Set(category.Id == "All"
                        ? Lang.L("Все") : category.Name,
                    category.Icon, category.Id == selected, "");
                button.Tip.m_text = category.Name + " · "
                    + category.Count;
                button.Place(new Rect(area.x, y, size, size));
                y += size + gap;
            }
            if (scroll)
            {
                InventoryButton button = panel.Buttons[
                    categories.Count + 1];
                Show(button, displayed);
                button.Place(new Rect(area.x, y, size, size));
                button.Button.interactable = first + capacity
                    < categories.Count;
            }
        }
        else
        {
            InventoryButton button = panel.Buttons[categories.Count + 2];
            Rect anchor = new(
                Mathf.Clamp(area.x - 30f * scale, 4f,
                    Math.Max(4f, Screen.width - 110f * scale)),
                area.y, 110f * scale, 32f * scale);
            Show(button, displayed);
            button.Place(anchor);
            button.Tip.m_text = Lang.L("Категория: ")
                + CraftCategories.Name(selected);
            if (dropdown)
            {
                // Shows at most 10 rows; when scrolling, the popup gets two more rows for the
                // arrows.
                int visible = Math.Min(10, categories.Count);
                first = Mathf.Clamp(first, 0,
                    Math.Max(0, categories.Count - visible));
                bool scroll = visible < categories.Count;
                float rowHeight = 32f * scale;
                Rect popup = InventoryPanel.Popup(anchor, 240f * scale,
                    (visible + (scroll ? 2 : 0)) * rowHeight,
                    Screen.width, Screen.height);
                float rowY = popup.y;
                if (scroll)
                {
                    InventoryButton previous = panel.Buttons[0];
                    Show(previous, displayed);
                    previous.Place(new Rect(popup.x, rowY,
                        popup.width, rowHeight));
                    previous.Button.interactable = first > 0;
                    rowY += rowHeight;
                }
                for (int i = first; i < Math.Min(categories.Count,
                        first + visible); ++i)
                {
                    InventoryButton row = panel.Buttons[i + 1];
                    Show(row, displayed);
                    row.Set(categories[i].Name + " · "
                            + categories[i].Count,
                        null, categories[i].Id == selected, "");
                    row.Place(new Rect(popup.x, rowY, popup.width,
                        rowHeight));
                    rowY += rowHeight;
                }
                if (scroll)
                {
                    InventoryButton next = panel.Buttons[
                        categories.Count + 1];
                    Show(next, displayed);
                    next.Place(new Rect(popup.x, rowY,
                        popup.width, rowHeight));
                    next.Button.interactable = first + visible
                        < categories.Count;
                }
                if (Input.GetMouseButtonDown(0))
                {
                    // Input.mousePosition counts y from the bottom, so it is flipped to compare
                    // with these rects.
                    Vector2 mouse = new(Input.mousePosition.x,
                        Screen.height - Input.mousePosition.y);
                    if (!anchor.Contains(mouse)
                        && !popup.Contains(mouse))
                        dropdown = false;
                }
            }
        }
        // Buttons not placed this frame are hidden, e.g. categories scrolled out of view or
        // dropdown rows while it is closed.
        foreach (InventoryButton button in panel.Buttons)
            if (!displayed.Contains(button))
                button.Show(false);
    }

    /// <summary>
    /// Records the button so the final pass in Present leaves it visible.
    /// </summary>
    private static void Show(InventoryButton button,
        HashSet<InventoryButton> displayed)
    {
        displayed.Add(button);
        button.Show(true);
    }

    internal static void Draw()
    {
    }
}

[HarmonyPatch(typeof(InventoryGui), "UpdateRecipeList")]
internal static class CraftFilterHooks
{
    private static void Prefix(InventoryGui __instance,
        ref List<Recipe> recipes)
    {
        // A ref parameter cannot be captured by a lambda, so the list is copied to a local first;
        // if Apply fails, Modules.Try falls back to the unfiltered list.
        List<Recipe> input = recipes;
        recipes = Modules.Try("CraftingFilter",
            () => CraftFilter.Apply(__instance, input), input);
    }

    private static void Postfix(InventoryGui __instance)
        => Modules.Run("CraftingFilter",
            () => CraftFilter.SortRows(__instance));
}

internal enum CraftFilterView { Dropdown, Icons }
internal enum CraftCategoryMode { AdminMenu, GameTypes }
/// <summary>
/// SpawnerName is the default value, which SortRows treats as sorting by name.
/// </summary>
internal enum CraftRecipeOrder { SpawnerName = 0, Native }
