using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Splatform;

namespace ValheimUnified
{
    internal static class Containers
    {
        /// <summary>
        /// Every container except trash cans whose Awake ran. Destroyed entries are pruned by Tick
        /// and Reset.
        /// </summary>
        internal static readonly HashSet<Container> Index = new HashSet<Container>();
        /// <summary>
        /// Failure key to the unscaled time it was last logged.
        /// </summary>
        private static readonly Dictionary<string, float> guardWarnings = new Dictionary<string, float>();

        internal static void Reset()
        {
            // Live containers stay registered. Only destroyed ones and the caches built from them
            // go.
            Index.RemoveWhere(c => !c);
            Lease.Reset();
            LegacyTransfers.Reset();
            InvalidateCounts();
            sources = null;
        }

        // Entries destroyed since they registered leave once a frame; then the held leases tick.
        internal static void Tick()
        {
            Index.RemoveWhere(c => !c);
            Lease.Tick();
        }

        // The container's ZDO, or null while its network view is not valid.
        internal static ZDO Zdo(Container c)
        {
            return c && c.m_nview && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
        }

        // A registered container by its connection key.
        internal static Container Find(ZDOID id)
        {
            // A linear scan, so the cost grows with every registered container.
            foreach (Container c in Index)
            {
                ZDO z = Zdo(c);
                if (z != null && z.m_uid == id)
                {
                    return c;
                }
            }
            return null;
        }

        // A module's postfix or tick step contained: one changed signature skips that pass
        // instead of raising into the game.
        internal static void Guard(string stage, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Warn(stage, ex);
            }
        }

        // Logged once a minute per stage and failure.
        internal static void Warn(string stage, Exception ex)
        {
            // The message is part of the key, so different failures in one stage are logged
            // separately.
            string key = stage + "/" + ex.GetType().Name + "/" + ex.Message;
            float at;
            if (!guardWarnings.TryGetValue(key, out at) || Time.unscaledTime - at > 60f)
            {
                guardWarnings[key] = Time.unscaledTime;
                Plugin.Log.LogWarning("Containers " + stage + " skipped: " + ex.GetType().Name + ": " + ex.Message);
            }
            // Past 256 keys all are forgotten, so a repeating failure may log again before its
            // minute is up.
            if (guardWarnings.Count > 256)
            {
                guardWarnings.Clear();
            }
        }

        // The container in someone else's hands right now: a wagon in use or a window open
        // elsewhere. A container without a valid ZDO counts as busy.
        internal static bool InUseByOther(Container c)
        {
            ZDO zdo = Zdo(c);
            if (zdo == null)
            {
                return true;
            }
            if (c.m_wagon && c.m_wagon.InUse())
            {
                return true;
            }
            // The owner trusts its local in-use state but ignores the window this player has open.
            // Others read the shared ZDO flag, where 1 means in use.
            return c.m_nview.IsOwner()
                ? c.IsInUse() && (!InventoryGui.instance || InventoryGui.instance.m_currentContainer != c)
                : zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        internal static bool BusyFor(Container chest, long playerID)
        {
            // playerID does not enter the answer. Every player gets the same result.
            return InUseByOther(chest);
        }

        // Counting and carrying are the same question here: the places a patrol takes from. The
        // grave's box, the player's own backpack and the trash can keep themselves apart.
        internal static bool Ordinary(Container c)
        {
            return c && !c.GetComponent<TombStone>() && !c.GetComponent<Player>() && !TrashCan.Is(c);
        }

        internal static CraftingStation Workbench(Vector3 position)
        {
            // Only "piece_workbench" prefabs whose build range strictly covers the position count.
            // The nearest one wins.
            return CraftingStation.m_allStations
                .Where(s => s && Utils.GetPrefabName(s.gameObject) == "piece_workbench"
                    && Distance(s.transform.position, position) < s.GetStationBuildRange())
                .OrderBy(s => Distance(s.transform.position, position))
                .FirstOrDefault();
        }

        // The distance every range check here uses.
        internal static float Distance(Vector3 a, Vector3 b)
        {
            // A full 3-D distance, with height included.
            return Vector3.Distance(a, b);
        }

        internal static bool ResourceAllowed(Vector3 playerPosition, Container c, float slack = 0f)
        {
            if (Settings.Get<bool>("NearbyResources", "PlayerBuiltOnly"))
            {
                // A container with no piece, or with creator 0, is left out.
                if (c.m_piece == null || c.m_piece.GetCreator() == 0L)
                {
                    return false;
                }
            }
            if (!Settings.Get<bool>("NearbyResources", "UseWorkbenchRadius"))
            {
                // The range limit is inclusive. Slack widens it.
                return Vector3.Distance(playerPosition, c.transform.position)
                    <= Settings.Get<float>("NearbyResources", "Range") + slack;
            }
            CraftingStation bench = Workbench(playerPosition);
            // Slack only widens the search when no bench is in plain range. A bench found without
            // slack is kept as is.
            if (!bench && slack > 0f)
            {
                // no bench in plain range: look again with the slack added
                bench = CraftingStation.m_allStations
                    .Where(s => s && Utils.GetPrefabName(s.gameObject) == "piece_workbench"
                        && Distance(s.transform.position, playerPosition) < s.GetStationBuildRange() + slack)
                    .OrderBy(s => Distance(s.transform.position, playerPosition)).FirstOrDefault();
            }
            // The chest is measured from the bench, not from the player.
            return bench != null && Distance(bench.transform.position, c.transform.position) <= bench.GetStationBuildRange() + slack;
        }

        // The deposit counterpart of ResourceAllowed: a plain range, or the nearest workbench's
        // build range when that setting is on.
        internal static bool DepositRange(Vector3 position, Container c, float range)
        {
            if (!Settings.Get<bool>("QuickDeposit", "UseWorkbenchRadius"))
            {
                return Vector3.Distance(position, c.transform.position) <= range;
            }
            CraftingStation bench = Workbench(position);
            // No slack applies here. With no bench in reach, nothing is in range.
            return bench && Distance(bench.transform.position, c.transform.position) <= bench.GetStationBuildRange();
        }

        // Open to this player: valid, ordinary, not in use elsewhere, access and ward allowed.
        private static bool Usable(Container c, long player)
        {
            return Zdo(c) != null && c.GetInventory() != null && Ordinary(c)
                && !InUseByOther(c) && c.CheckAccess(player) && Network.Ward(c.transform.position, player);
        }

        // Nearest first.
        internal static Container[] ResourceNearby(Player p)
        {
            if (!p)
            {
                return Array.Empty<Container>();
            }
            long id = p.GetPlayerID();
            // Sorted by squared distance, which gives the same order as distance without a square
            // root.
            return Index.Where(c => Usable(c, id) && ChestAccess.PlayerAllowed(c, id)
                && ResourceAllowed(p.transform.position, c))
                .OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude).ToArray();
        }

        internal static Container[] Nearby(Player p, float range)
        {
            if (!p)
            {
                return Array.Empty<Container>();
            }
            long id = p.GetPlayerID();
            // Deposits also honour the NearbyResources PlayerBuiltOnly setting.
            return Index.Where(c => Usable(c, id) && DepositRange(p.transform.position, c, range)
                && (!Settings.Get<bool>("NearbyResources", "PlayerBuiltOnly")
                    || (c.m_piece != null && c.m_piece.GetCreator() != 0L)))
                .OrderBy(c => (c.transform.position - p.transform.position).sqrMagnitude).ToArray();
        }
        // Count's per-frame answer: the counted tooltips and craft availability ask the same
        // question in one frame, and the boxes around a base do not move between such frames.
        private static readonly Dictionary<string, int> counts = new Dictionary<string, int>();
        /// <summary>
        /// -1 never matches Time.frameCount, so the next Count starts fresh.
        /// </summary>
        private static int countFrame = -1;
        // The resource set's own answer for a quarter second while the player stands still.
        private static Container[] sources;
        private static float sourcesAt;
        private static Vector3 sourcesPos;
        private static Player sourcesPlayer;
        internal static void InvalidateCounts() { countFrame = -1; counts.Clear(); }
        internal static Container[] Sources(Player p)
        {
            // Rescanned when the player changes, after 0.25 s, or after a move beyond 0.25 units
            // (0.0625 is 0.25 squared).
            if (sources == null || sourcesPlayer != p || Time.unscaledTime - sourcesAt > 0.25f
                || (p.transform.position - sourcesPos).sqrMagnitude > 0.0625f)
            {
                sources = ResourceNearby(p);
                sourcesAt = Time.unscaledTime;
                sourcesPos = p.transform.position;
                sourcesPlayer = p;
                countFrame = -1;      // a new origin or a move changes the per-frame answer too
            }
            return sources;
        }

        internal static int Count(Player p, string name, int quality)
        {
            if (!p)
            {
                return 0;
            }
            Container[] boxes = Sources(p);
            if (countFrame != Time.frameCount)
            {
                countFrame = Time.frameCount;
                counts.Clear();
            }
            // Name and quality together make the key. Quality is passed through to CountItems
            // unchanged.
            string key = name + "/" + quality;
            int hit;
            if (counts.TryGetValue(key, out hit))
            {
                return hit;
            }
            int sum = 0;
            foreach (Container b in boxes)
            {
                // Checked again because the source list can be up to a quarter second old.
                if (Zdo(b) != null && !InUseByOther(b))
                {
                    sum += b.GetInventory().CountItems(name, quality, true);
                }
            }
            counts[key] = sum;
            return sum;
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerHooks
    {
        private static void Postfix(Container __instance)
        {
            // Trash cans are never registered, which keeps them out of every count and deposit.
            if (__instance && !TrashCan.Is(__instance))
            {
                Containers.Index.Add(__instance);
            }
        }
    }

}
