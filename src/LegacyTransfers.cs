/*
 * Settles transfer records kept in the local player's custom data. Each record is compared with
 * its container's ledger entry, items that never reached their destination are given back, and
 * settled records are removed. Tick runs at most every 5 seconds and skips records whose container
 * ZDO has not synced yet. Refund decides how many items to return, and the item data comes from
 * the record's or the ledger's serialized inventory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
namespace ValheimUnified;

// Settles transfer records left by older versions and returns undelivered
// items to the player.
sealed class TransferRecord
{
    /// <summary>
    /// Direction, State and Data are compared as the strings "Push", "Pull", "Done", "Reserved" and
    /// "Received", and Data holds a serialized inventory.
    /// </summary>
    public string Id, Direction, Data, State, Prefab, Reason;
    public int Count, Quality, Used;
    public long Peer, ContainerUser, PlayerID;
    public uint ContainerId;
}

sealed class ConsumerTicket
{
    public string Id, Item, Role, State, Data, Reason;
    public long MachineUser, ContainerUser, Sequence;
    public uint MachineId, ContainerId;
    public int Count = 1;
}

static class LegacyTransfers
{
    internal const string ClientKey = "VU.ClientTransfers";
    internal const string LedgerKey = "VU.Transactions";
    internal const string ConsumerTicketKey = "VU.ConsumerTicket";
    internal const string ConsumerLedgerKey = "VU.ConsumerLedger";
    static float next;

    internal static void Reset() => next = 0f;

    // Decides how much of a remembered transfer must be (re)delivered to the
    // player. ledger == null means the container's ledger entry is gone.
    internal static int Refund(TransferRecord mine, TransferRecord ledger, out bool settled)
    {
        // Every path that reaches a return leaves settled true.
        settled = true;
        if (mine == null) return 0;
        // Push refunds its whole count unless either side marked it Done.
        if (mine.Direction == "Push")
        {
            if (mine.State == "Done" || (ledger != null && ledger.State == "Done")) return 0;
            return mine.Count;
        }
        // Other directions refund only while the ledger still shows a reservation.
        if (ledger == null || ledger.State != "Reserved") return 0;
        if (mine.Direction == "Pull") return mine.State == "Received" ? 0 : ledger.Count;
        // Whatever is still reserved beyond the used part goes back.
        return Math.Max(0, ledger.Count - Math.Max(0, Math.Min(ledger.Count, mine.Used)));
    }

    internal static void Tick()
    {
        var player = Player.m_localPlayer;
        // The throttle is set before parsing, so even a tick with nothing to do waits 5 seconds.
        if (!Util.Local(player) || ZDOMan.instance == null || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 5f;
        if (!player.m_customData.TryGetValue(ClientKey, out string data) || string.IsNullOrEmpty(data)) return;
        var local = JsonConvert.DeserializeObject<Dictionary<string, TransferRecord>>(data) ?? new Dictionary<string, TransferRecord>();
        bool changed = false;
        foreach (var pair in local.ToArray())
        {
            var record = pair.Value;
            if (record == null) { local.Remove(pair.Key); changed = true; continue; }
            var container = ZDOMan.instance.GetZDO(new ZDOID(record.ContainerUser, record.ContainerId));
            TransferRecord old = null;
            // The container's ledger is parsed again for each record, and a missing entry leaves
            // old null.
            if (container != null && container.GetString(LedgerKey, "").Length > 0)
                JsonConvert.DeserializeObject<Dictionary<string, TransferRecord>>(container.GetString(LedgerKey, ""))?.TryGetValue(record.Id, out old);
            // The record is kept until its container ZDO is known locally.
            if (container == null) continue; // Synchronization has not arrived yet.
            int lost = Refund(record, old, out bool settled);
            // Push refunds from the record's own item data, and other directions from the
            // ledger's.
            string source = record.Direction == "Push" ? record.Data : old != null ? old.Data : null;
            if (lost > 0 && !string.IsNullOrEmpty(source))
            {
                // Example: lost 5 over stacks of 3 and 4 clones stacks of 3 and 2.
                var all = ExactInventory.Load(source).GetAllItems();
                int remaining = lost;
                var gift = new List<ItemDrop.ItemData>();
                // A move must never grant more than it removed.
                foreach (var item in all) { if (remaining == 0) break; var move = item.Clone(); move.m_stack = Math.Min(remaining, move.m_stack); remaining -= move.m_stack; gift.Add(move); }
                // Items that do not fit the inventory are dropped just in front of the player.
                foreach (var item in gift)
                    if (!ExactInventory.Add(player.GetInventory(), new[] { item }, true))
                        ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward, Quaternion.identity);
                Plugin.Log.LogWarning("Legacy transfer " + record.Id + " settled: " + lost + " x " + record.Prefab + " returned to the player.");
                Util.Message(Lang.L("Возвращены предметы незавершённого переноса старой версии: ") + record.Prefab + " × " + lost);
            }
            // Settled records are removed even when there was no item data to return.
            if (settled) { local.Remove(pair.Key); changed = true; }
        }
        if (changed)
        {
            // The key is removed once no records remain, so later ticks stop early.
            if (local.Count == 0) player.m_customData.Remove(ClientKey);
            else player.m_customData[ClientKey] = JsonConvert.SerializeObject(local);
        }
    }

}
