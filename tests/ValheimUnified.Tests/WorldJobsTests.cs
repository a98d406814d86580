/*
 * Tests the world modules: portal destination lists, whole-vein mining, area harvesting, grid
 * planting, plant growth rules and configurable saplings. Each test starts the host and a test
 * world and turns its module on through the module's Enabled setting. It builds prefabs with
 * TestWorld helpers and advances time with Engine frames and seconds. It then checks positions,
 * inventories, player messages, files and logs. The helpers build the situations the modules react
 * to: named portals, wards owned by another creator, three-part ore veins, wild pickables, and a
 * cultivator with a plant selected over a flat terrain tile.
 */
using UnityEngine;
using ValheimUnified;
using Xunit;

/// <summary>The world jobs: MultiPortal (D6), VeinMining (E1), AreaHarvest (E2), PlantGrid (E3),
/// PlantCatalog (E4), CustomPlants (E5).</summary>
public class WorldJobsTests
{
    /// <summary>
    /// The id is "Section.Key", such as "MultiPortal.Enabled". Modules pick up the change on the
    /// following frames.
    /// </summary>
    static void Set(string id, object value) => Settings.Entries[id].BoxedValue = value;

    /// <summary>The plug-in, a hosted world with the module on, and the local player.</summary>
    static Player Begin(string module, Vector3 at = default)
    {
        Host.Start();
        TestWorld.Start(typeof(InventoryGui));
        // The module is switched on before the player spawns. The three frames let it start and
        // hook the world.
        Set(module + ".Enabled", true);
        var player = TestWorld.Player(at);
        Engine.Frames(3);
        return player;
    }

    static TeleportWorld Portal(Vector3 at, string tag)
    {
        // Reuses the portal_wood prefab once it is registered, so a second portal in the same test
        // does not build a second prefab.
        var prefab = ZNetScene.instance.GetPrefab("portal_wood") ?? TestWorld.Prefab("portal_wood", typeof(ZNetView), typeof(TeleportWorld));
        var portal = TestWorld.Spawn<TeleportWorld>(prefab, at);
        // The tag is the name shown in other portals' destination lists.
        portal.SetText(tag);
        return portal;
    }

    /// <summary>An enabled ward of another player.</summary>
    static void Ward(Vector3 at, float radius = 10f, long creator = 999)
    {
        // The same lookup-or-build pattern as for portals, so several wards share one prefab.
        var prefab = ZNetScene.instance.GetPrefab("guard_stone") ?? TestWorld.Prefab("guard_stone", typeof(ZNetView), typeof(Piece), typeof(PrivateArea));
        var ward = TestWorld.Spawn<PrivateArea>(prefab, at);
        ward.m_radius = radius;
        // Wards are only counted when their ZDO carries the enabled flag. The creator defaults to
        // 999, so the ward belongs to someone other than the local player.
        ward.m_nview.GetZDO().Set("enabled", true);
        ward.m_piece.SetCreator(creator);
    }

    static bool Near(Component c, Vector3 at) => Vector3.Distance(c.transform.position, at) < 0.1f;

    [Fact]
    public void D6_UsingAPortalListsDestinationsAndWalkingInGoesToTheChosenOne()
    {
        var player = Begin("MultiPortal", new Vector3(2, 0, 0));
        var home = Portal(Vector3.zero, "Home");
        Portal(new Vector3(100, 0, 0), "Beta");
        // The expected arrival point is 1.5 m in front of the Gamma portal.
        var exit = Portal(new Vector3(0, 0, 200), "Gamma").transform.position + Vector3.forward * 1.5f;
        // The 1.5 seconds give the module time to take in the portals before they are used.
        Engine.Seconds(1.5f);

        Assert.True(home.Interact(player, false, false));
        Engine.Frame();
        Assert.Contains(ImguiHost.Drawn, t => t.StartsWith("Gamma"));
        // Clicks the second Pick button in the list. The arrival check shows that this is Gamma.
        ImguiHost.Click("Pick", 1);
        Engine.Frame();
        ImguiHost.Click("Close");
        Engine.Frame();
        // Stepping to 0.5 m from the home portal walks into it. Interacting from 2 m only opens
        // the list.
        player.transform.position = new Vector3(0.5f, 0, 0);
        Engine.Seconds(1.5f);
        Assert.True(Near(player, exit), player.transform.position.ToString());

        // The link outlives a restart of the module: it comes back from portals-<world>.json.
        Assert.True(File.Exists(Path.Combine(Host.Rules, "portals-1000.json")));
        // Switching the module off and on must reload the link from the file rather than lose it.
        Set("MultiPortal.Enabled", false);
        Engine.Seconds(0.5f);
        Set("MultiPortal.Enabled", true);
        Engine.Seconds(1.5f);
        player.transform.position = new Vector3(0.5f, 0, 0);
        Engine.Seconds(1.5f);
        Assert.True(Near(player, exit), player.transform.position.ToString());
    }

    [Fact]
    public void D6_PortalRefusesUseFromAfarAndTripsWithoutDestinationOrToAWardedDefault()
    {
        // From 8 m the interaction is refused with a message, and no list window (with its Close
        // button) opens.
        var player = Begin("MultiPortal", new Vector3(8, 0, 0));
        var home = Portal(Vector3.zero, "Home");
        Portal(new Vector3(100, 0, 0), "Ward");
        Ward(new Vector3(100, 0, 0));
        Engine.Seconds(1.5f);

        Assert.True(home.Interact(player, false, false));
        Engine.Frame();
        Assert.DoesNotContain(ImguiHost.Drawn, t => t.Contains("Close"));
        Assert.Contains(player.m_messages, m => m.Contains("Come closer to the portal."));

        // Walking in before any destination is chosen gives a message instead of teleporting.
        player.transform.position = new Vector3(0.5f, 0, 0);
        Engine.Seconds(0.5f);
        Assert.Contains(player.m_messages, m => m.Contains("The portal has no destination."));

        player.transform.position = new Vector3(2, 0, 0);
        home.Interact(player, false, false);
        Engine.Frame();
        // The default star picks the only other portal, Ward.
        ImguiHost.Click("☆ Default");
        Engine.Frame();
        Assert.Contains(ImguiHost.Drawn, t => t.Contains("Destination: Ward"));
        ImguiHost.Click("Close");
        Engine.Seconds(3.5f);
        player.transform.position = new Vector3(0.5f, 0, 0);
        Engine.Seconds(1.5f);
        // The destination is inside another creator's ward, so the trip is refused and the player
        // stays where they are.
        Assert.Contains(player.m_messages, m => m.Contains("Someone else's ward protects the destination portal."));
        Assert.True(Near(player, new Vector3(0.5f, 0, 0)));
    }

    [Fact]
    public void D6_MalformedLinkFileIsReportedAndPortalsStillWork()
    {
        // The broken link file is written before the host starts, so the module reads it on its
        // first load.
        Host.Start(() => { Directory.CreateDirectory(Host.Rules); File.WriteAllText(Path.Combine(Host.Rules, "portals-1000.json"), "{ not json"); });
        TestWorld.Start();
        Set("MultiPortal.Enabled", true);
        var player = TestWorld.Player(new Vector3(2, 0, 0));
        var home = Portal(Vector3.zero, "Home");
        Portal(new Vector3(100, 0, 0), "Beta");
        Engine.Seconds(1.5f);
        Assert.True(Host.Logged("Portal links not read"));
        Assert.True(home.Interact(player, false, false));
        Engine.Frame();
        ImguiHost.Click("Pick");
        Engine.Frame();
        Assert.Contains(ImguiHost.Drawn, t => t.Contains("✓ Selected"));
        // A fault would mean the bad file stopped the module. The test expects the problem only to
        // be logged.
        Assert.Null(Modules.All["MultiPortal"].Fault);
    }

    /// <summary>A vein of three parts (tier 2, 2 health each) that drops one CopperOre per part.</summary>
    static MineRock5 Vein(string name, Vector3 at)
    {
        var ore = ObjectDB.instance.GetItemPrefab("CopperOre") ?? TestWorld.Item("CopperOre");
        var prefab = TestWorld.Prefab(name, typeof(ZNetView), typeof(MineRock5));
        var rock = prefab.GetComponent<MineRock5>();
        // The pickaxe hit below has tier 2, so it meets this minimum. Each of the three parts
        // drops one ore, three in all.
        rock.m_minToolTier = 2;
        rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = ore, m_stackMin = 1, m_stackMax = 1, m_weight = 1 });
        for (int i = 0; i < 3; i++)
        {
            var part = new GameObject("part" + i, typeof(BoxCollider));
            part.transform.SetParent(prefab.transform, false);
            // The parts sit at x 0, 1 and 2, one metre up, each with its own collider as a hit
            // area.
            part.transform.localPosition = new Vector3(i, 1, 0);
        }
        return TestWorld.Spawn<MineRock5>(prefab, at);
    }

    /// <summary>A tier 2 pickaxe hit of the miner on the first part: the local attack, or one that a peer sends.</summary>
    static void Hit(MineRock5 rock, Player miner, long peer = 0)
    {
        // Aims at the centre of the first hit area.
        var area = rock.m_hitAreas[0].m_collider;
        var hit = new HitData { m_attacker = miner.GetZDOID(), m_toolTier = 2, m_point = area.bounds.center, m_hitCollider = area };
        hit.m_damage.m_pickaxe = 20;
        // Peer 0 means a local hit. Any other value replays the hit as an RPC from that peer.
        if (peer == 0) rock.Damage(hit); else rock.RPC_Damage(peer, hit, 0);
    }

    /// <summary>
    /// Spawned drops are clones, so their names are matched by prefix.
    /// </summary>
    static int Ore() => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Count(d => d.name.StartsWith("CopperOre"));

    /// <summary>
    /// A destroyed rock compares as false in Unity, so it counts 0 whole parts.
    /// </summary>
    static int Whole(MineRock5 rock) => rock ? rock.m_hitAreas.Count(a => a.m_health > 0) : 0;

    [Fact]
    public void E1_OnePickaxeHitBreaksTheWholeCopperVein()
    {
        var player = Begin("VeinMining", new Vector3(0, 0, -2));
        var vein = Vein("rock4_copper_frac", Vector3.zero);
        Hit(vein, player);
        // The hit itself breaks only the part it struck.
        Assert.Equal(2, Whole(vein));
        Engine.Frames(3);
        // Within three frames the remaining parts break and the rock object is gone, leaving three
        // ore.
        Assert.False(vein);
        Assert.Equal(3, Ore());
    }

    [Fact]
    public void E1_OnlyThePartHitBreaksForAForeignSenderAnExcludedPrefabAndADistantMiner()
    {
        var player = Begin("VeinMining", new Vector3(0, 0, -2));
        var foreign = Vein("rock4_copper_frac", Vector3.zero);
        // A hit that arrives from peer 2 breaks only its own part.
        Hit(foreign, player, peer: 2);
        Engine.Frames(3);
        Assert.Equal(2, Whole(foreign));

        // Entries are split on semicolons with surrounding spaces ignored, so the second name
        // matches the spawned prefab.
        Set("VeinMining.ExcludedPrefabs", "Foo ; MineRock_Copper_frac");
        var excluded = Vein("MineRock_Copper_frac", new Vector3(10, 0, 0));
        Hit(excluded, player);
        Engine.Frames(3);
        Assert.Equal(2, Whole(excluded));

        // About 32 m from the player at (0, 0, -2), which is too far for the whole vein to break.
        var far = Vein("silvervein_frac", new Vector3(0, 0, 30));
        Hit(far, player);
        Engine.Frames(3);
        Assert.Equal(2, Whole(far));
        // Only the three directly hit parts broke, one ore each.
        Assert.Equal(3, Ore());
    }

    /// <summary>A wild pickable that drops one of its item and is gone.</summary>
    static Pickable Pick(string name, string item, Vector3 at) => TestWorld.Spawn<Pickable>(ZNetScene.instance.GetPrefab(name) ?? Wild(name, item), at);

    static GameObject Wild(string name, string item)
    {
        var prefab = TestWorld.Prefab(name, typeof(ZNetView), typeof(Pickable), typeof(SphereCollider));
        prefab.GetComponent<Pickable>().m_itemPrefab = ObjectDB.instance.GetItemPrefab(item) ?? TestWorld.Item(item);
        return prefab;
    }

    [Fact]
    public void E2_ModifierAndUseHarvestsPickablesAroundIntoTheInventory()
    {
        var player = Begin("AreaHarvest");
        var first = Pick("Pickable_Mushroom", "Mushroom", new Vector3(1, 0, 0));
        foreach (var at in new[] { new Vector3(0, 0, 2), new Vector3(-3, 0, 0), new Vector3(0, 0, -6) }) Pick("Pickable_Mushroom", "Mushroom", at);
        var far = Pick("Pickable_Mushroom", "Mushroom", new Vector3(0, 0, 20));
        Engine.Hold(KeyCode.LeftShift);
        // Shift held during the interaction triggers area harvesting. Mushrooms at 1, 2, 3 and 6 m
        // are taken into the inventory, and the one at 20 m is left.
        player.Interact(first.gameObject, false, true);
        Engine.Frames(10);
        Engine.Release(KeyCode.LeftShift);
        Assert.Equal(4, TestWorld.Count(player.GetInventory(), ObjectDB.instance.GetItemPrefab("Mushroom")));
        Assert.True(far && !far.m_picked);
    }

    [Fact]
    public void E2_AreaHarvestNeedsTheModifierAndSkipsExcludedWardedAndBeyondMaxTargets()
    {
        var player = Begin("AreaHarvest");
        var alone = Pick("Pickable_Mushroom", "Mushroom", new Vector3(1, 0, 0));
        var clicked = Pick("Pickable_Mushroom", "Mushroom", new Vector3(0, 0, 1));
        var thistle = Pick("Pickable_Thistle", "Thistle", new Vector3(0, 0, 1.5f));
        var warded = Pick("Pickable_Mushroom", "Mushroom", new Vector3(-2, 0, 0));
        // The ward at x = -4 with radius 2.5 covers the mushroom at x = -2.
        Ward(new Vector3(-4, 0, 0), 2.5f);
        var third = Pick("Pickable_Mushroom", "Mushroom", new Vector3(0, 0, 3));
        var beyond = Pick("Pickable_Mushroom", "Mushroom", new Vector3(0, 0, 5));

        // A plain interaction without Shift picks only the target itself.
        player.Interact(alone.gameObject, false, false);
        Engine.Frames(5);
        Assert.False(alone);
        Assert.True(clicked && third);

        Set("AreaHarvest.MaxTargets", 2);
        Set("AreaHarvest.ExcludedPrefabs", "Thistle");
        Engine.Hold(KeyCode.LeftShift);
        // With a limit of 2, only the clicked mushroom and the one at z = 3 are taken. The thistle
        // is excluded, the warded mushroom is skipped, and the one at z = 5 is beyond the limit.
        player.Interact(clicked.gameObject, false, true);
        Engine.Frames(5);
        Engine.Release(KeyCode.LeftShift);
        Assert.False(clicked || third);
        Assert.True(thistle && warded && beyond);
    }

    /// <summary>A Meadows terrain tile and a cultivator in the player's hand with the plant selected.</summary>
    static Piece Cultivate(Player player, string plant = "sapling_carrot")
    {
        // The box is 64 m square with its top at y = 0, so placements land on the ground plane.
        var ground = new GameObject("Terrain", typeof(Heightmap), typeof(BoxCollider)) { layer = LayerMask.NameToLayer("terrain") };
        var box = ground.GetComponent<BoxCollider>();
        box.size = new Vector3(64, 1, 64); box.center = new Vector3(0, -0.5f, 0);
        var prefab = TestWorld.Prefab(plant, typeof(ZNetView), typeof(Piece), typeof(Plant));
        var grows = prefab.GetComponent<Plant>();
        // A growth time of 600 seconds is what the hover text later shows as "10 min".
        grows.m_growRadius = 0.5f; grows.m_growTime = grows.m_growTimeMax = 600;
        var tool = TestWorld.Item("Cultivator", 1, ItemDrop.ItemData.ItemType.Tool);
        var table = TestWorld.Prefab("_CultivatorPieceTable", typeof(PieceTable)).GetComponent<PieceTable>();
        table.m_pieces.Add(prefab);
        // The cultivator's build table offers the plant, so selecting and clicking places it.
        tool.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        player.GetInventory().AddItem(tool, 1);
        // The equip finds the cultivator by its shared name token.
        player.EquipItem(player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == "$item_cultivator"));
        player.SetSelectedPiece(prefab.GetComponent<Piece>());
        return prefab.GetComponent<Piece>();
    }

    static Plant[] Plants() => UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None);

    [Fact]
    public void E3_CultivatorPlantsAGridThatF6TurnsOffAndHoverShowsTimeLeft()
    {
        var player = Begin("PlantGrid");
        Cultivate(player);
        // With auto spacing off, the grid uses a fixed 2 m step.
        Set("PlantGrid.AutoSpacing", false);
        Engine.Frame();
        // One click plants a 3 × 3 grid around (0, 0, 2): x in {-2, 0, 2} and z in {0, 2, 4}, nine
        // plants in all.
        Engine.Press(KeyCode.Mouse0);
        Engine.Frames(8);
        var spots = Plants().Select(p => p.transform.position).ToList();
        Assert.Equal(9, spots.Count);
        for (int x = -1; x <= 1; x++)
            for (int z = -1; z <= 1; z++)
                Assert.Contains(spots, s => Vector3.Distance(s, new Vector3(2 * x, 0, 2 + 2 * z)) < 0.01f);
        Assert.Contains("Grows in: 10 min", Plants()[0].GetHoverText());

        // F6 turns the grid off, so the next click at z = 10 plants a single carrot, making 10.
        Engine.Press(KeyCode.F6);
        Engine.Frame();
        player.transform.position = new Vector3(0, 0, 10);
        Engine.Frame();
        Engine.Press(KeyCode.Mouse0);
        Engine.Frames(8);
        Assert.Equal(10, Plants().Length);
        Assert.Contains(player.m_messages, m => m.Contains("Planting grid off"));
        Engine.Press(KeyCode.F6);
        Engine.Frame();
        Assert.Contains(player.m_messages, m => m.Contains("Planting grid on"));

        // The ghost 0.7 m off the lattice of the carrot at (0, 12); a click on an ordinary frame plants on that lattice.
        var anchor = Plants().Single(p => p.transform.position.z > 11).gameObject;
        // Gives the carrot at z = 12 a small collider on a placement-hittable layer, so the ghost
        // can snap to it.
        anchor.layer = LayerMask.NameToLayer("piece_nonsolid");
        anchor.AddComponent<BoxCollider>().size = new Vector3(0.2f, 0.2f, 0.2f);
        player.transform.position = new Vector3(0.7f, 0, 12.5f);
        Engine.Frames(2);
        Engine.Press(KeyCode.Mouse0);
        Engine.Frames(8);
        var snapped = Plants().Select(p => p.transform.position).Where(s => s.z > 11).ToList();
        Assert.True(snapped.Count > 1);
        // Every new plant lies on multiples of 2 m in x and z, the lattice through the anchor at
        // (0, 12).
        Assert.All(snapped, s => Assert.True(Math.Abs(s.x / 2 - Mathf.Round(s.x / 2)) < 0.01f && Math.Abs(s.z / 2 - Mathf.Round(s.z / 2)) < 0.01f, s.ToString()));
    }

    [Fact]
    public void E3_GridSkipsWardedAndUnreachableSpotsAndStopsWhenSeedsRunOut()
    {
        var player = Begin("PlantGrid");
        var piece = Cultivate(player);
        Set("PlantGrid.AutoSpacing", false);
        // With the reach shortened to 3.9 m and the ward covering (-2, 0), the spot at (-2, 0) and
        // the two far corners at z = 4 are skipped, leaving six.
        player.m_maxPlaceDistance = 3.9f;
        Ward(new Vector3(-2, 0, 0), 1f);
        Engine.Frame();
        Engine.Press(KeyCode.Mouse0);
        Engine.Frames(8);
        var spots = Plants().Select(p => p.transform.position).ToList();
        Assert.Equal(6, spots.Count);
        Assert.DoesNotContain(spots, s => s.x < -1 && s.z < 1 || s.z > 3 && Math.Abs(s.x) > 1);

        var seeds = TestWorld.Item("CarrotSeeds");
        // Each plant now costs one seed. With only two seeds, the next grid stops after two
        // plants, making 8, and the inventory is left empty.
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = seeds.GetComponent<ItemDrop>(), m_amount = 1 } };
        player.GetInventory().AddItem(seeds, 2);
        // Moving well away from the first grid keeps the new spots clear of the existing plants.
        player.transform.position = new Vector3(0, 0, -20);
        Engine.Frame();
        Engine.Press(KeyCode.Mouse0);
        Engine.Frames(8);
        Assert.Equal(8, Plants().Length);
        Assert.Equal(0, TestWorld.Count(player.GetInventory(), seeds));
    }

    /// <summary>
    /// A fixed 30-second growth time and a yield of 3 carrots for the carrot sapling.
    /// </summary>
    const string CarrotRule = "[{\"Prefab\":\"sapling_carrot\",\"GrowthMin\":30,\"GrowthMax\":30,\"Yield\":3}]";

    /// <summary>PlantGrid on with plants.json written before start; the carrot sapling grows into Pickable_Carrot.</summary>
    static Plant Carrots(string plants)
    {
        // plants.json must exist before the host starts, so it is read on the first load.
        Host.Start(() => { Directory.CreateDirectory(Host.Rules); File.WriteAllText(Path.Combine(Host.Rules, "plants.json"), plants); });
        TestWorld.Start(typeof(InventoryGui));
        Set("PlantGrid.Enabled", true);
        var player = TestWorld.Player(new Vector3(0, 0, -5));
        var sapling = Cultivate(player).GetComponent<Plant>();
        var crop = TestWorld.Prefab("Pickable_Carrot", typeof(ZNetView), typeof(Pickable));
        crop.GetComponent<Pickable>().m_itemPrefab = TestWorld.Item("Carrot");
        sapling.m_grownPrefabs = new[] { crop };
        Engine.Seconds(1.5f);
        return sapling;
    }

    /// <summary>
    /// Sums stack sizes, so one drop holding 3 carrots counts as 3.
    /// </summary>
    static int Dropped(string item) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.name.StartsWith(item)).Sum(d => d.m_itemData.m_stack);

    [Fact]
    public void E4_PlantRuleChangesGrowthTimeAndYield()
    {
        var sapling = Carrots(CarrotRule);
        TestWorld.Spawn<Plant>(sapling.gameObject, new Vector3(3, 0, 3));
        // At 25 seconds the sapling is still growing. By 35 seconds it has been replaced by the
        // grown pickable.
        Engine.Seconds(25);
        Assert.Single(Plants());
        Engine.Seconds(10);
        Assert.Empty(Plants());
        var carrot = UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None).Single();
        Player.m_localPlayer.Interact(carrot.gameObject, false, false);
        Engine.Frame();
        Assert.Equal(3, Dropped("Carrot"));
    }

    [Fact]
    public void E4_PlantGridOffRestoresTheGameAndAnInvalidRuleFileKeepsTheRules()
    {
        var sapling = Carrots(CarrotRule);
        var crop = sapling.m_grownPrefabs[0].GetComponent<Pickable>();
        Set("PlantGrid.Enabled", false);
        Engine.Seconds(1.5f);
        // Turning the module off puts back the prefab's own growth time of 600 and its yield of 1.
        Assert.Equal((600f, 1), (sapling.m_growTime, crop.m_amount));

        // GrowthMin is greater than GrowthMax, which makes this rule file invalid.
        File.WriteAllText(Path.Combine(Host.Rules, "plants.json"), "[{\"Prefab\":\"sapling_carrot\",\"GrowthMin\":60,\"GrowthMax\":30}]");
        Engine.Press(KeyCode.F8);
        Set("PlantGrid.Enabled", true);
        Engine.Seconds(1.5f);
        Assert.True(Host.Logged("plants.json invalid"));
        // After the invalid file is logged, the previously loaded rule stays in force, and it is
        // applied again when the module is switched back on.
        Assert.Equal(3, Rules.Plants.Single().Yield);
        Assert.Equal((30f, 3), (sapling.m_growTime, crop.m_amount));
    }

    /// <summary>CustomPlants on with the lists given; a birch tree, the game's beech sapling and a wild mushroom exist.</summary>
    static PieceTable Saplings(Player player, string saplings, string wild)
    {
        var beech = Cultivate(player, "Beech_Sapling").GetComponent<Plant>();
        // Ten seconds of growth, so E5's 12-second wait is enough for a sapling to grow.
        beech.m_growTime = beech.m_growTimeMax = 10;
        beech.m_grownPrefabs = new[] { TestWorld.Prefab("Beech1", typeof(ZNetView), typeof(TreeBase)) };
        var birch = TestWorld.Prefab("Birch1", typeof(ZNetView), typeof(TreeBase)).GetComponent<TreeBase>();
        birch.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = TestWorld.Item("Wood"), m_stackMin = 1, m_stackMax = 1, m_weight = 1 });
        Wild("Pickable_Mushroom", "Mushroom");
        // The world loads again: its scene wakes with every prefab in place, as the game's does.
        var scene = new GameObject("_ZNetScene");
        // The new scene is inactive while the prefab list is assigned, so its Awake runs only once
        // the prefabs are in place. The old instance is destroyed first, so the new one takes over
        // as the scene.
        scene.SetActive(false);
        scene.AddComponent<ZNetScene>().m_prefabs = ZNetScene.instance.m_prefabs;
        UnityEngine.Object.DestroyImmediate(ZNetScene.instance);
        scene.SetActive(true);
        // The lists are set after the reload, and the 1.5 seconds let the module rebuild the
        // cultivator's pieces.
        Set("CustomPlants.Saplings", saplings);
        Set("CustomPlants.WildPlants", wild);
        Engine.Seconds(1.5f);
        return player.m_buildPieces;
    }

    static void Plant(Player player, PieceTable table, string piece, string cost, int amount)
    {
        // Adds exactly the cost, so an empty inventory afterwards shows the full price was paid.
        player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(cost), amount);
        player.SetSelectedPiece(table.m_pieces.First(p => p.name == piece).GetComponent<Piece>());
        Engine.Frame();
        Engine.Press(KeyCode.Mouse0);
        Engine.Frame();
    }

    [Fact]
    public void E5_ConfiguredSaplingGrowsIntoItsTreeAndWildPlantIsPlantable()
    {
        var player = Begin("CustomPlants");
        var table = Saplings(player, "Birch1", "Pickable_Mushroom");
        // The generated sapling costs 3 Wood. It grows into Birch1 at the spot 2 m ahead of the
        // player.
        Plant(player, table, "VU_Sapling_Birch1", "Wood", 3);
        Assert.Equal(0, TestWorld.Count(player.GetInventory(), ObjectDB.instance.GetItemPrefab("Wood")));
        Engine.Seconds(12);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TreeBase>(FindObjectsSortMode.None), t => t.name.StartsWith("Birch1") && Vector3.Distance(t.transform.position, new Vector3(0, 0, 2)) < 0.01f);

        player.transform.position = new Vector3(5, 0, 0);
        // The wild mushroom becomes plantable for 5 Mushrooms and is placed at (5, 0, 2).
        Plant(player, table, "Pickable_Mushroom", "Mushroom", 5);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None), p => Vector3.Distance(p.transform.position, new Vector3(5, 0, 2)) < 0.01f);
        Assert.Equal(0, TestWorld.Count(player.GetInventory(), ObjectDB.instance.GetItemPrefab("Mushroom")));
    }

    [Fact]
    public void E5_UnfitNamesAreSkippedAndAWildPlantTakenOffTheListLeavesTheCultivator()
    {
        var player = Begin("CustomPlants");
        // Commas and semicolons both separate names. The empty entry, the duplicate Birch1 and the
        // unknown name Nope are dropped, and Beech1 is refused because it is a tree, not a
        // pickable.
        var table = Saplings(player, "Nope, Birch1;;Birch1", "Pickable_Mushroom,Beech1");
        Assert.True(Host.Logged("Nope - skipped."));
        Assert.True(Host.Logged("Beech1 is not a pickable plant"));
        Assert.Equal(new[] { "Beech_Sapling", "VU_Sapling_Birch1", "Pickable_Mushroom" }, table.m_pieces.Select(p => p.name));

        // Clearing the wild list removes the mushroom from the cultivator and strips the Piece
        // component that was added to its prefab.
        Set("CustomPlants.WildPlants", "");
        Engine.Seconds(1.5f);
        Assert.Equal(new[] { "Beech_Sapling", "VU_Sapling_Birch1" }, table.m_pieces.Select(p => p.name));
        Assert.False(ZNetScene.instance.GetPrefab("Pickable_Mushroom").GetComponent<Piece>());
    }
}
