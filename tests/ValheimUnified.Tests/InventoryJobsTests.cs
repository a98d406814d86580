/*
 * Drives the inventory and chest features through a simulated world. Each case starts the host
 * with chosen modules switched on through their Enabled settings, then builds players, chests and
 * item prefabs. It advances frames or game seconds and checks inventory contents, ZDO values,
 * drawn texts and log lines. The helpers share the process-wide Settings.Entries table and the
 * InventoryGui and Hud instances, so every case begins with Begin or Wide, which start the host
 * before the world. Each feature gets a main-path case and an edge-case case: chest preview and
 * naming, the trash plaque and trash can, spawn repair, the wide inventory, and the slot and stack
 * provider registries.
 */
using TMPro;
using UnityEngine;
using ValheimUnified;
using Xunit;

public class InventoryJobsTests
{
    /// <summary>
    /// Looks the entry up by its full section-and-key id, such as "ChestPreview.View", and sets it
    /// through BoxedValue, so callers can pass enums, ints, bools and KeyCodes without a typed
    /// accessor.
    /// </summary>
    static void Set(string id, object value) => Settings.Entries[id].BoxedValue = value;

    /// <summary>Plug-in started, the world hosted here, the given modules on, the local player at the origin.</summary>
    static Player Begin(Action before = null, params string[] sections)
    {
        // The before callback goes to Host.Start, so cases that need another plug-in present add
        // it there, as the wide-inventory cases do with the slot panel and number-row plug-ins.
        Host.Start(before);
        TestWorld.Start(typeof(InventoryGui), typeof(Hud));
        // Sections are enabled only after the host and world exist; Begin() with no sections
        // leaves every module at its default, which the spawn-repair cases rely on.
        foreach (var s in sections) Set(s + ".Enabled", true);
        var player = TestWorld.Player();
        // Frames run before returning so that work triggered by the enabled settings has happened
        // before the caller acts.
        Engine.Frames(3);
        return player;
    }

    /// <summary>A chest the player looks at (2 m ahead, with a collider on the piece layer).</summary>
    static Container Ahead(params (GameObject item, int amount)[] contents)
    {
        // Two metres along z from the origin, where the local player stands.
        var chest = TestWorld.Chest(new Vector3(0, 0, 2), contents);
        chest.gameObject.layer = LayerMask.NameToLayer("piece");
        // The collider is 4 m tall so that a view ray at head height still hits the chest, such as
        // one from the camera placed at 1.6 m in the name case.
        chest.gameObject.AddComponent<BoxCollider>().size = new Vector3(1, 4, 1);
        return chest;
    }

    /// <summary>
    /// Only active labels under the root named "VU Chest Preview" are read, so hidden preview
    /// objects and all other UI text are left out; an empty array means no preview is shown.
    /// </summary>
    static string[] PreviewTexts() => UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.activeInHierarchy && t.transform.root.name == "VU Chest Preview").Select(t => t.text).ToArray();

    [Fact]
    public void B5_HoveringAChestShowsItsContentsInEveryView()
    {
        Begin(null, "ChestPreview");
        var wood = TestWorld.Item("Wood");
        Ahead((wood, 30));
        // The Classic view draws through IMGUI and is checked through ImguiHost.Drawn; the other
        // three views build TextMeshPro labels and are checked through PreviewTexts.
        Set("ChestPreview.View", ChestView.Classic);
        Engine.Frames(2);
        Assert.Contains(ImguiHost.Drawn, t => t.Contains("× 30"));
        foreach (var view in new[] { ChestView.ValheimText, ChestView.ChestGrid, ChestView.TextIcons })
        {
            Set("ChestPreview.View", view);
            // Two frames after each switch let the preview rebuild in the new view before its text
            // is read.
            Engine.Frames(2);
            Assert.Contains(PreviewTexts(), t => t.Contains("30"));
        }
    }

    [Fact]
    public void B5_PreviewSumsStacksListsAtMostMaxLinesAndStaysHiddenWithoutAccess()
    {
        Begin(null, "ChestPreview");
        Set("ChestPreview.View", ChestView.ValheimText);
        // MaxLines 2 with three kinds in the chest means Wood and one more kind are listed, Resin
        // is not, and the leftover kind is counted as "More kinds: 1".
        Set("ChestPreview.MaxLines", 2);
        var chest = Ahead((TestWorld.Item("Wood"), 70), (TestWorld.Item("Stone"), 3), (TestWorld.Item("Resin"), 4));
        Engine.Frames(2);
        var texts = PreviewTexts();
        // The 70 Wood must appear as a single × 70 line, whatever stacks the chest holds it in.
        Assert.Contains(texts, t => t.Contains("$item_wood") && t.Contains("× 70"));
        Assert.DoesNotContain(texts, t => t.Contains("$item_resin"));
        // An exact match: that line holds nothing but the count of unlisted kinds.
        Assert.Contains("More kinds: 1", texts);
        // A creator id other than the local player's takes access away, and the preview must then
        // disappear entirely rather than show fewer lines.
        chest.m_piece.SetCreator(999);
        Engine.Frames(2);
        Assert.Empty(PreviewTexts());
    }

    /// <summary>Opens the chest and presses the Name button of its window.</summary>
    static void NameDialog(Player player, Container chest)
    {
        chest.Interact(player, false, false);
        // One frame lets the chest window and its added button exist before the lookup.
        Engine.Frame();
        // Single() throws unless exactly one button sits under a parent named "VU chest name", so
        // a missing or doubled button fails here.
        UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None).Single(b => b.transform.parent.name == "VU chest name").onClick.Invoke();
        Engine.Frame();
    }

    [Fact]
    public void B6_ANamedChestShowsItsNameOnHoverInTheTitleAndAsAPlate()
    {
        var player = Begin(null, "ChestNames");
        var chest = Ahead();
        NameDialog(player, chest);
        // The angle brackets are stripped, so "Ore <b>box" is stored as "Ore bbox" and the typed
        // tag never reaches the rich-text title.
        ImguiHost.Type("vu_chest_name", "Ore <b>box");
        Engine.Frame();
        // The colour field is found by its default text "#ffc85a"; the upper-case "#FF5A5A" typed
        // into it is stored lower-cased as "#ff5a5a".
        ImguiHost.Type("#ffc85a", "#FF5A5A");
        Engine.Frame();
        // The label really starts with a space; switching Bold on is what makes the stored style
        // 1.
        ImguiHost.Click(" Bold");
        Engine.Frame();
        ImguiHost.Click("Save");
        Engine.Frame();
        var zdo = chest.m_nview.GetZDO();
        // Name, colour and style are all read back from the chest's own ZDO, not from any UI
        // state.
        Assert.Equal(("Ore bbox", "#ff5a5a", 1), (zdo.GetString("VU.ChestName", ""), zdo.GetString("VU.ChestColor", ""), zdo.GetInt("VU.ChestStyle", 0)));
        // The colour tag wraps the bold tag, which wraps the name.
        const string named = "<color=#ff5a5a><b>Ore bbox</b></color>";
        Engine.Frame();
        Assert.Equal(named, InventoryGui.instance.m_containerName.text);
        InventoryGui.instance.Hide();
        // With the inventory hidden, a main camera 1 m behind the origin at head height faces the
        // chest, so the hover text and the floating plate are produced for it.
        var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
        camera.transform.position = new Vector3(0, 1.6f, -1);
        Engine.Frames(2);
        // StartsWith because the hover text may carry more after the name.
        Assert.StartsWith(named, Hud.instance.m_hoverName.text);
        // The plate is drawn through IMGUI and must carry the same markup as the title.
        Assert.Contains(named, ImguiHost.Drawn);
    }

    [Fact]
    public void B6_NameIsCutToMaxLengthABadColourIsIgnoredRemovingRestoresTheTitleAndOnlyTheDataOwnerMayName()
    {
        var player = Begin(null, "ChestNames");
        // The first 8 characters of "Weapons and tools" are "Weapons " with its space; the stored
        // "Weapons" shows the cut text is also trimmed.
        Set("ChestNames.MaxLength", 8);
        var chest = Ahead();
        NameDialog(player, chest);
        ImguiHost.Type("vu_chest_name", "Weapons and tools");
        Engine.Frame();
        // "#12345" has only five hex digits, so it is rejected and the default "#ffc85a" is kept.
        ImguiHost.Type("#ffc85a", "#12345");
        Engine.Frame();
        ImguiHost.Click("Save");
        Engine.Frame();
        var zdo = chest.m_nview.GetZDO();
        Assert.Equal(("Weapons", "#ffc85a"), (zdo.GetString("VU.ChestName", ""), zdo.GetString("VU.ChestColor", "")));
        InventoryGui.instance.Hide();
        NameDialog(player, chest);
        // Removing clears the name key, and the window title falls back to the piece's own name
        // token "$piece_chestwood".
        ImguiHost.Click("Remove name");
        Engine.Frame();
        Assert.Equal(("", "$piece_chestwood"), (zdo.GetString("VU.ChestName", ""), InventoryGui.instance.m_containerName.text));
        InventoryGui.instance.Hide();
        // Owner 2 makes another peer the data owner, so the reopened window must not draw its
        // Chest name dialog.
        zdo.SetOwner(2);
        NameDialog(player, chest);
        Assert.DoesNotContain("Chest name", ImguiHost.Drawn);
    }

    /// <summary>Picks the item up in the open inventory window, as a click on its cell does.</summary>
    static void PickUp(ItemDrop.ItemData item)
    {
        var grid = InventoryGui.instance.m_playerGrid;
        // First() throws when no element matches, so the item must sit in a visible cell of the
        // player grid.
        grid.OnLeftClick(grid.m_elements.First(e => e.m_pos.Equals(item.m_gridPos)));
    }

    [Fact]
    public void B7_AnItemDroppedOnTheTrashPlaqueIsDeletedOnTheSecondClickOrAtOnceWithShift()
    {
        var player = Begin(null, "Building");
        var wood = TestWorld.Item("Wood");
        var stone = TestWorld.Item("Stone");
        var logs = player.GetInventory().AddItem(wood, 20);
        var rocks = player.GetInventory().AddItem(stone, 5);
        InventoryGui.instance.Show(null);
        Engine.Frame();
        var plaque = GameObject.Find("VU trash plaque").GetComponent<UnityEngine.UI.Button>();
        PickUp(logs);
        // The first click with an item held only arms the deletion: all 20 wood are still there
        // afterwards.
        plaque.onClick.Invoke();
        Engine.Frame();
        Assert.Equal(20, TestWorld.Count(player.GetInventory(), wood));
        // The second click confirms, so the wood is gone and nothing is left being dragged.
        plaque.onClick.Invoke();
        Assert.Equal(0, TestWorld.Count(player.GetInventory(), wood));
        Assert.Null(InventoryGui.instance.m_dragItem);
        Engine.Frame();
        PickUp(rocks);
        // Shift is held through a frame so the module sees it; a single click then deletes at once
        // and posts a message naming the item.
        Engine.Hold(KeyCode.LeftShift);
        Engine.Frame();
        plaque.onClick.Invoke();
        Engine.Release(KeyCode.LeftShift);
        Assert.Equal(0, TestWorld.Count(player.GetInventory(), stone));
        Assert.Contains(player.m_messages, m => m.Contains("stone"));
    }

    [Fact]
    public void B7_TheArmingLapsesAfterThreeSecondsWithoutConfirmOnlyTheDraggedPartGoesAndEquippedItemsAreTakenOff()
    {
        var player = Begin(null, "Building");
        var wood = TestWorld.Item("Wood");
        var logs = player.GetInventory().AddItem(wood, 20);
        var axe = player.GetInventory().AddItem(TestWorld.Item("Axe", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon), 1);
        player.EquipItem(axe);
        InventoryGui.instance.Show(null);
        Engine.Frame();
        var plaque = GameObject.Find("VU trash plaque").GetComponent<UnityEngine.UI.Button>();
        // A click with nothing held must arm nothing; otherwise the click after the pick-up would
        // already confirm and the wood would be gone.
        plaque.onClick.Invoke();
        PickUp(logs);
        plaque.onClick.Invoke();
        // 3.5 s exceeds the three-second window, so the next click arms again instead of
        // confirming and all 20 wood stay.
        Engine.Seconds(3.5f);
        plaque.onClick.Invoke();
        Assert.Equal(20, TestWorld.Count(player.GetInventory(), wood));
        // Clears whatever is held, so the next pick-up starts from nothing.
        InventoryGui.instance.SetupDragItem(null, null, 1);
        // With TrashConfirm off, one click on the plaque deletes without arming.
        Set("Building.TrashConfirm", false);
        Engine.Hold(KeyCode.LeftShift);
        Engine.Frame();
        // Picking up with Shift held takes only part of the stack; the plaque then deletes just
        // that dragged part, so 10 of the 20 wood remain.
        PickUp(logs);
        Engine.Release(KeyCode.LeftShift);
        Engine.Frame();
        plaque.onClick.Invoke();
        Assert.Equal(10, TestWorld.Count(player.GetInventory(), wood));
        PickUp(axe);
        // Deleting an equipped item first takes it off, then removes it from the inventory.
        plaque.onClick.Invoke();
        Assert.False(player.IsItemEquiped(axe));
        Assert.DoesNotContain(axe, player.GetInventory().GetAllItems());
    }

    /// <summary>The hammer item prefab with its build table.</summary>
    static (GameObject, PieceTable) Hammer()
    {
        var hammer = TestWorld.Item("Hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        var table = hammer.AddComponent<PieceTable>();
        // The table is reached through the item's shared data, so assigning m_buildPieces makes it
        // this hammer's build table.
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        return (hammer, table);
    }

    [Fact]
    public void B8_TheTrashCanIsInTheHammerTableAndEmptiesWhenClosed()
    {
        var player = Begin(null, "Building");
        var (_, table) = Hammer();
        TestWorld.Chest(new Vector3(0, 0, 2));   // the can is made from the wooden chest
        table.m_pieces.Add(ZNetScene.instance.GetPrefab("piece_chest_wood"));
        table.m_pieces.Add(TestWorld.Prefab("piece_bench", typeof(Piece)));
        // The module's changes to the table are checked only after 1.1 s of game time has passed.
        Engine.Seconds(1.1f);
        // The can is inserted right after the wooden chest it is made from and before the bench,
        // so existing indexes after it shift by one.
        Assert.Equal(new[] { "piece_chest_wood", "VU_TrashCan", "piece_bench" }, table.m_pieces.Select(p => p.name));
        // Index 1 is the can, by the order checked just above.
        var can = TestWorld.Spawn<Container>(table.m_pieces[1], new Vector3(1, 0, 1));
        can.GetInventory().AddItem(TestWorld.Item("Stone"), 7);
        can.Interact(player, false, false);
        Engine.Frame();
        // While the can is open its stone is still there; only hiding the window empties it.
        Assert.Equal(1, can.GetInventory().NrOfItems());
        InventoryGui.instance.Hide();
        Assert.Equal(0, can.GetInventory().NrOfItems());
    }

    [Fact]
    public void B8_AnOrdinaryChestKeepsItsItemsAndSwitchingTheCanOffUnlistsItAndKeepsItsItems()
    {
        var player = Begin(null, "Building");
        var (_, table) = Hammer();
        var stone = TestWorld.Item("Stone");
        var chest = TestWorld.Chest(new Vector3(0, 0, 2), (stone, 3));
        table.m_pieces.Add(ZNetScene.instance.GetPrefab("piece_chest_wood"));
        Engine.Seconds(1.1f);
        var can = TestWorld.Spawn<Container>(table.m_pieces[1], new Vector3(1, 0, 1));
        can.GetInventory().AddItem(stone, 7);
        chest.Interact(player, false, false);
        Engine.Frame();
        InventoryGui.instance.Hide();
        // Closing an ordinary chest must keep its 3 stones, unlike the can.
        Assert.Equal(3, TestWorld.Count(chest.GetInventory(), stone));
        Set("Building.TrashCan", false);
        Engine.Seconds(1.1f);
        // Turning TrashCan off takes the can out of the table after the next 1.1 s, leaving only
        // the chest.
        Assert.Equal(new[] { "piece_chest_wood" }, table.m_pieces.Select(p => p.name));
        can.Interact(player, false, false);
        Engine.Frame();
        InventoryGui.instance.Hide();
        // A can already built then behaves as a plain container, so closing it keeps its 7 stones.
        Assert.Equal(7, TestWorld.Count(can.GetInventory(), stone));
    }

    [Fact]
    public void B9_OnSpawnTwoItemsOnOneCellAreSeparatedAndANullRecipeDoesNotBreakTheRecipeList()
    {
        var player = Begin();
        var wood = TestWorld.Item("Wood");
        var club = TestWorld.Item("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = club.GetComponent<ItemDrop>();
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 1 } };
        // A null recipe sits before a real one; after spawn the null must be gone, the real recipe
        // kept and the club known to the player.
        ObjectDB.instance.m_recipes.AddRange(new[] { null, recipe });
        var inventory = player.GetInventory();
        var a = inventory.AddItem(wood, 5);
        var b = inventory.AddItem(TestWorld.Item("Stone"), 5);
        // Both stacks are put on one cell on purpose.
        b.m_gridPos = a.m_gridPos;
        // OnSpawned is called by hand; the repair is checked after the following 1.1 s.
        player.OnSpawned();
        Engine.Seconds(1.1f);
        Assert.NotEqual(a.m_gridPos, b.m_gridPos);
        Assert.Equal(2, inventory.NrOfItems());
        Assert.Equal(new[] { recipe }, ObjectDB.instance.m_recipes);
        Assert.Contains("$item_club", player.m_knownRecipes);
        // Neither the null recipe nor the shared cell may raise an exception during the repair.
        Assert.Empty(Engine.Exceptions);
    }

    [Fact]
    public void B9_RepairTakesOutItemsListedTwiceDropsWhatFindsNoCellAndCleansABrokenBuildList()
    {
        var player = Begin();
        var inventory = player.GetInventory();
        var (hammer, table) = Hammer();
        var bench = TestWorld.Prefab("piece_bench", typeof(Piece));
        table.m_pieces.AddRange(new GameObject[] { null, bench });
        var tool = inventory.AddItem(hammer, 1);
        var stone = TestWorld.Item("Stone", 1);
        // i runs from 1 to 31 and fills cell (i % 8, i / 8); for example i = 9 gives (1, 1) and i
        // = 31 gives (7, 3). Cell (0, 0) is left for the hammer added first, so all 32 cells of
        // the 8 by 4 grid are taken.
        for (int i = 1; i < 32; i++) Put(inventory, stone, i % 8, i / 8);
        var extra = inventory.GetItemAt(2, 0).Clone();
        extra.m_gridPos = new Vector2i(1, 0);
        // A clone of the stone at (2, 0) is moved onto the taken (1, 0), and the hammer object is
        // appended a second time. The repair must take out one duplicate, move nothing and drop
        // the clone, leaving 32 items and one ItemDrop in the world.
        inventory.m_inventory.AddRange(new[] { extra, tool });
        player.OnSpawned();
        Engine.Seconds(1.1f);
        // The null entry is cleaned out of the build list, and the bench stays.
        Assert.Equal(new[] { bench }, table.m_pieces);
        Assert.Equal(32, inventory.NrOfItems());
        Assert.True(Host.Logged("Inventory repaired: 1 item(s) listed twice taken out, 0 moved to free cells, 1 dropped"));
        Assert.Single(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None));
        Assert.Empty(Engine.Exceptions);
    }

    /// <summary>The local player with the wide inventory on at the width, after its first tick.</summary>
    static Player Wide(int width, Action before = null)
    {
        var player = Begin(before, "WideInventory");
        Set("WideInventory.Width", width);
        // Every width change in these cases is followed by 0.3 s of game time before the inventory
        // is read.
        Engine.Seconds(0.3f);
        return player;
    }

    static ItemDrop.ItemData Put(Inventory inventory, GameObject prefab, int x, int y)
    {
        var item = inventory.AddItem(prefab, 1);
        // The position is overwritten after AddItem has placed the item and no cell is checked, so
        // callers can put two items on one cell or park one off the grid.
        item.m_gridPos = new Vector2i(x, y);
        inventory.Changed();
        return item;
    }

    [Fact]
    public void B10_WidthTenGivesTenColumnsKeysNineAndZeroAndTheExtraColumnsSurviveSaveAndLoad()
    {
        var player = Wide(10);
        var inventory = player.GetInventory();
        Assert.Equal(10, inventory.GetWidth());
        // Columns 8 and 9 exist only at width 10.
        var axe = Put(inventory, TestWorld.Item("Axe", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon), 8, 0);
        var torch = Put(inventory, TestWorld.Item("Torch", 1, ItemDrop.ItemData.ItemType.Torch), 9, 0);
        // Alpha9 and Alpha0 must reach the ninth and tenth columns, equipping the axe and then the
        // torch.
        Engine.Press(KeyCode.Alpha9);
        Engine.Frame();
        Assert.True(player.IsItemEquiped(axe));
        Engine.Press(KeyCode.Alpha0);
        Engine.Frame();
        Assert.True(player.IsItemEquiped(torch));
        var save = new ZPackage();
        // Saving leaves the axe at (8, 0) in memory.
        player.Save(save);
        Assert.Equal((8, 0), (axe.m_gridPos.x, axe.m_gridPos.y));
        var saved = new ZPackage(save.GetArray());
        // The first int is skipped so that the inventory data can be read on its own.
        saved.ReadInt();
        var written = new Inventory("saved", null, 8, 4);
        written.Load(saved);
        // In the written data the two extra-column items sit at y 1000 and 1001, so an 8 by 4
        // inventory loading it finds them off its grid rather than in columns it lacks.
        Assert.Equal(new[] { 1000, 1001 }, written.GetAllItems().Select(i => i.m_gridPos.y));
        inventory.RemoveAll();
        player.Load(new ZPackage(save.GetArray()));
        // Loading back into the wide player returns them to (8, 0) and (9, 0).
        Assert.Equal(new[] { (8, 0), (9, 0) }, inventory.GetAllItems().Select(i => (i.m_gridPos.x, i.m_gridPos.y)));
    }

    [Fact]
    public void B10_TheWindowsAndTheQuickSlotPanelOfEquipmentAndQuickSlotsFollowTheWidth()
    {
        var player = Wide(10, () =>
        {
            // The plug-in looks the other plug-in's slot cells up once per process.
            typeof(AlraRen.Wide.SlotRows).GetField("tried", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, false);
            // The slot-panel plug-in is added before the host starts.
            new GameObject().AddComponent<EquipmentAndQuickSlots.SlotsPlugin>();
        });
        var chest = TestWorld.Chest(new Vector3(0, 0, 2));
        chest.GetInventory().m_width = 10;
        chest.Interact(player, false, false);
        Engine.Frames(2);
        var gui = InventoryGui.instance;
        // Both the player window and the 10-wide chest window are 740 wide.
        Assert.Equal((740f, 740f), (gui.m_player.sizeDelta.x, gui.m_container.sizeDelta.x));
        var panel = UnityEngine.Object.FindObjectsByType<EquipmentAndQuickSlots.EquipmentPanel>(FindObjectsSortMode.None).Single();
        // The panel sits at 610 plus two extra columns of 70 each, that is 750.
        Assert.Equal(610f + 2 * 70f, ((RectTransform)panel.transform).anchoredPosition.x);
        Assert.Equal(new Vector2i(8, 4), EquipmentAndQuickSlots.Slots.slots[8].GridPosition);
        EquipmentAndQuickSlots.EquipmentPanel._dragPosition = new Vector2(900f, 0f);
        panel.GetComponent<EquipmentAndQuickSlots.EquipmentPanel.PanelDragHandle>().OnEndDrag();
        // The kept position 760 equals the drag end 900 minus the 2 × 70 added by the extra
        // columns.
        Assert.Equal(new Vector2(760f, 0f), EquipmentAndQuickSlots.EquipmentPanel.KeptPosition);
        // Reset so the static drag position does not carry into other cases.
        EquipmentAndQuickSlots.EquipmentPanel._dragPosition = null;
    }

    [Fact]
    public void B10_NarrowingMovesOrDropsWhatDoesNotFitAndNumberRowTakesOver()
    {
        var player = Wide(10);
        var inventory = player.GetInventory();
        var stone = TestWorld.Item("Stone", 1);
        // i from 0 to 30 fills (i % 8, i / 8) up to (6, 3), leaving (7, 3) as the only free cell
        // of the 8 by 4 grid.
        for (int i = 0; i < 31; i++) Put(inventory, stone, i % 8, i / 8);
        Put(inventory, stone, 8, 2);
        // With the stone at (8, 2) and the ruby at (9, 3), narrowing to 8 moves the stone into (7,
        // 3). The ruby then has no free cell and is dropped into the world, so 32 items remain.
        var gem = Put(inventory, TestWorld.Item("Ruby", 1), 9, 3);
        Set("WideInventory.Width", 8);
        Engine.Seconds(0.3f);
        Assert.Equal((8, 32), (inventory.GetWidth(), inventory.NrOfItems()));
        Assert.DoesNotContain(gem, inventory.GetAllItems());
        Assert.Contains(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None), d => d.m_itemData.m_shared.m_name == "$item_ruby");
        Assert.True(Host.Logged("Inventory narrowed to 8 columns; 1 item(s)"));

        // The finally block removes the number-row plug-in's chainloader entry even if an assert
        // fails, so later cases in the process do not see it.
        try
        {
            player = Wide(10, () => new GameObject().AddComponent<NumberRow.NumberRowPlugin>());
            Assert.Equal(8, player.GetInventory().GetWidth());
            // With that plug-in present, the wide-inventory module is not installed and the width
            // stays at 8.
            Assert.False(Modules.All["WideInventory"].Installed);
        }
        finally { BepInEx.Bootstrap.Chainloader.PluginInfos.Remove("welvotra.numberrow"); }
    }

    [Fact]
    public void B10_GravesKeepTheirWidthOnSetupAndReloadAndAMalformedCellNoteLeavesTheItemParked()
    {
        var player = Wide(10);
        var stone = TestWorld.Item("Stone", 1);
        var grave = TestWorld.Prefab("Player_tombstone", typeof(ZNetView), typeof(Container), typeof(TombStone));
        grave.GetComponent<Container>().m_width = 8;
        var buried = TestWorld.Spawn<Container>(grave, Vector3.zero);
        buried.GetInventory().m_width = 10;
        Put(buried.GetInventory(), stone, 9, 0);
        // The prefab says 8 columns, but the spawned grave's inventory is 10 wide with a stone in
        // column 9; Setup must carry 10 into both the container and its ZDO.
        buried.GetComponent<TombStone>().Setup("Ann", 100);
        Assert.Equal((10, 10), (buried.m_width, buried.m_nview.GetZDO().GetInt("Container.m_width", 0)));
        var reloaded = TestWorld.Spawn<Container>(grave, Vector3.zero);
        // The second grave gets only the first one's item string, not its width entry, yet must
        // open 10 wide.
        reloaded.m_nview.GetZDO().Set(ZDOVars.s_items, buried.m_nview.GetZDO().GetString(ZDOVars.s_items, ""));
        Engine.Frame();
        Assert.Equal(10, reloaded.GetInventory().GetWidth());

        var lost = Put(player.GetInventory(), stone, 0, 1000);
        // A cell note that is not two numbers is attached to an item parked at y 1000.
        lost.m_customData["welvotra.cell"] = "nine,0";
        var save = new ZPackage();
        player.Save(save);
        player.Load(new ZPackage(save.GetArray()));
        var loaded = player.GetInventory().GetAllItems().Single(i => i.m_gridPos.y == 1000);
        // After loading, the item is still parked at y 1000 and the bad note is gone from its
        // custom data.
        Assert.False(loaded.m_customData.ContainsKey("welvotra.cell"));
    }

    [Fact]
    public void B11_AnotherPlugInClaimsCellsLimitsStacksAndReservesBuildResources()
    {
        var player = Begin(null, "QuickDeposit", "NearbyResources");
        Set("NearbyResources.PlayerBuiltOnly", false);
        Set("NearbyResources.UseWorkbenchRadius", false);
        Set("QuickDeposit.StoreAllKey", KeyCode.K);
        var wood = TestWorld.Item("Wood");
        var stone = TestWorld.Item("Stone");
        player.GetInventory().AddItem(wood, 25);
        Put(player.GetInventory(), stone, 7, 3);
        var chest = TestWorld.Chest(new Vector3(0, 0, 2));
        chest.Interact(player, false, false);
        // The other plug-in claims cell (7, 3), where the stone sits, so store-all leaves the
        // stone with the player.
        InventorySlots.Register("other.mod", (x, y) => x == 7 && y == 3);
        // The limit is 10 for the chest's inventory and 0 for any other.
        StackLimits.Register("other.mod", (inventory, item) => inventory == chest.GetInventory() ? 10 : 0);
        Engine.Press(KeyCode.K);
        Engine.Frame();
        // 25 wood under a limit of 10 per stack go in as 10, 10 and 5.
        Assert.Equal(new[] { 10, 10, 5 }, chest.GetInventory().GetAllItems().Select(i => i.m_stack));
        Assert.Equal(1, TestWorld.Count(player.GetInventory(), stone));
        InventorySlots.Unregister("other.mod");
        StackLimits.Unregister("other.mod");
        Engine.Press(KeyCode.K);
        Engine.Frame();
        // Once both are unregistered, the stone is stored as well.
        Assert.Equal(1, TestWorld.Count(chest.GetInventory(), stone));

        var needs = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 5 } };
        // The 25 wood now lie in the nearby chest, so 5 for one piece can be reserved; 10 pieces
        // need 50 and fail, and the player is told.
        Assert.True(BuildResources.Reserve(player, needs, 1, null));
        Assert.False(BuildResources.Reserve(player, needs, 10, null));
        Assert.Contains(player.m_messages, m => m.Contains("no longer have enough"));
    }

    [Fact]
    public void B11_EmptyOwnersAreIgnoredThrowingProvidersAreDroppedAndReserveLetsBadInputOrAFeatureOffThrough()
    {
        var player = Begin(null, "QuickDeposit");
        Set("QuickDeposit.StoreAllKey", KeyCode.K);
        var wood = TestWorld.Item("Wood");
        player.GetInventory().AddItem(wood, 25);
        var chest = TestWorld.Chest(new Vector3(0, 0, 2));
        chest.Interact(player, false, false);
        // An empty owner and a null owner are ignored, so neither the claim on every cell nor the
        // limit of 1 applies.
        InventorySlots.Register("", (x, y) => true);
        StackLimits.Register(null, (inventory, item) => 1);
        // Providers that throw are logged with their message and dropped, and store-all still
        // runs.
        InventorySlots.Register("bad.mod", (x, y) => throw new InvalidOperationException("slots"));
        StackLimits.Register("bad.mod", (inventory, item) => throw new InvalidOperationException("limits"));
        Engine.Press(KeyCode.K);
        Engine.Frame();
        // All 25 wood form one stack, which shows that no registered rule took effect.
        Assert.Equal(new[] { 25 }, chest.GetInventory().GetAllItems().Select(i => i.m_stack));
        Assert.True(Host.Logged("Inventory slots of bad.mod not readable, ignored: slots"));
        Assert.True(Host.Logged("Stack limit of bad.mod not readable, ignored: limits"));
        // Neither ignored nor dropped providers are kept in the provider lists.
        Assert.Empty(Backpack.Providers);
        Assert.Empty(Stacks.Providers);

        var needs = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 50 } };
        // NearbyResources is off here, so Reserve lets through an amount of 0, and also 50 wood
        // for one piece although the player holds none.
        Assert.True(BuildResources.Reserve(player, needs, 0, null));
        Assert.True(BuildResources.Reserve(player, needs, 1, null));
    }
}
