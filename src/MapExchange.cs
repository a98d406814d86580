/*
 * Hands a player's explored map and saved pins to a nearby player, with the server relaying every
 * step, when map sharing is set to OnRequest. The sender's Offer goes to the server, which
 * validates it, stores a MapOffer and forwards an invitation. The receiver sees a dialog drawn by
 * Draw, or gets it deferred while a menu is open, and replies. On acceptance the server sends
 * Start to the receiver and Accepted to the sender. The sender then queues chunk, pin and end
 * packets, which Tick flushes and the server checks and relays into the receiver's MapReceipt, and
 * ImportStep merges that receipt in slices. All state is static and shared by client and host
 * roles, and Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified
{
    static class MapExchange
    {
        /// <summary>
        /// The offer shown in the dialog. HasDialog is true only while this is set, and Reply and
        /// CloseDialog clear it.
        /// </summary>
        static MapOffer invitation;
        /// <summary>
        /// An invitation that arrived while Busy(). Tick shows it once the menus close, or declines
        /// it for the sender when it expires.
        /// </summary>
        static MapOffer deferred;
        /// <summary>
        /// Server-side table of live offers, keyed by the token id, covering both the pending and
        /// the uploading phases.
        /// </summary>
        static readonly Dictionary<string, MapOffer> offers = new Dictionary<string, MapOffer>();
        /// <summary>
        /// Per sender peer, the time until which new offers are refused. Tick drops an entry 60
        /// seconds after that time.
        /// </summary>
        static readonly Dictionary<long, float> cooldown = new Dictionary<long, float>();
        /// <summary>
        /// Sender-side packets built by QueueData. Tick sends them a few at a time, and a timeout
        /// or notice clears them.
        /// </summary>
        static readonly Queue<ZPackage> outgoing = new Queue<ZPackage>();
        static MapReceipt receipt;
        /// <summary>
        /// sent is the id of this client's own pending offer. awaiting is the id of an invitation
        /// accepted here, before the server's Start arrives.
        /// </summary>
        static string sent, awaiting;
        /// <summary>
        /// Deadlines and throttle times, all in Time.unscaledTime seconds, so pausing or time
        /// scaling does not affect them.
        /// </summary>
        static float sentUntil, receiveUntil, nextFlush, nextClean, nextWarning;
        static bool oldVisible;
        static CursorLockMode oldLock;
        /// <summary>
        /// Frame number on which the dialog last closed, or -1 if it has never closed.
        /// </summary>
        internal static int ClosedFrame = -1;
        internal static bool HasDialog => invitation != null;
        /// <summary>
        /// Covers only client-side state. The server's offers and cooldown tables are not part of
        /// this check.
        /// </summary>
        internal static bool Idle => invitation == null && deferred == null && receipt == null && awaiting == null && sent == null;
        internal static bool Manual => Modules.Active("SharedMap") && Network.Ready &&
            Settings.Get<MapSharingMode>("Map", "SharingMode") == MapSharingMode.OnRequest;

        /// <summary>
        /// Every packet starts with the kind prefixed by "Direct", then the world UID, the map
        /// dimension and the actor ZDOID. ClientReceive skips these four fields in the same order
        /// for looped-back packets. Packets the server creates pass actor false and carry
        /// ZDOID.None.
        /// </summary>
        static ZPackage Packet(string kind, int dimension, bool actor = true)
        {
            var p = new ZPackage();
            p.Write("Direct" + kind); p.Write(ZNet.instance.GetWorldUID()); p.Write(dimension);
            p.Write(actor && Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None);
            return p;
        }
        static void Send(ZPackage packet) { Network.Send(Network.Server, "VU_Map", packet); }
        /// <summary>
        /// A valid target is a different, living, non-teleporting player with a valid net view,
        /// within the transfer range of the local player. The squared distance is compared to the
        /// squared range, so a range of 5 allows a squared distance of up to 25.
        /// </summary>
        static bool Target(Player target)
        {
            var local = Player.m_localPlayer;
            return Manual && Util.Local(local) && target && target != local && !target.IsDead() && !target.IsTeleporting() &&
                target.m_nview && target.m_nview.IsValid() &&
                (target.transform.position - local.transform.position).sqrMagnitude <= Math.Pow(Settings.Get<float>("Map", "TransferRange"), 2);
        }
        /// <summary>
        /// Returns the vanilla hover text unchanged unless the player is a valid target. Localize
        /// runs over the whole string so that $KEY_Use becomes the bound key.
        /// </summary>
        internal static string Hint(Player target, string original)
        {
            if (!Target(target)) return original;
            return Localization.instance.Localize(target.GetHoverName() + Lang.L("\n[<color=yellow><b>$KEY_Use</b></color>] Передать данные карты"));
        }
        /// <summary>
        /// Returns true only when an offer was attempted. The Harmony prefix uses that result to
        /// skip vanilla Interact.
        /// </summary>
        internal static bool Interact(Player player, GameObject go, bool hold, bool alt)
        {
            if (hold || alt || !Util.Local(player) || !Util.InputAllowed() || player.InAttack() || player.InDodge() || !go) return false;
            var target = go.GetComponentInParent<Player>(); return Target(target) && Offer(target);
        }
        /// <summary>
        /// Valid targets, nearest first.
        /// </summary>
        internal static Player[] Candidates()
        {
            return Player.GetAllPlayers().Where(Target)
                .OrderBy(p => (p.transform.position - Player.m_localPlayer.transform.position).sqrMagnitude).ToArray();
        }
        /// <summary>
        /// Returns true even when a previous offer is still pending, so the interaction counts as
        /// handled and only a message is shown.
        /// </summary>
        internal static bool Offer(Player target)
        {
            var map = Minimap.instance;
            if (!map || !map.m_hasGenerated || !Target(target)) return false;
            if (sent != null) { Util.Message(Lang.L("Дождитесь ответа на предложение карты.")); return true; }
            // The token is a GUID in "N" format, which MapTransferRules.Token checks on every hop.
            // The 35-second wait is longer than the server's 30-second offer expiry, so the
            // server's notice normally arrives first.
            sent = Guid.NewGuid().ToString("N"); sentUntil = Time.unscaledTime + 35f;
            var p = Packet("Offer", map.m_textureSize); p.Write(sent); p.Write(target.GetZDOID());
            Send(p); Plugin.Log.LogInfo("Map exchange: offer " + sent + " sent to " + target.GetPlayerName());
            Util.Message(Lang.L("Предложение карты отправлено: ") + target.GetPlayerName()); return true;
        }
        /// <summary>
        /// True while any menu, console, text input or popup is open. While it is, invitations are
        /// deferred instead of shown.
        /// </summary>
        static bool Busy() { return SettingsUI.IsOpen || AdminBridge.AdminPanelOpen || Menu.IsVisible() || TextInput.IsVisible() ||
            Console.IsVisible() || StoreGui.IsVisible() || UnifiedPopup.IsVisible(); }

        /// <summary>
        /// Must run every frame on both client and host. It drives deferred dialogs, timeouts,
        /// server cleanup, the throttled send queue and the incremental import.
        /// </summary>
        internal static void Tick()
        {
            var now = Time.unscaledTime;
            if (!ZNet.instance || Network.ShuttingDown) { Reset(); return; }
            // An expired deferred invitation is dropped here without a reply.
            if (deferred != null && invitation == null && !Busy())
            {
                var later = deferred; deferred = null;
                if (now < later.Expires) Show(later);
            }
            if (now >= nextClean)
            {
                // Cleanup runs at most twice per second.
                nextClean = now + 0.5f;
                if (Network.ServerSide)
                {
                    // ToArray takes a snapshot because Cancel removes entries from offers while
                    // the loop is running.
                    foreach (var offer in offers.Values.Where(o => now >= o.Expires || !PeerExists(o.From) || !PeerExists(o.To)).ToArray())
                        Cancel(offer, Lang.L("Время передачи карты истекло или игрок вышел."));
                    foreach (var key in cooldown.Where(k => now - k.Value > 60f).Select(k => k.Key).ToArray()) cooldown.Remove(key);
                }
                if (sent != null && now >= sentUntil)
                {
                    sent = null; outgoing.Clear(); Util.Message(Lang.L("Время ожидания передачи карты истекло."));
                }
                // An unanswered dialog declines itself when its 30 seconds run out.
                if (invitation != null && now >= invitation.Expires) Reply(false);
                if (deferred != null && now >= deferred.Expires)
                {
                    var later = deferred; deferred = null;
                    // A deferred invitation never opened a dialog, so its decline is sent directly
                    // here instead of through Reply.
                    var p = Packet("Reply", later.Dimension); p.Write(later.Id); p.Write(false); Send(p);
                }
                // Because && binds tighter than ||, the condition reads: an incomplete receipt or
                // a pending acceptance, and the receive deadline has passed.
                if ((receipt != null && !receipt.Complete || awaiting != null) && now >= receiveUntil)
                {
                    receipt = null; awaiting = null;
                    Util.Message(Lang.L("Передача карты не завершилась. Данные не получены полностью."));
                }
            }
            if (now >= nextFlush)
            {
                // At most two packets every 0.1 seconds, about 20 packets per second.
                nextFlush = now + 0.1f;
                for (var i = 0; i < 2 && outgoing.Count > 0; i++) Send(outgoing.Dequeue());
            }
            // Runs every frame until ImportStep clears the receipt.
            if (receipt?.Complete == true) ImportStep();
        }
        /// <summary>
        /// The host's own peer id has no ZNetPeer, so it counts as present while the local player
        /// exists.
        /// </summary>
        static bool PeerExists(long peer) { return peer == ZNet.GetUID() ? Player.m_localPlayer != null : ZNet.instance.GetPeer(peer) != null; }
        /// <summary>
        /// Drops packets for another world, with a dimension outside 256 to 4096, or with more than
        /// 270000 bytes. Malformed payloads are caught, and the warning for them is logged at most
        /// once every 10 seconds.
        /// </summary>
        internal static void Receive(long sender, string kind, long world, int dimension, ZDOID actor, ZPackage p)
        {
            if (!Manual || !ZNet.instance || world != ZNet.instance.GetWorldUID() || dimension < 256 ||
                dimension > 4096) return;
            try
            {
                if (p.GetArray().Length > 270000) return;
                if (Network.ServerSide)
                {
                    ZDO character; long playerID;
                    // Network.Actor ties the sending peer to the actor ZDO and returns its
                    // character ZDO and player id. A packet that fails this check is dropped.
                    if (!Network.Actor(sender, actor, out character, out playerID)) return;
                    ServerReceive(sender, kind, dimension, actor, character, playerID, p);
                }
                else if (sender == Network.Server) ClientReceive(kind, dimension, p);
            }
            catch (Exception e) when (e is ArgumentException || e is JsonException || e is System.IO.EndOfStreamException)
            {
                if (Time.unscaledTime >= nextWarning)
                {
                    nextWarning = Time.unscaledTime + 10f;
                    Plugin.Log.LogWarning("Map exchange packet rejected: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Builds a server packet with a ZDOID.None actor and fills it through body. For the host's
        /// own peer it loops straight into ClientReceive, which must then skip the header that was
        /// already written.
        /// </summary>
        static void Deliver(long peer, string kind, int dimension, Action<ZPackage> body)
        {
            var p = Packet(kind, dimension, false); body(p);
            if (peer == ZNet.GetUID()) ClientReceive("Direct" + kind, dimension, p, true);
            else Network.Send(peer, "VU_Map", p);
        }
        static void Notice(long peer, int dimension, string id, string message)
        {
            // A null id is written as an empty string, which the receiver's Token check rejects.
            Deliver(peer, "Notice", dimension, p => { p.Write(id ?? ""); p.Write(message); });
        }
        /// <summary>
        /// Removes the offer and notifies both parties with the same reason.
        /// </summary>
        static void Cancel(MapOffer offer, string reason) { offers.Remove(offer.Id); Notice(offer.From, offer.Dimension, offer.Id, reason); Notice(offer.To, offer.Dimension, offer.Id, reason); }

        /// <summary>
        /// Every kind starts with the token id. DirectOffer creates an offer, and every other kind
        /// needs an existing offer with a matching dimension.
        /// </summary>
        static void ServerReceive(long sender, string kind, int dimension, ZDOID actor, ZDO character, long playerID, ZPackage p)
        {
            var id = p.ReadString();
            if (!MapTransferRules.Token(id)) return;
            var now = Time.unscaledTime;
            if (kind == "DirectOffer")
            {
                // The recipient peer is the owner of the target player's ZDO. A missing ZDO gives
                // 0 and is refused below.
                var targetActor = p.ReadZDOID(); var target = ZDOMan.instance.GetZDO(targetActor); var to = target?.GetOwner() ?? 0L; ZDO targetCharacter; long targetPlayerID;
                // The server allows 3 units beyond the range the client checked, to absorb
                // position lag between peers.
                if (target == null || to == sender || !Network.Actor(to, targetActor, out targetCharacter, out targetPlayerID) || !Network.Compatible(to) ||
                    !Near(character, targetCharacter, 3f))
                {
                    Plugin.Log.LogInfo("Map exchange: offer " + id + " refused (target unavailable, incompatible or too far)");
                    Notice(sender, dimension, id, Lang.L("Игрок недоступен для передачи карты или слишком далеко.")); return;
                }
                // Refuses when there are 128 live offers, when the sender or the recipient is
                // already in one, or during the sender's 10-second cooldown.
                if (offers.Count >= 128 || offers.Values.Any(o => o.From == sender || o.To == to) ||
                    cooldown.TryGetValue(sender, out var until) && now < until)
                {
                    Notice(sender, dimension, id, Lang.L("Предложение уже ожидает ответа. Попробуйте немного позже.")); return;
                }
                // The name is cut to 80 characters, the same limit that ClientReceive enforces on
                // invitations.
                var name = sender == ZNet.GetUID() ? Player.m_localPlayer.GetPlayerName() : ZNet.instance.GetPeer(sender).m_playerName;
                if (name.Length > 80) name = name.Substring(0, 80);
                var offer = new MapOffer { Id = id, From = sender, To = to, FromActor = actor, ToActor = targetActor, PlayerID = playerID, Name = name, Dimension = dimension, Expires = now + 30f };
                offers.Add(id, offer); cooldown[sender] = now + 10f;
                Plugin.Log.LogInfo("Map exchange: offer " + id + " from " + name + " forwarded to peer " + to);
                Deliver(to, "Invitation", dimension, q => { q.Write(id); q.Write(name); q.Write(playerID); });
                return;
            }
            MapOffer transfer;
            if (!offers.TryGetValue(id, out transfer) || transfer.Dimension != dimension) return;
            if (kind == "DirectReply")
            {
                var accepted = p.ReadBool();
                // MapTransferRules.Reply decides whether this sender and actor may answer this
                // offer at this time. If not, the packet is ignored.
                if (!MapTransferRules.Reply(transfer, sender, actor, now)) return;
                if (!accepted) { Cancel(transfer, Lang.L("Игрок отклонил передачу карты.")); return; }
                ZDO fromCharacter = ZDOMan.instance.GetZDO(transfer.FromActor);
                if (fromCharacter == null || !Near(fromCharacter, character, 10f)) { Cancel(transfer, Lang.L("Игроки отошли слишком далеко.")); return; }
                // After acceptance the offer gets 60 seconds for the upload, and the players may
                // then be up to 10 units beyond the range.
                transfer.Accepted = true; transfer.Expires = now + 60f;
                Deliver(transfer.To, "Start", dimension, q => { q.Write(id); q.Write(transfer.PlayerID); });
                Deliver(transfer.From, "Accepted", dimension, q => q.Write(id));
            }
            else
            {
                // Upload packets must pass MapTransferRules.Upload, which checks the sender and
                // actor for this offer at this time.
                if (!MapTransferRules.Upload(transfer, sender, actor, now)) return;
                if (kind == "DirectChunk")
                {
                    var offset = p.ReadInt(); var bytes = p.ReadByteArray();
                    if (!MapTransferRules.Chunk(dimension, offset, bytes)) { Cancel(transfer, Lang.L("Получена неверная часть карты.")); return; }
                    // The chunk index is offset / ChunkBytes. Only the first arrival of each index
                    // is relayed, so a resent chunk is neither counted nor forwarded twice.
                    if (transfer.Chunks.Add(offset / MapTransferRules.ChunkBytes))
                        Deliver(transfer.To, "Chunk", dimension, q => { q.Write(id); q.Write(offset); q.Write(bytes); });
                }
                else if (kind == "DirectPins")
                {
                    var json = p.ReadString(); if (json.Length > 262144) { Cancel(transfer, Lang.L("Список меток слишком большой.")); return; }
                    MapTransferRules.Pins(JsonConvert.DeserializeObject<List<SharedPin>>(json));
                    // Pins are relayed only once per transfer.
                    if (!transfer.Pins)
                    {
                        transfer.Pins = true;
                        Deliver(transfer.To, "Pins", dimension, q => { q.Write(id); q.Write(json); });
                    }
                }
                else if (kind == "DirectEnd") transfer.Ended = true;
                else return;
                // Ceiling division. With 10000 bytes and 4096 bytes per chunk, (10000 + 4095) /
                // 4096 = 3 chunks.
                var expectedChunks = (MapTransferRules.ByteCount(dimension) + MapTransferRules.ChunkBytes - 1) / MapTransferRules.ChunkBytes;
                // Chunks, pins and End can arrive in any order. Completion needs all three, and
                // then the server notifies both sides and forgets the offer.
                if (transfer.Ended && transfer.Pins && transfer.Chunks.Count == expectedChunks)
                {
                    Deliver(transfer.To, "End", dimension, q => q.Write(id));
                    Notice(transfer.From, dimension, id, Lang.L("Карта отправлена выбранному игроку."));
                    offers.Remove(id);
                }
            }
        }
        /// <summary>
        /// Compares squared distances. With a range of 20 and a slack of 3, the limit is 23² = 529.
        /// </summary>
        static bool Near(ZDO a, ZDO b, float slack)
        {
            var limit = Settings.Get<float>("Map", "TransferRange") + slack;
            return (a.GetPosition() - b.GetPosition()).sqrMagnitude <= limit * limit;
        }
        static void ClientReceive(string kind, int dimension, ZPackage p, bool header = false)
        {
            if (header)
            {
                // Looped-back packets still hold their header, so the position is rewound and
                // world, dimension and actor are read and discarded.
                p.SetPos(0); p.ReadString(); p.ReadLong(); p.ReadInt(); p.ReadZDOID();
            }
            var map = Minimap.instance;
            // Both maps must have the same texture size, because bit indexes map directly onto fog
            // cells.
            if (!map || !map.m_hasGenerated || map.m_textureSize != dimension) return;
            var id = p.ReadString(); if (!MapTransferRules.Token(id)) return;
            if (kind == "DirectInvitation")
            {
                var name = p.ReadString(); var playerID = p.ReadLong();
                if (name.Length > 80 || playerID == 0) return;
                var offer = new MapOffer { Id = id, Name = name, PlayerID = playerID, Dimension = dimension, Expires = Time.unscaledTime + 30f };
                Plugin.Log.LogInfo("Map exchange: invitation " + id + " from " + name + " received");
                // Only one transfer may be active on each client. An extra invitation is declined
                // at once.
                if (invitation != null || deferred != null || receipt != null || awaiting != null)
                {
                    Plugin.Log.LogInfo("Map exchange: invitation declined, another transfer is active");
                    var p2 = Packet("Reply", dimension); p2.Write(id); p2.Write(false); Send(p2); return;
                }
                if (Busy()) { deferred = offer; Util.Message(name + Lang.L(" предлагает карту — закройте меню, чтобы ответить.")); return; }
                Show(offer);
            }
            else if (kind == "DirectNotice")
            {
                var message = p.ReadString(); if (message.Length > 256) return;
                // One notice may match several roles. Each matching role is cleared independently.
                if (id == sent) { sent = null; outgoing.Clear(); Util.Message(message); }
                if (id == invitation?.Id) { CloseDialog(); Util.Message(message); }
                if (id == deferred?.Id) deferred = null;
                if (id == awaiting || id == receipt?.Id) { awaiting = null; receipt = null; Util.Message(message); }
            }
            else if (kind == "DirectAccepted")
            {
                // Extends the sender's wait to 65 seconds, covering the server's 60-second upload
                // window, and builds the upload queue.
                if (id == sent) { sentUntil = Time.unscaledTime + 65f; QueueData(id, map); }
            }
            else if (kind == "DirectStart")
            {
                // playerID is read before the id check, keeping the package read order fixed.
                var playerID = p.ReadLong(); if (id != awaiting) return;
                receipt = new MapReceipt(id, dimension, playerID, true); awaiting = null; receiveUntil = Time.unscaledTime + 65f;
            }
            else if (receipt?.Id == id)
            {
                if (kind == "DirectChunk") receipt.Add(p.ReadInt(), p.ReadByteArray());
                else if (kind == "DirectPins")
                {
                    var json = p.ReadString(); if (json.Length > 262144) return;
                    receipt.SetPins(JsonConvert.DeserializeObject<List<SharedPin>>(json));
                }
                else if (kind == "DirectEnd") receipt.Sealed = true;
            }
        }
        /// <summary>
        /// Packs explored cells one bit each: cell i goes to byte i/8, bit i%8, so cell 13 sets bit
        /// 5 (value 32) of byte 1. The array is split into ChunkBytes pieces, with a shorter last
        /// piece, and queued before the pin packet and End. Clearing the queue first discards any
        /// earlier upload.
        /// </summary>
        static void QueueData(string id, Minimap map)
        {
            outgoing.Clear(); var bits = new byte[MapTransferRules.ByteCount(map.m_textureSize)];
            var received = Settings.Get<bool>("Map", "IncludeReceivedData");
            for (var i = 0; i < map.m_explored.Length; i++)
                if (map.m_explored[i] || received && map.m_exploredOthers[i]) bits[i / 8] |= (byte)(1 << (i % 8));
            for (var offset = 0; offset < bits.Length; offset += MapTransferRules.ChunkBytes)
            {
                var part = new byte[Math.Min(MapTransferRules.ChunkBytes, bits.Length - offset)];
                Array.Copy(bits, offset, part, 0, part.Length);
                var p = Packet("Chunk", map.m_textureSize); p.Write(id); p.Write(offset); p.Write(part); outgoing.Enqueue(p);
            }
            // Takes at most 1000 saved pins: only own pins (owner 0), unless received data is
            // included. The list is empty when pin sharing is off.
            var pins = Settings.Get<bool>("Map", "SharePins")
                ? map.m_pins.Where(pin => pin.m_save && (received || pin.m_ownerID == 0)).Take(1000)
                .Select(pin => new SharedPin { Name = pin.m_name, Type = (int)pin.m_type, X = pin.m_pos.x, Y = pin.m_pos.y, Z = pin.m_pos.z, Checked = pin.m_checked }).ToList()
                : new List<SharedPin>();
            MapTransferRules.Pins(pins);
            var pinPacket = Packet("Pins", map.m_textureSize); pinPacket.Write(id); pinPacket.Write(JsonConvert.SerializeObject(pins)); outgoing.Enqueue(pinPacket);
            var end = Packet("End", map.m_textureSize); end.Write(id); outgoing.Enqueue(end);
        }

        /// <summary>
        /// Merges the finished receipt in slices through receipt.Import, so a large map is spread
        /// over several frames. A cell index becomes x = index % Dimension, y = index / Dimension,
        /// so with 2048 index 4100 is (4, 2).
        /// </summary>
        static void ImportStep()
        {
            var map = Minimap.instance;
            if (!map || map.m_textureSize != receipt.Dimension) { receipt = null; return; }
            var total = receipt.Dimension * receipt.Dimension;
            receipt.Import(index => { if (map.ExploreOthers(index % receipt.Dimension, index / receipt.Dimension)) receipt.FogChanged = true; }, 65536, 2048);
            // Pins are added and the fog texture is applied only once the cursor has covered all
            // Dimension² cells.
            if (receipt.Cursor < total) return;
            if (receipt.FogChanged) map.m_fogTexture.Apply();
            if (Settings.Get<bool>("Map", "SharePins"))
            {
                foreach (var pin in receipt.Pins)
                {
                    var position = new Vector3(pin.X, pin.Y, pin.Z);
                    // A pin counts as a duplicate when an existing pin has the same shown type and
                    // name within 0.5 units (0.25 squared).
                    if (!map.m_pins.Any(existing => existing.m_type == MapShare.Shown(map, pin.Type) && existing.m_name == pin.Name && (existing.m_pos - position).sqrMagnitude < 0.25f))
                        map.AddPin(position, MapShare.Shown(map, pin.Type), pin.Name, true, pin.Checked, receipt.Owner, default(Splatform.PlatformUserID));
                }
            }
            // Turns on the shared-data view so that the imported fog and pins are visible.
            if (!map.m_showSharedMapData) map.OnToggleSharedMapData();
            receipt = null; Util.Message(Lang.L("Данные карты приняты. Существующая карта и метки сохранены."));
        }
        /// <summary>
        /// Saves the cursor state for CloseDialog to restore, and closes the inventory and the
        /// large map so the dialog is not covered.
        /// </summary>
        static void Show(MapOffer offer)
        {
            var map = Minimap.instance;
            oldVisible = Cursor.visible; oldLock = Cursor.lockState;
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (map && map.m_mode == Minimap.MapMode.Large) map.SetMapMode(Minimap.MapMode.Small);
            invitation = offer; MenuInput.FreeCursor();
            Plugin.Log.LogInfo("Map exchange: invitation " + offer.Id + " shown");
        }
        static void CloseDialog()
        {
            if (invitation == null) return;
            // Records the frame on which the dialog closed.
            invitation = null; ClosedFrame = Time.frameCount;
            Cursor.visible = oldVisible; Cursor.lockState = oldLock; Ui.ClearFocus();
        }
        static void Reply(bool accepted)
        {
            if (invitation == null) return;
            var offer = invitation;
            Plugin.Log.LogInfo("Map exchange: invitation " + offer.Id + (accepted ? " accepted" : " declined"));
            // awaiting is set before the reply is sent, so the server's Start is recognised when
            // it arrives.
            if (accepted) { awaiting = offer.Id; receiveUntil = Time.unscaledTime + 65f; }
            CloseDialog();
            var p = Packet("Reply", offer.Dimension); p.Write(offer.Id); p.Write(accepted); Send(p);
        }

        /// <summary>
        /// Called from OnGUI. It draws a centred dialog with the identity matrix. Accept sends an
        /// acceptance, and the decline button or Escape sends a decline. The skin and matrix are
        /// restored even when drawing throws.
        /// </summary>
        internal static void Draw()
        {
            if (!HasDialog) return;
            var oldSkin = GUI.skin; var oldMatrix = GUI.matrix; GUI.skin = MenuSkin.Get(); GUI.matrix = Matrix4x4.identity;
            try
            {
                // The width is capped at 500 and shrinks to leave 12 pixels on each side of narrow
                // screens.
                var width = Math.Min(500, Screen.width - 24); var height = 220f;
                var rect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
                GUI.Box(rect, "", MenuSkin.Panel);
                GUILayout.BeginArea(new Rect(rect.x + 16f, rect.y + 12f, width - 32f, height - 24f));
                GUILayout.Label(Lang.L("Передача карты"), MenuSkin.Title);
                GUILayout.Label(invitation.Name + Lang.L(" предлагает передать исследованную карту") +
                    (Settings.Get<bool>("Map", "SharePins") ? Lang.L(" и метки.") : "."));
                GUILayout.Label(Lang.L("Полученные данные добавятся к вашим. Ваши области и метки сохранятся."), MenuSkin.Hint);
                GUILayout.FlexibleSpace(); GUILayout.BeginHorizontal();
                var yes = GUILayout.Button(Lang.L("Принять данные карты"), MenuSkin.Selected, GUILayout.Height(38f));
                var no = GUILayout.Button(Lang.L("Отклонить"), GUILayout.Height(38f));
                GUILayout.EndHorizontal(); GUILayout.EndArea();
                if (yes) Reply(true);
                else if (no || Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Reply(false); Event.current.Use(); }
            }
            finally { GUI.skin = oldSkin; GUI.matrix = oldMatrix; }
        }
        /// <summary>
        /// Clears all client and server state, including a pending decline that has not been sent
        /// yet. Setting the timers to zero lets the next Tick clean up and flush at once.
        /// </summary>
        internal static void Reset()
        {
            CloseDialog(); deferred = null; offers.Clear(); cooldown.Clear(); outgoing.Clear(); receipt = null; awaiting = null; sent = null;
            nextFlush = nextClean = 0f;
        }
    }

    [HarmonyLib.HarmonyPatch]
    static class MapExchangeHooks
    {
        /// <summary>
        /// Postfix that adds the hand-over prompt to player hover text. Modules.Try falls back to
        /// the vanilla text.
        /// </summary>
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetHoverText))]
        static void Hover(Player __instance, ref string __result) { var original = __result; __result = Modules.Try("SharedMap", () => MapExchange.Manual ? MapExchange.Hint(__instance, original) : original, original); }
        /// <summary>
        /// A prefix that returns false skips vanilla Interact. Returning false happens only when an
        /// offer was handled, and a failure in Modules.Try yields false, which lets vanilla run.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Interact), new[] { typeof(GameObject), typeof(bool), typeof(bool) })]
        static bool Interact(Player __instance, GameObject go, bool hold, bool alt) { return !Modules.Try("SharedMap", () => MapExchange.Manual && MapExchange.Interact(__instance, go, hold, alt), false); }
    }
}
