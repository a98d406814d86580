/*
 * Extends a qualifying pickaxe hit on an ore rock to the rock's other parts. Prefixes on the rock
 * hit RPCs check the hit with Allowed; if it qualifies, Enqueue queues one heavy hit per part plus
 * a final action that releases the rock's instance ID. Tick runs at most four queued actions per
 * call and sets Running meanwhile, so the hits they cause are not extended again. Reset empties
 * the queue and the pending set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    internal static class Mining
    {
        private static readonly Queue<Action> queue = new Queue<Action>();
        /// <summary>
        /// Instance IDs of rocks with queued work; another qualifying hit on such a rock queues
        /// nothing.
        /// </summary>
        private static readonly HashSet<int> pending = new HashSet<int>();
        [ThreadStatic] internal static bool Running;
        internal static long Breaking;
        internal static void Reset() { queue.Clear(); pending.Clear(); Running = false; }
        internal static void Tick()
        {
            for (int i = 0; i < 4 && queue.Count > 0; i++)
            {
                Action action = queue.Dequeue(); Running = true;
                // finally clears Running even when an action throws, so later player hits can
                // still be extended.
                try { action(); } finally { Running = false; }
            }
        }
        internal static bool IsOre(Component mine)
        {
            string name = Utils.GetPrefabName(mine.gameObject);
            // Exclusion wins over the ore list. Drop detection applies only when neither list
            // names the prefab and DetectOreDrops is on; it matches a drop whose prefab name
            // contains any token, ignoring case, and an empty token list matches nothing.
            if (Settings.InList(name, Settings.Get<string>("VeinMining", "ExcludedPrefabs"))) return false;
            if (Settings.InList(name, Settings.Get<string>("VeinMining","OrePrefabs"))) return true;
            if (!Settings.Get<bool>("VeinMining","DetectOreDrops")) return false;
            DropTable drops = mine is MineRock rock ? rock.m_dropItems : (mine as MineRock5)?.m_dropItems;
            string[] tokens = Settings.Get<string>("VeinMining","OreDropTokens").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
            return drops != null && drops.m_drops.Any(d => d.m_item && tokens.Any(t => Utils.GetPrefabName(d.m_item).IndexOf(t, StringComparison.OrdinalIgnoreCase) >= 0));
        }
        internal static bool Allowed(Component mine, HitData hit, int tier, long sender)
        {
            Player player = hit.GetAttacker() as Player;
            // The sender must own the attacking player's ZDO, and the hit must deal pickaxe damage
            // at or above the rock's tool tier; the player must then be within 20 units of the hit
            // point or of the rock.
            if (Running || !player || !player.m_nview || !player.m_nview.IsValid() || player.m_nview.GetZDO().GetOwner() != sender || hit.m_damage.m_pickaxe <= 0 || hit.m_toolTier < tier) return false;
            Vector3 position = player.transform.position;
            if (Vector3.Distance(position, hit.m_point) >= 20 && Vector3.Distance(position, mine.transform.position) >= 20) return false;
            return IsOre(mine) && EquipmentBindings.Allowed(player, "VeinMining");
        }
        internal static void Enqueue(MineRock mine, HitData hit, long sender)
        {
            int uid = mine.GetInstanceID(); if (!pending.Add(uid)) return; int maxParts = Settings.Get<int>("VeinMining","MaxParts");
            for (int i = 0, count = 0; i < mine.m_hitAreas.Length && count < maxParts; i++)
            {
                // A copy of i is captured because a for-loop variable is shared by all closures;
                // MaxParts counts non-null colliders, not array slots.
                Collider c = mine.m_hitAreas[i]; if (!c) continue; count++; HitData clone = hit.Clone(); int index = i;
                clone.m_point = c.bounds.center; clone.m_hitCollider = c; clone.m_damage = hit.m_damage.Clone();
                // At least 10000 pickaxe damage, or 100 times rock health if larger: health 50
                // gives 10000, health 300 gives 30000.
                clone.m_damage.m_pickaxe = Math.Max(mine.GetHealth() * 100, 10000);
                // Rechecked when the action runs, since the rock may be gone or owned elsewhere by
                // then.
                queue.Enqueue(() => { if (mine && mine.m_nview.IsValid() && mine.m_nview.IsOwner()) mine.RPC_Hit(sender, clone, index); });
            }
            queue.Enqueue(() => pending.Remove(uid));
        }
        internal static void Enqueue(MineRock5 mine, HitData hit, long sender)
        {
            int uid = mine.GetInstanceID(); if (!pending.Add(uid)) return; int maxParts = Settings.Get<int>("VeinMining","MaxParts");
            for (int i = 0, count = 0; i < mine.m_hitAreas.Count && count < maxParts; i++)
            {
                // Areas already at zero health or without a collider are skipped and not counted
                // toward MaxParts.
                MineRock5.HitArea area = mine.m_hitAreas[i]; if (area.m_health <= 0 || !area.m_collider) continue; count++; int index = i; HitData clone = hit.Clone();
                clone.m_point = area.m_collider.bounds.center; clone.m_hitCollider = area.m_collider; clone.m_damage = hit.m_damage.Clone(); clone.m_damage.m_pickaxe = Math.Max(area.m_health * 100, 10000);
                queue.Enqueue(() => { if (mine && mine.m_nview.IsValid() && mine.m_nview.IsOwner()) mine.RPC_Damage(sender, clone, index); });
            }
            queue.Enqueue(() => pending.Remove(uid));
        }
    }

    /// <summary>
    /// Prefixes see a hit before the game applies it, so the rest of the vein is queued from the
    /// first part struck.
    /// </summary>
    [HarmonyPatch]
    internal static class MineHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        private static void Rock(MineRock __instance, long sender, HitData hit)
        {
            if (Modules.Active("VeinMining") && Mining.Allowed(__instance, hit, __instance.m_minToolTier, sender))
                Modules.Run("VeinMining", () => Mining.Enqueue(__instance, hit, sender));
        }

        [HarmonyPrefix, HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        private static void Vein(MineRock5 __instance, long sender, HitData hit)
        {
            if (Modules.Active("VeinMining") && Mining.Allowed(__instance, hit, __instance.m_minToolTier, sender))
                Modules.Run("VeinMining", () => Mining.Enqueue(__instance, hit, sender));
        }
    }
}
