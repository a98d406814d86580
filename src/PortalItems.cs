/*
 * Applies the TeleportAnything item rules in two places: a prefix replacing the inventory portal
 * check while the module is active, and Sync, which rewrites the shared teleport bit on ObjectDB
 * items and keeps each changed bit's first value so Restore can put it back. Sync does nothing
 * when the database, its item count and the three settings match the last run. Allowed is the one
 * rule both paths use.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified {
    /// <summary>
    /// The portal check on an inventory uses the module's item rules instead of the game's.
    /// </summary>
    [HarmonyPatch(typeof(Inventory), "IsTeleportable")]
    internal static class PortalItemHooks {
        /// <summary>
        /// Returning true lets the game's check run while the module is inactive; otherwise the
        /// result is set here and false skips the game's method.
        /// </summary>
        private static bool Prefix(Inventory __instance, bool allowAllItems, ref bool __result) {
            if (!Modules.Active("TeleportAnything")) return true;
            // Every item must pass, and the world's TeleportAll key counts the same as
            // allowAllItems.
            __result = Modules.Try("TeleportAnything",
                () => __instance.GetAllItems().TrueForAll(delegate (ItemDrop.ItemData i) {
                    return PortalItems.Item(i, allowAllItems
                        || ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll));
                }), false);
            return false;
        }
    }

    /// <summary>
    /// Portal eligibility is one shared bit on every item of a prefab. The module edits
    /// the catalogue, and the original bits come back on restore.
    /// </summary>
    internal static class PortalItems {
        /// <summary>
        /// First value of every teleport bit Sync has changed, keyed by shared item data; an entry
        /// exists only while its bit is edited.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, bool> original = new Dictionary<ItemDrop.ItemData.SharedData, bool>();
        /// <summary>
        /// Null after Restore and before the first Sync, which keeps the cache check from skipping
        /// the next Sync.
        /// </summary>
        private static string applied;
        private static string syncedAllowList, syncedDeny;
        private static ObjectDB syncedDb;
        private static int syncedCount;
        private static bool syncedAllow;

        internal static void Sync() {
            ObjectDB db = ObjectDB.instance;
            if (!db || db.m_items == null) return;
            bool all = Settings.Get<bool>("TeleportAnything", "AllowRestrictedItems");
            string allow = Settings.Get<string>("TeleportAnything", "ItemAllowList");
            string deny = Settings.Get<string>("TeleportAnything", "ItemDenyList");
            if (db == syncedDb && db.m_items.Count == syncedCount && all == syncedAllow
                && allow == syncedAllowList && deny == syncedDeny && applied != null) return;
            syncedDb = db;
            syncedCount = db.m_items.Count;
            syncedAllow = all;
            syncedAllowList = allow;
            syncedDeny = deny;
            applied = "synced";
            foreach (GameObject prefab in db.m_items) {
                ItemDrop.ItemData.SharedData shared = prefab
                    ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                if (shared == null) continue;
                // Items with tool tier 1000 or more are never allowed while the module is enabled.
                bool original, exceptional = shared.m_toolTier >= 1000;
                // An already edited item is judged from its stored bit, not from Sync's own
                // earlier edit.
                if (!PortalItems.original.TryGetValue(shared, out original)) original = shared.m_teleportable;
                bool allowed = Allowed(prefab.name, original, exceptional,
                    false, true, all, allow, deny);
                // When the rules agree with the game, any earlier edit is undone and its entry
                // dropped.
                if (allowed == original) {
                    if (PortalItems.original.Remove(shared)) shared.m_teleportable = original;
                }
                else {
                    // Only the first original bit is kept, so a later edit cannot overwrite it.
                    if (!PortalItems.original.ContainsKey(shared)) PortalItems.original[shared] = original;
                    shared.m_teleportable = allowed;
                }
            }
        }

        /// <summary>
        /// Puts back every stored bit; clearing applied makes the next Sync run in full.
        /// </summary>
        internal static void Restore() {
            foreach (KeyValuePair<ItemDrop.ItemData.SharedData, bool> o in original) {
                o.Key.m_teleportable = o.Value;
            }
            original.Clear();
            applied = null;
        }

        /// <summary>The game's own rule with the module's exceptions swapped in.</summary>
        internal static bool Allowed(string prefab, bool native, bool exceptional, bool allowAll,
                bool enabled, bool allowRestricted, string allow, string deny) {
            // Module disabled: the game's rule, still refusing exceptional items.
            if (!enabled) return !exceptional && (allowAll || native);
            // The deny list and the exceptional test win over every allow path.
            if (exceptional || Settings.InList(prefab, deny)) return false;
            // With native false and allowRestricted true, an empty allow list admits every item,
            // while an allow list without this prefab refuses it.
            return allowAll || native
                || allowRestricted && (string.IsNullOrWhiteSpace(allow) || Settings.InList(prefab, allow));
        }

        /// <summary>
        /// Reads m_teleportable, which Sync may already have changed for this prefab.
        /// </summary>
        internal static bool Item(ItemDrop.ItemData i, bool all) {
            return Allowed(Util.Prefab(i), i.m_shared.m_teleportable,
                i.m_shared.m_toolTier >= 1000, all, Modules.Active("TeleportAnything"),
                Settings.Get<bool>("TeleportAnything", "AllowRestrictedItems"),
                Settings.Get<string>("TeleportAnything", "ItemAllowList"),
                Settings.Get<string>("TeleportAnything", "ItemDenyList"));
        }
    }
}
