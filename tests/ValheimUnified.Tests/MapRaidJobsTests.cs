/*
 * Drives the map, exploration, pin, portal-travel, raid, drop and guardian-power modules end to
 * end in a simulated world, and asserts on game state, routed packets and files the host writes.
 * Begin starts the plug-in and world, applies settings and creates the local player. Peer adds a
 * second session member whose packets the tests inject with Deliver, and MapSentToBob reads back
 * what the plug-in routed to that peer. Settings can change mid-test through Set, and the
 * assertions rely on the frames or seconds that follow so the modules can react. Rule files are
 * written in the before callback so they exist when the plug-in starts.
 */
using Newtonsoft.Json;
using UnityEngine;
using ValheimUnified;
using Xunit;

public class MapRaidJobsTests
{
    /// <summary>
    /// Bob is the peer uid and BobId its player id; D2 expects pins that Bob's client sends to keep
    /// BobId as their owner.
    /// </summary>
    const long Bob = 2, BobId = 200;

    /// <summary>
    /// Writes through the boxed entry keyed "Section.Key", so settings of any type can come from
    /// the (string, object) tuples the tests pass.
    /// </summary>
    static void Set(string id, object value) => Settings.Entries[id].BoxedValue = value;

    /// <summary>Plug-in, world (with the given extra game parts), settings, the local player; then frames so the session is synced.</summary>
    static Player Begin(Vector3 at, (string id, object value)[] settings, Type[] more = null, Action before = null)
    {
        // The before callback is handed to Host.Start so that rule files or a planet component
        // already exist when the plug-in starts.
        Host.Start(before);
        // Without an explicit list only Minimap is added; callers that pass an empty array get a
        // world with no minimap, as the portal and drop tests do.
        TestWorld.Start(more ?? new[] { typeof(Minimap) });
        // General.Enabled goes on first, so each test's own settings are applied on top of an
        // enabled plug-in.
        Set("General.Enabled", true);
        foreach (var (id, value) in settings) Set(id, value);
        var player = TestWorld.Player(at);
        Engine.Frames(10);
        return player;
    }

    /// <summary>Another player of the session: peer 2 with a character ZDO, who said hello.</summary>
    static ZDO Peer(Vector3 at)
    {
        // The peer's character is a ZDO under the "Player" prefab hash, owned by uid 2 and
        // carrying player id 200, so map packets that name it as actor match Bob's character.
        var zdo = ZDOMan.instance.CreateNewZDO(at, "Player".GetStableHashCode());
        zdo.SetOwner(Bob);
        zdo.Set(ZDOVars.s_playerID, BobId);
        // The peer entry links uid 2, player id 200 and the character ZDO id, which the map
        // packets use as actor.
        ZNet.instance.m_peers.Add(new ZNetPeer { m_uid = Bob, m_playerName = "Bob", m_playerID = BobId, m_characterID = zdo.m_uid, m_refPos = at });
        // Bob's hello carries version 0.12.5, the same version A1 expects the plug-in to log.
        ZRoutedRpc.instance.Deliver(Bob, "VU_Hello", Network.Json("0.12.5"));
        return zdo;
    }

    /// <summary>A VU_Map packet header as the plug-in writes it.</summary>
    static ZPackage MapPacket(string kind, ZDOID actor)
    {
        // The header order is kind, world uid, texture size, actor ZDOID; MapSentToBob skips
        // exactly these four fields, so the two must change together.
        var p = new ZPackage(); p.Write(kind); p.Write(ZNet.instance.GetWorldUID()); p.Write(Minimap.instance.m_textureSize); p.Write(actor);
        return p;
    }

    /// <summary>The VU_Map packets sent to Bob, read past their header: (kind, rest).</summary>
    static List<(string kind, ZPackage body)> MapSentToBob() => ZRoutedRpc.instance.Sent.Where(s => s.Target == Bob && s.Method == "VU_Map").Select(s =>
    {
        // SetPos(0) rewinds the routed parameters so the nested package can be read on every call;
        // world, size and actor are read and discarded, which leaves p at the start of the body.
        s.Parameters.SetPos(0); var p = s.Parameters.ReadPackage(); string kind = p.ReadString(); p.ReadLong(); p.ReadInt(); p.ReadZDOID();
        return (kind, p);
    }).ToList();

    /// <summary>
    /// The cell index is row-major. For example, pixel (10, 3) on a 512 grid gives 3 × 512 + 10 =
    /// 1546.
    /// </summary>
    static int Cell(Vector3 pos) { Minimap.instance.WorldToPixel(pos, out int x, out int y); return y * Minimap.instance.m_textureSize + x; }

    /// <summary>
    /// Map plus pin sharing, with no SharingMode given, so the default mode applies.
    /// </summary>
    static readonly (string, object)[] SharedMap = { ("Map.Enabled", true), ("Map.SharePins", true) };

    [Fact]
    public void D1_SharedMapSendsExploredCellsAndPinsThroughTheHost()
    {
        // The two players stand 3000 m apart on each axis, so neither can explore the other's
        // cell; every shared cell has to come through packets.
        var me = Begin(new Vector3(1000, 0, 1000), SharedMap);
        var bob = Peer(new Vector3(-2000, 0, -2000));
        Minimap.instance.AddPin(new Vector3(1010, 0, 1010), Minimap.PinType.Icon1, "camp", true, false);
        for (int i = 0; i < 500; i++)   // a pins packet larger than the host's two-second byte budget
            Minimap.instance.AddPin(new Vector3(i, 0, 0), Minimap.PinType.Icon1, new string('x', 128), true, false);
        var bobCell = Cell(new Vector3(-2000, 0, -2000));
        // A Delta body is a count followed by that many cell indices; here it is one cell, Bob's.
        var delta = MapPacket("Delta", bob.m_uid); delta.Write(1); delta.Write(bobCell);
        ZRoutedRpc.instance.Deliver(Bob, "VU_Map", delta);
        // Moving to (3000, 0, 3000) explores a new cell, and the assertion looks for that index in
        // the Deltas sent to Bob.
        me.transform.position = new Vector3(3000, 0, 3000);
        // The test still expects the oversized pins packet to reach Bob within these six seconds,
        // which is three two-second budget periods.
        Engine.Seconds(6);

        // Bob got my explored cell and my pin; Bob's cell shows on my map.
        var sent = MapSentToBob();
        // Each Delta body is read as a count and then that many ints, straight from the body
        // package.
        Assert.Contains(sent, s => s.kind == "Delta" && Enumerable.Range(0, s.body.ReadInt()).Select(_ => s.body.ReadInt()).Contains(Cell(me.transform.position)));
        Assert.Contains(sent, s => s.kind == "Pins" && s.body.ReadString().Contains("camp"));
        // IsExplored at Bob's position proves that his delta was applied to this map.
        Assert.True(Minimap.instance.IsExplored(new Vector3(-2000, 0, -2000)));

        // The host keeps the union in map-<worldUID>.json when the world closes.
        ZNet.instance.Shutdown();
        var store = JsonConvert.DeserializeObject<MapStore>(File.ReadAllText(Path.Combine(Host.Rules, "map-1000.json")));
        var bits = new System.Collections.BitArray(Convert.FromBase64String(store.Bits));
        Assert.True(bits[bobCell] && bits[Cell(me.transform.position)]);
        // Pins are stored as lists per dictionary key, and the camp pin must be in one of them.
        Assert.Contains(store.Pins.Values, list => list.Any(p => p.Name == "camp"));
    }

    [Fact]
    public void D1_MapPacketsWithAnotherActorWorldOrCellsOffTheGridAreDropped()
    {
        var me = Begin(Vector3.zero, SharedMap);
        var bob = Peer(new Vector3(-2000, 0, -2000));
        // Builds a Delta by hand with the texture size fixed at 512, so the off-grid indices below
        // are measured against 262144 cells.
        void Delta(ZDOID actor, long world, params int[] cells)
        {
            var p = new ZPackage(); p.Write("Delta"); p.Write(world); p.Write(512); p.Write(actor);
            p.Write(cells.Length); foreach (int c in cells) p.Write(c);
            ZRoutedRpc.instance.Deliver(Bob, "VU_Map", p);
        }
        // The actor is this player's own character, not Bob's, so cell 7 must be ignored.
        Delta(me.GetZDOID(), 1000, 7);
        // World uid 999 does not match the world's 1000, so cell 8 must be ignored.
        Delta(bob.m_uid, 999, 8);
        // -1 and 262144 lie outside 0 to 262143. The packet is not dropped whole, because cell 9
        // from the same packet must still apply.
        Delta(bob.m_uid, 1000, -1, 512 * 512, 9);
        Engine.Frames(2);
        Assert.Equal((false, false, true), (Minimap.instance.m_exploredOthers[7], Minimap.instance.m_exploredOthers[8], Minimap.instance.m_exploredOthers[9]));
        // Rejected packets must leave the module without a fault.
        Assert.Null(Modules.All["SharedMap"].Fault);
    }

    /// <summary>Bob's map-exchange packet for offer id, as his client writes it.</summary>
    static void FromBob(ZDO bob, string kind, string id, Action<ZPackage> body = null)
    {
        // Offer, Chunk, Pins and End all share the header plus the offer id, and the kind gets the
        // "Direct" prefix.
        var p = MapPacket("Direct" + kind, bob.m_uid); p.Write(id); body?.Invoke(p);
        ZRoutedRpc.instance.Deliver(Bob, "VU_Map", p);
    }

    /// <summary>Bob offers me his map, in which one cell is explored.</summary>
    static string Offer(ZDO bob, Player me)
    {
        // A fresh id per offer keeps a second offer in the same test apart from the first.
        var id = Guid.NewGuid().ToString("N");
        // The offer names this player's character as the receiver.
        FromBob(bob, "Offer", id, p => p.Write(me.GetZDOID()));
        Engine.Frames(2);
        return id;
    }

    /// <summary>Bob uploads his map (cell 5 explored) and a pin, then ends.</summary>
    static void Upload(ZDO bob, string id)
    {
        // Four 8192-byte chunks make 32768 bytes, which is 262144 bits, one per cell of a 512 by
        // 512 grid.
        for (int offset = 0; offset < 32768; offset += 8192)
        {
            // 1 << 5 is 32, which sets bit 5 of the first byte; the tests read it back as cell 5
            // in m_exploredOthers.
            var bytes = new byte[8192]; if (offset == 0) bytes[0] = 1 << 5;
            FromBob(bob, "Chunk", id, p => { p.Write(offset); p.Write(bytes); });
        }
        // One pin at (5, 0, 5), sent as a JSON array inside a single string.
        FromBob(bob, "Pins", id, p => p.Write("[{\"Name\":\"mine\",\"Type\":1,\"X\":5,\"Y\":0,\"Z\":5}]"));
        FromBob(bob, "End", id);
        Engine.Frames(10);
    }

    /// <summary>
    /// SharedMap plus the OnRequest mode, where a received offer waits for the accept or decline
    /// click instead of applying at once.
    /// </summary>
    static readonly (string, object)[] OnRequest = { ("Map.Enabled", true), ("Map.SharePins", true), ("Map.SharingMode", MapSharingMode.OnRequest) };

    [Fact]
    public void D2_MapOfferToPlayerInRangeIsConfirmedAndAdded()
    {
        var me = Begin(new Vector3(100, 0, 100), OnRequest);
        // Bob is 3 m away, which counts as in range; the other D2 test uses 30 m, which does not.
        var bob = Peer(new Vector3(103, 0, 100));
        var id = Offer(bob, me);
        // Clicking the accept label sends DirectAccepted to Bob; the declined test shows that an
        // upload applies nothing without it.
        ImguiHost.Click(Lang.L("Принять данные карты"));
        Engine.Frames(2);
        Assert.Contains(MapSentToBob(), s => s.kind == "DirectAccepted");
        Upload(bob, id);
        Assert.True(Minimap.instance.m_exploredOthers[5]);
        // Received pins keep Bob's player id as their owner.
        Assert.Contains(Minimap.instance.m_pins, p => p.m_name == "mine" && p.m_ownerID == BobId);
    }

    [Fact]
    public void D2_MapOfferOutOfRangeOrDeclinedMovesNothing()
    {
        var me = Begin(new Vector3(100, 0, 100), OnRequest);
        // At 30 m no accept prompt is drawn, and Bob gets a DirectNotice instead.
        var bob = Peer(new Vector3(130, 0, 100));
        Offer(bob, me);
        Assert.DoesNotContain(Lang.L("Принять данные карты"), ImguiHost.Drawn);
        Assert.Contains(MapSentToBob(), s => s.kind == "DirectNotice");

        // Moving Bob's ZDO to 3 m puts the second offer in range, so the prompt appears and can be
        // declined.
        bob.SetPosition(new Vector3(103, 0, 100));
        var id = Offer(bob, me);
        ImguiHost.Click(Lang.L("Отклонить"));
        Engine.Frames(2);
        // Bob uploads anyway, and after a decline cell 5 must stay unset.
        Upload(bob, id);
        Assert.False(Minimap.instance.m_exploredOthers[5]);
        Assert.DoesNotContain(MapSentToBob(), s => s.kind == "DirectAccepted");
    }

    [Fact]
    public void D3_ExplorationOnAPlanetWorldIsShared()
    {
        // PlanetApi is static, so these values carry over to later tests unless they are reset.
        PlanetPrototype.PlanetApi.Active = PlanetPrototype.PlanetApi.SphereMap = true;
        PlanetPrototype.PlanetApi.Radius = 5000f;
        Begin(new Vector3(5000, 0, 0), SharedMap, before: () => new GameObject("planet").AddComponent<PlanetPrototype.PlanetPlugin>());
        Peer(new Vector3(-5000, 0, 0));
        // The planet plug-in explores its latitude/longitude map: (5000,0,0) is latitude 0, longitude 0.
        int size = Minimap.instance.m_textureSize, sphereCell = size / 2 * size + size / 2;
        // The cell is marked directly in m_explored; the module must find it there and send it in
        // a Delta, even though Bob stands on the far side.
        Minimap.instance.m_explored[sphereCell] = true;
        Engine.Seconds(4);
        Assert.Contains(MapSentToBob(), s => s.kind == "Delta" && Enumerable.Range(0, s.body.ReadInt()).Select(_ => s.body.ReadInt()).Contains(sphereCell));
    }

    [Fact]
    public void D3_PlanetWithABadRadiusFallsBackToTheFlatMap()
    {
        PlanetPrototype.PlanetApi.Active = PlanetPrototype.PlanetApi.SphereMap = true;
        // With radius 0 the module is expected to log that the adapter is unavailable and keep
        // running on the flat map.
        PlanetPrototype.PlanetApi.Radius = 0f;
        Begin(new Vector3(5000, 0, 0), SharedMap, before: () => new GameObject("planet").AddComponent<PlanetPrototype.PlanetPlugin>());
        Engine.Seconds(2);
        Assert.True(Host.Logged("SharedMap: planet exploration adapter unavailable"));
        Assert.True(Modules.Active("SharedMap"));
        // Puts the radius in the shared static back to 5000 for later tests.
        PlanetPrototype.PlanetApi.Radius = 5000f;
    }

    /// <summary>
    /// Map.SkillXp 0.5 is the experience the accumulator must hold after one move into fog.
    /// </summary>
    static readonly (string, object)[] Explore = { ("Map.Enabled", true), ("Map.RadiusPercent", 200), ("Map.SkillRadius", 50), ("Map.SkillXp", 0.5f) };

    [Fact]
    public void D4_ExploreRadiusScalesWithSettingAndSkillAndNewFogRaisesIt()
    {
        var me = Begin(Vector3.zero, Explore);
        // Cartography is the plug-in's own skill, and its level is set directly to 50.
        var skill = me.GetSkills().GetSkill(ExtraSkills.Cartography);
        skill.m_level = 50;
        // A 2000 m move lands in unexplored fog, which is what raises the radius check and the
        // skill.
        me.transform.position = new Vector3(2000, 0, 0);
        Engine.Seconds(1.5f);
        // 100 m x 200 % x (1 + 0.5 x 50 %) = 250 m.
        Assert.Equal(250f, Minimap.instance.m_exploreRadius, 0.01f);
        // 2230 is 230 m from the player: outside the plain 200 m (100 m × 200 %) but inside 250 m,
        // so it proves the skill bonus took effect.
        Assert.True(Minimap.instance.IsExplored(new Vector3(2230, 0, 0)));
        Assert.Equal(0.5f, skill.m_accumulator, 0.001f);
    }

    [Fact]
    public void D4_NoNewFogOrSkillOffGivesNoExperience()
    {
        var me = Begin(new Vector3(2000, 0, 0), Explore);
        var skill = me.GetSkills().GetSkill(ExtraSkills.Cartography);
        skill.m_level = 50;
        // The first two seconds explore the start area; the next three uncover nothing, so the
        // accumulator must not move.
        Engine.Seconds(2);
        float before = skill.m_accumulator;
        Engine.Seconds(3);
        Assert.Equal(before, skill.m_accumulator);

        // With the skill off, the radius falls back to 100 m × 200 % = 200 m, and the new fog at
        // -2000 gives no experience.
        Set("Map.Skill", false);
        me.transform.position = new Vector3(-2000, 0, 0);
        Engine.Seconds(2);
        Assert.Equal(200f, Minimap.instance.m_exploreRadius, 0.01f);
        Assert.Equal(before, skill.m_accumulator);
    }

    static Location Dungeon(Vector3 at)
    {
        // An interior Location named Crypt2 serves as the dungeon.
        var dungeon = new GameObject("Crypt2").AddComponent<Location>();
        dungeon.m_hasInterior = true; dungeon.transform.position = at;
        return dungeon;
    }

    static TeleportWorld Portal(Vector3 at, string tag)
    {
        var portal = TestWorld.Spawn<TeleportWorld>(TestWorld.Prefab("portal_wood", typeof(ZNetView), typeof(TeleportWorld)), at);
        // The text on the portal is its tag, which becomes part of the pin name.
        portal.SetText(tag);
        return portal;
    }

    [Fact]
    public void D5_PinsForTaggedPortalLeftShipAndDungeon()
    {
        var me = Begin(Vector3.zero, new (string, object)[] { ("Map.Enabled", true) });
        // The ship sits at the origin; the player later moves 280 m away, leaving it behind.
        var ship = TestWorld.Spawn<Ship>(TestWorld.Prefab("Karve", typeof(ZNetView), typeof(Ship)), Vector3.zero);
        Portal(new Vector3(50, 0, 0), "home");
        // The dungeon is 300 m out along z, and the player is moved to 20 m from it.
        var dungeon = Dungeon(new Vector3(0, 0, 300));
        Engine.Frames(2);
        me.transform.position = new Vector3(0, 0, 280);
        Engine.Seconds(4);
        var pins = Minimap.instance.m_pins;
        // A tagged portal's pin is the portal label plus the tag, at the portal's position.
        Assert.Contains(pins, p => p.m_name == Lang.L("Портал: ") + "home" && p.m_pos == new Vector3(50, 0, 0));
        // The ship pin is the ship label with a name suffix, placed at the ship's position.
        Assert.Contains(pins, p => p.m_name == Lang.L("Корабль") + " · Ann" && p.m_pos == Vector3.zero);
        // Of the three pins, only the dungeon pin is required to be saved (m_save).
        Assert.Contains(pins, p => p.m_name == Lang.L("Подземелье") && p.m_pos == dungeon.transform.position && p.m_save);

        // Back at the ship, the left-ship pin must be gone within two frames.
        me.transform.position = Vector3.zero;
        Engine.Frames(2);
        Assert.DoesNotContain(pins, p => p.m_name.StartsWith(Lang.L("Корабль")));
    }

    [Fact]
    public void D5_UntaggedPortalFarDungeonAndPortalPinsOff()
    {
        Begin(Vector3.zero, new (string, object)[] { ("Map.Enabled", true) });
        // An empty tag still pins the portal, under the plain portal label with no suffix.
        Portal(new Vector3(50, 0, 0), "");
        // The player stays at the origin, 300 m from the dungeon, so no dungeon pin appears and
        // the portal pin is the only one.
        Dungeon(new Vector3(0, 0, 300));
        Engine.Seconds(4);
        var pins = Minimap.instance.m_pins;
        Assert.Equal(new[] { Lang.L("Портал") }, pins.Select(p => p.m_name));
        // Turning portal pins off must remove the existing pin, leaving the list empty.
        Set("Map.PinPortals", false);
        Engine.Seconds(4);
        Assert.Empty(pins);
    }

    /// <summary>Ground, two portals tagged "trip" (at 10 m and 500 m), a tame wolf following me, and ore the game keeps out of portals.</summary>
    static (Player me, Character wolf) PortalTrip(params (string, object)[] settings)
    {
        // An empty Type array starts the world without a minimap; teleport and tamed-creature
        // transport are switched on in addition to the caller's settings.
        var me = Begin(new Vector3(8, 0, 0), settings.Concat(new (string, object)[] { ("TeleportAnything.Enabled", true), ("TeleportAnything.TamedCreatures", true) }).ToArray(), new Type[0]);
        // A 2000 by 2000 collider on the terrain layer, 1 m thick and centred at y = -0.5, has its
        // top at y = 0.
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<BoxCollider>().size = new Vector3(2000, 1, 2000);
        ground.transform.position = new Vector3(0, -0.5f, 0);
        // Both portals share the "trip" tag and stand 490 m apart.
        Portal(new Vector3(10, 0, 0), "trip"); Portal(new Vector3(500, 0, 0), "trip");
        // The wolf spawns 1 m behind the player, at x = 7, and is then tamed and set to follow.
        var wolf = TestWorld.Spawn<Character>(TestWorld.Prefab("Wolf", typeof(ZNetView), typeof(Character), typeof(MonsterAI), typeof(Tameable)), new Vector3(7, 0, 0));
        wolf.SetTamed(true);
        wolf.GetComponent<MonsterAI>().SetFollowTarget(me.gameObject);
        var ore = TestWorld.Item("CopperOre");
        // Marking the ore non-teleportable leaves the item rules to decide whether the trip may
        // happen.
        ore.GetComponent<ItemDrop>().m_itemData.m_shared.m_teleportable = false;
        me.GetInventory().AddItem(ore, 5);
        Engine.Frames(2);
        return (me, wolf);
    }

    static void WalkInto(Player me, Vector3 portal)
    {
        // One frame 3 m before the portal, then three seconds standing on it, so the step onto the
        // portal is seen as a move into it.
        me.transform.position = portal + new Vector3(-3, 0, 0); Engine.Frame();
        me.transform.position = portal; Engine.Seconds(3);
    }

    [Fact]
    public void D7_TameAndRestrictedItemGoThroughThePortalWithThePlayer()
    {
        var (me, wolf) = PortalTrip(("TeleportAnything.ItemAllowList", "CopperOre"));
        WalkInto(me, new Vector3(10, 0, 0));
        // Arrival is 1.5 m along z from the far portal at (500, 0, 0).
        Assert.True(Vector3.Distance(me.transform.position, new Vector3(500, 0, 1.5f)) < 1f);
        // Within 14 m of the player counts as the wolf having come along.
        Assert.True(Vector3.Distance(wolf.transform.position, me.transform.position) < 14f);
        Assert.Contains(Lang.L("Перенесено спутников: ") + "1", me.m_messages);
        // Hosting with a local player: the host's Done arrives during the Arrive send; the trip back takes the wolf too.
        WalkInto(me, new Vector3(500, 0, 0));
        Assert.True(Vector3.Distance(me.transform.position, new Vector3(10, 0, 1.5f)) < 1f);
        Assert.True(Vector3.Distance(wolf.transform.position, me.transform.position) < 14f);
        Assert.Null(Modules.All["TeleportAnything"].Fault);
    }

    [Fact]
    public void D7_DeniedItemKeepsThePlayerAndATameOutOfRangeStays()
    {
        var (me, wolf) = PortalTrip(("TeleportAnything.ItemDenyList", "CopperOre"));
        WalkInto(me, new Vector3(10, 0, 0));
        // The deny list keeps the player at the first portal, and the game's no-teleport message
        // is shown.
        Assert.True(Vector3.Distance(me.transform.position, new Vector3(10, 0, 0)) < 1f);
        Assert.Contains("$msg_noteleport", me.m_messages);

        Set("TeleportAnything.ItemDenyList", "");
        // A 1 m capture range leaves the wolf out of reach, so the player arrives alone and the
        // wolf stays more than 400 m behind.
        Set("TeleportAnything.CaptureRange", 1f);
        WalkInto(me, new Vector3(10, 0, 0));
        Assert.True(Vector3.Distance(me.transform.position, new Vector3(500, 0, 1.5f)) < 1f);
        Assert.True(Vector3.Distance(wolf.transform.position, me.transform.position) > 400f);
        Assert.DoesNotContain(me.m_messages, m => m.StartsWith(Lang.L("Перенесено спутников: ")));
    }

    /// <summary>
    /// Creates the rules directory first, since the callback can run before the plug-in has created
    /// it.
    /// </summary>
    static void Rules(string file, string json) { Directory.CreateDirectory(Host.Rules); File.WriteAllText(Path.Combine(Host.Rules, file), json); }

    /// <summary>A world with two raids (no base needed) and the given raids.json; the Raids module switched on after they exist.</summary>
    static RandEventSystem Raids(string raidsJson, params (string, object)[] settings)
    {
        // Only RandEventSystem is added, with no minimap, and raids.json is written before the
        // plug-in starts.
        Begin(Vector3.zero, settings, new[] { typeof(RandEventSystem) }, () => Rules("raids.json", raidsJson));
        // Both events have near-base off, so raids can start without a base.
        foreach (var name in new[] { "army_eikthyr", "army_theelder" }) RandEventSystem.instance.m_events.Add(new RandomEvent { m_name = name, m_nearBaseOnly = false });
        // Raids is switched on only after the events exist, so its changes act on them.
        Set("Raids.Enabled", true);
        Engine.Frames(2);
        return RandEventSystem.instance;
    }

    static RandomEvent Event(RandEventSystem rs, string name) => rs.m_events.Single(e => e.m_name == name);

    /// <summary>
    /// 0.05 minutes is 3 s between checks with a 100 % chance, so a raid can start within the four-
    /// or eight-second waits; army_theelder is switched off.
    /// </summary>
    static readonly (string, object)[] Often = { ("Raids.IntervalMinutes", 0.05f), ("Raids.ChancePercent", 100f), ("Raids.DisabledEvents", "army_theelder") };

    [Fact]
    public void D8_RaidSettingsAndRulesReshapeTheEvents()
    {
        // foresttrolls is a new event built from the army_eikthyr template, with its own 500 s
        // duration.
        var rs = Raids("[{\"Event\":\"foresttrolls\",\"Template\":\"army_eikthyr\",\"NearBase\":false,\"Duration\":500}]",
            Often.Append(("Raids.DurationMultiplier", 2f)).ToArray());
        Assert.Equal((0.05f, 100f), (rs.m_eventIntervalMin, rs.m_eventChance));
        // The game's 60 s for army_eikthyr, seen in the defaults test, doubled by the multiplier
        // gives 120 s.
        Assert.Equal(120f, Event(rs, "army_eikthyr").m_duration);
        Assert.False(Event(rs, "army_theelder").m_enabled);
        // The rule's explicit 500 s is not multiplied.
        Assert.Equal(500f, Event(rs, "foresttrolls").m_duration);
        Engine.Seconds(4);
        Assert.Contains(rs.m_randomEvent?.m_name, new[] { "army_eikthyr", "foresttrolls" });
    }

    [Fact]
    public void D8_DefaultsKeepGameValuesUnknownEventIsSkippedAndOffRestores()
    {
        var rs = Raids("[{\"Event\":\"nosuch\"},{\"Event\":\"army_eikthyr\",\"Duration\":30}]");
        // With no settings, the game's interval of 60 and chance of 25 stay unchanged.
        Assert.Equal((60f, 25f), (rs.m_eventIntervalMin, rs.m_eventChance));
        // The rule's duration of 30 replaces the game's 60.
        Assert.Equal(30f, Event(rs, "army_eikthyr").m_duration);
        Assert.True(Host.Logged("raids.json unknown event/template: nosuch"));
        // Switching Raids off restores the game's 60.
        Set("Raids.Enabled", false);
        Engine.Frames(2);
        Assert.Equal(60f, Event(rs, "army_eikthyr").m_duration);
    }

    /// <summary>
    /// One Boar kill must happen before army_eikthyr may start.
    /// </summary>
    const string AfterBoar = "[{\"Event\":\"army_eikthyr\",\"NearBase\":false,\"Conditions\":[{\"Kind\":\"Kill\",\"Target\":\"Boar\",\"Count\":1}]}]";

    [Fact]
    public void D9_RaidWaitsForItsKillAndTheJournalRecordsIt()
    {
        var rs = Raids(AfterBoar, Often);
        // Eight seconds of 3 s checks at a 100 % chance start nothing while the kill is missing.
        Engine.Seconds(8);
        Assert.Null(rs.m_randomEvent);

        var boar = TestWorld.Spawn<Character>(TestWorld.Prefab("Boar", typeof(ZNetView), typeof(Character)), new Vector3(3, 0, 0));
        // The attacker is the local player, and 1000 blunt damage kills the boar, so the kill
        // counts toward the condition.
        var hit = new HitData(); hit.m_damage.m_blunt = 1000; hit.SetAttacker(Player.m_localPlayer);
        boar.Damage(hit);
        Engine.Seconds(4);
        Assert.Equal("army_eikthyr", rs.m_randomEvent?.m_name);
        // The progress journal for world uid 1000 is written under raid-progress; its counter and
        // start keys are asserted exactly as written.
        var journal = JsonConvert.DeserializeObject<RaidJournal>(File.ReadAllText(Path.Combine(Host.Rules, "raid-progress", "1000.json")));
        Assert.Equal(1, journal.Counters["0/Kill/Boar"]);
        Assert.Equal(1, journal.Counters["100/Kill/Boar"]);
        Assert.Contains("0/army_eikthyr", journal.Started.Keys);
    }

    [Fact]
    public void D9_InvalidProgressRuleOnReloadKeepsThePreviousRule()
    {
        var rs = Raids(AfterBoar, Often);
        // Progress "Nobody" is rejected on reload, so the earlier kill condition stays and no raid
        // starts in eight seconds.
        Rules("raids.json", "[{\"Event\":\"army_eikthyr\",\"NearBase\":false,\"Progress\":\"Nobody\"}]");
        Engine.Press(KeyCode.F8);
        Engine.Seconds(8);
        Assert.True(Host.Logged("raids.json invalid; previous valid rules retained"));
        Assert.Null(rs.m_randomEvent);
    }

    /// <summary>A boar dropping one raw meat and one leather scrap, killed; returns the dropped amount per item.</summary>
    static Dictionary<string, int> KillBoar(string dropsJson, params (string, object)[] settings)
    {
        // No minimap; drops.json exists before the plug-in starts, and Drops is switched on
        // alongside the caller's settings.
        Begin(Vector3.zero, settings.Append(("Drops.Enabled", true)).ToArray(), new Type[0], () => Rules("drops.json", dropsJson));
        var prefab = TestWorld.Prefab("Boar", typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
        foreach (var item in new[] { TestWorld.Item("RawMeat"), TestWorld.Item("LeatherScraps") })
            prefab.GetComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = item, m_levelMultiplier = false });
        var hit = new HitData(); hit.m_damage.m_blunt = 1000;
        TestWorld.Spawn<Character>(prefab, new Vector3(3, 0, 0)).Damage(hit);
        // Only active drops count, and stacks are summed per prefab name.
        return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(d => d.gameObject.activeInHierarchy)
            .GroupBy(d => Utils.GetPrefabName(d.gameObject)).ToDictionary(g => g.Key, g => g.Sum(d => d.m_itemData.m_stack));
    }

    [Fact]
    public void D10_CreatureDropsAreMultipliedAndReplacedWithinMaxStacks()
    {
        // MaxStacks 3 caps the number of stacks dropped across all items.
        var dropped = KillBoar("[{\"Source\":\"Boar\",\"ReplaceAll\":true,\"MinLevel\":2},{\"Source\":\"Boar\",\"Item\":\"LeatherScraps\",\"Replace\":true,\"Min\":150,\"Max\":150}]",
            ("Drops.CreatureMultiplier", 3f), ("Drops.MaxStacks", 3));
        // The ReplaceAll rule is for higher levels. 3 meat take one stack; the 150 scraps get the
        // two stacks left (2 x 50).
        Assert.Equal(3, dropped["RawMeat"]);
        Assert.Equal(100, dropped["LeatherScraps"]);
    }

    [Fact]
    public void D10_ReplaceAllClearsTheDropsAndAnUnknownItemIsSkipped()
    {
        // ReplaceAll clears the boar's drops; the unknown item adds nothing and is logged.
        var dropped = KillBoar("[{\"Source\":\"Boar\",\"ReplaceAll\":true},{\"Source\":\"Boar\",\"Item\":\"NoSuchItem\"}]");
        Assert.Empty(dropped);
        Assert.True(Host.Logged("drops.json Unknown item prefab: NoSuchItem"));
    }

    /// <summary>Three guardian powers in the database; the player has taken the first two at their stones.</summary>
    static Player Powers(params (string, object)[] settings)
    {
        // Adds InventoryGui to the world.
        var me = Begin(Vector3.zero, settings, new[] { typeof(InventoryGui) });
        // TheElder's 1800 s cooldown is the longest of the three.
        foreach (var (name, cooldown) in new[] { ("GP_Eikthyr", 1200f), ("GP_TheElder", 1800f), ("GP_Bonemass", 1200f) })
        {
            var se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = name; se.m_name = name; se.m_ttl = 300; se.m_cooldown = cooldown;
            ObjectDB.instance.m_StatusEffects.Add(se);
        }
        // m_uniques stands for the stones used: Eikthyr and TheElder are open, Bonemass is not.
        me.m_uniques.UnionWith(new[] { "GP_Eikthyr", "GP_TheElder" });
        Set("GuardianPowers.Enabled", true);
        Engine.Seconds(1.5f);
        return me;
    }

    /// <summary>
    /// Two frames after the press let the module react before the assertion.
    /// </summary>
    static void Press(KeyCode key) { Engine.Press(key); Engine.Frames(2); }
    /// <summary>
    /// Status effects are looked up by the stable hash of their name.
    /// </summary>
    static StatusEffect Effect(Player p, string name) => p.GetSEMan().GetStatusEffect(name.GetStableHashCode());

    [Fact]
    public void D11_SwitchKeyAllAtOnceAndPassivePowers()
    {
        var me = Powers(("GuardianPowers.PowerMode", PowerMode.AllAtOnce));
        Assert.Equal("GP_Eikthyr", me.GetGuardianPowerName());
        // H switches among open powers only, so it cycles between the two and skips Bonemass.
        Press(KeyCode.H);
        Assert.Equal("GP_TheElder", me.GetGuardianPowerName());
        Press(KeyCode.H);
        Assert.Equal("GP_Eikthyr", me.GetGuardianPowerName());

        // F in AllAtOnce mode starts every open power; a cooldown above 1790 s shows TheElder's
        // 1800 s was used, not Eikthyr's 1200 s.
        Press(KeyCode.F);
        Assert.NotNull(Effect(me, "GP_Eikthyr"));
        Assert.NotNull(Effect(me, "GP_TheElder"));
        Assert.Null(Effect(me, "GP_Bonemass"));
        Assert.True(me.m_guardianPowerCooldown > 1790f);

        // Passive holds the selected power (no time limit) and lets go of it when another is selected.
        Set("GuardianPowers.PowerMode", PowerMode.Passive);
        Engine.Seconds(1.5f);
        // A ttl of 0 is the held power with no time limit.
        Assert.Equal(0f, Effect(me, "GP_Eikthyr").m_ttl);
        Press(KeyCode.H);
        Engine.Seconds(1.5f);
        Assert.Null(Effect(me, "GP_Eikthyr"));
        Assert.Equal(0f, Effect(me, "GP_TheElder").m_ttl);
    }

    [Fact]
    public void D11_NoOpenPowerOrBadPowerRules()
    {
        // Invalid PowerRules JSON is logged, and the module keeps working.
        var me = Powers(("GuardianPowers.PowerRules", "{bad"));
        Assert.True(Host.Logged("Per-power settings not applied."));
        // With no open powers and no current power, H has nothing to switch to: the name stays
        // empty and the message is shown.
        me.m_uniques.Clear(); me.SetGuardianPower("");
        Press(KeyCode.H);
        Assert.Equal("", me.GetGuardianPowerName());
        Assert.Contains(Lang.L("Нет открытых сил богов: поставьте трофей босса на его камень."), me.m_messages);
    }
}
