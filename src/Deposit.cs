/*
 * Deposits items from the local player's inventory into chests, either into the chest that is open
 * now or into several nearby chests over a number of ticks. Choose and the hotkeys read in Keys
 * lead to StoreOpen, Begin, restocking or sorting. Begin picks nearby chests holding a prefab the
 * player carries in stackable form, and Step then acquires a lease on each one. Step stores into
 * the chests it holds, nearest first, and calls Reset. While targets is non-null, further orders
 * and StoreOpen are refused through Busy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    internal static class Deposit
    {
        /// <summary>
        /// Non-null only while a nearby-chest order is in progress. Pending and Busy read it, and
        /// Reset sets it back to null.
        /// </summary>
        private static List<Container> targets;
        /// <summary>
        /// Distinct lease failure reasons gathered during one order. At most two of them are shown
        /// in the final message.
        /// </summary>
        private static readonly List<string> refused = new List<string>();
        /// <summary>
        /// Unscaled time when Begin started the order, compared with LeaseAllowance in Step.
        /// </summary>
        private static float started;

        internal static void Reset() { targets = null; refused.Clear(); }

        internal static bool Pending { get { return targets != null; } }

        /// <summary>
        /// An item qualifies when it is not equipped and is held by the backpack. It must sit below
        /// grid row 0 unless IncludeHotbar is set. It must also not be protected or listed in
        /// ExcludedPrefabs.
        /// </summary>
        internal static bool Candidate(ItemDrop.ItemData item, Backpack backpack)
        {
            return !item.m_equipped && backpack.Holds(item)
                && (item.m_gridPos.y > 0 || Settings.Get<bool>("QuickDeposit", "IncludeHotbar"))
                && !InventoryExtras.Protected(Player.m_localPlayer, item)
                && !Settings.InList(Util.Prefab(item), Settings.Get<string>("QuickDeposit", "ExcludedPrefabs"));
        }

        /// <summary>
        /// With stackable set, items whose max stack size is 1 are left out, so single-slot gear is
        /// never offered to nearby chests.
        /// </summary>
        private static ItemDrop.ItemData[] Candidates(Player p, bool stackable)
        {
            var backpack = Backpack.Of(p);
            return p.GetInventory().GetAllItems()
                .Where(i => Candidate(i, backpack) && (!stackable || i.m_shared.m_maxStackSize > 1))
                .ToArray();
        }

        /// <summary>
        /// Also true while Resources has its own transfer pending, so the two never move items at
        /// the same time.
        /// </summary>
        private static bool Busy { get { return Pending || Resources.Pending; } }

        // With matchingOnly, an item goes only into a chest that already holds the same prefab
        // with the same name.
        internal static int StoreInto(Inventory from, Inventory chest,
            IEnumerable<ItemDrop.ItemData> candidates, bool matchingOnly)
        {
            int moved = 0;
            // The candidates are copied first because moving items changes the inventory they may
            // be enumerating.
            foreach (var item in candidates.ToArray())
            {
                // An earlier move in this loop may already have emptied this stack.
                if (item.m_stack <= 0) continue;
                if (matchingOnly && !chest.GetAllItems().Any(i => Util.Prefab(i) == Util.Prefab(item)
                    && i.m_shared.m_name == item.m_shared.m_name)) continue;
                moved += ExactInventory.Move(from, item, chest, item.m_stack);
            }
            return moved;
        }

        /// <summary>Transfers into the chest that is open right now; the leased path is used
        /// for nearby chests.</summary>
        private static void StoreOpen(bool match)
        {
            var p = Player.m_localPlayer;
            var chest = InventoryGui.instance?.m_currentContainer;
            // Refuses when the player is not local or no chest is open. It also refuses when the
            // chest is not owned here, when access or the ward check fails, when the player is
            // farther away than the GUI's auto-close distance, or when another transfer is
            // running.
            if (!Util.Local(p) || !chest || !chest.IsOwner() || !chest.CheckAccess(p.GetPlayerID())
                || !Network.Ward(chest.transform.position, p.GetPlayerID())
                || Vector3.Distance(p.transform.position, chest.transform.position)
                    > InventoryGui.instance.m_autoCloseDistance || Busy)
            {
                Util.Message(Lang.L("Откройте доступный сундук и дождитесь завершения переноса."));
                return;
            }
            int moved = StoreInto(p.GetInventory(), chest.GetInventory(), Candidates(p, false), match);
            Util.Message(Lang.L("Сложено предметов: ") + moved);
        }

        internal static void Draw() { }

        /// <summary>
        /// Actions 0 to 5 are store all, store matching, deposit to nearby, restock, sort, and sort
        /// with true. Any other value does nothing.
        /// </summary>
        internal static void Choose(int action)
        {
            if (!Modules.Active("QuickDeposit") || Busy) return;
            if (action == 0) StoreOpen(false);
            else if (action == 1) StoreOpen(true);
            else if (action == 2) Begin(Player.m_localPlayer);
            else if (action == 3) InventoryExtras.Restock();
            else if (action == 4) InventoryExtras.Sort(false);
            else if (action == 5) InventoryExtras.Sort(true);
        }

        private static ItemDrop.ItemData[] Stackable(Player p) { return Candidates(p, true); }

        /// <summary>Begins the deposit order for every nearby chest carrying a stored item.
        /// It can run over several ticks, so parallel orders are refused rather than interleaved.</summary>
        internal static void Begin(Player p)
        {
            if (!Util.Local(p)) return;
            if (Busy) { Util.Message(Lang.L("Дождитесь складирования.")); return; }
            // Only stackable candidates are used, so the nearby path never deposits single items
            // such as tools.
            var stack = Stackable(p);
            if (stack.Length == 0) { Util.Message(Lang.L("Нечего складывать.")); return; }
            var prefabs = new HashSet<string>(stack.Select(Util.Prefab));
            // Chests are filtered by prefab alone. The stricter match on prefab and shared name is
            // applied later by StoreInto.
            targets = Containers.Nearby(p, Settings.Get<float>("QuickDeposit", "Range"))
                .Where(c => c.GetInventory().GetAllItems().Any(i => prefabs.Contains(Util.Prefab(i))))
                .ToList();
            refused.Clear();
            started = Time.unscaledTime;
            // Reset clears targets, so an empty search does not leave Busy stuck on.
            if (targets.Count == 0) { Reset(); Util.Message(Lang.L("Рядом нет сундуков с такими предметами.")); return; }
            // The first Step runs at once and completes the order in this call if no lease is
            // still waiting.
            Step(p);
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            if (!Util.Local(p)) { Reset(); return; }
            Keys(p);
            if (targets != null)
                Containers.Guard("Quick stack", () =>
                {
                    // Resetting before rethrowing keeps a failing step from leaving the order
                    // pending, which would block every later deposit.
                    try { Step(p); } catch { Reset(); throw; }
                });
        }

        private static void Keys(Player p)
        {
            if (!Input.anyKeyDown) return;
            // Keys must not race with an open dialog or text input.
            if (Settings.Get<DepositControls>("QuickDeposit", "ControlMode") == DepositControls.Buttons
                || SettingsUI.IsOpen || AdminBridge.AdminPanelOpen || Console.IsVisible()
                || TextInput.IsVisible() || InventoryLayers.Overlay(InventoryGui.instance)
                || GUIUtility.keyboardControl != 0) return;
            // The add-all key also works outside the inventory screen when game input is allowed.
            // The remaining keys need the inventory GUI to be visible.
            if (Util.InputAllowed() || InventoryGui.IsVisible())
            {
                var addAll = Settings.Key("QuickDeposit", "Key");
                // KeyCode.None means the key is unbound. Once Begin starts an order, the StoreOpen
                // keys below are refused this frame by Busy.
                if (addAll != KeyCode.None && Input.GetKeyDown(addAll)) Begin(p);
            }
            if (InventoryGui.IsVisible())
            {
                var storeAll = Settings.Key("QuickDeposit", "StoreAllKey");
                if (storeAll != KeyCode.None && Input.GetKeyDown(storeAll)) StoreOpen(false);
                var match = Settings.Key("QuickDeposit", "StoreMatchingKey");
                if (match != KeyCode.None && Input.GetKeyDown(match)) StoreOpen(true);
                var restock = Settings.Key("QuickDeposit", "RestockKey");
                if (restock != KeyCode.None && Input.GetKeyDown(restock)) InventoryExtras.Restock();
                var sort = Settings.Key("QuickDeposit", "SortKey");
                if (sort != KeyCode.None && Input.GetKeyDown(sort)) InventoryExtras.Sort(false);
            }
        }

        // How long to wait for pending leases before storing into the chests already held.
        private const float LeaseAllowance = 6f;

        private static void Step(Player p)
        {
            if (targets == null) return;
            int moved = 0, chests = 0;
            bool waiting = false;
            foreach (var c in targets.ToArray())
            {
                if (!c) { targets.Remove(c); continue; }
                string reason;
                // Each tick asks again for every target. Waiting keeps the chest and marks the
                // order as not ready. Failed drops the chest and records its reason.
                var state = Lease.Acquire(c, LeasePurpose.Store, ZDOID.None, out reason, true);
                if (state == LeaseState.Waiting)
                {
                    waiting = true;
                    continue;
                }
                // Any state other than Waiting or Failed keeps the chest as a target.
                if (state != LeaseState.Failed) continue;
                targets.Remove(c);
                if (reason != null && !refused.Contains(reason)) refused.Add(reason);
            }
            // If the order started at t=10 and some leases are still waiting, ticks up to t=16
            // return here to retry. After that the order goes ahead with the chests already held.
            if (waiting && Time.unscaledTime - started < LeaseAllowance) return;
            // Only chests whose lease is owned receive items, nearest first, so closer chests fill
            // before farther ones.
            foreach (var c in targets.Where(Lease.Owned)
                .OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude))
            {
                int n = StoreInto(p.GetInventory(), c.GetInventory(), Stackable(p), true);
                if (n > 0) { moved += n; chests++; }
            }
            // The chest count appears only when more than one chest received something. Chests
            // that took nothing are not counted.
            string msg = Lang.L("Сложено предметов: ") + moved
                + (chests > 1 ? Lang.L(" в ") + chests + Lang.L(" сундука(ов)") : "");
            if (refused.Count > 0) msg += Lang.L("\nНедоступно: ")
                + String.Join("; ", refused.Take(2).ToArray());
            Util.Message(msg);
            Reset();
        }
    }
    /// <summary>
    /// Keys reads only the Buttons value, which turns the hotkeys off. Hotkeys and Both both leave
    /// them on.
    /// </summary>
    internal enum DepositControls { Hotkeys, Buttons, Both }
}
