/*
 * Moves items between Valheim inventories while keeping each item's exact identity, meaning its
 * prefab, quality, variant, world level, custom data, crafter and cheat flag. Add plans where
 * incoming stacks go, first topping up matching stacks and then using empty grid cells, and it can
 * run as a dry run or apply the plan. Move clamps the amount to what Capacity reports, splits it
 * into stack-sized pieces, dry-runs Add, removes the amount from the source and then applies Add.
 * Withdraw takes matching units out of an inventory, and ByName builds the predicates it uses.
 * Save and Load turn an inventory into base64 text and back through ZPackage.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.Scripting;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;

namespace ValheimUnified
{
    static class ExactInventory
    {
        /// <summary>
        /// Custom data matches only when both dictionaries have the same count and every key in a
        /// exists in b with an equal value, so the key order does not matter.
        /// </summary>
        internal static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b) =>
            Util.Prefab(a) == Util.Prefab(b) && a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality && a.m_variant == b.m_variant &&
            a.m_worldLevel == b.m_worldLevel && a.m_customData.Count == b.m_customData.Count &&
            a.m_customData.All(k => b.m_customData.TryGetValue(k.Key, out string v) && v == k.Value) &&
            a.m_crafterID == b.m_crafterID && a.m_crafterName == b.m_crafterName && a.m_cheated == b.m_cheated;
        internal static string Save(Inventory inv) { var p = new ZPackage(); inv.Save(p); return Convert.ToBase64String(p.GetArray()); }
        /// <summary>
        /// Length is checked before decoding so oversized text is rejected without being parsed;
        /// the data is loaded into a new 64 by 64 inventory.
        /// </summary>
        internal static Inventory Load(string data) { if (data.Length > 262144) throw new ArgumentException("Item payload too large"); Inventory i = new Inventory("VU transfer", null, 64, 64); i.Load(new ZPackage(Convert.FromBase64String(data))); return i; }
        /// <summary>
        /// All or nothing: a non-positive or over-limit input stack, or no free cell, returns false
        /// before anything is changed. plan holds the projected stack sizes, and fresh holds the
        /// new copies for empty cells.
        /// </summary>
        internal static bool Add(Inventory inventory, IEnumerable<ItemDrop.ItemData> inputs, bool apply = true)
        {
            List<ItemDrop.ItemData> existing = inventory.GetAllItems();
            Dictionary<ItemDrop.ItemData, int> plan = existing.ToDictionary(i => i, i => i.m_stack);
            List<ItemDrop.ItemData> fresh = new List<ItemDrop.ItemData>();
            System.Collections.Generic.HashSet<Vector2i> used = new System.Collections.Generic.HashSet<Vector2i>(existing.Select(i => i.m_gridPos));
            foreach (ItemDrop.ItemData item in inputs)
            {
                if (item.m_stack <= 0 || item.m_stack > Stacks.Limit(inventory, item)) return false;
                int left = item.m_stack;
                // Fresh copies are included so later inputs can top up stacks created earlier in
                // the same call.
                foreach (ItemDrop.ItemData target in existing.Concat(fresh))
                {
                    if (target.m_equipped || !Same(target, item)) continue;
                    // With a limit of 50, a planned size of 45 and 12 left, room is 5, which
                    // leaves 7 for further targets or a new cell.
                    int room = Math.Min(left, Math.Max(0, Stacks.Limit(inventory, target) - plan[target]));
                    plan[target] += room; left -= room; if (left == 0) break;
                }
                if (left != 0)
                {
                    Vector2i pos = new Vector2i(-1, -1);
                    // Scans rows top to bottom, left to right, and takes the first free cell; x of
                    // -1 means none was found.
                    for (int y = 0; y < inventory.GetHeight() && pos.x < 0; ++y) for (int x = 0; x < inventory.GetWidth(); ++x) { var p = new Vector2i(x, y); if (!used.Contains(p)) { pos = p; break; } }
                    if (pos.x < 0) return false;
                    // The copy carries only the remainder and is never equipped.
                    ItemDrop.ItemData copy = item.Clone(); copy.m_equipped = false; copy.m_stack = left; copy.m_gridPos = pos;
                    fresh.Add(copy); plan[copy] = left; used.Add(pos);
                }
            }
            // With apply false the caller gets feasibility only; no stack or list is touched.
            if (!apply) return true;
            foreach (KeyValuePair<ItemDrop.ItemData, int> pair in plan) pair.Key.m_stack = pair.Value;
            foreach (ItemDrop.ItemData item in fresh) inventory.m_inventory.Add(item);
            inventory.Changed(false, false);
            return true;
        }
        /// <summary>
        /// Sums the top-up room in matching unequipped stacks and a full limit for each empty cell,
        /// using the item's own limit. With a limit of 20, one matching stack of 15 and 3 empty
        /// cells: 5 + 60 = 65. The long sum is clamped to int.MaxValue.
        /// </summary>
        internal static int Capacity(Inventory inventory, ItemDrop.ItemData item)
        {
            int limit = Stacks.Limit(inventory, item); long free = 0;
            List<ItemDrop.ItemData> existing = inventory.GetAllItems();
            foreach (ItemDrop.ItemData target in existing)
                if (!target.m_equipped && Same(target, item)) free += Math.Max(0, limit - target.m_stack);
            System.Collections.Generic.HashSet<Vector2i> used = new System.Collections.Generic.HashSet<Vector2i>(existing.Select(i => i.m_gridPos));
            for (int y = 0; y < inventory.GetHeight(); ++y) for (int x = 0; x < inventory.GetWidth(); ++x)
                if (!used.Contains(new Vector2i(x, y))) free += limit;
            return (int)Math.Min(int.MaxValue, free);
        }
        internal static int Move(Inventory from, ItemDrop.ItemData item, Inventory to, int count)
        {
            count = Math.Min(Math.Min(count, item.m_stack), Capacity(to, item));
            if (count <= 0) return 0;
            ItemDrop.ItemData wanted = item.Clone(); wanted.m_equipped = false;
            int planned = count; List<ItemDrop.ItemData> pieces = new List<ItemDrop.ItemData>();
            int limit = Stacks.Limit(to, item);
            // Pieces never exceed the target's limit; 45 with a limit of 20 gives 20, 20, 5.
            while (planned > 0) { ItemDrop.ItemData piece = wanted.Clone(); piece.m_stack = Math.Min(limit, planned); pieces.Add(piece); planned -= piece.m_stack; }
            // The dry run comes first so the source loses nothing unless the pieces fit; the real
            // Add runs only after RemoveItem succeeds.
            if (!Add(to, pieces, false) || !from.RemoveItem(item, count)) return 0;
            Add(to, pieces, true);
            return count;
        }
        /// <summary>
        /// Takes from unequipped, positive, matching stacks in inventory order until the amount is
        /// met, so a partial amount can be returned. When taken is given, it receives clones
        /// holding each taken count.
        /// </summary>
        internal static int Withdraw(Inventory inventory, Func<ItemDrop.ItemData, bool> match,
                                     int amount, List<ItemDrop.ItemData> taken = null)
        {
            if (amount <= 0) return 0;
            int left = amount;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (left == 0) break;
                if (item.m_equipped || item.m_stack <= 0 || !match(item)) continue;
                int take = Math.Min(left, item.m_stack);
                if (taken != null)
                {
                    ItemDrop.ItemData piece = item.Clone();
                    piece.m_stack = take;
                    taken.Add(piece);
                }
                item.m_stack -= take;
                left -= take;
            }
            // Nothing matched, so the inventory is left unchanged and Changed is not called.
            if (left == amount) return 0;
            // Stacks drained to zero are removed from the list.
            inventory.m_inventory.RemoveAll(i => i.m_stack <= 0);
            inventory.Changed(false, false);
            return amount - left;
        }
        /// <summary>
        /// A negative quality accepts any quality; with worldLevel set, the item's world level must
        /// be at least Game.m_worldLevel.
        /// </summary>
        internal static Func<ItemDrop.ItemData, bool> ByName(string name, int quality, bool worldLevel)
        {
            return i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)
                && (!worldLevel || i.m_worldLevel >= Game.m_worldLevel);
        }
    }
}
