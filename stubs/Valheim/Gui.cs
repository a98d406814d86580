// Stand-in for the game Valheim's classes, written from this plug-in's calls; not the real game.
// The inventory window: InventoryGui (player grid, container panel, crafting panel, drag and drop)
// and InventoryGrid. Where the game loads the window from its assets, Awake builds plain uGUI
// objects with the names, components and fields the plug-in looks for.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The inventory window. A run opens it with Show(container) (null: only the player's inventory),
/// picks up and drops items through the grids' OnLeftClick (or by calling OnSelectedItem),
/// selects a recipe by clicking its row (SetRecipe) and crafts with m_craftButton.onClick: the
/// craft finishes in UpdateRecipe after m_craftDuration seconds of frames.
/// </summary>
public class InventoryGui : MonoBehaviour
{
    /// <summary>One row of the recipe list: the recipe, the item an upgrade applies to, its row object.</summary>
    public struct RecipeDataPair
    {
        public RecipeDataPair(Recipe recipe, ItemDrop.ItemData item, GameObject element, bool canCraft)
        {
            Recipe = recipe;
            ItemData = item;
            InterfaceElement = element;
            CanCraft = canCraft;
        }

        public Recipe Recipe { get; }
        public ItemDrop.ItemData ItemData { get; }
        public GameObject InterfaceElement { get; }
        public bool CanCraft { get; }
    }

    public static InventoryGui instance { get; private set; }

    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_container;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public TMP_Text m_containerName;
    public TMP_Text m_weight;
    public Button m_takeAllButton;
    public Button m_stackAllButton;
    public Button m_craftButton;
    public Button m_repairButton;
    public Button m_tabCraft;
    public Button m_tabUpgrade;
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 30f;
    public GameObject[] m_recipeRequirementList;
    public GameObject m_variantDialog;
    public GameObject m_skillsDialog;
    public GameObject m_textsDialog;
    public GameObject m_splitDialog;
    public GameObject m_trophiesPanel;
    public GameObject m_achievementsPanel;
    public UIGroupHandler[] m_uiGroups;
    public int m_activeGroup = 1;
    public float m_autoCloseDistance = 4f;

    public Container m_currentContainer;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public GameObject m_dragGo;

    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public float m_craftDuration = 1f;
    public float m_craftTimer = -1f;
    public int m_multiCraftAmount = 1;
    public bool m_multiCrafting;
    public bool m_touchMultiCrafting;

    void Awake()
    {
        instance = this;
        GuiParts.Root(gameObject);
        var prefabs = GuiParts.NewRect("prefabs", transform, 0, 0, 100, 100);
        prefabs.gameObject.SetActive(false);
        var tooltip = GuiParts.NewRect("InventoryTooltip", prefabs, 0, 0, 300, 150);
        tooltip.gameObject.AddComponent<Image>();
        GuiParts.NewText("Topic", tooltip, "", 0, 50, 280, 30);
        GuiParts.NewText("Text", tooltip, "", 0, -20, 280, 100);
        var element = GuiParts.NewRect("element", prefabs, 0, 0, 64, 64);
        element.pivot = new Vector2(0f, 1f);
        var cell = element.gameObject.AddComponent<InventoryElement>();
        element.gameObject.AddComponent<Image>();
        element.gameObject.AddComponent<Button>();
        cell.m_icon = GuiParts.NewImage("icon", element, 32, -32, 56, 56);
        cell.m_amount = GuiParts.NewText("amount", element, "", 32, -54, 60, 20);
        GuiParts.NewText("binding", element, "", 10, -10, 20, 20);
        cell.m_tooltip = element.gameObject.AddComponent<UITooltip>();
        cell.m_tooltip.m_tooltipPrefab = tooltip.gameObject;
        var row = GuiParts.NewRect("RecipeElement", prefabs, 0, 0, 240, 28);
        row.pivot = new Vector2(0f, 1f);
        row.gameObject.AddComponent<Image>();
        row.gameObject.AddComponent<Button>();
        GuiParts.NewImage("icon", row, 14, -14, 24, 24);
        GuiParts.NewText("name", row, "", 130, -14, 200, 28);
        m_recipeElementPrefab = row.gameObject;

        m_inventoryRoot = GuiParts.NewRect("root", transform, 0, 0, 0, 0);
        m_inventoryRoot.anchorMin = Vector2.zero;
        m_inventoryRoot.anchorMax = Vector2.one;

        m_player = GuiParts.NewRect("Player", m_inventoryRoot, -300, -150, 600, 320);
        m_playerGrid = Grid("PlayerGrid", m_player, element.gameObject);
        var weight = GuiParts.NewRect("Weight", m_player, 350, -110, 90, 60);
        weight.gameObject.AddComponent<Image>();
        GuiParts.NewImage("icon", weight, 0, 10, 32, 32);
        m_weight = GuiParts.NewText("weight", weight, "", 0, -18, 80, 24);

        m_container = GuiParts.NewRect("Container", m_inventoryRoot, -300, 250, 600, 360);
        m_containerName = GuiParts.NewText("container_name", m_container, "", 0, 160, 400, 30);
        var view = GuiParts.NewRect("Viewport", m_container, 0, -20, 580, 290);
        view.gameObject.AddComponent<ScrollRect>().viewport = view;
        m_containerGrid = Grid("ContainerGrid", view, element.gameObject);
        m_takeAllButton = GuiParts.NewButton("TakeAll", m_container, "$inventory_takeall", 200, -170, 160, 36, OnTakeAll);
        m_stackAllButton = GuiParts.NewButton("StackAll", m_container, "$inventory_stackall", 20, -170, 160, 36, OnStackAll);
        m_container.gameObject.SetActive(false);

        m_crafting = GuiParts.NewRect("Crafting", m_inventoryRoot, 400, 100, 560, 640);
        m_tabCraft = GuiParts.NewButton("TabCraft", m_crafting, "$inventory_craftbutton", -180, 300, 160, 36, OnTabCraftPressed);
        m_tabUpgrade = GuiParts.NewButton("TabUpgrade", m_crafting, "$inventory_upgradebutton", 0, 300, 160, 36, OnTabUpgradePressed);
        m_tabCraft.interactable = false;
        var list = GuiParts.NewRect("RecipeList", m_crafting, -140, 0, 260, 520);
        var listView = GuiParts.NewRect("Viewport", list, 0, 0, 260, 520);
        list.gameObject.AddComponent<ScrollRect>().viewport = listView;
        m_recipeListRoot = GuiParts.NewRect("Content", listView, -130, 260, 260, 520);
        m_recipeListRoot.pivot = new Vector2(0f, 1f);
        var requirements = GuiParts.NewRect("Requirements", m_crafting, 130, 0, 280, 70);
        m_recipeRequirementList = new GameObject[4];
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var tile = GuiParts.NewRect("res", requirements, -105 + i * 70, 0, 64, 64);
            tile.gameObject.AddComponent<Image>();
            GuiParts.NewImage("res_icon", tile, 0, 6, 40, 40);
            GuiParts.NewText("res_name", tile, "", 0, 40, 90, 20);
            GuiParts.NewText("res_amount", tile, "", 0, -24, 64, 20);
            tile.gameObject.SetActive(false);
            m_recipeRequirementList[i] = tile.gameObject;
        }
        m_craftButton = GuiParts.NewButton("CraftButton", m_crafting, "$inventory_craftbutton", 130, -250, 300, 40, OnCraftPressed);
        m_repairButton = GuiParts.NewButton("RepairButton", m_crafting, "", -300, 250, 40, 40, OnRepairPressed);
        m_repairButton.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip.gameObject;

        m_info = GuiParts.NewRect("Info", m_inventoryRoot, -780, 0, 200, 300);
        m_uiGroups = new[] { m_container, m_player, m_info, m_crafting }.Select(p => p.gameObject.AddComponent<UIGroupHandler>()).ToArray();

        // Dialogs of the window, closed.
        m_variantDialog = Dialog("VariantDialog");
        m_skillsDialog = Dialog("SkillsDialog");
        m_textsDialog = Dialog("TextsDialog");
        m_splitDialog = Dialog("SplitDialog");
        m_trophiesPanel = Dialog("TrophiesPanel");
        m_achievementsPanel = Dialog("AchievementsPanel");
        m_inventoryRoot.gameObject.SetActive(false);
    }

    InventoryGrid Grid(string name, Transform parent, GameObject elementPrefab)
    {
        var rect = GuiParts.NewRect(name, parent, 0, 0, 560, 280);
        var grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = elementPrefab;
        grid.m_gridRoot = GuiParts.NewRect("Root", rect, -280, 140, 560, 280);
        grid.m_gridRoot.pivot = new Vector2(0f, 1f);
        grid.m_onSelected = OnSelectedItem;
        grid.m_onRightClick = OnRightClickItem;
        return grid;
    }

    GameObject Dialog(string name)
    {
        var dialog = GuiParts.NewRect(name, transform, 0, 0, 600, 400).gameObject;
        dialog.SetActive(false);
        return dialog;
    }

    void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_inventoryRoot && instance.m_inventoryRoot.gameObject.activeSelf;

    public void Show(Container container, int activeGroup = 1)
    {
        var player = Player.m_localPlayer;
        if (!player || player.IsDead()) return;
        m_inventoryRoot.gameObject.SetActive(true);
        if (container && container != m_currentContainer)
        {
            CloseContainer();
            m_currentContainer = container;
            if (container.IsOwner()) container.SetInUse(true);
            m_containerName.text = Localization.instance.Localize(container.GetInventory().GetName());
        }
        SetActiveGroup(m_uiGroups[activeGroup], false);
        UpdateCraftingPanel();
    }

    public void Hide()
    {
        if (!m_inventoryRoot.gameObject.activeSelf) return;
        SetupDragItem(null, null, 1);
        CloseContainer();
        m_craftTimer = -1f;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    /// <summary>
    /// The game's SetActiveGroup also moves keyboard and gamepad focus to the chosen panel and can
    /// play a sound. This stub ignores playSound and only records the group's index in
    /// m_activeGroup; a handler that is not in m_uiGroups leaves the index unchanged.
    /// </summary>
    public void SetActiveGroup(UIGroupHandler group, bool playSound)
    {
        int index = Array.IndexOf(m_uiGroups, group);
        if (index >= 0) m_activeGroup = index;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var player = Player.m_localPlayer;
        if (!IsVisible()) return;
        if (!player || player.IsDead())
        {
            Hide();
            return;
        }
        UpdateContainer(player);
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateRecipe(player, Time.deltaTime);
        UpdateRepair();
    }

    // ---- the container panel

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateContainer(Player player)
    {
        if (!m_currentContainer)
        {
            if (m_container.gameObject.activeSelf) m_container.gameObject.SetActive(false);
            return;
        }
        if (!m_container.gameObject.activeSelf) m_container.gameObject.SetActive(true);
        m_containerGrid.UpdateInventory(m_currentContainer.GetInventory(), null, m_dragItem);
        if (Vector3.Distance(player.transform.position, m_currentContainer.transform.position) > m_autoCloseDistance) CloseContainer();
    }

    public void CloseContainer()
    {
        if (m_currentContainer)
        {
            if (m_dragInventory != null && m_dragInventory == m_currentContainer.GetInventory()) SetupDragItem(null, null, 1);
            if (m_currentContainer.IsOwner()) m_currentContainer.SetInUse(false);
        }
        m_currentContainer = null;
        m_containerGrid.UpdateInventory(null, null, null);
        m_container.gameObject.SetActive(false);
    }

    /// <summary>Moves every item of the open container into the player's inventory, as far as it fits.</summary>
    public void OnTakeAll()
    {
        var player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        var from = m_currentContainer.GetInventory();
        var to = player.GetInventory();
        foreach (var item in from.GetAllItems().ToArray()) Transfer(from, to, item);
        from.Changed();
        to.Changed();
    }

    /// <summary>Moves the player's items that the open container already holds into it.</summary>
    public void OnStackAll()
    {
        var player = Player.m_localPlayer;
        if (!player || !m_currentContainer) return;
        SetupDragItem(null, null, 1);
        var from = player.GetInventory();
        var to = m_currentContainer.GetInventory();
        foreach (var item in from.GetAllItems().ToArray())
            if (!item.m_equipped && to.GetAllItems().Any(i => i.m_shared.m_name == item.m_shared.m_name)) Transfer(from, to, item);
        from.Changed();
        to.Changed();
    }

    /// <summary>Moves the whole item (stacked onto equal items where it can); nothing moves if it does not fit.</summary>
    static void Transfer(Inventory from, Inventory to, ItemDrop.ItemData item)
    {
        if (item.m_equipped) return;
        from.m_inventory.Remove(item);
        if (!to.AddItem(item)) from.m_inventory.Add(item);
    }

    static bool Stackable(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
        a != b && a.m_shared.m_maxStackSize > 1 && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    // ---- drag and drop between the grids

    /// <summary>
    /// A click on a grid cell: with nothing held the clicked item is picked up (Shift: half the
    /// stack); with an item held it is put down on the cell, stacked onto an equal item or swapped.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        var player = Player.m_localPlayer;
        if (!player || grid.m_inventory == null) return;
        if (m_dragItem != null)
        {
            Drop(player, grid.m_inventory, item, pos);
            return;
        }
        if (item == null) return;
        int amount = mod == InventoryGrid.Modifier.Split && item.m_stack > 1 ? item.m_stack / 2 : item.m_stack;
        SetupDragItem(item, grid.m_inventory, amount);
    }

    void Drop(Player player, Inventory target, ItemDrop.ItemData item, Vector2i pos)
    {
        var source = m_dragInventory;
        var dragged = m_dragItem;
        int amount = Math.Min(m_dragAmount, dragged.m_stack);
        if (source == null || !source.GetAllItems().Contains(dragged) || item == dragged)
        {
            SetupDragItem(null, null, 1);
            return;
        }
        if (source != target && source == player.GetInventory() && player.IsItemEquiped(dragged)) player.UnequipItem(dragged);
        if (item == null)
        {
            if (amount >= dragged.m_stack)
            {
                source.m_inventory.Remove(dragged);
                dragged.m_gridPos = pos;
                target.m_inventory.Add(dragged);
            }
            else
            {
                var part = dragged.Clone();
                part.m_stack = amount;
                part.m_gridPos = pos;
                dragged.m_stack -= amount;
                target.m_inventory.Add(part);
            }
        }
        else if (Stackable(item, dragged) && item.m_stack < item.m_shared.m_maxStackSize)
        {
            int moved = Math.Min(amount, item.m_shared.m_maxStackSize - item.m_stack);
            item.m_stack += moved;
            dragged.m_stack -= moved;
            if (dragged.m_stack <= 0) source.m_inventory.Remove(dragged);
        }
        else if (amount >= dragged.m_stack)
        {
            if (target != source && target == player.GetInventory() && player.IsItemEquiped(item)) player.UnequipItem(item);
            source.m_inventory.Remove(dragged);
            target.m_inventory.Remove(item);
            item.m_gridPos = dragged.m_gridPos;
            dragged.m_gridPos = pos;
            target.m_inventory.Add(dragged);
            source.m_inventory.Add(item);
        }
        else return;
        SetupDragItem(null, null, 1);
        source.Changed();
        if (target != source) target.Changed();
    }

    /// <summary>Holds an item on the pointer (m_dragGo shows it); null lets go.</summary>
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo)
        {
            Destroy(m_dragGo);
            m_dragGo = null;
        }
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
        if (item == null) return;
        m_dragGo = GuiParts.NewRect("drag", transform, 0, 0, 64, 64).gameObject;
        m_dragGo.AddComponent<Image>().sprite = item.GetIcon();
    }

    /// <summary>A right click on a player's item equips or unequips it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRightClickItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos)
    {
        var player = Player.m_localPlayer;
        if (!player || item == null || grid.m_inventory != player.GetInventory()) return;
        if (player.IsItemEquiped(item)) player.UnequipItem(item);
        else player.EquipItem(item);
    }

    // ---- the crafting panel

    /// <summary>The craft tab is the one whose button is switched off.</summary>
    public bool InCraftTab() => !m_tabCraft.interactable;

    public void OnTabCraftPressed()
    {
        m_tabCraft.interactable = false;
        m_tabUpgrade.interactable = true;
        UpdateCraftingPanel();
    }

    public void OnTabUpgradePressed()
    {
        m_tabCraft.interactable = true;
        m_tabUpgrade.interactable = false;
        UpdateCraftingPanel();
    }

    /// <summary>
    /// Lists the recipes the player knows that need no station or the station in use (every
    /// recipe under the no-cost cheat).
    /// </summary>
    public void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var recipes = new List<Recipe>();
        if (ObjectDB.instance)
            foreach (var recipe in ObjectDB.instance.m_recipes)
                if (recipe && recipe.m_item && (player.NoCostCheat()
                    || player.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name) && AtStation(player, recipe.m_craftingStation)))
                    recipes.Add(recipe);
        UpdateRecipeList(recipes);
    }

    static bool AtStation(Player player, CraftingStation needed)
    {
        var station = player.GetCurrentCraftingStation();
        return !needed || station && station.m_name == needed.m_name;
    }

    /// <summary>
    /// Rebuilds the rows: in the craft tab one per recipe, in the upgrade tab one per item of the
    /// player that the recipe can raise a quality level. The selection stays on its row if it is
    /// still listed, else goes to the first row.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        var player = Player.m_localPlayer;
        var selected = m_selectedRecipe;
        foreach (var old in m_availableRecipes)
            if (old.InterfaceElement) DestroyImmediate(old.InterfaceElement);
        m_availableRecipes.Clear();
        bool craft = InCraftTab();
        foreach (var recipe in recipes)
        {
            if (!recipe || !recipe.m_item) continue;
            if (craft)
            {
                AddRecipeToList(player, recipe, null);
                continue;
            }
            foreach (var item in player.GetInventory().GetAllItems())
                if (item.m_shared.m_name == recipe.m_item.m_itemData.m_shared.m_name && item.m_quality < item.m_shared.m_maxQuality)
                    AddRecipeToList(player, recipe, item);
        }
        int index = m_availableRecipes.FindIndex(r => r.Recipe == selected.Recipe && r.ItemData == selected.ItemData);
        SetRecipe(index >= 0 ? index : 0, false);
    }

    void AddRecipeToList(Player player, Recipe recipe, ItemDrop.ItemData item)
    {
        int quality = item != null ? item.m_quality + 1 : 1;
        bool canCraft = player.HaveRequirements(recipe, false, quality, 1);
        var row = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
        ((RectTransform)row.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
        row.transform.Find("icon").GetComponent<Image>().sprite = recipe.m_item.m_itemData.GetIcon();
        string name = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name);
        row.transform.Find("name").GetComponent<TMP_Text>().text = item != null ? name + " +" + quality : name;
        row.GetComponent<Button>().onClick.AddListener(() => SetRecipe(m_availableRecipes.FindIndex(r => r.InterfaceElement == row), false));
        m_availableRecipes.Add(new RecipeDataPair(recipe, item, row, canCraft));
    }

    /// <summary>Selects a row of the recipe list (what clicking the row does).</summary>
    public void SetRecipe(int index, bool center)
    {
        // The game's SetRecipe scrolls the recipe list so that the chosen row is in view when
        // center is set. This stub ignores center and only marks the selected row's colour; an
        // index outside the list selects the default pair, which clears the selection.
        m_selectedRecipe = index >= 0 && index < m_availableRecipes.Count ? m_availableRecipes[index] : default;
        foreach (var row in m_availableRecipes)
            row.InterfaceElement.GetComponent<Image>().color = row.InterfaceElement == m_selectedRecipe.InterfaceElement ? new Color(1f, 0.8f, 0.4f) : Color.white;
    }

    /// <summary>Runs the craft timer and shows the selected recipe's requirements.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer >= m_craftDuration)
            {
                m_craftTimer = -1f;
                DoCrafting(player);
            }
        }
        var recipe = m_selectedRecipe.Recipe;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        int multiplier = m_touchMultiCrafting ? m_multiCraftAmount : 1;
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
        {
            var requirement = recipe && i < recipe.m_resources.Length ? recipe.m_resources[i] : null;
            SetupRequirement(m_recipeRequirementList[i].transform, requirement, player, true, quality, multiplier);
        }
        m_craftButton.interactable = recipe && m_craftTimer < 0f
            && (player.NoCostCheat() || player.HaveRequirements(recipe, false, quality, multiplier));
    }

    /// <summary>Fills one requirement tile: icon, name and "have/need"; hides it without a requirement. True when the player has enough.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int craftMultiplier)
    {
        if (req == null || !req.m_resItem)
        {
            elementRoot.gameObject.SetActive(false);
            return true;
        }
        elementRoot.gameObject.SetActive(true);
        var shared = req.m_resItem.m_itemData.m_shared;
        int need = req.GetAmount(quality) * craftMultiplier;
        int have = player.GetInventory().CountItems(shared.m_name);
        elementRoot.Find("res_icon").GetComponent<Image>().sprite = req.m_resItem.m_itemData.GetIcon();
        elementRoot.Find("res_name").GetComponent<TMP_Text>().text = Localization.instance.Localize(shared.m_name);
        var amount = elementRoot.Find("res_amount").GetComponent<TMP_Text>();
        amount.text = have + "/" + need;
        amount.color = have >= need ? Color.white : Color.red;
        return have >= need;
    }

    /// <summary>Starts crafting the selected recipe if the player can pay for it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        var player = Player.m_localPlayer;
        var recipe = m_selectedRecipe.Recipe;
        if (!player || !recipe || m_craftTimer >= 0f) return;
        m_multiCrafting = m_touchMultiCrafting && m_multiCraftAmount > 1;
        int quality = m_selectedRecipe.ItemData != null ? m_selectedRecipe.ItemData.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        if (!player.NoCostCheat() && !player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        m_craftRecipe = recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    /// <summary>
    /// Finishes a craft: takes the resources (Player.ConsumeResources) and adds the crafted items,
    /// or raises the quality of the upgraded item.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        var upgrade = m_craftUpgradeItem;
        if (!recipe || !recipe.m_item) return;
        int quality = upgrade != null ? upgrade.m_quality + 1 : 1;
        int multiplier = m_multiCrafting ? m_multiCraftAmount : 1;
        bool free = player.NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);
        if (!free && !player.HaveRequirements(recipe, false, quality, multiplier))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return;
        }
        var inventory = player.GetInventory();
        int amount = recipe.m_amount * multiplier;
        string name = recipe.m_item.m_itemData.m_shared.m_name;
        if (upgrade != null)
        {
            if (!inventory.GetAllItems().Contains(upgrade)) return;
            if (!free) player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
            upgrade.m_quality = quality;
            upgrade.m_durability = upgrade.GetMaxDurability();
            inventory.Changed();
        }
        else
        {
            if (!inventory.CanAddItem(recipe.m_item.gameObject, amount))
            {
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
                return;
            }
            if (!free) player.ConsumeResources(recipe.m_resources, quality, -1, multiplier);
            AddCrafted(player, inventory, recipe.m_item, amount);
        }
        player.RaiseSkill(Skills.SkillType.Crafting, 1f);
        player.Message(MessageHud.MessageType.TopLeft, "$msg_crafted " + name, amount);
        UpdateCraftingPanel();
    }

    static void AddCrafted(Player player, Inventory inventory, ItemDrop prefab, int amount)
    {
        var made = prefab.m_itemData.Clone();
        made.m_dropPrefab = prefab.gameObject;
        made.m_quality = 1;
        made.m_stack = amount;
        made.m_durability = made.GetMaxDurability();
        made.m_crafterID = player.GetPlayerID();
        made.m_crafterName = player.GetPlayerName();
        inventory.AddItem(made);
    }

    // ---- repair at a station

    /// <summary>
    /// An item repairs here when it can be repaired at all, has a recipe, and the player uses a
    /// station of the recipe's repair (else crafting) station kind and level, or plays without cost.
    /// </summary>
    public bool CanRepair(ItemDrop.ItemData item)
    {
        var player = Player.m_localPlayer;
        if (!player || item == null || !item.m_shared.m_canBeReparied || !ObjectDB.instance) return false;
        var recipe = ObjectDB.instance.GetRecipe(item);
        if (!recipe) return false;
        if (player.NoCostCheat()) return true;
        var station = player.GetCurrentCraftingStation();
        return station && AtStation(player, recipe.m_repairStation ? recipe.m_repairStation : recipe.m_craftingStation)
            && station.GetLevel() >= recipe.m_minStationLevel;
    }

    /// <summary>The game's own repair: the first worn item that repairs here gets its full durability.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRepairPressed()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        var item = worn.FirstOrDefault(CanRepair);
        if (item != null)
        {
            item.m_durability = item.GetMaxDurability();
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_repaired " + item.m_shared.m_name));
        }
        UpdateRepair();
    }

    public void UpdateRepair()
    {
        var player = Player.m_localPlayer;
        if (!player) return;
        var worn = new List<ItemDrop.ItemData>();
        player.GetInventory().GetWornItems(worn);
        m_repairButton.interactable = worn.Any(CanRepair);
    }
}

/// <summary>A panel of the inventory window that can take the keyboard focus.</summary>
public class UIGroupHandler : MonoBehaviour { }

/// <summary>
/// A grid of cells showing an inventory. Each cell is an InventoryElement with a Button; clicking it
/// (OnLeftClick, Shift splits) or right-clicking it (OnRightClick) calls the window's handlers.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    /// <summary>The grid's scroll bar; the stand-in builds none.</summary>
    public Selectable m_scrollbar;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    public List<InventoryElement> m_elements = new List<InventoryElement>();
    /// <summary>The size the cells were built for; 0 makes the next UpdateGui rebuild them.</summary>
    public int m_width;
    public int m_height;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i> m_onRightClick;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        UpdateGui(player, dragItem);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        int width = m_inventory != null ? m_inventory.GetWidth() : 0;
        int height = m_inventory != null ? m_inventory.GetHeight() : 0;
        if (width != m_width || height != m_height || m_elements.Count != width * height) Build(width, height, player);
        foreach (var element in m_elements)
        {
            element.m_used = false;
            element.m_icon.enabled = false;
            element.m_amount.text = "";
            element.m_tooltip.Set("", "");
        }
        if (m_inventory == null) return;
        foreach (var item in m_inventory.GetAllItems())
        {
            var pos = item.m_gridPos;
            if (pos.x < 0 || pos.y < 0 || pos.x >= width || pos.y >= height) continue;
            var element = m_elements[pos.y * width + pos.x];
            element.m_used = true;
            element.m_icon.enabled = true;
            element.m_icon.sprite = item.GetIcon();
            element.m_icon.color = item == dragItem ? new Color(0.5f, 0.5f, 0.5f) : Color.white;
            element.m_amount.text = item.m_shared.m_maxStackSize > 1 ? item.m_stack.ToString() : "";
            element.m_tooltip.Set(item.m_shared.m_name, item.GetTooltip(-1));
        }
    }

    void Build(int width, int height, Player player)
    {
        foreach (var old in m_elements)
            if (old) DestroyImmediate(old.gameObject);
        m_elements.Clear();
        bool hotbar = player && m_inventory == player.GetInventory();
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var element = Instantiate(m_elementPrefab, m_gridRoot).GetComponent<InventoryElement>();
                element.m_pos = new Vector2i(x, y);
                element.GetElementRectTransform().anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                // Cells built here hook only Button.onClick, and only to OnLeftClick. In the game,
                // cells also take right clicks through their own input handler. Here, OnRightClick
                // runs only when it is called directly, so right-click equipping has to be driven
                // by calling it.
                element.GetComponent<Button>().onClick.AddListener(() => OnLeftClick(element));
                var binding = element.transform.Find("binding").GetComponent<TMP_Text>();
                binding.text = hotbar && y == 0 && x < 8 ? (x + 1).ToString() : "";
                m_elements.Add(element);
            }
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        m_width = width;
        m_height = height;
    }

    public void OnLeftClick(InventoryElement element)
    {
        var mod = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Modifier.Split : Modifier.Select;
        m_onSelected?.Invoke(this, ItemAt(element), element.m_pos, mod);
    }

    public void OnRightClick(InventoryElement element) => m_onRightClick?.Invoke(this, ItemAt(element), element.m_pos);

    ItemDrop.ItemData ItemAt(InventoryElement element) => m_inventory?.GetItemAt(element.m_pos.x, element.m_pos.y);

    public Vector2i GetElementPos(InventoryElement element) => element.m_pos;

    /// <summary>The cell under the mouse pointer, or null.</summary>
    public InventoryElement GetHoveredElement()
    {
        foreach (var element in m_elements)
            if (element && RectTransformUtility.RectangleContainsScreenPoint(element.GetElementRectTransform(), Input.mousePosition, null))
                return element;
        return null;
    }
}

/// <summary>One cell of an InventoryGrid.</summary>
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public UITooltip m_tooltip;
    public bool m_used;

    public RectTransform GetElementRectTransform() => (RectTransform)transform;
}

/// <summary>Builds the plain uGUI objects that stand in for the game's window assets.</summary>
internal static class GuiParts
{
    /// <summary>Gives go a RectTransform and, unless a parent has one, an overlay canvas of its own.</summary>
    internal static void Root(GameObject go)
    {
        go.AddComponent<RectTransform>();
        if (!go.GetComponentInParent<Canvas>()) go.AddComponent<Canvas>();
    }

    internal static RectTransform NewRect(string name, Transform parent, float x, float y, float width, float height)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        rect.gameObject.layer = parent.gameObject.layer;
        rect.anchoredPosition = new Vector2(x, y);
        rect.sizeDelta = new Vector2(width, height);
        return rect;
    }

    internal static TextMeshProUGUI NewText(string name, Transform parent, string text, float x, float y, float width, float height)
    {
        var label = NewRect(name, parent, x, y, width, height).gameObject.AddComponent<TextMeshProUGUI>();
        label.text = text;
        return label;
    }

    internal static Image NewImage(string name, Transform parent, float x, float y, float width, float height) =>
        NewRect(name, parent, x, y, width, height).gameObject.AddComponent<Image>();

    internal static Button NewButton(string name, Transform parent, string label, float x, float y, float width, float height, Action click)
    {
        var rect = NewRect(name, parent, x, y, width, height);
        var button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.gameObject.AddComponent<Image>();
        var text = NewText("Text", rect, label, 0, 0, width, height);
        text.gameObject.AddComponent<Localize>();
        if (click != null) button.onClick.AddListener(() => click());
        return button;
    }
}
