/*
 * Tests of the plug-in's world tweaks: farming, bees, production, comfort, roads, diving, floating
 * items, sailing, tools and fires. Each test first calls Begin, which runs Host.Start, builds the
 * world, applies the given config entries, adds an optional terrain tile and the player, then runs
 * five frames. Later in the test, Set changes a setting, and Engine steps frames or seconds so the
 * change is picked up. Assertions read game fields, hover text, log lines or ZDO values. The
 * prefab builders below the tests need the world that Begin creates, so they must be called after
 * it.
 */
using System.Reflection;
using UnityEngine;
using ValheimUnified;
using Xunit;
using static Heightmap.Biome;
using Object = UnityEngine.Object;

/// <summary>Jobs E6-E16: farming, bees, production, comfort, roads, diving, floating, sailing, tools, fires.</summary>
public class WorldTweakJobsTests
{
    [Fact]
    public void E6_FarmerPlantsOutsideTheBiomeAndGetsGrowthAndYield()
    {
        // The player stands on Plains ground while the carrot is a Meadows crop, so placing it
        // only works through the AnyBiomeLevel rule, with skill level 50 meeting the threshold of
        // 50.
        var p = Begin(Plains, ("Farming.Enabled", true), ("Farming.AnyBiomeLevel", 50), ("Farming.GrowthBonus", 50), ("Farming.YieldBonus", 100));
        p.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 50;
        var carrot = Crop("Carrot", Meadows, 20f, 2);
        Hold(p, "Cultivator", carrot);
        Place();
        var plant = All<Plant>().Single();
        // The plant is stamped with the planter's farming level. The second test shows that a
        // plant without this stamp withers on foreign ground.
        Assert.Equal(50f, plant.m_nview.GetZDO().GetFloat(Farming.LevelKey, 0f));
        Assert.Equal(Meadows, p.m_placementGhost.GetComponent<Piece>().m_onlyInBiome); // lifted only while placing
        // The growth bonus is the skill level as a percentage times GrowthBonus, 50 % × 50 % = 25
        // %. That gives 15 s, so one extra second is enough for the pickable to appear.
        Engine.Seconds(16); // 20 s × (1 − 50 % × 50 %) = 15 s, on Plains ground
        All<Pickable>().Single().Interact(p, false, false);
        Engine.Frame();
        // Yield is the base amount plus the base amount times level % times YieldBonus: 2 + 2 ×
        // 0.5 × 1.0 = 3.
        Assert.Equal(3, Dropped("Carrot")); // 2 + 2 × 50 % × 100 %
    }

    [Fact]
    public void E7_WorkingHiveNearCropShortensGrowthAndAddsYield()
    {
        var p = Begin(Meadows, ("Pollination.Enabled", true), ("Pollination.BeeGrowth", 50), ("Pollination.BeeYield", 100));
        // The hive stands 4 m from the crop (4,0,0 against 0,0,3), in the open. The second bee
        // test shows that a roofed hive is ignored.
        TestWorld.Spawn<Beehive>(TestWorld.Prefab("Beehive", typeof(ZNetView), typeof(Beehive)), new Vector3(4f, 0f, 0f));
        Object.Instantiate(Crop("Turnip", Meadows, 20f, 2).gameObject, new Vector3(0f, 0f, 3f), Quaternion.identity);
        Engine.Seconds(11); // 20 s × (1 − 50 %)
        All<Pickable>().Single().Interact(p, false, false);
        Engine.Frame();
        // Picking goes through Interact, then one frame lets the drops spawn before Dropped counts
        // them.
        Assert.Equal(4, Dropped("Turnip")); // 2 + 2 × 100 %
    }

    [Fact]
    public void E8_SmelterSpeedAndCapacityChangeTheSmelter_HoverShowsTimer_CookingSpeedCooksFaster()
    {
        var p = Begin(Meadows, ("Production.Enabled", true), ("Production.SmelterSpeed", 2f), ("Production.SmelterCapacity", 1.5f), ("Production.CookingSpeed", 2f));
        var smelter = TestWorld.Spawn<Smelter>(Smelter(), new Vector3(3f, 0f, 0f));
        // SmelterSpeed divides the time per product and SmelterCapacity multiplies both limits: 30
        // / 2 = 15 s, 10 × 1.5 = 15 ore, 20 × 1.5 = 30 fuel.
        Assert.Equal((15f, 15, 30), (smelter.m_secPerProduct, smelter.m_maxOre, smelter.m_maxFuel)); // 30 s / 2, 10 and 20 × 1.5
        smelter.QueueOre("CopperOre", false);
        smelter.QueueOre("CopperOre", false);
        smelter.SetFuel(10f);
        // Two queued ores at 15 s each give 0:15 to the next bar and 0:30 to the last one.
        Assert.Contains("Next in 0:15 · all in 0:30", smelter.OnHoverAddOre());
        var meat = TestWorld.Item("RawMeat");
        var grill = TestWorld.Prefab("cooking_station", typeof(ZNetView), typeof(CookingStation)).GetComponent<CookingStation>();
        // A station needs at least one slot before UseItem can place the meat.
        grill.m_slots = new Transform[1];
        grill.m_conversion.Add(new CookingStation.ItemConversion { m_from = meat.GetComponent<ItemDrop>(), m_to = TestWorld.Item("CookedMeat").GetComponent<ItemDrop>(), m_cookTime = 10f });
        var station = TestWorld.Spawn<CookingStation>(grill.gameObject, new Vector3(-3f, 0f, 0f));
        Assert.True(station.UseItem(p, p.GetInventory().AddItem(meat, 1)));
        // 17 s passes the 15 s for the first bar but not the 30 s for the second, so exactly one
        // bar is expected.
        Engine.Seconds(17);
        Assert.Equal(1, Dropped("CopperBar"));
        station.GetSlot(0, out string cooked, out _, out _, out _);
        Assert.Equal("CookedMeat", cooked); // 10 s of cooking in about 6 s
    }

    [Fact]
    public void E9_BedHoverListsComfortAndThePiecesCounted()
    {
        var p = Begin(Meadows, ("ComfortInfo.Enabled", true));
        // The hut gives shelter, which adds one comfort on top of the base 1.
        Hut(Vector3.zero);
        // The bed has no ZNetView. The test only reads its hover text.
        var bed = new GameObject("bed").AddComponent<Bed>();
        Comfortable("$piece_chair", Piece.ComfortGroup.Chair, 2, new Vector3(1f, 0f, 0f));
        Comfortable("$piece_rug", Piece.ComfortGroup.Carpet, 1, new Vector3(-1f, 0f, 0f));
        var text = bed.GetHoverText();
        // 1 base + 1 shelter + chair 2 + rug 1 = 5.
        Assert.Contains("Comfort 5", text); // 1 + 1 shelter + 2 + 1
        Assert.Contains("Seat: $piece_chair +2", text);
        Assert.Contains("$piece_rug +1", text);
    }

    [Fact]
    public void E10_PavedGroundSpeedsRunningAndSavesStamina_SurfaceRuleAddsComfort()
    {
        // The rule file is written inside the before action, so surfaces.json exists by the time
        // Host.Start runs.
        var p = Begin(() => Rule("surfaces", Road),
            Meadows, ("RoadSpeed.Enabled", true));
        Paved();
        // The player starts 25 m back on the 64 m tile, and its move direction and run flag are
        // set directly instead of through keys.
        p.transform.position = new Vector3(0f, 0f, -25f);
        (p.m_moveDir, p.m_run) = (Vector3.forward, true);
        // The first half second is left out of the measurement, and the two-second window that
        // follows is the one compared.
        Engine.Seconds(0.5f);
        float z = p.transform.position.z, stamina = p.GetStamina();
        Engine.Seconds(2);
        // Expected distance is 2 s × 7 m/s × 1.4 = 19.6 m, within 0.3.
        Assert.Equal(2f * 7f * 1.4f, p.transform.position.z - z, 0.3f); // run speed +40 %
        // Expected drain is 2 s × 10 per second × 0.7 = 14, within 0.3.
        Assert.Equal(2f * 10f * 0.7f, stamina - p.GetStamina(), 0.3f); // run drain −30 %
        // Comfort 5 comes from the Road rule's Value of 5 for paved ground, with no hut built.
        Assert.Equal(5, p.GetComfortLevel());
    }

    [Fact]
    public void E11_DescendKeyDivesToMaxDepth_AirRunsOutAndDrowns_SurfacingRefills()
    {
        // OxygenPerSkillLevel is 0, so the swimming skill adds no air and exactly 5 s of oxygen is
        // available.
        var p = Begin(None, ("Diving.Enabled", true), ("Diving.MaxDepth", 10f), ("Diving.VerticalSpeed", 5f),
            ("Diving.OxygenSeconds", 5f), ("Diving.OxygenPerSkillLevel", 0f), ("Diving.DrowningDamage", 5f));
        // The ground is set well below MaxDepth, so the depth limit stops the dive, not the sea
        // floor.
        ZoneSystem.instance.m_groundHeight = -50f;
        p.m_waterLevel = 0f;
        p.transform.position = new Vector3(0f, -1.5f, 0f);
        Engine.Hold(KeyCode.LeftControl);
        Engine.Seconds(8);
        // At 5 m/s the 8.5 m from −1.5 to −10 takes 1.7 s. The remaining time of the 8 s is spent
        // held at MaxDepth.
        Assert.Equal(-10f, p.transform.position.y, 0.05f);
        // Air lasts 5 s, after which DrowningDamage removes 5 health a second for the rest of the
        // hold.
        Assert.InRange(p.GetHealth(), 10f, 20f); // 5 s of air, then 5 per second
        Engine.Release(KeyCode.LeftControl);
        Engine.Hold(KeyCode.Space);
        // Rising back 8.5 m at 5 m/s takes 1.7 s, so 3 s is enough to reach the starting depth of
        // −1.5.
        Engine.Seconds(3);
        Engine.Release(KeyCode.Space);
        Assert.Equal(-1.5f, p.transform.position.y, 0.05f);
        // The private static oxygen field of Breath is read by reflection. It must be back at the
        // full 5 s once the player has surfaced.
        Assert.Equal(5f, (float)typeof(Breath).GetField("oxygen", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
    }

    [Fact]
    public void E12_DroppedItemFloatsUpToTheWater_ExcludedPrefabDoesNot()
    {
        // None skips the terrain tile, so dropped items have no ground to land on.
        Begin(None, ("FloatingItems.Enabled", true), ("FloatingItems.ExcludedPrefabs", "Stone"), ("FloatingItems.WaterOffset", 0.5f));
        new GameObject("Sea").AddComponent<WaterVolume>();
        var wood = Drop("Wood");
        var stone = Drop("Stone");
        Engine.Seconds(5);
        // With no ground under it, the wood rises from −3 to the water surface plus WaterOffset,
        // 0.5.
        Assert.Equal(0.5f, wood.transform.position.y, 0.05f);
        // Stone is listed in ExcludedPrefabs, so it stays exactly where it was dropped.
        Assert.Equal(-3f, stone.transform.position.y);
    }

    [Fact]
    public void E13_SailSpeedRaisesTheForce_AnchorKeyHoldsTheShip_CargoRowsAddRows()
    {
        var p = Begin(Ocean, ("Sailing.Enabled", true), ("Sailing.SailSpeed", 200), ("Sailing.CargoRows", 2));
        var ship = TestWorld.Spawn<Ship>(Karve(), new Vector3(0f, 0f, 10f));
        // CargoRows adds rows to the hold's own 2: 2 + 2 = 4.
        Assert.Equal(4, ship.GetComponentInChildren<Container>().GetInventory().GetHeight()); // 2 + 2
        ship.m_shipControlls.Interact(p, false, false);
        ship.m_speed = Ship.Speed.Full;
        // Two frames let the helm interaction and the speed change take effect before the force is
        // read.
        Engine.Frames(2);
        // The ship's sail force of 4 times SailSpeed 200 % gives 8.
        Assert.Equal(8f, ship.m_sailForceFactor); // 4 × 200 %
        // B toggles the anchor: the first press drops it, and the second press raises it.
        Engine.Press(KeyCode.B);
        Engine.Frame();
        Assert.Equal("Anchor dropped", p.m_messages.Last());
        Engine.Seconds(1);
        // After a second with the anchor down, the ship's speed has been forced to Stop, even
        // though it was set to Full.
        Assert.Equal(Ship.Speed.Stop, ship.m_speed);
        Engine.Press(KeyCode.B);
        Engine.Frame();
        Assert.Equal("Anchor raised", p.m_messages.Last());
    }

    [Fact]
    public void E14_HammerPlacementSpawnsNoDust_DisableGrassTurnsGrassOff()
    {
        var p = Begin(Meadows, ("Tools.Enabled", true), ("Tools.DisableGrass", true));
        // The clutter system is created after Begin, so the module has to find it while running.
        // The assertion is made one second later.
        var grass = new GameObject("_Clutter").AddComponent<ClutterSystem>();
        Hold(p, "Hammer", Wall());
        Place();
        Assert.Equal(1, Count("wood_wall(Clone)"));
        // The dust vfx is suppressed while the build sound still spawns, because clones are
        // counted by their prefab name.
        Assert.Equal((0, 1), (Count("vfx_Place(Clone)"), Count("sfx_build(Clone)")));
        Engine.Seconds(1);
        Assert.Equal(ClutterSystem.Quality.None, grass.m_quality);
    }

    [Fact]
    public void E15_HammerPlacementCostsNoStamina()
    {
        var p = Begin(Meadows, ("Tools.Enabled", true));
        // The hammer's attack costs 10 stamina, so a full stamina bar after placing shows the cost
        // was skipped.
        Hold(p, "Hammer", Wall(), stamina: 10f);
        Place();
        Assert.Equal(1, Count("wood_wall(Clone)"));
        Assert.Equal(p.GetMaxStamina(), p.GetStamina());
    }

    [Fact]
    public void E16_EternalFireKeepsItsFuel_RainAndSmokeDoNotPutItOut()
    {
        Begin(Meadows, ("Fires.Enabled", true));
        // Rain is switched on directly on EnvMan before the fire is spawned.
        EnvMan.instance.m_raining = true;
        var fire = TestWorld.Spawn<Fireplace>(Fire(), new Vector3(3f, 0f, 0f));
        Engine.Seconds(10);
        Assert.True(fire.IsBurning());
        // After 10 s the fuel reads the fire's max of 5, even though the fire starts with 1 fuel
        // and burns 1 per second.
        Assert.Equal(5f, fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f));
    }

    // ---- rules and branches the jobs rest on

    [Fact]
    public void E6_BelowTheLevelTheCropIsRefused_AnUnstampedPlantWithersWhoeverLooks()
    {
        var p = Begin(Plains, ("Farming.Enabled", true), ("Farming.AnyBiomeLevel", 50));
        // A level of 49 is one below AnyBiomeLevel, so the Meadows crop stays refused on Plains.
        p.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 49;
        var carrot = Crop("Carrot", Meadows, 20f, 2);
        Hold(p, "Cultivator", carrot);
        Place();
        Assert.Equal("$msg_invalidplacement", p.m_messages.Last());
        // Raising the level after the refusal shows that only a plant stamped at placement counts.
        // A plant made with Instantiate carries no stamp, so it withers regardless of the player's
        // level.
        p.GetSkills().GetSkill(Skills.SkillType.Farming).m_level = 100;
        var wild = Object.Instantiate(carrot.gameObject, new Vector3(5f, 0f, 5f), Quaternion.identity).GetComponent<Plant>();
        Engine.Seconds(2);
        Assert.Equal(Plant.Status.WrongBiome, wild.m_status);
    }

    [Fact]
    public void E7_OnlyWorkingHivesCount_UpToBeeHives()
    {
        // BeeHives caps how many working hives count toward a plant's bonus.
        Begin(Meadows, ("Pollination.Enabled", true), ("Pollination.BeeGrowth", 30), ("Pollination.BeeHives", 2));
        var hive = TestWorld.Prefab("Beehive", typeof(ZNetView), typeof(Beehive));
        Hut(new Vector3(-8f, 0f, 0f));
        // The hive sits in a Hut at −8, which roofs it. It therefore makes no honey and must not
        // shorten growth.
        TestWorld.Spawn<Beehive>(hive, new Vector3(-8f, 0f, 0f)); // roofed: no honey, no bees
        var plant = Object.Instantiate(Crop("Turnip", Meadows, 20f, 2).gameObject).GetComponent<Plant>();
        Engine.Frame();
        // Only the roofed hive exists at this point, so the grow time stays at the crop's 20 s.
        Assert.Equal(20f, plant.GetGrowTime());
        // Three open hives, each within about 5.7 m of the crop at the origin.
        foreach (var at in new[] { new Vector3(4f, 0f, 0f), new Vector3(0f, 0f, 4f), new Vector3(-4f, 0f, -4f) }) TestWorld.Spawn<Beehive>(hive, at);
        Engine.Frame();
        // The cap keeps 2 of the 3 hives: 20 × (1 − 2 × 0.3) = 8 s.
        Assert.Equal(8f, plant.GetGrowTime(), 0.001f); // 2 of 3 hives: 20 s × (1 − 2 × 30 %)
    }

    [Fact]
    public void E8_SmelterHoverNamesWhatStopsIt_CapacityNeverBelowOne_TimersCanBeOff()
    {
        Begin(Meadows, ("Production.Enabled", true), ("Production.SmelterCapacity", 0.5f));
        var prefab = Smelter();
        // maxOre is set to 1 on the prefab before spawning, so the multiplier is applied to that
        // value.
        prefab.GetComponent<Smelter>().m_maxOre = 1;
        var smelter = TestWorld.Spawn<Smelter>(prefab, Vector3.zero);
        // 1 × 0.5 would round below one, so capacity is kept at a minimum of 1. Fuel scales
        // normally: 20 × 0.5 = 10.
        Assert.Equal((1, 10), (smelter.m_maxOre, smelter.m_maxFuel)); // 1 × 0.5 keeps one place
        smelter.QueueOre("CopperOre", false);
        // With ore queued but no fuel, the hover text ends by naming the missing fuel.
        Assert.EndsWith("No fuel</color>", smelter.OnHoverAddOre());
        smelter.SetFuel(5f);
        smelter.m_requiresRoof = true;
        // Once fuel is added, a roof requirement on an unroofed smelter becomes the named reason.
        Assert.EndsWith("Needs a roof</color>", smelter.OnHoverAddOre());
        Set("Production.ShowTimers", false);
        // One frame lets the changed setting reach the hover text, which then shows only the ore
        // count.
        Engine.Frame();
        Assert.Equal("(1/1)", smelter.OnHoverAddOre().Trim());
    }

    [Fact]
    public void E9_UnshelteredBedCountsNoPieces_SuggestsTheBestKnownOnesUpToTheLimit()
    {
        // Suggestions is 1, so at most one piece is offered.
        var p = Begin(Meadows, ("ComfortInfo.Enabled", true), ("ComfortInfo.Suggestions", 1));
        var bed = new GameObject("bed").AddComponent<Bed>();
        // The chair is placed 1 m away, but without shelter it is not counted.
        Comfortable("$piece_chair", Piece.ComfortGroup.Chair, 2, new Vector3(1f, 0f, 0f));
        // The hammer's piece table holds the candidates for suggestions. The secret table is worth
        // the most but is not among the known recipes.
        Tool("Hammer", 0f, Comfortable("$piece_throne", Piece.ComfortGroup.Chair, 3, default), Comfortable("$piece_banner", Piece.ComfortGroup.Banner, 1, default),
            Comfortable("$piece_secret", Piece.ComfortGroup.Table, 5, default));
        p.m_knownRecipes.UnionWith(new[] { "$piece_throne", "$piece_banner" });
        var text = bed.GetHoverText();
        Assert.Contains("Comfort 1", text);
        Assert.Contains("No roof or walls", text);
        Assert.DoesNotContain("$piece_chair", text);
        // Of the known pieces, the throne at +3 beats the banner at +1, so it is the single
        // suggestion.
        Assert.Contains("To raise comfort:</color>\nSeat: $piece_throne +3", text);
        Assert.DoesNotContain("$piece_banner", text); // one suggestion only
        Assert.DoesNotContain("$piece_secret", text); // not known
    }

    [Fact]
    public void E10_MalformedTableOrRuleFileLeavesTheGroundSafe()
    {
        var p = Begin(() => Rule("surfaces", Road),
            Meadows, ("RoadSpeed.Enabled", true), ("RoadSpeed.SurfaceTable", "[{\"Surface\":\"Paint:Paved\",\"Speed\":900}]"));
        Paved();
        // The rule file is rewritten after start with a non-integer Value. Pressing F8 and running
        // three frames makes the module reread it.
        Rule("surfaces", "[{\"Id\":\"road\",\"Surface\":\"Paint:Paved\",\"Effect\":\"Comfort\",\"Value\":2.5}]");
        Engine.Press(KeyCode.F8);
        Engine.Frames(3);
        Assert.True(Host.Logged("Surface table not applied."));
        // With the table refused, the run speed factor stays at 1 on paved ground.
        Assert.Equal(1f, p.GetRunSpeedFactor());
        Assert.True(Host.Logged("surfaces.json invalid; previous valid rules retained"));
        // The earlier valid rule's comfort of 5 is kept in place of the rejected file.
        Assert.Equal(5, p.GetComfortLevel());
    }

    [Fact]
    public void E11_DivingYieldsWhileThePlanetPluginProvidesIt()
    {
        // A new process has not asked any planet plug-in yet.
        PlanetDiving.Reset();
        // Both Reset calls and the two PlanetApi flags are static state. They are set before Begin
        // so the plug-in sees them at startup.
        PlanetWaterBridge.Reset();
        PlanetPrototype.PlanetApi.ProvidesDiving = true;
        PlanetPrototype.PlanetApi.Active = false;
        try
        {
            // The before action adds the planet plug-in's component while Host.Start is running.
            var p = Begin(() => new GameObject("Planet").AddComponent<PlanetPrototype.PlanetPlugin>(), None, ("Diving.Enabled", true));
            Assert.NotNull(Modules.Yielded("Diving"));
            // While the planet plug-in provides diving, the Diving module is listed as yielded and
            // is not installed.
            Assert.False(Modules.All["Diving"].Installed);
            ZoneSystem.instance.m_groundHeight = -50f;
            p.m_waterLevel = 0f;
            p.transform.position = new Vector3(0f, -1.5f, 0f);
            Engine.Hold(KeyCode.LeftControl);
            Engine.Seconds(1);
            // With the module yielded, holding the descend key for a second leaves the player at
            // −1.5.
            Assert.Equal(-1.5f, p.transform.position.y, 0.05f);
            PlanetPrototype.PlanetApi.ProvidesDiving = false;
            Engine.Seconds(1);
            Engine.Release(KeyCode.LeftControl);
            // Within a second of ProvidesDiving turning false, the module installs itself and the
            // held key takes the player below −2.
            Assert.True(Modules.All["Diving"].Installed);
            Assert.True(p.transform.position.y < -2f);
        }
        finally
        {
            // The finally block restores the static planet state so that later tests in the same
            // process start from ProvidesDiving false and Active true.
            PlanetPrototype.PlanetApi.ProvidesDiving = false;
            PlanetPrototype.PlanetApi.Active = true;
            PlanetDiving.Reset();
            PlanetWaterBridge.Reset();
        }
    }

    [Fact]
    public void E12_AFloatingItemExcludedLaterOrWithTheModuleOffSinks()
    {
        Begin(None, ("FloatingItems.Enabled", true));
        new GameObject("Sea").AddComponent<WaterVolume>();
        var wood = Drop("Wood");
        var resin = Drop("Resin");
        // One second is enough for both items to get a Floating component.
        Engine.Seconds(1);
        Assert.NotNull(wood.GetComponent<Floating>());
        Set("FloatingItems.ExcludedPrefabs", "Wood");
        // Excluding Wood after it already floats removes its Floating component within three
        // seconds, so it sinks. Resin keeps floating.
        Engine.Seconds(3);
        Assert.Null(wood.GetComponent<Floating>());
        Assert.NotNull(resin.GetComponent<Floating>());
        Set("FloatingItems.Enabled", false);
        Engine.Seconds(1);
        // Turning the whole module off removes Floating from every item.
        Assert.Null(resin.GetComponent<Floating>());
    }

    [Fact]
    public void E13_ShipRuleWinsOverTheCommonSettings_MalformedRulesFallBack()
    {
        Begin(Ocean, ("Sailing.Enabled", true), ("Sailing.SailSpeed", 200), ("Sailing.CargoRows", 2),
            ("Sailing.ShipRules", "[{\"Ship\":\"Karve\",\"Sail\":50,\"Cargo\":1}]"));
        var ship = TestWorld.Spawn<Ship>(Karve(), new Vector3(0f, 0f, 10f));
        var hold = ship.GetComponentInChildren<Container>().GetInventory();
        Engine.Frames(2);
        // The rule's Sail 50 % gives 4 × 0.5 = 2, and its Cargo 1 gives 2 + 1 = 3 rows.
        Assert.Equal((2f, 3), (ship.m_sailForceFactor, hold.GetHeight())); // 4 × 50 %, 2 + 1
        Set("Sailing.ShipRules", "[{\"Ship\":\"Karve\",\"Sail\":5}]");
        // The new rule is refused and logged. The ship then falls back to the common settings, not
        // to the previous rule: 4 × 200 % = 8 and 2 + 2 = 4 rows.
        Engine.Seconds(2.5f);
        Assert.True(Host.Logged("Per-ship settings not applied."));
        Assert.Equal((8f, 4), (ship.m_sailForceFactor, hold.GetHeight()));
    }

    [Fact]
    public void E14_DustStaysWhenTheToolSwitchIsOffOrNoTokenMatches_GrassComesBack()
    {
        // With DustHammer off, the hammer keeps its dust even though Tools is enabled.
        var p = Begin(Meadows, ("Tools.Enabled", true), ("Tools.DustHammer", false), ("Tools.DisableGrass", true));
        var grass = new GameObject("_Clutter").AddComponent<ClutterSystem>();
        Hold(p, "Hammer", Wall());
        Place();
        Assert.Equal(1, Count("vfx_Place(Clone)"));
        Set("Tools.DustHammer", true);
        // No token matches vfx_Place, and the empty entries between the commas match nothing
        // either, because the dust count still rises to two.
        Set("Tools.DustPrefabTokens", "smoke, ,");
        // The player moves 3 m so the second wall has its own spot and gets placed.
        p.transform.position += Vector3.right * 3f;
        Place();
        Assert.Equal((2, 2), (Count("vfx_Place(Clone)"), Count("wood_wall(Clone)")));
        Engine.Seconds(1);
        Assert.Equal(ClutterSystem.Quality.None, grass.m_quality);
        Set("Tools.DisableGrass", false);
        Engine.Seconds(1);
        // Turning DisableGrass off puts the clutter quality back to High.
        Assert.Equal(ClutterSystem.Quality.High, grass.m_quality);
    }

    [Fact]
    public void E15_ToolKeepsItsStaminaCost_AndCostsItWhenTheSwitchIsOff()
    {
        var p = Begin(Meadows, ("Tools.Enabled", true));
        var hammer = Hold(p, "Hammer", Wall(), stamina: 10f);
        Place();
        // The stamina cost is skipped without changing the item's attack stamina, which stays at
        // 10.
        Assert.Equal(10f, hammer.m_shared.m_attack.m_attackStamina);
        Set("Tools.StaminaHammer", false);
        p.transform.position += Vector3.right * 3f;
        Place();
        // With StaminaHammer off, placing costs the full 10 stamina again.
        Assert.Equal(p.GetMaxStamina() - 10f, p.GetStamina());
    }

    [Fact]
    public void E16_SwitchingOffReturnsFiresToTheirOwnFuel()
    {
        Begin(Meadows, ("Fires.Enabled", true));
        var pit = TestWorld.Spawn<Fireplace>(Fire(), new Vector3(3f, 0f, 0f));
        var brazier = TestWorld.Prefab("brazier", typeof(ZNetView), typeof(Fireplace));
        // The brazier has infinite fuel of its own, set before the module touches it.
        brazier.GetComponent<Fireplace>().m_infiniteFuel = true;
        var lamp = TestWorld.Spawn<Fireplace>(brazier, new Vector3(-3f, 0f, 0f));
        Set("Fires.EternalFires", false);
        Set("Fires.EternalTorches", false);
        Engine.Seconds(2);
        Assert.False(pit.m_infiniteFuel);
        // With the switches off, the pit burns its fuel again and drops below 5 within 2 s.
        Assert.True(pit.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < 5f);
        // The brazier's own infinite fuel is kept when the module lets go.
        Assert.True(lamp.m_infiniteFuel);
    }

    // ---- helpers

    static Player Begin(Heightmap.Biome biome, params (string id, object value)[] settings) => Begin(null, biome, settings);

    /// <summary>The plug-in started, this process hosting the world, a terrain tile of the biome (none for None) and the local player.</summary>
    static Player Begin(Action before, Heightmap.Biome biome, params (string id, object value)[] settings)
    {
        // The before action is handed to Host.Start. The tests use it for setup that has to exist
        // as the plug-in starts, such as rule files or another plug-in.
        Host.Start(before);
        TestWorld.Start(typeof(InventoryGui));
        // Settings are applied after the world starts, because they write into Settings.Entries.
        foreach (var (id, value) in settings) Set(id, value);
        if (biome != None)
        {
            // The tile sits on the terrain layer. Its 64 × 64 collider has its top face at y = 0,
            // which gives ground for placing and walking around the origin.
            var tile = new GameObject("Heightmap") { layer = LayerMask.NameToLayer("terrain") };
            tile.AddComponent<Heightmap>().m_biome = biome;
            var ground = tile.AddComponent<BoxCollider>();
            (ground.size, ground.center) = (new Vector3(64f, 1f, 64f), new Vector3(0f, -0.5f, 0f));
        }
        var p = TestWorld.Player(Vector3.zero);
        // Five frames let the plug-in and the player settle before the test acts.
        Engine.Frames(5);
        return p;
    }

    /// <summary>
    /// Rule JSON that gives 5 comfort on ground painted as paved.
    /// </summary>
    const string Road = "[{\"Id\":\"road\",\"Surface\":\"Paint:Paved\",\"Effect\":\"Comfort\",\"Value\":5}]";

    /// <summary>
    /// Writes through BoxedValue, so the entry's own change handling runs, just as an edited config
    /// value would.
    /// </summary>
    static void Set(string id, object value) => Settings.Entries[id].BoxedValue = value;

    /// <summary>
    /// The search covers every active object of the type in the scene, in no set order.
    /// </summary>
    static T[] All<T>() where T : Object => Object.FindObjectsByType<T>(FindObjectsSortMode.None);

    /// <summary>Paints the whole tile as paved road.</summary>
    static void Paved() => Heightmap.FindHeightmap(Vector3.zero).GetPaintMask().SetPixels(Enumerable.Repeat(new Color(0f, 0f, 1f, 1f), 64 * 64).ToArray());

    /// <summary>
    /// Creates the rules folder first so the write succeeds on a fresh run.
    /// </summary>
    static void Rule(string file, string json)
    {
        Directory.CreateDirectory(Host.Rules);
        File.WriteAllText(Path.Combine(Host.Rules, file + ".json"), json);
    }

    /// <summary>A seedling piece for the biome that grows into a farming pickable of the item.</summary>
    static Piece Crop(string item, Heightmap.Biome biome, float growTime, int amount)
    {
        // The grown pickable raises Farming when picked, and its amount is the base yield the
        // bonuses scale.
        var grown = TestWorld.Prefab("Pickable_" + item, typeof(ZNetView), typeof(Pickable)).GetComponent<Pickable>();
        (grown.m_itemPrefab, grown.m_amount, grown.m_pickRaiseSkill) = (TestWorld.Item(item), amount, Skills.SkillType.Farming);
        var go = TestWorld.Prefab("sapling_" + item, typeof(ZNetView), typeof(Piece), typeof(Plant));
        var piece = go.GetComponent<Piece>();
        (piece.m_name, piece.m_onlyInBiome) = ("$piece_sapling_" + item.ToLowerInvariant(), biome);
        var plant = go.GetComponent<Plant>();
        plant.m_biome = biome;
        // Min and max grow time are equal, so growth takes a fixed time and the expected seconds
        // in the tests are exact.
        plant.m_growTime = plant.m_growTimeMax = growTime;
        plant.m_grownPrefabs = new[] { grown.gameObject };
        return piece;
    }

    /// <summary>A build tool (an item in ObjectDB) offering the pieces.</summary>
    static GameObject Tool(string name, float stamina, params Piece[] pieces)
    {
        // The piece table is parented under TestWorld.Holder, like the other prefabs this file
        // builds.
        var table = new GameObject(name + "PieceTable").AddComponent<PieceTable>();
        table.transform.SetParent(TestWorld.Holder, false);
        table.m_pieces.AddRange(pieces.Select(x => x.gameObject));
        var prefab = TestWorld.Item(name, 1, ItemDrop.ItemData.ItemType.Tool);
        var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_buildPieces = table;
        // A new Attack carries only the stamina cost that the stamina tests measure.
        shared.m_attack = new Attack { m_attackStamina = stamina };
        return prefab;
    }

    /// <summary>Puts a build tool offering the piece in the player's right hand, with the piece selected.</summary>
    static ItemDrop.ItemData Hold(Player p, string tool, Piece piece, float stamina = 10f)
    {
        // Each call builds a fresh tool, so a test can hold one tool per piece.
        var item = p.GetInventory().AddItem(Tool(tool, stamina, piece), 1);
        p.EquipItem(item);
        p.SetSelectedPiece(piece);
        return item;
    }

    /// <summary>Places the selected piece with the tool, as a click does.</summary>
    static void Place()
    {
        // One frame after the press gives the click time to place the piece.
        Engine.Press(KeyCode.Mouse0);
        Engine.Frame();
    }

    static GameObject Smelter()
    {
        var go = TestWorld.Prefab("smelter", typeof(ZNetView), typeof(Smelter));
        var smelter = go.GetComponent<Smelter>();
        (smelter.m_secPerProduct, smelter.m_maxOre, smelter.m_maxFuel) = (30f, 10, 20);
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = TestWorld.Item("CopperOre").GetComponent<ItemDrop>(), m_to = TestWorld.Item("CopperBar").GetComponent<ItemDrop>() });
        return go;
    }

    /// <summary>A roof and four walls around the point, on the piece layer.</summary>
    static void Hut(Vector3 at)
    {
        // A 7 × 7 roof at height 3 over four 3 m walls at ±3 m. Anything within about 3 m of the
        // point is covered and enclosed.
        foreach (var (center, size) in new[] { (new Vector3(0f, 3f, 0f), new Vector3(7f, 0.2f, 7f)), (new Vector3(3f, 1.5f, 0f), new Vector3(0.2f, 3f, 7f)),
            (new Vector3(-3f, 1.5f, 0f), new Vector3(0.2f, 3f, 7f)), (new Vector3(0f, 1.5f, 3f), new Vector3(7f, 3f, 0.2f)), (new Vector3(0f, 1.5f, -3f), new Vector3(7f, 3f, 0.2f)) })
        {
            var part = new GameObject("hut") { layer = LayerMask.NameToLayer("piece") };
            part.transform.position = at + center;
            part.AddComponent<BoxCollider>().size = size;
        }
    }

    static Piece Comfortable(string name, Piece.ComfortGroup group, int comfort, Vector3 at)
    {
        // A bare piece with no ZNetView, positioned only to count as nearby comfort or to be
        // listed in a piece table.
        var piece = new GameObject(name).AddComponent<Piece>();
        (piece.m_name, piece.m_comfortGroup, piece.m_comfort) = (name, group, comfort);
        piece.transform.position = at;
        return piece;
    }

    /// <summary>An item with a body and a collider, dropped 3 m below the sea surface.</summary>
    static ItemDrop Drop(string name)
    {
        var prefab = TestWorld.Item(name);
        // The Rigidbody and collider go onto the prefab itself, so every drop of that item gets
        // them.
        prefab.AddComponent<Rigidbody>();
        prefab.AddComponent<BoxCollider>();
        // Items drop at y = −3, 5 m from the origin, below the water.
        return ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, 1, new Vector3(0f, -3f, 5f), Quaternion.identity);
    }

    /// <summary>A ship (sail force 4) with a helm and a 4 × 2 hold.</summary>
    static GameObject Karve()
    {
        var go = TestWorld.Prefab("Karve", typeof(ZNetView), typeof(Rigidbody), typeof(Ship));
        // The helm and the hold are children of the ship, so the tests can find them with
        // GetComponentInChildren.
        var helm = new GameObject("helm", typeof(ShipControlls));
        helm.transform.SetParent(go.transform, false);
        var hold = new GameObject("hold", typeof(Container)).GetComponent<Container>();
        hold.transform.SetParent(go.transform, false);
        (hold.m_width, hold.m_height) = (4, 2);
        return go;
    }

    /// <summary>A wall whose place effect is a dust vfx and a build sound.</summary>
    static Piece Wall()
    {
        var piece = TestWorld.Prefab("wood_wall", typeof(ZNetView), typeof(Piece)).GetComponent<Piece>();
        piece.m_name = "$piece_woodwall";
        // Each effect is its own prefab, so its clones can be counted by name after placing.
        piece.m_placeEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = TestWorld.Prefab("vfx_Place") }, new EffectList.EffectData { m_prefab = TestWorld.Prefab("sfx_build") } };
        return piece;
    }

    /// <summary>A campfire (5 fuel, one burnt a second) whose smoke is blocked by a stone beside it.</summary>
    static GameObject Fire()
    {
        var go = TestWorld.Prefab("fire_pit", typeof(ZNetView), typeof(Piece), typeof(Fireplace));
        go.GetComponent<Piece>().m_comfortGroup = Piece.ComfortGroup.Fire;
        var fire = go.GetComponent<Fireplace>();
        (fire.m_startFuel, fire.m_maxFuel, fire.m_secPerFuel) = (1f, 5f, 1f);
        var smoke = new GameObject("smoke", typeof(SmokeSpawner));
        smoke.transform.SetParent(go.transform, false);
        // The tests spawn the fire at x = 3, which puts the smoke spawner at (5, 0, 0), right
        // where the stone sits.
        smoke.transform.localPosition = new Vector3(2f, 0f, 0f);
        fire.m_smokeSpawner = smoke.GetComponent<SmokeSpawner>();
        var stone = new GameObject("stone", typeof(BoxCollider));
        stone.transform.position = new Vector3(5f, 0.6f, 0f);
        return go;
    }

    /// <summary>
    /// Counts by exact object name, which for spawned prefabs ends in (Clone).
    /// </summary>
    static int Count(string name) => All<Transform>().Count(t => t.name == name);

    /// <summary>How many of the item lie on the ground.</summary>
    static int Dropped(string item) => ItemDrop.s_instances.Where(d => d && Utils.GetPrefabName(d.gameObject) == item).Sum(d => d.m_itemData.m_stack);
}
