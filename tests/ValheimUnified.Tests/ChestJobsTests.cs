/*
 * Drives a hosted test world through chest features: crafting, building and repair paid from
 * nearby chests; per-chest access modes; smelters and fires fed from chests; and deposits from the
 * chest toolbar and the G key. Each fact first calls Start. Start resets host and world, switches
 * on the named settings sections and builds the wood, the club recipe and ann, which the Craft
 * helper and the assertions use. Another player is simulated as peer 2. Bob registers that peer
 * and says hello. Ask delivers a lease request and reads the host's answer back from the recorded
 * outgoing calls, and Reply delivers the chest owner's answer to a request ann sent.
 */
using System;
using System.Linq;
using UnityEngine;
using ValheimUnified;
using Xunit;

/// <summary>Jobs B1-B4: chests as material (NearbyResources), chest access modes, consumers fed from chests, quick deposit.</summary>
public class ChestJobsTests
{
    /// <summary>
    /// Filled by Start for every fact: the wood and club prefabs, and ann, the local player at the
    /// origin whose inventory the assertions count.
    /// </summary>
    GameObject wood, club;
    Player ann;

    /// <summary>
    /// Writes a setting through its boxed value, looked up by its "Section.Name" id.
    /// </summary>
    static void Set(string id, object value) => Settings.Entries[id].BoxedValue = value;

    /// <summary>A hosted world with the inventory window, the given sections on, wood and a club recipe (5 wood).</summary>
    void Start(params string[] sections)
    {
        Host.Start();
        TestWorld.Start(typeof(InventoryGui));
        // Each listed section's Enabled switch is turned on. The workbench-radius and player-built
        // checks are then turned off, so a chest the test spawns counts by its distance alone.
        foreach (var s in sections) Set(s + ".Enabled", true);
        Set("NearbyResources.UseWorkbenchRadius", false);
        Set("NearbyResources.PlayerBuiltOnly", false);
        wood = TestWorld.Item("Wood");
        club = TestWorld.Item("Club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        // The club recipe names no crafting station and costs 5 wood. Ann learns it under the
        // item's shared name, which makes it the one recipe Start teaches her.
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = club.GetComponent<ItemDrop>();
        recipe.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 5 } };
        ObjectDB.instance.m_recipes.Add(recipe);
        ann = TestWorld.Player(Vector3.zero);
        ann.m_knownRecipes.Add("$item_club");
        Engine.Seconds(0.5f);   // the network session registers its calls on a slow tick
    }

    /// <summary>Opens the inventory, selects the club and presses Craft; the craft ends after a second.</summary>
    void Craft()
    {
        // Hiding first makes every call open the window anew, even when an earlier Craft left it
        // open. The frame lets the window list its recipes, and index 0 is then the club.
        var gui = InventoryGui.instance;
        gui.Hide();
        gui.Show(null);
        Engine.Frame();
        gui.SetRecipe(0, false);
        gui.m_craftButton.onClick.Invoke();
        // The craft takes a second, so 1.5 s leaves it finished before the caller asserts.
        Engine.Seconds(1.5f);
    }

    [Fact]
    public void B1_CraftingTakesMaterialsFromChestInRange()
    {
        Start("NearbyResources");
        // Ann carries no wood, so the craft must draw on the chest 6 m away: 8 − 5 leaves 3.
        var chest = TestWorld.Chest(new Vector3(6, 0, 0), (wood, 8));
        Engine.Frame();
        Craft();
        Assert.Equal(1, TestWorld.Count(ann.GetInventory(), club));
        Assert.Equal(3, TestWorld.Count(chest.GetInventory(), wood));

        chest.transform.position = new Vector3(12, 0, 0);   // past Range 10
        // Refilled to 3 + 5 = 8. At 12 m the chest no longer counts, so the next craft fails: the
        // club count stays 1 and the chest keeps all 8.
        chest.GetInventory().AddItem(wood, 5);
        // Ten frames let the moved chest settle before the failed craft.
        Engine.Frames(10);
        Craft();
        Assert.Equal(1, TestWorld.Count(ann.GetInventory(), club));
        Assert.Equal(8, TestWorld.Count(chest.GetInventory(), wood));
    }

    /// <summary>Another player (peer 2, player id 200) whose character stands at the position and who said hello.</summary>
    static ZDO Bob(Vector3 at)
    {
        // Bob's character is a Player ZDO owned by peer 2 that carries player id 200. The peer
        // entry ties peer 2 to the name, the id and that ZDO, and the hello with a version string
        // is delivered as the peer's first call.
        var zdo = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        zdo.SetOwner(2);
        zdo.Set(ZDOVars.s_playerID, 200L);
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2, m_playerName = "Bob", m_playerID = 200, m_characterID = zdo.m_uid });
        ZRoutedRpc.instance.Deliver(2, "VU_Hello", Pkg(p => p.Write("0.12.5")));
        return zdo;
    }

    /// <summary>
    /// Runs the writer on a fresh package and returns it as the payload of a routed call.
    /// </summary>
    static ZPackage Pkg(Action<ZPackage> write) { var p = new ZPackage(); write(p); return p; }

    /// <summary>Bob asks this host for the chest's lease; returns the reply ("Grant"/"Deny: reason") or null without one.</summary>
    static string Ask(Container chest, ZDO actor, int purpose, ZDO device = null)
    {
        // The recorded outgoing calls are cleared first, so the VU_Lease found afterwards is the
        // host's answer to this request. The Ask payload order is: command, chest ZDO id, actor
        // ZDO id, purpose number, then the device id, or ZDOID.None when no device is given.
        var sent = ZRoutedRpc.instance.Sent;
        sent.Clear();
        ZRoutedRpc.instance.Deliver(2, "VU_Lease", Pkg(p => { p.Write("Ask"); p.Write(chest.m_nview.GetZDO().m_uid); p.Write(actor.m_uid); p.Write(purpose); p.Write(device?.m_uid ?? ZDOID.None); }));
        var reply = sent.LastOrDefault(x => x.Method == "VU_Lease")?.Parameters.ReadPackage();
        if (reply == null) return null;
        // The reply holds the command, a ZDO id that is skipped, and a reason string for anything
        // but Grant. A Deny with reason X therefore comes back as "Deny: X".
        string command = reply.ReadString(); reply.ReadZDOID();
        return command == "Grant" ? command : command + ": " + reply.ReadString();
    }

    [Fact]
    public void B1_RemoteCraftingLeaseIsCheckedByTheChestOwner()
    {
        Start("NearbyResources");   // QuickDeposit stays off: crafting leases must not need it
        var chest = TestWorld.Chest(new Vector3(6, 0, 0), (wood, 8));
        var bob = Bob(new Vector3(30, 0, 0));
        Engine.Frame();
        // Bob is 24 m from the chest at x = 6, so Use is refused for range. Store is refused with
        // its own reason because QuickDeposit is off.
        Assert.Equal("Deny: " + Lang.L("Сундук вне радиуса доступа."), Ask(chest, bob, (int)LeasePurpose.Use));
        Assert.Equal("Deny: " + Lang.L("Складирование выключено."), Ask(chest, bob, (int)LeasePurpose.Store));
        Assert.Null(Ask(chest, bob, 7));   // an unknown purpose gets no answer
        // At 3 m the Use lease is granted, and the chest's ZDO is handed to peer 2, Bob's side.
        bob.SetPosition(new Vector3(3, 0, 0));
        Assert.Equal("Grant", Ask(chest, bob, (int)LeasePurpose.Use));
        Assert.Equal(2, chest.m_nview.GetZDO().GetOwner());
    }

    /// <summary>
    /// Plays the owner's answer from peer 2 in the order the asking side reads: command, chest id,
    /// reason, then a trailing true.
    /// </summary>
    static void Reply(Container chest, string command, string reason = "") =>
        ZRoutedRpc.instance.Deliver(2, "VU_Lease", Pkg(p => { p.Write(command); p.Write(chest.m_nview.GetZDO().m_uid); p.Write(reason); p.Write(true); }));

    [Fact]
    public void B1_CraftingWaitsForTheLeaseOfAChestOwnedElsewhere()
    {
        Start("NearbyResources");
        var chest = TestWorld.Chest(new Vector3(6, 0, 0), (wood, 8));
        // With the chest owned by peer 2, ann's craft cannot take from it directly and first sends
        // a lease request to that peer.
        chest.m_nview.GetZDO().SetOwner(2);
        Craft();
        Assert.Contains(ZRoutedRpc.instance.Sent, x => x.Method == "VU_Lease" && x.Target == 2);
        // A Deny's reason reaches ann's messages within two frames.
        Reply(chest, "Deny", "Bob keeps it");
        Engine.Frames(2);
        Assert.Contains("Bob keeps it", ann.m_messages);

        Craft();
        Engine.Seconds(6);   // nobody answers
        Assert.Contains(Lang.L("Владелец сундука не ответил."), ann.m_messages);
        // Neither the denied craft nor the unanswered one produced a club.
        Assert.Equal(0, TestWorld.Count(ann.GetInventory(), club));

        Craft();
        // After the Grant and the local ownership change, two frames finish the waiting craft: 8 −
        // 5 leaves 3.
        Reply(chest, "Grant");
        chest.m_nview.GetZDO().SetOwner(1);   // the chest's ZDO arrives
        Engine.Frames(2);
        Assert.Equal(1, TestWorld.Count(ann.GetInventory(), club));
        Assert.Equal(3, TestWorld.Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void B1_BuildingAndPaidRepairPayFromChestInRange()
    {
        Start("NearbyResources", "Workbench");
        // In ButtonAll mode at 100 % cost, the repair button charges the club's full recipe of 5
        // wood.
        Set("Workbench.RepairMode", RepairMode.ButtonAll);
        Set("Workbench.RepairCostPercent", 100f);
        var floor = TestWorld.Prefab("wood_floor", typeof(ZNetView), typeof(Piece)).GetComponent<Piece>();
        floor.m_name = "$piece_floor";
        floor.m_resources = new[] { new Piece.Requirement { m_resItem = wood.GetComponent<ItemDrop>(), m_amount = 4 } };
        var hammer = TestWorld.Item("Hammer", 1, ItemDrop.ItemData.ItemType.Tool);
        var table = TestWorld.Prefab("_HammerPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.Add(floor.gameObject);
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        // The hammer's piece table offers the 4-wood floor, and the floor is selected. A left
        // click places it, paid from the chest: 10 − 4 = 6.
        var chest = TestWorld.Chest(new Vector3(6, 0, 0), (wood, 10));
        ann.GetInventory().AddItem(hammer, 1);
        ann.EquipItem(ann.GetInventory().GetAllItems().First());
        ann.SetSelectedPiece(floor);
        Engine.Frame();
        Engine.Press(KeyCode.Mouse0);
        Engine.Frame();
        // Exactly one floor exists, and its creator is 100, the player id of the local player ann.
        Assert.Single(UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None), p => p.m_name == "$piece_floor" && p.GetCreator() == 100);
        Assert.Equal(6, TestWorld.Count(chest.GetInventory(), wood));

        ann.GetInventory().AddItem(club, 1);
        // The club just added is the last item. With durability switched on and set to 0, it is
        // fully worn.
        var worn = ann.GetInventory().GetAllItems().Last();
        worn.m_shared.m_useDurability = true;
        worn.m_durability = 0f;
        // Ann stands at a workbench, so the repair button acts. The club's 5-wood price comes from
        // the chest: 6 − 5 = 1.
        ann.m_currentStation = TestWorld.Spawn<CraftingStation>(TestWorld.Prefab("piece_workbench", typeof(CraftingStation)), Vector3.zero);
        InventoryGui.instance.Show(null);
        Engine.Frame();
        InventoryGui.instance.m_repairButton.onClick.Invoke();
        Engine.Frame();
        Assert.Equal(100f, worn.m_durability);
        Assert.Equal(1, TestWorld.Count(chest.GetInventory(), wood));
    }

    /// <summary>Invokes the shown uGUI button whose label or tooltip topic is the text.</summary>
    static void Click(string text)
    {
        // The first active button whose tooltip topic or label matches wins. First throws when
        // none is shown, which fails the test.
        UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None).First(b => b.gameObject.activeInHierarchy
            && (b.GetComponent<UITooltip>()?.m_topic == text || b.GetComponentInChildren<TMPro.TMP_Text>()?.text == text)).onClick.Invoke();
        Engine.Frame();
    }

    [Fact]
    public void B2_OwnerModeFromToolbarHidesChestFromOtherPlayers()
    {
        Start("NearbyResources");
        var chest = TestWorld.Chest(new Vector3(2, 0, 0), (wood, 8));
        // Opening the chest shows its toolbar. The access button opens the mode choices, and the
        // owner option carries ann's name.
        chest.Interact(ann, false, false);
        Engine.Frame();
        Click(Lang.L("Сундук: доступ и имя"));
        Click(Lang.L("Мой сундук — ") + "Ann");
        Assert.Contains(Lang.L("\n<color=#9fd3ff>Режим сундука: ") + Lang.L("Мой сундук") + " (Ann)", chest.GetHoverText());

        // Bob is a second player 1 m from the chest. The reset of the local player two steps later
        // shows that Bob becomes the local one, so this Craft acts for him and takes nothing from
        // ann's chest.
        var bob = TestWorld.Player(new Vector3(0, 0, 1), 200, "Bob");
        bob.m_knownRecipes.Add("$item_club");
        Craft();
        Assert.Equal(0, TestWorld.Count(bob.GetInventory(), club));
        Player.m_localPlayer = ann;
        Craft();
        Assert.Equal(1, TestWorld.Count(ann.GetInventory(), club));
        Assert.Equal(3, TestWorld.Count(chest.GetInventory(), wood));
    }

    [Fact]
    public void B2_ModeRequestsFromOtherPlayersAreCheckedByTheChestOwner()
    {
        Start("NearbyResources");
        var chest = TestWorld.Chest(new Vector3(2, 0, 0));
        var bob = Bob(new Vector3(30, 0, 0));
        Engine.Frame();
        // Delivers Bob's mode request from peer 2 (chest id, actor id, requested mode, owner name)
        // and returns the chest's mode afterwards, so a refused request shows up as an unchanged
        // mode.
        ChestUse Mode(int after, string name = "Bob")
        {
            ZRoutedRpc.instance.Deliver(2, "VU_ChestAccess", Pkg(p => { p.Write(chest.m_nview.GetZDO().m_uid); p.Write(bob.m_uid); p.Write(after); p.Write(name); }));
            return ChestAccess.Mode(chest);
        }
        Assert.Equal(ChestUse.Players, Mode((int)ChestUse.Owner));   // Bob stands 30 m away
        bob.SetPosition(new Vector3(3, 0, 0));
        Assert.Equal(ChestUse.Players, Mode(4));                     // no such mode
        // A name of 81 characters is refused like an unknown mode.
        Assert.Equal(ChestUse.Players, Mode((int)ChestUse.Owner, new string('B', 81)));
        Assert.Equal(ChestUse.Consumers, Mode((int)ChestUse.Consumers));
        Assert.Equal(200, ChestAccess.Owner(chest));                 // an unowned chest is claimed by who sets it
        Assert.Contains(Lang.L("Объекты и животные"), chest.GetHoverText());

        chest.m_nview.GetZDO().Set("VU.ResourceOwner", 100L);        // Ann's chest now
        // Once the chest belongs to ann's id 100, Bob's request is ignored and the mode stays
        // Consumers.
        Assert.Equal(ChestUse.Consumers, Mode((int)ChestUse.Everyone));
    }

    /// <summary>A smelter of coal and copper ore that smelts nothing while a run watches it.</summary>
    static Smelter Smelter(Vector3 at)
    {
        var ore = TestWorld.Item("CopperOre").GetComponent<ItemDrop>();
        var smelter = TestWorld.Prefab("smelter", typeof(ZNetView), typeof(Smelter)).GetComponent<Smelter>();
        smelter.m_fuelItem = TestWorld.Item("Coal").GetComponent<ItemDrop>();
        smelter.m_maxFuel = 20;
        // A million seconds per product keeps the queue from shrinking while a test runs, so queue
        // sizes count exactly the ore taken.
        smelter.m_secPerProduct = 1e6f;
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = ore, m_to = ore });
        return TestWorld.Spawn<Smelter>(smelter.gameObject, at);
    }

    /// <summary>A fire of the fuel that does not burn down while a run watches it.</summary>
    static Fireplace Fire(Vector3 at, GameObject fuel)
    {
        var fire = TestWorld.Prefab("fire_" + fuel.name, typeof(ZNetView), typeof(Fireplace)).GetComponent<Fireplace>();
        fire.m_fuelItem = fuel.GetComponent<ItemDrop>();
        fire.m_startFuel = 0f;
        fire.m_secPerFuel = 1e6f;
        return TestWorld.Spawn<Fireplace>(fire.gameObject, at);
    }

    static GameObject Prefab(string name) => ObjectDB.instance.GetItemPrefab(name);

    /// <summary>
    /// Reads the fuel stored on the device's ZDO, or 0 when none was ever stored.
    /// </summary>
    static float Fuel(Component device) => device.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    [Fact]
    public void B3_SmelterAndFireTakeFuelAndOreFromConsumerChest()
    {
        Start("NearbyResources");
        Set("NearbyResources.LeaveLastItem", true);
        Set("NearbyResources.ProtectedFuelPrefabs", " finewood ;RoundLog");   // spaces and letter case are forgiven
        var smelter = Smelter(new Vector3(4, 0, 0));
        var fire = Fire(new Vector3(0, 0, 4), wood);
        var hearth = Fire(new Vector3(0, 0, -4), TestWorld.Item("FineWood"));   // a protected fuel
        // Expected draws: coal fills the smelter to its 20 maximum (30 → 10). The ore queues 4 of
        // 5, since one item is left behind. The wood fire gets 3 of 4 for the same reason. The
        // protected FineWood stays at 5, so the hearth gets nothing.
        var chest = TestWorld.Chest(Vector3.zero, (Prefab("Coal"), 30), (Prefab("CopperOre"), 5), (wood, 4), (Prefab("FineWood"), 5));
        chest.m_nview.GetZDO().Set("VU.ResourceAccess", (int)ChestUse.Consumers);
        var oreOnly = Smelter(new Vector3(40, 0, 0));   // short of fuel, but only ore in range
        TestWorld.Chest(new Vector3(40, 0, 3), (Prefab("CopperOre"), 3)).m_nview.GetZDO().Set("VU.ResourceAccess", (int)ChestUse.Consumers);
        Engine.Seconds(10);
        Assert.Equal(20f, Fuel(smelter), 2);
        Assert.Equal(4, smelter.GetQueueSize());
        // That chest's 3 ore queue 2, with the last one left behind.
        Assert.Equal(2, oreOnly.GetQueueSize());
        Assert.Equal(3f, Fuel(fire), 2);
        Assert.Equal(0f, Fuel(hearth));
        var left = chest.GetInventory();
        Assert.Equal(new[] { 10, 1, 1, 5 }, new[] { "Coal", "CopperOre", "Wood", "FineWood" }.Select(n => TestWorld.Count(left, Prefab(n))));
    }

    [Fact]
    public void B3_ChestsOutOfModeOrRangeFeedNoDevice()
    {
        Start("NearbyResources");
        var smelter = Smelter(Vector3.zero);
        var players = TestWorld.Chest(new Vector3(3, 0, 0), (Prefab("Coal"), 10));          // default mode: players only
        // This chest is in Consumers mode but 11 m away, so neither chest feeds the smelter and
        // its fuel stays 0.
        var far = TestWorld.Chest(new Vector3(0, 0, 11), (Prefab("Coal"), 10));
        far.m_nview.GetZDO().Set("VU.ResourceAccess", (int)ChestUse.Consumers);
        Engine.Seconds(5);
        Assert.Equal(0f, Fuel(smelter));

        // A client's kiln asks this host for a chest: the host checks mode, range and the device's owner.
        var bob = Bob(new Vector3(0, 0, 12));
        // Until the kiln's ZDO is owned by Bob's peer, the host answers with the
        // not-yet-synchronised denial.
        var kiln = ZDOMan.instance.CreateNewZDO(new Vector3(0, 0, 12), "smelter".GetStableHashCode());
        Assert.Equal("Deny: " + Lang.L("Устройство ещё не синхронизировано."), Ask(far, bob, (int)LeasePurpose.Feed, kiln));
        kiln.SetOwner(2);
        // Once owned by peer 2, the kiln passes that check, and the players-only chest is refused
        // on its mode.
        Assert.Equal("Deny: " + Lang.L("Режим сундука не разрешает объектам брать предметы."), Ask(players, bob, (int)LeasePurpose.Feed, kiln));
        // At z = 23 the kiln is 12 m from the far chest at z = 11 and is refused. At z = 21.5 it
        // is 10.5 m away and is granted.
        kiln.SetPosition(new Vector3(0, 0, 23));
        Assert.Equal("Deny: " + Lang.L("Сундук вне радиуса устройства."), Ask(far, bob, (int)LeasePurpose.Feed, kiln));
        kiln.SetPosition(new Vector3(0, 0, 21.5f));   // one metre of tolerance
        Assert.Equal("Grant", Ask(far, bob, (int)LeasePurpose.Feed, kiln));
    }

    /// <summary>Puts amount of the item into the player's backpack cell (row 0 is the hotbar).</summary>
    static void Put(Player p, GameObject item, int amount, int x, int y)
    {
        // A clone is added, so the prefab's own item data never enters the inventory. The stack is
        // set to the amount before the item is placed at the cell.
        var data = item.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_stack = amount;
        p.GetInventory().AddItem(data, amount, x, y);
    }

    /// <summary>
    /// Lists items row by row, left to right, as "name stack" strings, so a whole layout compares
    /// in one assertion.
    /// </summary>
    static string[] Layout(Inventory inv) => inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i => i.m_shared.m_name + " " + i.m_stack).ToArray();

    [Fact]
    public void B4_ToolbarStoresRestocksAndSortsButKeepsFavourites()
    {
        Start("QuickDeposit");
        var stone = TestWorld.Item("Stone");
        var berries = TestWorld.Item("Raspberry", 20, ItemDrop.ItemData.ItemType.Consumable);
        var resin = TestWorld.Item("Resin");
        Set("QuickDeposit.ExcludedPrefabs", " flint ;");   // spaces and letter case are forgiven
        // Backpack row 1 holds wood 20, stone 10, raspberries 3, resin 5 and flint 2. The chest
        // holds raspberries 10 and stone 1.
        Put(ann, wood, 20, 0, 1); Put(ann, stone, 10, 1, 1); Put(ann, berries, 3, 2, 1); Put(ann, resin, 5, 3, 1); Put(ann, TestWorld.Item("Flint"), 2, 4, 1);
        var chest = TestWorld.Chest(new Vector3(2, 0, 0), (berries, 10), (stone, 1));
        chest.Interact(ann, false, false);
        Engine.Frame();
        Engine.Hold(KeyCode.LeftAlt);   // Alt + click marks the resin as a favourite
        var gui = InventoryGui.instance;
        gui.m_playerGrid.OnLeftClick(gui.m_playerGrid.m_elements.First(e => e.m_pos == new Vector2i(3, 1)));
        Engine.Release(KeyCode.LeftAlt);
        Engine.Frame();

        // Restocking moves all 10 chest raspberries to ann: 3 + 10 = 13.
        Click(Lang.L("Пополнить рюкзак"));
        Assert.Equal(13, TestWorld.Count(ann.GetInventory(), berries));
        // Stacking like items moves ann's 10 stone onto the chest's 1, which leaves the chest with
        // only stone 11.
        Click(Lang.L("Сложить похожие"));
        Assert.Equal(new[] { "$item_stone 11" }, Layout(chest.GetInventory()));
        // Storing all moves the wood and raspberries. The favourite resin and the excluded flint
        // stay with ann.
        Click(Lang.L("Сложить всё"));
        Assert.Equal(new[] { "$item_resin 5", "$item_flint 2" }, Layout(ann.GetInventory()));
        Click(Lang.L("Сортировать сундук"));
        Assert.Equal(new[] { "$item_stone 11", "$item_wood 20", "$item_raspberry 13" }, Layout(chest.GetInventory()));
    }

    [Fact]
    public void B4_KeyGStoresIntoNearbyChestsThatHoldTheItem()
    {
        Start("QuickDeposit");
        var stone = TestWorld.Item("Stone");
        var resin = TestWorld.Item("Resin");
        Put(ann, wood, 20, 0, 1); Put(ann, stone, 10, 1, 1); Put(ann, resin, 5, 2, 1);
        var gui = InventoryGui.instance;
        gui.Show(null);
        Engine.Frame();
        Engine.Hold(KeyCode.LeftControl); Engine.Hold(KeyCode.LeftAlt);   // Ctrl + Alt + click protects the slot
        gui.m_playerGrid.OnLeftClick(gui.m_playerGrid.m_elements.First(e => e.m_pos == new Vector2i(2, 1)));
        Engine.Release(KeyCode.LeftControl); Engine.Release(KeyCode.LeftAlt);
        gui.Hide();
        // near is 3 m away and holds wood and resin. busy is 8 m away with stone and belongs to
        // peer 2. far is 11 m away and is never used.
        var near = TestWorld.Chest(new Vector3(3, 0, 0), (wood, 1), (resin, 1));
        var busy = TestWorld.Chest(new Vector3(0, 0, 8), (stone, 1));
        var far = TestWorld.Chest(new Vector3(0, 0, -11), (wood, 1));
        busy.m_nview.GetZDO().SetOwner(2);
        Engine.Frame();

        // The press sends busy's lease request during the two frames, and the Deny then comes back
        // with its reason.
        Engine.Press(KeyCode.G);
        Engine.Frames(2);
        Reply(busy, "Deny", "Bob keeps it");
        Engine.Frame();
        // 20 wood joined near's 1. The resin stayed although near holds resin, because its slot is
        // protected. The stone stayed because busy refused. The message counts the 20 items and
        // names the refusal.
        Assert.Equal(new[] { "$item_wood 21", "$item_resin 1" }, Layout(near.GetInventory()));
        Assert.Equal(new[] { "$item_wood 1" }, Layout(far.GetInventory()));
        Assert.Equal(new[] { "$item_stone 10", "$item_resin 5" }, Layout(ann.GetInventory()));
        Assert.Contains(Lang.L("Сложено предметов: ") + 20 + Lang.L("\nНедоступно: ") + "Bob keeps it", ann.m_messages);

        // Now owned locally, busy takes the stone at once: 1 + 10 = 11.
        busy.m_nview.GetZDO().SetOwner(1);
        Engine.Press(KeyCode.G);
        Engine.Frame();
        Assert.Equal(new[] { "$item_stone 11" }, Layout(busy.GetInventory()));
        // Only the protected resin is left, so a third press stores nothing and says so.
        Engine.Press(KeyCode.G);
        Engine.Frame();
        Assert.Equal(Lang.L("Нечего складывать."), ann.m_messages.Last());
    }
}
