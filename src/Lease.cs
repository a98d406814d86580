/*
 * Moves a container's ZDO ownership to a requesting peer through an Ask, Grant and Deny exchange
 * over "VU_Lease" packets. Callers poll Acquire each frame. It returns Ready once this peer owns
 * the ZDO, Waiting while an Ask is outstanding and resent on an interval, and Failed on a final
 * denial or after 5 seconds. On the owning peer, Receive runs Check against the request,
 * force-sends the ZDO, hands ownership to the sender and replies Grant. The new owner then holds
 * the chest for a few seconds so it is not granted away again at once. Tick prunes old asks and
 * expired holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
namespace ValheimUnified;

// Ownership of a container is an explicit lease. The apparent owner may have
// left ZDO range, therefore denial and timeout are distinct states.
static class Lease
{
    sealed class Ask
    {
        /// <summary>
        /// Peer the last Ask went to. Replies from any other peer are ignored.
        /// </summary>
        internal long Target;
        /// <summary>
        /// Started drives the overall timeout, Sent the resend interval, and FailedAt the age of a
        /// final denial.
        /// </summary>
        internal float Started, Sent, FailedAt;
        internal bool Granted;
        internal string Failure;
    }
    /// <summary>
    /// Outstanding requests on this peer, keyed by container ZDO id.
    /// </summary>
    static readonly Dictionary<ZDOID, Ask> asks = new Dictionary<ZDOID, Ask>();
    /// <summary>
    /// Expiry times, in unscaled seconds, during which this peer refuses to hand the chest on.
    /// </summary>
    static readonly Dictionary<ZDOID, float> holds = new Dictionary<ZDOID, float>();
    /// <summary>
    /// Timeout counts from the first Ask, and resends do not extend it.
    /// </summary>
    internal const float Timeout = 5f, Resend = 1f, HoldSeconds = 3f;

    internal static void Reset() { asks.Clear(); holds.Clear(); }

    internal static void Tick()
    {
        // Asks older than 10 seconds are dropped even if no caller polls Acquire again.
        foreach (var id in asks.Where(x => Time.unscaledTime - x.Value.Started > 10f).Select(x => x.Key).ToArray()) asks.Remove(id);
        // Grants are never held indefinitely if the requesting client disappears.
        foreach (var id in holds.Where(x => Time.unscaledTime > x.Value).Select(x => x.Key).ToArray()) holds.Remove(id);
    }

    internal static bool Holding(ZDOID id) => holds.TryGetValue(id, out float until) && Time.unscaledTime < until;

    internal static bool Owned(Container c) => Containers.Zdo(c) != null && c.m_nview.IsOwner();

    // Non-blocking. Player actions hold their chest for three seconds after the
    // lease arrives, allowing the caller to open or transfer in that frame.
    internal static LeaseState Acquire(Container c, LeasePurpose purpose, ZDOID device, out string reason, bool hold = true)
    {
        reason = null;
        var zdo = Containers.Zdo(c);
        if (zdo == null) { reason = Lang.L("Сундук выгружен."); return LeaseState.Failed; }
        var id = zdo.m_uid;
        // An ownerless ZDO is claimed directly without asking anyone.
        if (!c.m_nview.IsOwner() && zdo.GetOwner() == 0) c.m_nview.ClaimOwnership();
        if (c.m_nview.IsOwner())
        {
            asks.Remove(id);
            if (hold) holds[id] = Time.unscaledTime + HoldSeconds;
            // Now that this peer owns the ZDO, the container reloads its contents from it.
            c.Load();
            return LeaseState.Ready;
        }
        // A final failure older than 2 seconds is replaced by a fresh ask, so a new attempt starts
        // clean. A newer failure is reported once and then removed below.
        if (!asks.TryGetValue(id, out Ask ask) || (ask.Failure != null && Time.unscaledTime - ask.FailedAt > 2f))
        { ask = new Ask { Started = Time.unscaledTime, Sent = -100f }; asks[id] = ask; }
        if (ask.Failure != null) { reason = ask.Failure; asks.Remove(id); return LeaseState.Failed; }
        // Example: an ask started at 10.0 fails at any poll after 15.0, however many resends went
        // out.
        if (Time.unscaledTime - ask.Started > Timeout)
        {
            asks.Remove(id);
            reason = Lang.L("Владелец сундука не ответил."); return LeaseState.Failed;
        }
        long target = zdo.GetOwner();
        // A send happens when the ZDO owner changed or the interval elapsed. The interval is 1
        // second, or 2 seconds after a Grant whose ownership change has not arrived yet. Sent
        // starts at -100, so the first poll always sends.
        if (ask.Target != target || Time.unscaledTime - ask.Sent >= (ask.Granted ? 2f : Resend))
        {
            ask.Target = target;
            ask.Sent = Time.unscaledTime;
            ask.Granted = false;
            var local = Player.m_localPlayer;
            var p = new ZPackage();
            p.Write("Ask");
            p.Write(id);
            // Feed requests may carry ZDOID.None here, because Check validates the device rather
            // than the actor for them.
            p.Write(local ? local.GetZDOID() : ZDOID.None);
            p.Write((int)purpose);
            p.Write(device);
            Network.Send(target, "VU_Lease", p);
        }
        return LeaseState.Waiting;
    }

    internal static void Forget(Container c)
    {
        var zdo = Containers.Zdo(c);
        if (zdo != null) asks.Remove(zdo.m_uid);
    }

    /// <summary>
    /// Reply layout is command, container id, reason (empty if none), then the final flag.
    /// </summary>
    static void Reply(long peer, ZDOID id, string command, string reason, bool final)
    {
        var p = new ZPackage();
        p.Write(command);
        p.Write(id);
        p.Write(reason ?? "");
        p.Write(final);
        Network.Send(peer, "VU_Lease", p);
    }

    internal static void Receive(long sender, ZPackage packet)
    {
        string command = packet.ReadString();
        ZDOID id = packet.ReadZDOID();
        if (command == "Grant" || command == "Deny")
        {
            string reason = packet.ReadString();
            bool isFinal = packet.ReadBool();
            if (!asks.TryGetValue(id, out Ask ask) || ask.Target != sender) return;
            // A non-final denial sets Sent so the next resend comes 0.3 seconds later: with Resend
            // at 1, Sent becomes now minus 0.7.
            if (command == "Grant") ask.Granted = true;
            else if (isFinal) { ask.Failure = reason.Length > 0 && reason.Length < 200 ? reason : Lang.L("Сундук недоступен."); ask.FailedAt = Time.unscaledTime; }
            else ask.Sent = Time.unscaledTime - Resend + 0.3f; // recheck shortly
            return;
        }
        if (command != "Ask") return;
        ZDOID actor = packet.ReadZDOID();
        int purposeNumber = packet.ReadInt();
        ZDOID device = packet.ReadZDOID();
        // The purpose is bounded by Feed, the last LeasePurpose value.
        if (purposeNumber < 0 || purposeNumber > (int)LeasePurpose.Feed) return;
        var c = Containers.Find(id);
        // Not found or no longer owned here: a non-final denial, so the asker keeps polling and
        // re-targets when the owner changes.
        if (!c || !c.m_nview.IsOwner()) { Reply(sender, id, "Deny", "", false); return; }
        string denial = Check(sender, c, (LeasePurpose)purposeNumber, actor, device, out bool final);
        if (denial != null) { Reply(sender, id, "Deny", denial, final); return; }
        // Fresh contents to the requester before handing over the document.
        holds.Remove(id);
        ZDOMan.instance.ForceSendZDO(sender, id);
        // After this, the requester sees itself as owner through ZDO sync, and its Acquire returns
        // Ready.
        c.m_nview.GetZDO().SetOwner(sender);
        Reply(sender, id, "Grant", "", true);
    }

    // Revalidated by the current owner before the lease is granted.
    static string Check(long sender, Container c, LeasePurpose purpose, ZDOID actor, ZDOID device, out bool final)
    {
        // Transient conditions return non-final denials so the requester retries until Timeout.
        // Everything else is final.
        final = true;
        if (!Settings.Global) { final = false; return Lang.L("Настройки сервера ещё не получены."); }
        if (!Containers.Ordinary(c)) return Lang.L("Это не обычный сундук.");
        // The owning peer's own request is not blocked by the chest being in use. A wagon in use
        // blocks everyone.
        if ((c.IsInUse() && sender != ZNet.GetUID()) || (c.m_wagon && c.m_wagon.InUse())) return Lang.L("Сундук открыт другим игроком.");
        if (Holding(c.m_nview.GetZDO().m_uid)) { final = false; return Lang.L("Сундук сейчас используется."); }
        if (purpose == LeasePurpose.Feed)
        {
            if (!Modules.Active("NearbyResources")) return Lang.L("Подача из сундуков выключена.");
            var deviceZdo = ZDOMan.instance.GetZDO(device);
            // Feed is authorised by a device ZDO owned by the sender, not by a player.
            if (deviceZdo == null || deviceZdo.GetOwner() != sender) { final = false; return Lang.L("Устройство ещё не синхронизировано."); }
            if (!ChestAccess.ConsumerAllowed(c)) return Lang.L("Режим сундука не разрешает объектам брать предметы.");
            // One unit of tolerance is added to the configured consumer range.
            if (Vector3.Distance(deviceZdo.GetPosition(), c.transform.position) > Settings.Get<float>("NearbyResources", "ConsumerRange") + 1f)
                return Lang.L("Сундук вне радиуса устройства.");
            return null;
        }
        if (!Network.Actor(sender, actor, out ZDO actorZdo, out long player))
        { final = false; return Lang.L("Персонаж ещё не синхронизирован."); }
        if (!c.CheckAccess(player)) return Lang.L("Приватный сундук другого игрока.");
        if (!Network.Ward(c.transform.position, player)) return Lang.L("Доступ запрещён оберегом.");
        if (purpose == LeasePurpose.Use)
        {
            if (!Modules.Active("NearbyResources")) return Lang.L("Ресурсы из сундуков выключены.");
            if (!ChestAccess.PlayerAllowed(c, player)) return Lang.L("Режим сундука запрещает этому игроку брать предметы.");
            // Player resource use allows a 2-unit margin over the access radius.
            if (!Containers.ResourceAllowed(actorZdo.GetPosition(), c, 2f)) return Lang.L("Сундук вне радиуса доступа.");
            return null;
        }
        // Any purpose other than Use or Feed is treated as a store request.
        if (!Modules.Active("QuickDeposit")) return Lang.L("Складирование выключено.");
        if (!Containers.DepositRange(actorZdo.GetPosition(), c, Settings.Get<float>("QuickDeposit", "Range") + 2f))
            return Lang.L("Сундук вне радиуса складирования.");
        return null;
    }
}

internal enum LeaseState { Ready, Waiting, Failed }
/// <summary>
/// Feed must stay last, because Receive bounds incoming purpose numbers by it.
/// </summary>
internal enum LeasePurpose { Use, Store, Feed }
