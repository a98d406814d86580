/*
 * Mirrors the Multiportal state: only the host builds the portal list and changes links, and
 * clients hold copies. On the host, Tick drives Scan once a second. Scan rebuilds the list from
 * the world and prunes dead links. When the serialized state differs from the last one sent, Scan
 * applies it and sends a State packet to every peer. Clients change links with Link requests and
 * travel with Trip requests. The host checks each request against its own copy and answers, and
 * the client acts only on the answer that matches its single pending trip.
 */
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// Multiportal: the host keeps every portal of the world and the chosen links (source id to
/// destination id; "*" is the default destination of portals without a link) and sends them over
/// VU_Portal. A plain use of a portal opens the destination list; walking in asks the host and then
/// teleports to the destination's exit.
/// </summary>
internal static class Portals
{
    /// <summary>
    /// The one outstanding trip request. Started is unscaled time, and Tick drops the trip 10
    /// seconds later if no answer came.
    /// </summary>
    sealed class Trip { internal string Source, Destination; internal float Started; }

    const string Default = "*";
    /// <summary>
    /// Exit is how far in front of the destination portal the player lands. Near is the slack in
    /// metres allowed around a portal position. RowHeight is the pixel height of one list row and
    /// also the unit of a wheel step.
    /// </summary>
    const float Exit = 1.5f, Near = 5f, RowHeight = 40f;
    /// <summary>
    /// known and ids hold the same portals, keyed by the "UserID:ID" text and by ZDOID; Apply
    /// rebuilds both together. links maps a source key to a destination key.
    /// </summary>
    static readonly Dictionary<string, PortalInfo> known = new();
    static readonly HashSet<ZDOID> ids = new();
    static Dictionary<string, string> links = new();
    /// <summary>
    /// world is the UID whose links file is loaded. sent is the last state JSON broadcast and is
    /// used to skip unchanged broadcasts.
    /// </summary>
    static long world;
    static string sent;
    /// <summary>
    /// quietUntil blocks new walk-in attempts for 3 s after a refusal or a local failure, so
    /// standing in the portal does not repeat the message every frame.
    /// </summary>
    static float nextScan, quietUntil;
    static Trip pending;
    static TeleportWorld open;
    static string search = "", rename = "";
    static bool byDistance, oldVisible;
    static CursorLockMode oldLock;
    static Vector2 scroll;
    /// <summary>
    /// Time.frameCount of the last Close, or -1 before any.
    /// </summary>
    internal static int ClosedFrame = -1;

    internal static bool IsOpen => open is not null && Modules.Active("MultiPortal");
    internal static IEnumerable<PortalInfo> KnownPortals() => known.Values;
    /// <summary>
    /// True only for portals in the last applied list. A portal built since then stays unknown
    /// until the next state arrives, which is why Open rescans on the host.
    /// </summary>
    internal static bool Has(TeleportWorld portal) => portal && portal.m_nview && portal.m_nview.GetZDO() is ZDO zdo && ids.Contains(zdo.m_uid);

    /// <summary>
    /// The same text serves as link key and as file content, so loaded links only match portals
    /// while this format stays the same.
    /// </summary>
    static string Key(ZDOID id) => id.UserID + ":" + id.ID;
    static string Key(TeleportWorld portal) => Key(portal.m_nview.GetZDO().m_uid);
    /// <summary>
    /// One links file per world UID, under the rules folder.
    /// </summary>
    static string LinksPath => Path.Combine(Plugin.RulesDir, "portals-" + world + ".json");
    static float Range => Settings.Get<float>("MultiPortal", "InteractionRange");
    static string Name(PortalInfo info) => string.IsNullOrEmpty(info.Name) ? Lang.L("Без названия") : info.Name;

    /// <summary>The chosen link, else the default destination unless that is the portal itself.</summary>
    static string Target(string source) => links.TryGetValue(source, out var to) ? to : links.TryGetValue(Default, out to) && to != source ? to : null;

    static ZPackage Packet(string kind) { var p = new ZPackage(); p.Write(kind); return p; }

    internal static void Tick()
    {
        // Only the host builds the list, and Scan spaces itself out through nextScan.
        if (Network.ServerSide && Time.unscaledTime >= nextScan) Scan();
        // A trip request without a Go or Refused answer within 10 s is dropped so the player can
        // try again.
        if (pending != null && Time.unscaledTime - pending.Started > 10f) { pending = null; Util.Message("Хост не ответил на переход через портал. Войдите в портал ещё раз."); }
        if (open is null) return;
        var p = Player.m_localPlayer;
        // !open uses Unity's destroyed-object check, so a portal removed while the menu is shown
        // closes the menu.
        if (!open || !p) { Close(); return; }
        if (Vector3.Distance(p.transform.position, open.transform.position) > Range) { Close(); Util.Message("Вы отошли от портала."); }
    }

    /// <summary>
    /// Host: reads the world's portals, drops links to portals that are gone, and sends the list to
    /// every peer when it changed.
    /// </summary>
    static void Scan()
    {
        // Set first, so the early return below also waits a second before trying again.
        nextScan = Time.unscaledTime + 1f;
        if (ZDOMan.instance == null || !ZNet.instance) return;
        long id = ZNet.instance.GetWorldUID();
        // A new world UID loads that world's links and forces a broadcast. This includes the first
        // scan after Reset set world to 0.
        if (id != world) { world = id; links = Load(); sent = null; }
        var list = ZDOMan.instance.GetPortalList().Where(z => z != null).Select(z =>
        {
            Vector3 pos = z.GetPosition(); Quaternion rot = z.GetRotation();
            return new PortalInfo { User = z.m_uid.UserID, Id = z.m_uid.ID, Name = z.GetString(ZDOVars.s_tag, ""), X = pos.x, Y = pos.y, Z = pos.z, QX = rot.x, QY = rot.y, QZ = rot.z, QW = rot.w };
        }).ToList();
        var present = new HashSet<string>(list.Select(x => Key(x.UID)));
        // && binds tighter than ||, so a link goes when its source portal is gone or when its
        // destination is gone; the second case also drops a default whose destination vanished.
        // For example, with links {A: B, *: B} and B destroyed, both entries are removed.
        var gone = links.Where(l => l.Key != Default && !present.Contains(l.Key) || !present.Contains(l.Value)).Select(l => l.Key).ToList();
        foreach (var key in gone) links.Remove(key);
        if (gone.Count > 0) Save();
        // The packet shares the links dictionary, so Apply on the host assigns links the same
        // object.
        var packet = new PortalPacket { Portals = list, Links = links };
        string json = JsonConvert.SerializeObject(packet);
        // A change in any name, position, rotation or link changes the JSON; an identical JSON
        // sends nothing.
        if (json == sent) return;
        sent = json;
        Apply(packet);
        foreach (long peer in Network.Peers) SyncPeer(peer);
    }

    /// <summary>
    /// Host: sends the current state to one peer, scanning first if nothing was built yet. The host
    /// itself is skipped, and nothing is sent while sent is still null because the world was not
    /// ready.
    /// </summary>
    internal static void SyncPeer(long peer)
    {
        if (!Network.ServerSide) return;
        if (sent == null) Scan();
        if (peer == ZNet.GetUID() || sent == null) return;
        var p = Packet("State"); p.Write(sent); Network.Send(peer, "VU_Portal", p);
    }

    /// <summary>
    /// Replaces the whole mirror. A null portal list or link table becomes empty, null entries are
    /// skipped, and a repeated key keeps the last entry.
    /// </summary>
    static void Apply(PortalPacket packet)
    {
        known.Clear(); ids.Clear();
        foreach (var info in packet.Portals ?? new List<PortalInfo>()) { if (info == null) continue; known[Key(info.UID)] = info; ids.Add(info.UID); }
        links = packet.Links ?? new Dictionary<string, string>();
    }

    /// <summary>
    /// A missing file, a file holding JSON null, or an unreadable file all give an empty table;
    /// only the last logs a warning.
    /// </summary>
    static Dictionary<string, string> Load()
    {
        try { return File.Exists(LinksPath) ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(LinksPath)) ?? new() : new(); }
        catch (Exception e) { Plugin.Log.LogWarning("Portal links not read: " + e.Message); return new(); }
    }

    static void Save()
    {
        Directory.CreateDirectory(Plugin.RulesDir);
        AtomicFile.Write(LinksPath, JsonConvert.SerializeObject(links));
    }

    /// <summary>
    /// Every packet starts with its kind. State, Go, Refused and Result go from host to client and
    /// are ignored from anyone but Network.Server. Link and Trip go to the host and carry the
    /// sender's character ZDOID, a source key and a destination key.
    /// </summary>
    internal static void Receive(long sender, ZPackage p)
    {
        string kind = p.ReadString();
        if (kind == "State") { if (!Network.ServerSide && sender == Network.Server) Apply(JsonConvert.DeserializeObject<PortalPacket>(p.ReadString())); return; }
        if (kind == "Go" || kind == "Refused")
        {
            if (sender != Network.Server) return;
            string source = p.ReadString(), destination = p.ReadString();
            // Only the answer to the current pending trip counts, so a late answer after a timeout
            // or after a newer request is dropped.
            if (pending == null || pending.Source != source || pending.Destination != destination) return;
            pending = null;
            // A refusal starts the same 3 s quiet period as a local failure.
            if (kind == "Refused") { quietUntil = Time.unscaledTime + 3f; Util.Message(p.ReadString()); }
            else Arrive(destination);
            return;
        }
        if (kind == "Result") { if (sender == Network.Server) Util.Message(p.ReadString()); return; }
        if (!Network.ServerSide) return;
        // Any other kind still has these three fields read; kinds other than Link and Trip then do
        // nothing.
        ZDOID actor = p.ReadZDOID(); string from = p.ReadString(), to = p.ReadString();
        if (kind == "Link")
        {
            string error = Link(sender, actor, from, to);
            // A successful link gets no reply here; the client sees it in the State broadcast that
            // Link's own Scan sends.
            if (error != null) { var reply = Packet("Result"); reply.Write(error); Network.Send(sender, "VU_Portal", reply); }
        }
        else if (kind == "Trip")
        {
            string error = Check(sender, actor, from, to);
            // The reply echoes both keys so the client can match it to its pending trip, and a
            // refusal adds the reason.
            var reply = Packet(error == null ? "Go" : "Refused"); reply.Write(from); reply.Write(to);
            if (error != null) reply.Write(error);
            Network.Send(sender, "VU_Portal", reply);
        }
    }

    /// <summary>
    /// Host: sets the link of a portal, or the default destination when the source is "*". An
    /// empty destination removes it. ReciprocalLink also links a free destination back.
    /// </summary>
    static string Link(long sender, ZDOID actor, string source, string destination)
    {
        // If Network.Actor finds no character for this sender and actor, the request is refused
        // with a retry message.
        if (!Network.Actor(sender, actor, out ZDO who, out long player)) return "Персонаж ещё синхронизируется с хостом. Попробуйте через секунду.";
        // The default entry is not tied to one portal, so it skips the position and ward checks.
        if (source != Default)
        {
            if (!known.TryGetValue(source, out var portal)) return "Портал не найден у хоста.";
            // The host allows 2 m beyond the menu's own range check; for example, Range 5 allows 7
            // m here.
            if (Vector3.Distance(who.GetPosition(), portal.Position) > Range + 2f) return "Подойдите к порталу ближе.";
            if (!Network.Ward(portal.Position, player)) return "Портал защищён чужим оберегом.";
        }
        if (destination.Length > 0 && !known.ContainsKey(destination)) return "Портал назначения недоступен.";
        if (destination.Length == 0) links.Remove(source);
        else
        {
            links[source] = destination;
            // Only fills an empty slot, and never for the default. Linking A to B sets B to A when
            // B has no link, but leaves an existing B-to-C link alone.
            if (source != Default && Settings.Get<bool>("MultiPortal", "ReciprocalLink") && !links.ContainsKey(destination)) links[destination] = source;
        }
        Save();
        // Scans at once instead of waiting for the timer, so every peer gets the new table; this
        // call also resets nextScan.
        Scan();
        return null;
    }

    /// <summary>Host: a trip needs both portals, the current link and access at both ends.</summary>
    static string Check(long sender, ZDOID actor, string source, string destination)
    {
        if (!Network.Actor(sender, actor, out ZDO who, out long player)) return "Персонаж ещё синхронизируется с хостом. Попробуйте через секунду.";
        if (!known.TryGetValue(source, out var from)) return "Портал не найден у хоста.";
        // The link is resolved again on the host, so a trip is refused if the link changed after
        // the client asked. With links {A: B, *: C}, Target(A) is B, Target(D) is C, and Target(C)
        // is null because the default never points a portal at itself.
        if (Target(source) != destination || !known.TryGetValue(destination, out var to)) return "Портал назначения недоступен.";
        // Near + Range leaves room for a player who is walking into the portal; for example, 5 + 5
        // allows 10 m.
        if (Vector3.Distance(who.GetPosition(), from.Position) > Near + Range) return "Подойдите к порталу ближе.";
        if (!Network.Ward(from.Position, player)) return "Портал защищён чужим оберегом.";
        if (!Network.Ward(to.Position, player)) return "Портал назначения защищён чужим оберегом.";
        return null;
    }

    /// <summary>Walking into a known portal: local checks, then the host's answer, then the trip.</summary>
    internal static void Teleport(TeleportWorld portal)
    {
        var p = Player.m_localPlayer;
        // Ignored while a trip is pending, during a teleport, or in the quiet period.
        if (!p || pending != null || p.IsTeleporting() || Time.unscaledTime < quietUntil) return;
        string source = Key(portal), destination = Target(source);
        // Set before the local checks so their messages repeat at most every 3 s while the player
        // stands in the portal. It is cleared once a request goes out, because pending guards from
        // then on.
        quietUntil = Time.unscaledTime + 3f;
        if (destination == null || !known.ContainsKey(destination)) { Util.Message("У портала нет назначения."); return; }
        if (!p.GetInventory().IsTeleportable(portal.m_allowAllItems)) { Util.Message("Есть предметы, запрещённые для этого портала."); return; }
        quietUntil = 0f;
        pending = new Trip { Source = source, Destination = destination, Started = Time.unscaledTime };
        var packet = Packet("Trip"); packet.Write(p.GetZDOID()); packet.Write(source); packet.Write(destination);
        Network.Send(Network.Server, "VU_Portal", packet);
    }

    /// <summary>Player.TeleportTo lets the cargo hooks take companions along.</summary>
    static void Arrive(string destination)
    {
        var p = Player.m_localPlayer;
        if (!p || !known.TryGetValue(destination, out var to)) return;
        // Lands Exit metres along the destination's forward axis, facing the same way as the
        // portal. For example, a portal at (10, 0, 20) facing +Z gives (10, 0, 21.5).
        p.TeleportTo(to.Position + to.Rotation * Vector3.forward * Exit, to.Rotation, true);
    }

    /// <summary>
    /// True when a legitimate route from the source portal ends near the destination: the chosen
    /// link with Multiportal on, the game's pairing by equal tag otherwise. Never throws.
    /// </summary>
    internal static bool RouteValid(ZDO source, Vector3 destination)
    {
        try
        {
            if (source == null) return false;
            if (Modules.Active("MultiPortal"))
            {
                // The host rescans so a portal built moments ago counts; clients judge by their
                // last received state.
                if (Network.ServerSide) Scan();
                string target = Target(Key(source.m_uid));
                // The target's stored position must lie within Near, 5 m, of the given point.
                return target != null && known.TryGetValue(target, out var to) && Vector3.Distance(to.Position, destination) <= Near;
            }
            string tag = source.GetString(ZDOVars.s_tag, "");
            // Without Multiportal, the route is valid when any other portal with the same
            // non-empty tag lies within 5 m of the point; untagged portals never pair.
            return tag.Length > 0 && ZDOMan.instance.GetPortalList().Any(z => z != null && z.m_uid != source.m_uid && z.GetString(ZDOVars.s_tag, "") == tag && Vector3.Distance(z.GetPosition(), destination) <= Near);
        }
        catch (Exception e) { Plugin.Log.LogWarning("Portal route check: " + e.Message); return false; }
    }

    /// <summary>A plain use within InteractionRange opens the list; farther away it is refused.</summary>
    internal static bool Open(TeleportWorld portal)
    {
        var p = Player.m_localPlayer;
        if (!p || !portal) return false;
        // The host rescans so a portal built since the last scan is in ids.
        if (Network.ServerSide) Scan();
        // Returns false for a portal not in the list. Every path after this returns true,
        // including the too-far message.
        if (!Has(portal)) return false;
        if (Vector3.Distance(p.transform.position, portal.transform.position) > Range) { Util.Message("Подойдите к порталу ближе."); return true; }
        open = portal; search = ""; scroll = Vector2.zero;
        // The rename box starts with the current name. An unnamed portal starts empty, not with
        // the display placeholder.
        rename = known.TryGetValue(Key(portal), out var info) ? info.Name ?? "" : "";
        byDistance = Settings.Get<bool>("MultiPortal", "SortByDistance");
        // Cursor state saved here is restored by Close, so the two must stay paired.
        oldVisible = Cursor.visible; oldLock = Cursor.lockState;
        MenuInput.FreeCursor();
        return true;
    }

    internal static void Close()
    {
        // Does nothing when no menu is shown, so Tick, Draw and Reset can all call it freely.
        if (open is null) return;
        open = null; ClosedFrame = Time.frameCount;
        Cursor.visible = oldVisible; Cursor.lockState = oldLock; Ui.ClearFocus();
    }

    static void Ask(string source, string destination)
    {
        var p = Player.m_localPlayer; if (!p) return;
        // A null destination is sent as empty text, which the host's Link treats as removal.
        var packet = Packet("Link"); packet.Write(p.GetZDOID()); packet.Write(source); packet.Write(destination ?? "");
        Network.Send(Network.Server, "VU_Portal", packet);
    }

    internal static void Draw()
    {
        if (!IsOpen) return;
        if (!open) { Close(); return; }
        // Skin and matrix are swapped for the menu and restored in the finally block, even if
        // drawing throws.
        var oldSkin = GUI.skin; var oldMatrix = GUI.matrix; GUI.skin = MenuSkin.Get(); GUI.matrix = Matrix4x4.identity;
        try
        {
            // Distances are measured from the player, or from the portal itself when there is no
            // local player.
            var here = Player.m_localPlayer ? Player.m_localPlayer.transform.position : open.transform.position;
            string source = Key(open), chosen = Target(source);
            links.TryGetValue(Default, out var fallback);
            // The panel is at most 580 by 640 and keeps a 12 px margin on each side of smaller
            // screens; for example, a 500 px wide window gives 476.
            var width = Math.Min(580, Screen.width - 24); var height = Math.Min(640, Screen.height - 24);
            var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
            GUI.Box(rect, "", MenuSkin.Panel);
            GUILayout.BeginArea(new Rect(rect.x + 16f, rect.y + 12f, width - 32f, height - 24f));
            GUILayout.Label(Lang.L("Мультипортал"), MenuSkin.Title);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Lang.L("Название портала"), GUILayout.Width(160f));
            GUI.SetNextControlName("vu_portal_name");
            rename = GUILayout.TextField(rename, 64);
            // Only the host rescans here. known changes only through host state, so on a client
            // the new name shows once a State packet carries it.
            if (GUILayout.Button(Lang.L("Переименовать"), GUILayout.Width(150f))) { open.SetText(rename); if (Network.ServerSide) Scan(); }
            GUILayout.EndHorizontal();
            GUILayout.Label(chosen != null && known.TryGetValue(chosen, out var target) ? Lang.L("Назначение: ") + Name(target) : Lang.L("Назначение не выбрано"), MenuSkin.Heading);
            if (fallback != null && known.TryGetValue(fallback, out var standard)) GUILayout.Label(Lang.L("Назначение по умолчанию: ") + Name(standard), MenuSkin.Hint);
            GUILayout.Label(Lang.L("Поиск портала…"), MenuSkin.Hint);
            GUILayout.BeginHorizontal();
            GUI.SetNextControlName("vu_portal_search");
            search = GUILayout.TextField(search, 64);
            if (GUILayout.Button(Lang.L("По названию"), byDistance ? GUI.skin.button : MenuSkin.Selected, GUILayout.Width(130f))) byDistance = false;
            if (GUILayout.Button(Lang.L("По расстоянию"), byDistance ? MenuSkin.Selected : GUI.skin.button, GUILayout.Width(130f))) byDistance = true;
            GUILayout.EndHorizontal();
            var others = known.Where(k => k.Key != source).ToList();
            // Search matches the displayed name without regard to case, so the unnamed placeholder
            // text finds unnamed portals.
            var shown = others.Where(k => search.Length == 0 || Name(k.Value).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            shown = byDistance ? shown.OrderBy(k => Vector3.Distance(here, k.Value.Position)).ToList() : shown.OrderBy(k => Name(k.Value), StringComparer.CurrentCultureIgnoreCase).ToList();
            if (others.Count == 0) GUILayout.Label(Lang.L("Других порталов в мире пока нет"), MenuSkin.Hint);
            else if (shown.Count == 0) GUILayout.Label(Lang.L("Ничего не найдено"), MenuSkin.Hint);
            // The wheel moves ScrollRows rows per step instead of the scroll view's own amount.
            if (Event.current.type == EventType.ScrollWheel) { scroll.y = Math.Max(0f, scroll.y + Math.Sign(Event.current.delta.y) * Settings.Get<int>("MultiPortal", "ScrollRows") * RowHeight); Event.current.Use(); }
            // With ScrollRows 3, one notch moves 3 × 40 = 120 px. The event was used above so the
            // view does not add its own step, and only the top is clamped there.
            scroll = GUILayout.BeginScrollView(scroll);
            foreach (var row in shown)
            {
                float distance = Vector3.Distance(here, row.Value.Position);
                GUILayout.BeginHorizontal(GUILayout.Height(RowHeight - 4f));
                // Under 1000 m the distance shows in whole metres, for example 347 м; from 1000 m
                // it shows in kilometres with one decimal, for example 1260 gives 1.3 км.
                GUILayout.Label(Name(row.Value) + "  ·  " + (distance < 1000f ? Mathf.RoundToInt(distance) + Lang.L(" м") : (distance / 1000f).ToString("0.0") + Lang.L(" км")));
                // Selecting only sends a Link request; the mark moves once the host's state comes
                // back.
                if (GUILayout.Button(row.Key == chosen ? Lang.L("✓ Выбрано") : Lang.L("Выбрать"), row.Key == chosen ? MenuSkin.Selected : GUI.skin.button, GUILayout.Width(130f))) Ask(source, row.Key);
                // Toggles the default: on the current default it sends an empty destination to
                // remove it, otherwise it makes this row the default.
                if (GUILayout.Button(row.Key == fallback ? Lang.L("★ Снять") : Lang.L("☆ По умолчанию"), GUILayout.Width(150f))) Ask(Default, row.Key == fallback ? "" : row.Key);
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
            // The button result is kept and Close runs after EndArea, so the layout area is ended
            // before the menu is torn down.
            bool close = GUILayout.Button(Lang.L("Закрыть"), GUILayout.Height(34f));
            GUILayout.EndArea();
            if (close) Close();
            else if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Close(); Event.current.Use(); }
        }
        finally { GUI.skin = oldSkin; GUI.matrix = oldMatrix; }
    }

    /// <summary>
    /// Drops all state. world 0 makes the next host Scan reload the links file and broadcast again.
    /// </summary>
    internal static void Reset()
    {
        Close();
        known.Clear(); ids.Clear(); links = new Dictionary<string, string>();
        pending = null; world = 0; sent = null; nextScan = quietUntil = 0f;
    }
}
