/*
 * Checks the gear, skill, crafting-filter, workbench and building rules against a hosted test
 * world, with one fact or theory per rule. Begin restarts host and world, writes settings by id,
 * adds the local player and runs ten frames so the modules apply them. SkilledPlayer instead
 * writes skills.json before the host starts, so the file is there when the rules are read. The
 * other helpers build recipes the player knows, a workbench that needs roof and fire, worn items
 * and a building site with a hammer in hand. Tests that fill the category map clear it in finally,
 * so the map does not reach later tests.
 */
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimUnified;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

/// <summary>Jobs C1-C9: equipment, skills, crafting and building.</summary>
public class GearJobsTests
{
    /// <summary>Starts the plug-in and a hosted world with the settings, and puts the local player at the origin.</summary>
    static Player Begin(params (string key, object value)[] settings)
    {
        // Settings are written after the world starts and before the player exists. The ten frames
        // let the enabled modules act on them before the test does.
        Host.Start();
        TestWorld.Start(typeof(InventoryGui));
        foreach (var (key, value) in settings) Settings.Entries[key].BoxedValue = value;
        var p = TestWorld.Player();
        Engine.Frames(10);
        return p;
    }

    /// <summary>A recipe for a new item, made without a station from the resources; the player knows it.</summary>
    static Recipe Learn(Player p, string item, ItemType type, params (GameObject item, int amount)[] resources)
    {
        // The recipe names no crafting station, so it can be made anywhere unless a caller sets
        // one. The player learns it under the item's shared name.
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.m_item = TestWorld.Item(item, 1, type).GetComponent<ItemDrop>();
        recipe.m_resources = resources.Select(r => new Piece.Requirement { m_resItem = r.item.GetComponent<ItemDrop>(), m_amount = r.amount }).ToArray();
        ObjectDB.instance.m_recipes.Add(recipe);
        p.m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
        return recipe;
    }

    /// <summary>Clicks the inventory window's uGUI button with that label, then runs two frames.</summary>
    static void Click(string label)
    {
        // Only buttons inside the inventory window are searched, matched on their child label. The
        // two frames let the panel rebuild after the click.
        InventoryGui.instance.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<TMP_Text>()?.text == label).onClick.Invoke();
        Engine.Frames(2);
    }

    /// <summary>One item of a new prefab of that type, in the player's inventory.</summary>
    static ItemDrop.ItemData Give(Player p, string name, ItemType type) => p.GetInventory().AddItem(TestWorld.Item(name, 1, type), 1);

    /// <summary>Raises a skill to the level the way the game does: each level needs its own number of points.</summary>
    static void Train(Player p, Skills.SkillType skill, int level) => p.RaiseSkill(skill, level * (level + 1) / 2);

    /// <summary>A workbench at the origin that needs a roof and fire, with a sword recipe made of 20 wood at it.</summary>
    static (CraftingStation station, Recipe sword, GameObject wood) Workshop(Player p)
    {
        // A bare workbench with neither roof nor fire in the world, so both of its requirements
        // are unmet.
        var station = new GameObject("piece_workbench").AddComponent<CraftingStation>();
        station.m_name = "$piece_workbench";
        station.m_craftRequireRoof = station.m_craftRequireFire = true;
        var wood = TestWorld.Item("Wood");
        var sword = Learn(p, "SwordBronze", ItemType.OneHandedWeapon, (wood, 20));
        sword.m_craftingStation = station;
        // The sword recipe is bound to this station and uses durability, so worn swords can be
        // made and repaired there.
        sword.m_item.m_itemData.m_shared.m_useDurability = true;
        return (station, sword, wood);
    }

    /// <summary>A fully worn item of the recipe in the player's inventory.</summary>
    static ItemDrop.ItemData Worn(Player p, Recipe recipe)
    {
        // The item comes straight from the recipe's prefab and has its durability set to 0.
        var item = p.GetInventory().AddItem(recipe.m_item.gameObject, 1);
        item.m_durability = 0f;
        return item;
    }

    /// <summary>A camera at the player's eye, a wall in the rain and an unremovable piece 3 m ahead; the hammer in hand.</summary>
    static (WearNTear wall, Piece ahead) Site(Player p, string ahead, params Type[] kind)
    {
        // The camera gives the hammer an eye to aim from. The rain falls on the wall 20 m away,
        // which only serves to show rain wear or its absence.
        new GameObject("camera").AddComponent<GameCamera>();
        EnvMan.instance.m_raining = true;
        var wall = TestWorld.Spawn<WearNTear>(TestWorld.Prefab("wood_wall", typeof(ZNetView), typeof(Piece), typeof(WearNTear)), new Vector3(20, 0, 0));
        var prefab = TestWorld.Prefab(ahead, new[] { typeof(ZNetView), typeof(Piece), typeof(BoxCollider) }.Concat(kind).ToArray());
        // The piece ahead sits 3 m in front on the vehicle layer, with a 2 × 4 × 2 collider, and
        // is marked unremovable. Extra component types, such as Ship, come in through kind.
        prefab.layer = LayerMask.NameToLayer("vehicle");
        prefab.GetComponent<Piece>().m_canBeRemoved = false;
        prefab.GetComponent<BoxCollider>().size = new Vector3(2, 4, 2);
        var hammer = TestWorld.Item("Hammer", 1, ItemType.Tool);
        // An empty piece table makes the hammer a building tool with nothing to place.
        hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("HammerTable").AddComponent<PieceTable>();
        p.EquipItem(p.GetInventory().AddItem(hammer, 1));
        return (wall, TestWorld.Spawn<Piece>(prefab, new Vector3(0, 0, 3)));
    }

    /// <summary>The items of the recipe rows the crafting panel lists, in order.</summary>
    static string[] Rows() => InventoryGui.instance.m_availableRecipes.Select(r => r.Recipe.m_item.name).ToArray();

    [Fact]
    public void C1_DivingNeedsTheBoundItemAndTheTooltipShowsItsBonus()
    {
        // The binding gives 50 % more breath while the DivingMask item is equipped, and the
        // tooltip ends with that requirement and bonus.
        var p = Begin(("Diving.Enabled", true), ("Diving.RequiredEquipment",
            "[{\"Kind\":\"Item\",\"Prefab\":\"DivingMask\",\"Bonuses\":[{\"Stat\":\"Oxygen\",\"Percent\":50}]}]"));
        var mask = Give(p, "DivingMask", ItemType.Helmet);
        Assert.EndsWith("diving</color>\nWhen equipped; quality ≥ 1\n<color=#80cf98>Breath (seconds): +50%</color>", mask.GetTooltip(), StringComparison.Ordinal);
        p.EquipItem(mask);
        // With water at 20 and Ctrl held, the masked player is below 17.5 after 2 s. Unmasked and
        // still holding Ctrl, he settles at 18.5, 1.5 below the water level.
        p.m_waterLevel = 20f;
        Engine.Hold(KeyCode.LeftControl);
        Engine.Seconds(2);
        Assert.True(p.transform.position.y < 17.5f, "dives with the mask");
        p.UnequipItem(mask);
        Engine.Seconds(3);
        Engine.Release(KeyCode.LeftControl);
        Assert.Equal(18.5f, p.transform.position.y, 2);
    }

    [Fact]
    public void C2_SkillRulesRaiseCarryWeightWithHighestAndAverageLevels()
    {
        // Highest takes Jump's level 80 for a flat +80. Average takes (40 + 80) / 2 = 60 levels at
        // 0.5 % each, which is +30 % on the 300 base.
        var p = SkilledPlayer("[{\"Skills\":[\"Run\",\"Jump\"],\"Aggregation\":\"Highest\",\"Stat\":\"CarryWeight\",\"PerLevel\":1}," +
            "{\"Skills\":[\"Run\",\"Jump\"],\"Aggregation\":\"Average\",\"Stat\":\"CarryWeight\",\"Mode\":\"Percent\",\"PerLevel\":0.5}]");
        // 300 kg × (1 + 60 × 0.5%) + 80 = 470
        Assert.Equal(470f, p.GetMaxCarryWeight(), 2);
    }

    [Fact]
    public void C3_DivingSailingAndCartographyAreValidNamedSkills()
    {
        var p = Begin();
        // Each extra skill id casts to a SkillType that the skills table accepts, and one point
        // lifts it to level 1.
        foreach (var id in new[] { DivingSkill.Id, ExtraSkills.SailingId, ExtraSkills.CartographyId })
        {
            var skill = (Skills.SkillType)id;
            Assert.True(p.GetSkills().IsSkillValid(skill));
            p.RaiseSkill(skill, 1f);
            Assert.Equal(1f, p.GetSkillLevel(skill));
        }
        // The skill-up messages localise to each skill's display name.
        Assert.Equal(new[] { "$msg_skillup Diving: 1", "$msg_skillup Sailing: 1", "$msg_skillup Cartography: 1" },
            p.m_messages.Select(Localization.instance.Localize));
    }

    [Fact]
    public void C4_WhileSwimmingWeaponsOnlyKeepsTheSwordAndRefusesTheHammer()
    {
        // Give fills the first free slots, so hotbar key 1 holds the sword and key 2 the hammer.
        var p = Begin(("SwimmingEquipment.Enabled", true), ("SwimmingEquipment.EquipmentMode", SwimEquipmentMode.WeaponsOnly));
        var sword = Give(p, "SwordBronze", ItemType.OneHandedWeapon);
        Give(p, "Hammer", ItemType.Tool);
        p.m_waterLevel = 20f;
        Engine.Frames(5);
        Assert.True(p.IsSwimming());
        // Key 1 equips the sword. Key 2 tries the hammer, which WeaponsOnly refuses while
        // swimming, so the sword stays in hand.
        foreach (var key in new[] { KeyCode.Alpha1, KeyCode.Alpha2 })
        {
            Engine.Press(key);
            Engine.Frames(5);
        }
        Assert.Same(sword, p.m_rightItem);
        // The module recorded no Fault while refusing.
        Assert.Null(Modules.All["SwimmingEquipment"].Fault);
    }

    [Fact]
    public void C5_ArmourSwapsAtOnceShieldReturnsAndSneakIsFaster()
    {
        var p = Begin(("Equipment.Enabled", true), ("Equipment.SneakSpeed", 50f));
        var helmet = Give(p, "HelmetLeather", ItemType.Helmet);
        var sword = Give(p, "SwordBronze", ItemType.OneHandedWeapon);
        var shield = Give(p, "ShieldWood", ItemType.Shield);
        var sledge = Give(p, "SledgeIron", ItemType.TwoHandedWeapon);
        // Slots 1–4 hold helmet, sword, shield and sledge. The helmet goes on at once, and the
        // two-handed sledge empties the left hand. Pressing 2 again takes the sword, and the
        // shield returns to the left hand without being pressed.
        foreach (var key in new[] { KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4, KeyCode.Alpha2 })
        {
            Engine.Press(key);
            Engine.Frame();
            if (key == KeyCode.Alpha1) Assert.Same(helmet, p.m_helmetItem);
            if (key == KeyCode.Alpha4) Assert.Null(p.m_leftItem);
        }
        Assert.Same(sword, p.m_rightItem);
        Assert.Same(shield, p.m_leftItem);

        // A crouched second forward at +50 % sneak speed covers about 3 m: the 2 m/s crouch speed
        // restored in the switched-off test, times 1.5.
        p.m_crouchToggled = true;
        p.SetMoveDir(Vector3.forward);
        Engine.Seconds(1);
        Assert.InRange(p.transform.position.z, 2.8f, 3.2f);
    }

    [Fact]
    public void C6_DropsDespawnOutsideBasesAndAnyItemHangsOnAStand()
    {
        // 0.5 minutes is a 30 s despawn time, and 61 s is well past it.
        Begin(("Items.Enabled", true), ("Items.DespawnMinutes", 0.5f));
        var bread = TestWorld.Item("Bread", 10, ItemType.Consumable);
        var model = new GameObject("bread_model");
        model.transform.SetParent(bread.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        model.AddComponent<MeshRenderer>();
        var stand = new GameObject("itemstand").AddComponent<ItemStand>();
        stand.m_supportedTypes.Add(ItemType.OneHandedWeapon);
        // The stand lists only one-handed weapons, yet it takes the bread, which carries a mesh
        // model.
        Assert.True(stand.CanAttach(bread.GetComponent<ItemDrop>().m_itemData));

        // The workbench at x = 200 makes that spot a base, so the drop there stays while the wild
        // drop at x = 100 is removed. Unity's bool test on a destroyed object is false.
        new GameObject("workbench").AddComponent<CraftingStation>().transform.position = new Vector3(200, 0, 0);
        var wild = TestWorld.Spawn<ItemDrop>(bread, new Vector3(100, 0, 0));
        var home = TestWorld.Spawn<ItemDrop>(bread, new Vector3(200, 0, 0));
        Engine.Seconds(61);
        Assert.False(wild);
        Assert.True(home);
    }

    [Fact]
    public void C7_ACategoryLeavesItsRecipesInNameOrderGroupedByAdminMenusMap()
    {
        var p = Begin(("CraftingFilter.Enabled", true));
        // With the menu component present, SwordBronze is mapped to cat.tools. Tools then lists it
        // beside the hammer, a Tool by type, in name order, and the unmapped Club is left out.
        new GameObject("AdminMenu").AddComponent<AdminMenu.MenuPlugin>();
        AdminMenu.ModCatalogApi.ItemCategories["SwordBronze"] = "cat.tools";
        try
        {
            Learn(p, "SwordBronze", ItemType.OneHandedWeapon);
            Learn(p, "Club", ItemType.OneHandedWeapon);
            Learn(p, "Hammer", ItemType.Tool);
            InventoryGui.instance.Show(null);
            Engine.Frames(2);
            Click("Tools");
            Assert.Equal(new[] { "Hammer", "SwordBronze" }, Rows());
        }
        finally
        {
            // Clears the map and removes the plug-in's record even when an assertion fails, so
            // later tests run without either.
            AdminMenu.ModCatalogApi.ItemCategories.Clear();
            Chainloader.PluginInfos.Remove("welvotra.adminmenu");
        }
    }

    [Fact]
    public void C8_WorkbenchWithoutRoofOrFireRepairsWithTheHammerForAPriceAndCraftsMany()
    {
        var p = Begin(("Workbench.Enabled", true));
        var (station, sword, wood) = Workshop(p);
        var arrows = Learn(p, "ArrowWood", ItemType.Ammo, (wood, 1));
        p.GetInventory().AddItem(wood, 30);
        var blade = Worn(p, sword);
        var gui = InventoryGui.instance;
        // The station needs roof and fire, neither of which is present, yet Interact succeeds.
        Assert.True(station.Interact(p, false, false));
        Engine.Frame();
        // The repair button arms repair-by-click. Hovering the blade's cell shows 30/5, the wood
        // held against the price, a quarter of the sword's 20 wood.
        gui.m_repairButton.onClick.Invoke();
        // The blade sits in the hotbar row, so its x is also its element index.
        var cell = gui.m_playerGrid.m_elements[blade.m_gridPos.x];
        Engine.MousePosition = RectTransformUtility.WorldToScreenPoint(null, cell.transform.position) + new Vector2(10, -10);
        Engine.Frame();
        Assert.Contains(gui.GetComponentsInChildren<TMP_Text>(), t => t.text == "30/5");
        // Clicking the cell repairs the blade for 5 wood: 30 → 25.
        gui.m_playerGrid.OnLeftClick(cell);
        Assert.Equal(100f, blade.m_durability);
        Assert.Equal(25, TestWorld.Count(p.GetInventory(), wood));

        // The arrow recipe is selected and + is pressed twice, raising the count to 3 at 1 wood
        // each: 25 → 22.
        gui.m_availableRecipes.First(r => r.Recipe == arrows).InterfaceElement.GetComponent<Button>().onClick.Invoke();
        Engine.Frame();
        Click("+");
        Click("+");
        gui.m_craftButton.onClick.Invoke();
        Engine.Seconds(1.5f);
        Assert.Equal(3, TestWorld.Count(p.GetInventory(), arrows.m_item.gameObject));
        Assert.Equal(22, TestWorld.Count(p.GetInventory(), wood));
    }

    [Fact]
    public void C9_RainDoesNotWearAPieceAndTheHammerRemovesAShipAtOnce()
    {
        var p = Begin(("Building.Enabled", true));
        // The karve is marked unremovable but carries Ship, and one right click with the hammer
        // removes it at once.
        var (wall, ship) = Site(p, "Karve", typeof(Ship));
        Engine.Press(KeyCode.Mouse1);
        Engine.Frame();
        Assert.False(ship);
        // After 61 s of rain the wall still has its full 100 health.
        Engine.Seconds(61);
        Assert.Equal(100f, wall.GetHealth());
    }

    // ---- the rules, branches and checks the jobs rest on

    [Fact]
    public void C1_GearBonusNeedsTheBindingsQualityAndAMalformedListKeepsTheLastGoodOne()
    {
        // The binding asks for quality 2 and gives +10 % carry weight.
        var p = Begin(("Diving.Enabled", true), ("Diving.RequiredEquipment",
            "[{\"Prefab\":\"DivingMask\",\"MinQuality\":2,\"Bonuses\":[{\"Stat\":\"CarryWeight\",\"Percent\":10}]}]"));
        var mask = Give(p, "DivingMask", ItemType.Helmet);
        p.EquipItem(mask);
        Engine.Frames(2);
        // At quality 1 the tooltip flags the level as too low, and the weight stays at the 300
        // base.
        Assert.Contains(" (level too low)", mask.GetTooltip(), StringComparison.Ordinal);
        Assert.Equal(300f, p.GetMaxCarryWeight());
        // Quality 2 gives 300 × 1.1 = 330 within a second.
        mask.m_quality = 2;
        Engine.Seconds(1);
        Assert.Equal(330f, p.GetMaxCarryWeight(), 2);
        // The cut-off JSON is rejected and logged, and the bonus from the last good list stays.
        Settings.Entries["Diving.RequiredEquipment"].BoxedValue = "[{\"Kind\":\"Pickaxe\",";
        Engine.Seconds(1);
        Assert.True(Host.Logged("Diving equipment bindings invalid"));
        Assert.Equal(330f, p.GetMaxCarryWeight(), 2);
    }

    /// <summary>A player with Run 40 and Jump 80 under the given skills.json, SkillBonuses on.</summary>
    static Player SkilledPlayer(string rules)
    {
        // The before callback runs ahead of the host's start, so skills.json is in the rules
        // folder on first read.
        Host.Start(before: () =>
        {
            Directory.CreateDirectory(Host.Rules);
            File.WriteAllText(Path.Combine(Host.Rules, "skills.json"), rules);
        });
        TestWorld.Start();
        Settings.Entries["SkillBonuses.Enabled"].BoxedValue = true;
        var p = TestWorld.Player();
        // Train gives level × (level + 1) / 2 points, the sum 1 + 2 + … + level: 820 for Run 40
        // and 3240 for Jump 80.
        Train(p, Skills.SkillType.Run, 40);
        Train(p, Skills.SkillType.Jump, 80);
        Engine.Frames(10);
        return p;
    }

    [Fact]
    public void C2_AdditiveLevelsStopAtMaxBonusAndAnInvalidRuleKeepsTheLastGoodFile()
    {
        // The levels add up, 40 + 80 = 120 at 1 each, but MaxBonus caps them at 100: 300 + 100 =
        // 400.
        var p = SkilledPlayer("[{\"Skills\":[\"Run\",\"Jump\"],\"Stat\":\"CarryWeight\",\"PerLevel\":1,\"MaxBonus\":100}]");
        Assert.Equal(400f, p.GetMaxCarryWeight(), 2);
        // F8 reloads the file. The new rule is rejected, and the 400 from the previous file stays.
        File.WriteAllText(Path.Combine(Host.Rules, "skills.json"), "[{\"Skill\":\"Run\",\"Stat\":\"Luck\",\"PerLevel\":5}]");
        Engine.Press(KeyCode.F8);
        Engine.Seconds(1);
        Assert.True(Host.Logged("skills.json invalid; previous valid rules retained"));
        Assert.Equal(400f, p.GetMaxCarryWeight(), 2);
    }

    /// <summary>
    /// WeaponsOnly would keep the sword, but listing SwordBronze as excluded puts it away. Custom
    /// keeps the hammer named in an allowed list written with odd case and spaces. ToolsOnly puts
    /// the sword away.
    /// </summary>
    [Theory]
    [InlineData("WeaponsOnly", "", "SwordBronze", "SwordBronze", false)]
    [InlineData("Custom", "Torch; hammer ", "", "Hammer", true)]
    [InlineData("ToolsOnly", "", "", "SwordBronze", false)]
    public void C4_EnteringWaterPutsAwayAHeldItemUnlessTheModeAllowsIt(string mode, string allowed, string excluded, string held, bool kept)
    {
        var p = Begin(("SwimmingEquipment.Enabled", true), ("SwimmingEquipment.EquipmentMode", Enum.Parse<SwimEquipmentMode>(mode)),
            ("SwimmingEquipment.AllowedPrefabs", allowed), ("SwimmingEquipment.ExcludedPrefabs", excluded));
        // The hammer is given as a Tool, and everything else as a one-handed weapon.
        var item = Give(p, held, held == "Hammer" ? ItemType.Tool : ItemType.OneHandedWeapon);
        p.EquipItem(item);
        p.m_waterLevel = 20f;
        Engine.Frames(5);
        Assert.Equal(kept, p.m_rightItem == item);
    }

    [Fact]
    public void C5_TheShieldWaitsForAOneHandedWeaponAndSneakSpeedIsRestoredWhenSwitchedOff()
    {
        var p = Begin(("Equipment.Enabled", true), ("Equipment.SneakSpeed", -50f));
        var shield = Give(p, "ShieldWood", ItemType.Shield);
        // The shield goes on first. A two-handed sledge and then a torch each leave the left hand
        // empty, and only the one-handed sword brings the shield back.
        p.EquipItem(shield);
        p.EquipItem(Give(p, "SledgeIron", ItemType.TwoHandedWeapon));
        p.EquipItem(Give(p, "Torch", ItemType.Torch));
        Assert.Null(p.m_leftItem);
        p.EquipItem(Give(p, "SwordBronze", ItemType.OneHandedWeapon));
        Assert.Same(shield, p.m_leftItem);

        // −50 % turns the crouch speed of 2 into 1, and switching the module off restores 2.
        Engine.Frames(20);
        Assert.Equal(1f, p.m_crouchSpeed);
        Settings.Entries["Equipment.Enabled"].BoxedValue = false;
        Engine.Frames(10);
        Assert.Equal(2f, p.m_crouchSpeed);
    }

    [Fact]
    public void C6_DespawnSparesItemsNearPlayersTakesBaseItemsWhenAllowedAndNeverAtZero()
    {
        // With base despawn on, the drop by the workbench at x = 200 is removed. The drop 10 m
        // from the player at the origin is spared.
        Begin(("Items.Enabled", true), ("Items.DespawnMinutes", 0.5f), ("Items.DespawnInBase", true));
        var stone = TestWorld.Item("Stone");
        new GameObject("workbench").AddComponent<CraftingStation>().transform.position = new Vector3(200, 0, 0);
        var home = TestWorld.Spawn<ItemDrop>(stone, new Vector3(200, 0, 0));
        var near = TestWorld.Spawn<ItemDrop>(stone, new Vector3(10, 0, 0));
        Engine.Seconds(61);
        Assert.False(home);
        Assert.True(near);
        // At 0 minutes the wild drop at x = 100 survives another 61 s.
        Settings.Entries["Items.DespawnMinutes"].BoxedValue = 0f;
        var wild = TestWorld.Spawn<ItemDrop>(stone, new Vector3(100, 0, 0));
        Engine.Seconds(61);
        Assert.True(wild);
    }

    [Fact]
    public void C6_OnlyAPlainStandTakesAnyItemAndOnlyOneWithAModel()
    {
        Begin(("Items.Enabled", true));
        var bread = TestWorld.Item("Bread", 10, ItemType.Consumable).GetComponent<ItemDrop>();
        var model = new GameObject("bread_model");
        model.transform.SetParent(bread.transform, false);
        model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        model.AddComponent<MeshRenderer>();
        var stone = TestWorld.Item("Stone").GetComponent<ItemDrop>();
        // Every stand takes only one-handed weapons, and each one below adds a single rule to the
        // plain stand.
        ItemStand Stand()
        {
            var stand = new GameObject("itemstand").AddComponent<ItemStand>();
            stand.m_supportedTypes.Add(ItemType.OneHandedWeapon);
            return stand;
        }
        var plain = Stand();
        var trophy = Stand();
        trophy.m_supportedItems.Add(stone);
        var boss = Stand();
        boss.m_guardianPower = ScriptableObject.CreateInstance<StatusEffect>();
        var picky = Stand();
        picky.m_unsupportedItems.Add(bread);
        // The plain stand takes the bread for its model but refuses stone, which has none. A
        // supported-items list, a guardian power or bread in the unsupported list each make a
        // stand refuse the bread.
        Assert.True(plain.CanAttach(bread.m_itemData));
        Assert.False(plain.CanAttach(stone.m_itemData));
        Assert.False(trophy.CanAttach(bread.m_itemData));
        Assert.False(boss.CanAttach(bread.m_itemData));
        Assert.False(picky.CanAttach(bread.m_itemData));
    }

    [Fact]
    public void C7_TheMapTakesRussianNamesIgnoresUnknownOnesAndGameTypesGroupByKind()
    {
        var p = Begin(("CraftingFilter.Enabled", true));
        new GameObject("AdminMenu").AddComponent<AdminMenu.MenuPlugin>();
        // A Russian category name maps SwordBronze to Tools. The unknown cat.weird is ignored, so
        // Club falls to Melee by its type.
        AdminMenu.ModCatalogApi.ItemCategories["SwordBronze"] = "Инструменты";
        AdminMenu.ModCatalogApi.ItemCategories["Club"] = "cat.weird";
        try
        {
            Learn(p, "SwordBronze", ItemType.OneHandedWeapon);
            Learn(p, "Club", ItemType.OneHandedWeapon);
            Learn(p, "Hammer", ItemType.Tool);
            InventoryGui.instance.Show(null);
            Engine.Frames(2);
            Click("Melee");
            Assert.Equal(new[] { "Club" }, Rows());
            Click("Tools");
            Assert.Equal(new[] { "Hammer", "SwordBronze" }, Rows());
            // After switching to game types, all three recipes are listed again, and One-handed
            // weapons holds Club and SwordBronze.
            Settings.Entries["CraftingFilter.CategoryMode"].BoxedValue = CraftCategoryMode.GameTypes;
            Engine.Frames(2);
            Assert.Equal(3, Rows().Length);
            Click("One-handed weapons");
            Assert.Equal(new[] { "Club", "SwordBronze" }, Rows());
            // The dropdown view labels each category with its count, and Tools · 1 holds only the
            // hammer.
            Settings.Entries["CraftingFilter.View"].BoxedValue = CraftFilterView.Dropdown;
            Engine.Frames(2);
            Click("Filter ▾");
            Click("Tools · 1");
            Assert.Equal(new[] { "Hammer" }, Rows());
        }
        finally
        {
            AdminMenu.ModCatalogApi.ItemCategories.Clear();
            Chainloader.PluginInfos.Remove("welvotra.adminmenu");
        }
    }

    /// <summary>
    /// Counts are full repairs of the two worn swords: by the repair button first, then by entering
    /// the station with a second Interact.
    /// </summary>
    [Theory]
    [InlineData("Hammer", 0, 0)]
    [InlineData("ButtonAll", 2, 0)]
    [InlineData("OnEnter", 1, 2)]
    [InlineData("ButtonAndEnter", 2, 2)]
    [InlineData("Off", 1, 0)]
    public void C8_EachRepairModeRepairsWhatItSays(string mode, int byButton, int onEnter)
    {
        var p = Begin(("Workbench.Enabled", true), ("Workbench.PaidRepair", false), ("Workbench.RepairMode", Enum.Parse<RepairMode>(mode)));
        var (station, sword, _) = Workshop(p);
        var items = new[] { p.GetInventory().AddItem(sword.m_item.gameObject, 1), p.GetInventory().AddItem(sword.m_item.gameObject, 1) };
        station.Interact(p, false, false);
        // Sets both swords to 10 durability, runs the action and a frame, and counts those back at
        // 100.
        int Repaired(Action act)
        {
            foreach (var item in items) item.m_durability = 10f;
            act();
            Engine.Frame();
            return items.Count(i => i.m_durability == 100f);
        }
        Assert.Equal(byButton, Repaired(InventoryGui.instance.m_repairButton.onClick.Invoke));
        Assert.Equal(onEnter, Repaired(() => station.Interact(p, false, false)));
    }

    [Fact]
    public void C8_PaidRepairDoublesArmourRefusesWithTooLittleAndChargesAtLeastOneForSlightWear()
    {
        // ArmorDurability 2 doubles the helmet's maximum durability to 200.
        var p = Begin(("Workbench.Enabled", true), ("Workbench.RepairMode", RepairMode.ButtonAll), ("Workbench.ArmorDurability", 2f));
        var (station, sword, wood) = Workshop(p);
        Engine.Frame();
        Assert.Equal(200f, Give(p, "HelmetLeather", ItemType.Helmet).GetMaxDurability());
        // 2 wood cannot pay for the fully worn blade, so it stays at 0 and a not-enough-materials
        // message follows.
        p.GetInventory().AddItem(wood, 2);
        var blade = Worn(p, sword);
        station.Interact(p, false, false);
        InventoryGui.instance.m_repairButton.onClick.Invoke();
        Assert.Equal(0f, blade.m_durability);
        Assert.StartsWith("Not enough materials: ", p.m_messages.Last());
        // A blade worn by just 1 point still costs 1 wood: 2 → 1.
        blade.m_durability = 99f;
        InventoryGui.instance.m_repairButton.onClick.Invoke();
        Assert.Equal(100f, blade.m_durability);
        Assert.Equal(1, TestWorld.Count(p.GetInventory(), wood));
    }

    [Fact]
    public void C9_OnlyVehiclesBecomeRemovableAndRainWearsWhenNoRainDamageIsOff()
    {
        // The altar is on the vehicle layer but lacks Ship. The right click leaves it in place,
        // still unremovable, with the game's can't-remove message. With NoRainDamage off, 61 s of
        // rain bring the wall down to 95.
        var p = Begin(("Building.Enabled", true), ("Building.NoRainDamage", false));
        var (wall, altar) = Site(p, "altar");
        Engine.Press(KeyCode.Mouse1);
        Engine.Frame();
        Assert.True(altar);
        Assert.False(altar.m_canBeRemoved);
        Assert.Equal("$msg_cantremovenow", p.m_messages.Last());
        Engine.Seconds(61);
        Assert.Equal(95f, wall.GetHealth());
    }
}
