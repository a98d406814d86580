/*
 * Tests the plug-in's multiplayer session handling, world rule profiles, the admin bridge, the
 * settings window, the mod menu API and the pause-menu button. Each test starts the host and a
 * test world, advances frames through Engine, then checks settings, sent RPCs, files under
 * Host.Rules and log lines. Hosting and Joining put the process in the server or client role.
 * Hello plays a peer's VU_Hello and reads the VU_Settings reply back out of
 * ZRoutedRpc.instance.Sent. Dispose runs after every test and resets the window, the session and
 * the registered admin menu entry, so none of them carries into the next test.
 */
using BepInEx.Bootstrap;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimUnified;
using Welvotra;
using Xunit;

/// <summary>A9-A14: network session, world profile, AdminBridge, settings window, ModMenuApi, pause button.</summary>
public class SessionJobsTests : IDisposable
{
    /// <summary>
    /// The probe setting used throughout. Its cfg entry stays at 100 in every test, 250 is accepted
    /// as a rule value, and 400 and 9999 are reported out of range.
    /// </summary>
    const string Strength = "GuardianPowers.AllAtOnceStrength";
    /// <summary>
    /// Static and only ever incremented, so each Hosting call gets a new world id: the first gets
    /// 5001, the next 5002. A profile remembered from an earlier test then never matches the
    /// current world.
    /// </summary>
    static long worlds = 5000;

    /// <summary>
    /// Hosts a world of its own id (the plug-in remembers the last world's profile until the session
    /// ends); the profile text, if any, is written before the first tick reads it.
    /// </summary>
    static long Hosting(Func<long, string> profile = null)
    {
        Host.Start();
        TestWorld.Start();
        // The chained assignment both sets the hosted world's uid and returns it.
        long id = ZNet.instance.m_world.m_uid = ++worlds;
        // The world-settings folder under Host.Rules may not exist yet, so it is created before
        // the file is written.
        if (profile != null) { Directory.CreateDirectory(Path.GetDirectoryName(Profile(id))); File.WriteAllText(Profile(id), profile(id)); }
        // The frames let the plug-in see the hosted world and read its profile before the test
        // asserts anything.
        Engine.Frames(6);
        return id;
    }

    /// <summary>This process as a client of the server peer 2.</summary>
    static void Joining()
    {
        Host.Start();
        TestWorld.Start();
        // Clearing m_isServer makes this process a client. Peer 2 then stands for the server,
        // whose snapshots the client accepts.
        ZNet.instance.m_isServer = false;
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 2, m_playerName = "Host" });
        Engine.Frames(6);
    }

    /// <summary>
    /// For world 5001 this is Host.Rules/world-settings/5001.json.
    /// </summary>
    static string Profile(long id) => Path.Combine(Host.Rules, "world-settings", id + ".json");
    /// <summary>
    /// The World field must equal the hosted id. A11 shows that apply refuses a profile carrying id
    /// + 1.
    /// </summary>
    static string ProfileText(long id, string key, string value) => JsonConvert.SerializeObject(new { World = id, Schema = 1, Settings = new Dictionary<string, string> { { key, value } } });
    /// <summary>
    /// Config is serialized twice: a JSON string nested inside the outer JSON. A10 parses
    /// snapshot["Config"] a second time to read it.
    /// </summary>
    static string Snapshot(bool locked, string value) => JsonConvert.SerializeObject(new { Version = "0.12.5", Locked = locked, Config = JsonConvert.SerializeObject(new Dictionary<string, string> { { Strength, value } }) });
    /// <summary>
    /// The value in force, which can differ from the cfg entry's BoxedValue. Several tests assert
    /// both to show that server or world values never write into the cfg.
    /// </summary>
    static int StrengthInForce => Settings.Get<int>("GuardianPowers", "AllAtOnceStrength");
    static ZPackage Text(string text) { var p = new ZPackage(); p.Write(text); return p; }

    /// <summary>A peer joins and says hello; returns the VU_Settings text sent back to it, or null.</summary>
    static string Hello(long peer, string version)
    {
        // The peer is added only if it is missing, so repeated hellos from one peer don't
        // duplicate it.
        if (ZNet.instance.GetPeer(peer) == null) ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = peer, m_playerName = "Bob" });
        ZRoutedRpc.instance.Deliver(peer, "VU_Hello", Text(version));
        // Takes the newest VU_Settings sent to this peer. Older sends and other methods are
        // ignored.
        var sent = ZRoutedRpc.instance.Sent.LastOrDefault(s => s.Method == "VU_Settings" && s.Target == peer);
        if (sent == null) return null;
        // The parameters are rewound before reading. The snapshot is a package nested inside them
        // that holds one string.
        sent.Parameters.SetPos(0);
        return sent.Parameters.ReadPackage().ReadString();
    }

    /// <summary>
    /// The answer text is the failure message. The parsed object is returned so callers can check
    /// its other fields.
    /// </summary>
    static JObject Ok(string answer) { var json = JObject.Parse(answer); Assert.True((bool)json["Success"], answer); return json; }
    static void Refused(string answer) => Assert.False((bool)JObject.Parse(answer)["Success"], answer);

    static void Boar()
    {
        // One drop, LeatherScraps, is what GetCreatureDrops reports first. RawMeat is registered
        // so that a later drop list naming it passes validation, while NoSuchItem is refused.
        var boar = TestWorld.Prefab("Boar", typeof(Character), typeof(CharacterDrop));
        boar.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = TestWorld.Item("LeatherScraps") });
        TestWorld.Item("RawMeat");
    }

    static void Open(string section)
    {
        // A null callback is passed. The first frame lets the window appear before its section
        // button is clicked.
        ModMenuApi.OpenSettings(null);
        Engine.Frame();
        ImguiHost.Click(section);
        Engine.Frame();
    }

    static void Click(string text) { ImguiHost.Click(text); Engine.Frame(); }

    /// <summary>Leaves the session the way the game does, so no world, server value or window reaches the next test.</summary>
    public void Dispose()
    {
        // Closes the window first so it cannot survive into the next test.
        if (SettingsUI.IsOpen) ModMenuApi.CloseSettings();
        // The window reopens on the section last shown; the next test expects the first one.
        typeof(SettingsUI).GetField("category", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, "General");
        // The frame after Shutdown lets the plug-in react to leaving. A9 shows that this restores
        // cfg values in force.
        if (ZNet.instance) { ZNet.instance.Shutdown(); Engine.Frame(); }
        // Removes the admin menu entry under this key, so Auto pause-button mode in a later test
        // does not yield to it.
        Chainloader.PluginInfos.Remove("welvotra.adminmenu");
    }

    [Fact]
    public void A9_HostAnswersHelloWithSettingsAndClientFollowsThem()
    {
        Hosting();
        // Set on the host before the hello, so the snapshot it sends back carries 250.
        Settings.Entries[Strength].BoxedValue = 250;
        string snapshot = Hello(2, "0.12.5");
        Assert.NotNull(snapshot);
        Assert.True(Network.Compatible(2));

        // The same test restarts as a client. The snapshot captured while hosting is then replayed
        // as if server peer 2 sent it.
        Joining();
        Assert.Contains(ZRoutedRpc.instance.Sent, s => s.Method == "VU_Hello" && s.Target == 2);
        // Until a server snapshot arrives the client is not ready and its cfg value of 100 is in
        // force.
        Assert.False(Network.Ready);
        Assert.Equal(100, StrengthInForce);
        ZRoutedRpc.instance.Deliver(2, "VU_Settings", Text(snapshot));
        Assert.True(Network.Ready);
        Assert.Equal(250, StrengthInForce);
        // The server value is applied in force only. The cfg entry keeps 100.
        Assert.Equal(100, Settings.Entries[Strength].BoxedValue);
        // The lock is on because the snapshot was taken while General.ServerLocksRules still had
        // its starting value.
        Assert.True(Host.Logged("Server rules synchronized; multiplayer functions ready; locked=True"));
    }

    [Fact]
    public void A9_HostRefusesOtherVersionsAndStrangersAndSendsItsLock()
    {
        Hosting();
        // A different version gets no VU_Settings at all, and the peer is not marked compatible.
        Assert.Null(Hello(3, "0.11.0"));
        Assert.True(Host.Logged("version mismatch peer=3 version=0.11.0"));
        Assert.False(Network.Compatible(3));
        // Peer 4 was never added to m_peers, unlike the peers that Hello adds, so its hello gets
        // no reply of any kind.
        ZRoutedRpc.instance.Deliver(4, "VU_Hello", Text("0.12.5"));
        Assert.DoesNotContain(ZRoutedRpc.instance.Sent, s => s.Target == 4);
        // Turning the lock off shows up in the very next snapshot's Locked field.
        Settings.Entries["General.ServerLocksRules"].BoxedValue = false;
        Assert.False((bool)JObject.Parse(Hello(2, "0.12.5"))["Locked"]);
    }

    [Fact]
    public void A9_ClientTakesOnlyItsServersLockedValuesUntilItLeaves()
    {
        Joining();
        // Peer 3 is connected but is not the server.
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = 3 });
        // A snapshot from a peer other than the server is ignored and does not make the client
        // ready.
        ZRoutedRpc.instance.Deliver(3, "VU_Settings", Text(Snapshot(true, "250")));
        Assert.False(Network.Ready);
        // An unlocked snapshot from the server makes the client ready but leaves the value in
        // force at 100. Only locked values are taken.
        ZRoutedRpc.instance.Deliver(2, "VU_Settings", Text(Snapshot(false, "250")));
        Assert.True(Network.Ready);
        Assert.Equal(100, StrengthInForce);
        ZRoutedRpc.instance.Deliver(2, "VU_Settings", Text(Snapshot(true, "250")));
        Assert.Equal(250, StrengthInForce);
        // Leaving the session restores the cfg value after one frame.
        ZNet.instance.Shutdown();
        Engine.Frame();
        Assert.Equal(100, StrengthInForce);
    }

    [Fact]
    public void A10_WorldProfileOverridesCfgOnHostAndReachesClients()
    {
        long id = Hosting(world => ProfileText(world, Strength, "250"));
        Assert.True(Host.Logged("World rules loaded: " + id));
        Assert.Equal(250, StrengthInForce);
        // The world profile changes the value in force, not the cfg entry.
        Assert.Equal(100, Settings.Entries[Strength].BoxedValue);
        // Profile values go out to clients inside the locked snapshot.
        var snapshot = JObject.Parse(Hello(2, "0.12.5"));
        Assert.True((bool)snapshot["Locked"]);
        Assert.Equal("250", (string)JObject.Parse((string)snapshot["Config"])[Strength]);
    }

    [Fact]
    public void A10_WorldProfileWithOutOfRangeValueIsNotApplied()
    {
        Hosting(world => ProfileText(world, Strength, "9999"));
        // With 9999 out of range, nothing from the profile is applied. The fault is logged along
        // with the offending key.
        Assert.Equal(100, StrengthInForce);
        Assert.True(Host.Logged("module=AdminIntegration state=Faulted"));
        Assert.True(Host.Logged(Strength));
    }

    [Fact]
    public void A11_AdminBridgeReadsAndWritesWorldRules()
    {
        long id = Hosting();
        Boar();
        var state = JObject.Parse(AdminBridge.GetState());
        Assert.True((bool)state["Host"]);
        Assert.Equal(id, (long)state["World"]);
        // Row values are strings, so 100 is compared as "100".
        Assert.Contains(state["Rows"], r => (string)r["Id"] == Strength && (string)r["Value"] == "100");
        Assert.Equal("LeatherScraps", (string)Ok(AdminBridge.GetCreatureDrops("Boar"))["Rows"][0]["Item"]);

        // Apply writes the world profile file and puts its value in force at once.
        Ok(AdminBridge.Execute("apply", ProfileText(id, Strength, "250")));
        Assert.True(File.Exists(Profile(id)));
        Assert.Equal(250, StrengthInForce);
        Ok(AdminBridge.SetCreatureDrops("Boar", "[{\"Item\":\"RawMeat\",\"Min\":2,\"Max\":3}]"));
        var drops = Ok(AdminBridge.GetCreatureDrops("Boar"));
        // Customized reports that the drop list no longer matches the prefab's own drops.
        Assert.True((bool)drops["Customized"]);
        Assert.Equal("RawMeat", (string)drops["Rows"].Single()["Item"]);
        // The "game" scope writes drops.json under Host.Rules. Because a world-level list for Boar
        // was set just before, the scoped read reports OverriddenByWorld.
        Ok(AdminBridge.SetCreatureDropsScoped("Boar", "[{\"Item\":\"LeatherScraps\"}]", "game"));
        Assert.Contains("LeatherScraps", File.ReadAllText(Path.Combine(Host.Rules, "drops.json")));
        Assert.True((bool)Ok(AdminBridge.GetCreatureDropsScoped("Boar", "game"))["OverriddenByWorld"]);
        Ok(AdminBridge.SetDropEnabled(true));
        Assert.True(Settings.Get<bool>("Drops", "Enabled"));
        Ok(AdminBridge.SetEquipmentBindings("VeinMining", "[{\"Prefab\":\"PickaxeIron\"}]"));
        Assert.Equal("PickaxeIron", (string)Ok(AdminBridge.GetEquipmentBindings("VeinMining"))["Rows"].Single()["Prefab"]);

        // Reset deletes the world profile and returns to the cfg value of 100.
        Ok(AdminBridge.Execute("reset", null));
        Assert.False(File.Exists(Profile(id)));
        Assert.Equal(100, StrengthInForce);
        Ok(AdminBridge.Execute("retry", null));
        Assert.True(Host.Logged("Configuration/rules reloaded."));
    }

    [Fact]
    public void A11_AdminBridgeRefusesBadPayloads()
    {
        long id = Hosting();
        Boar();
        // Malformed JSON is refused and logged under the AdminMenu integration prefix.
        Refused(AdminBridge.Execute("apply", "{not json"));
        Assert.True(Host.Logged("AdminMenu integration:"));
        // The profile names a world other than the hosted one.
        Refused(AdminBridge.Execute("apply", ProfileText(id + 1, Strength, "250")));
        // SwitchKey cannot be applied through a world profile. A12 shows it being saved to the cfg
        // file instead.
        Refused(AdminBridge.Execute("apply", ProfileText(id, "GuardianPowers.SwitchKey", "J")));
        Refused(AdminBridge.Execute("format", ""));
        Refused(AdminBridge.SetCreatureDrops("Boar", "[{\"Item\":\"NoSuchItem\"}]"));
        // "everywhere" is not a scope that is accepted.
        Refused(AdminBridge.SetCreatureDropsScoped("Boar", "null", "everywhere"));
        Refused(AdminBridge.SetEquipmentBindings("Fires", "[]"));
        Refused(AdminBridge.SetEquipmentBindings("VeinMining", "[{\"Prefab\":\"\"}]"));
        // None of the refused calls wrote a profile file.
        Assert.False(File.Exists(Profile(id)));
        // As a client, even this host action is refused.
        ZNet.instance.m_isServer = false;
        Refused(AdminBridge.SetDropEnabled(true));
    }

    [Fact]
    public void A12_SettingsWindowEditsAppliesAndBlocksGameInput()
    {
        long id = Hosting();
        var controller = TestWorld.Player().gameObject.AddComponent<PlayerController>();
        // With the window closed, player input passes through. It stops while the window is open.
        Assert.True(controller.TakeInput());
        Open("Forsaken powers");
        Assert.False(controller.TakeInput());

        // A toggle is saved to the world profile at once, with no apply step: the switch flips to
        // false.
        Click("Switch powers without stones");
        Assert.False(Settings.Get<bool>("GuardianPowers", "SwitchWithoutStones"));
        Assert.Contains("\"GuardianPowers.SwitchWithoutStones\": \"false\"", File.ReadAllText(Profile(id)));
        // The field showing 100 is changed to 400.
        ImguiHost.Type("100", "400");
        Engine.Frame();
        Click("Apply and save");
        // An out-of-range value is reported in the window and nothing is applied.
        Assert.Contains(ImguiHost.Drawn, t => t.Contains("out of range"));
        Assert.Equal(100, StrengthInForce);
        ImguiHost.Type("400", "250");
        Engine.Frame();
        // Clicking the key button labelled H starts key capture, and the next key pressed, J,
        // becomes the new key.
        Click("H");
        Engine.Press(KeyCode.J);
        Engine.Frame();
        // "As in the game" opens the power-mode picker, and the next click chooses a mode in it.
        Click("As in the game");
        Click("All unlocked powers at once");
        Click("Apply and save");

        // The world value and mode go to the profile and into force. The cfg entry keeps 100,
        // while the key goes into the cfg file.
        Assert.Equal(250, StrengthInForce);
        Assert.Equal(PowerMode.AllAtOnce, Settings.Get<PowerMode>("GuardianPowers", "PowerMode"));
        Assert.Equal(100, Settings.Entries[Strength].BoxedValue);
        Assert.Contains("\"" + Strength + "\": \"250\"", File.ReadAllText(Profile(id)));
        Assert.Contains("SwitchKey = J", File.ReadAllText(Host.Config));
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.False(SettingsUI.IsOpen);
        // Input returns only on the frame after the window closes.
        Engine.Frame();
        Assert.True(controller.TakeInput());
    }

    [Fact]
    public void A12_EscapeLeavesPickerAndKeyCaptureBeforeClosing()
    {
        Hosting();
        Open("Forsaken powers");
        Click("As in the game");
        // The first Escape leaves only the picker.
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.True(SettingsUI.IsOpen);
        Click("H");
        // The second Escape ends key capture without changing the key, which still reads H.
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.True(SettingsUI.IsOpen);
        Assert.Contains("H", ImguiHost.Drawn);
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.False(SettingsUI.IsOpen);
    }

    [Fact]
    public void A12_OrePickerGroupsSourcesOfOneOreAndPicksAllOfThem()
    {
        Hosting();
        var copper = TestWorld.Item("CopperOre");
        foreach (var name in new[] { "copper_vein_a", "copper_vein_b" })
        {
            var rock = TestWorld.Prefab(name, typeof(MineRock5)).GetComponent<MineRock5>();
            rock.m_name = "Copper deposit";
            rock.m_dropItems.m_drops.Add(new DropTable.DropData { m_item = copper });
        }
        Open("Whole ore deposit");
        Click("Add");
        // Two rock prefabs with the same name and the same ore drop show up as one row with a
        // variant count.
        Assert.Single(ImguiHost.Drawn, t => t.StartsWith("Copper deposit"));
        Assert.Contains("Copper deposit · variants: 2", ImguiHost.Drawn);
        // Picking the grouped row adds every variant's prefab name to VeinMining.OrePrefabs.
        Click("Pick");
        Click("Done (");
        Click("Apply and save");
        string ores = Settings.Get<string>("VeinMining", "OrePrefabs");
        Assert.Contains("copper_vein_a", ores);
        Assert.Contains("copper_vein_b", ores);
    }

    [Fact]
    public void A13_ModMenuApiOpensAndClosesTheWindow()
    {
        Host.Start();
        var info = JObject.Parse(ModMenuApi.GetMenuInfo());
        Assert.Equal("welvotra.valheimunified", (string)info["Id"]);
        Assert.Equal(1, (int)info["Api"]);
        int first = 0, second = 0;
        ModMenuApi.OpenSettings(() => first++);
        // A second open while the window is open replaces the callback. On close only the later
        // callback runs, once, as the (0, 1) check shows.
        ModMenuApi.OpenSettings(() => second++);
        Engine.Frame();
        Assert.True(ModMenuApi.IsSettingsOpen);
        Assert.Contains("ValheimUnified", ImguiHost.Drawn);
        // The probe setting takes effect live, without a restart.
        Assert.Equal("Live", ModMenuApi.GetApplyPolicy(Strength));
        ModMenuApi.CloseSettings();
        Engine.Frame();
        Assert.False(ModMenuApi.IsSettingsOpen);
        Assert.DoesNotContain("ValheimUnified", ImguiHost.Drawn);
        Assert.Equal((0, 1), (first, second));
    }

    /// <summary>
    /// Transform.Find returns null when there is no button, which is what the Auto test expects.
    /// </summary>
    static Transform PauseButton() => Menu.instance.m_menuDialog.Find("MenuEntries").Find("Unified Settings");
    static void Mode(ValheimUnified.PauseButton mode) => Settings.Entries["General.PauseButton"].BoxedValue = mode;

    [Fact]
    public void A14_PauseMenuButtonOpensTheWindow()
    {
        Host.Start();
        TestWorld.Start(typeof(Menu));
        Engine.Frame();
        // Escape opens the pause menu, where the button is added.
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        Assert.True(Menu.IsVisible());
        var button = PauseButton();
        Assert.True(button.gameObject.activeSelf);
        Assert.Equal("Unified settings", button.GetComponentInChildren<TMPro.TMP_Text>().text);
        // Invokes the click handler directly. The window opens and the pause menu hides.
        button.GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.True(SettingsUI.IsOpen);
        Assert.False(Menu.IsVisible());
    }

    [Fact]
    public void A14_PauseButtonFollowsModeAndYieldsToAdminMenuInAuto()
    {
        // The admin menu plug-in object exists before the host starts.
        Host.Start(before: () => new GameObject("AdminMenu").AddComponent<AdminMenu.MenuPlugin>());
        Mode(ValheimUnified.PauseButton.Auto);
        TestWorld.Start(typeof(Menu));
        Engine.Frame();
        Engine.Press(KeyCode.Escape);
        Engine.Frame();
        // In Auto mode, with the admin menu plug-in present, the button is never created.
        Assert.Null(PauseButton());
        Mode(ValheimUnified.PauseButton.Always);
        Engine.Frame();
        // Always mode creates the button, and it is active one frame after the mode changes.
        Assert.True(PauseButton().gameObject.activeSelf);
        Mode(ValheimUnified.PauseButton.Never);
        Engine.Frame();
        // Never mode keeps the button but deactivates it.
        Assert.False(PauseButton().gameObject.activeSelf);
    }
}
