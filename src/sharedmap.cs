/*
 * Finds minimap exploration cells that became newly explored while an optional planet plugin
 * supplies a radius, and passes each new cell index to MapShare.AddIndex. Hooks on Minimap.Explore
 * queue the region around each explored point. Tick then works through the queued regions in
 * slices of up to 8192 cells, comparing the minimap's explored bits with a private copy. The
 * tracker is rebuilt when the minimap, its explored array or the tracker itself changes, and
 * dropped while the adapter is inactive. As with the diving bridge, the adapter is looked up at
 * most every 3 seconds and stays failed after an exception until Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Keeps its own copy of the explored bits, so it can tell which cells turned true since it
    /// last looked. A region scan can stop partway and resume on the next Drain.
    /// </summary>
    sealed class PlanetExploreTracker
    {
        private readonly int size;
        private readonly BitArray known;
        private MapRegion region;
        private int x, y;
        private bool scanning;
        private readonly Queue<MapRegion> pending = new Queue<MapRegion>();

        internal PlanetExploreTracker(BitArray initial, int size)
        {
            if (size < 1 || initial == null || initial.Length != size * size)
                throw new ArgumentException("Exploration size mismatch");
            this.size = size;
            known = new BitArray(initial);
        }

        internal void Enqueue(MapRegion value)
        {
            // With 64 regions already waiting, the queue becomes a single full-map region, which
            // limits its length. The full scan still visits every cell the dropped regions
            // covered.
            if (pending.Count >= 64)
            {
                pending.Clear();
                pending.Enqueue(new MapRegion
                {
                    StartX = 0,
                    EndX = size - 1,
                    StartY = 0,
                    EndY = size - 1
                });
                return;
            }

            pending.Enqueue(value);
        }

        /// <summary>
        /// Visits up to budget cells, finishing the current region before taking the next, and
        /// returns how many it visited. changed receives each index that went from unexplored to
        /// explored.
        /// </summary>
        internal int Drain(BitArray local, int budget, Action<int> changed)
        {
            if (local == null || local.Length != known.Length)
                throw new ArgumentException("Exploration size changed");
            int done = 0;
            while (done < budget)
            {
                if (!scanning)
                {
                    if (pending.Count == 0)
                        break;
                    region = pending.Dequeue();
                    x = region.StartX;
                    y = region.StartY;
                    scanning = true;
                }

                // Wraps x around the map width so regions that cross the edge still work. With
                // size 256, x -1 becomes 255 and x 256 becomes 0.
                int modX = ((x % size) + size) % size;
                int index = y * size + modX;
                bool value = local[index];
                if (value && !known[index])
                    changed(index);
                // The copy takes every visited value, not only new true values, so it matches
                // local at that cell.
                known[index] = value;
                done++;

                // Moves through the region row by row. Passing the last row ends the region.
                if (++x > region.EndX)
                {
                    x = region.StartX;
                    if (++y > region.EndY)
                        scanning = false;
                }
            }
            return done;
        }
    }

    static class PlanetMapSharing
    {
        private const int Budget = 8192;
        private static PlanetMapContract contract;
        private static bool failed;
        private static float next;
        private static Minimap map;
        private static BitArray bits;
        private static PlanetExploreTracker tracker;
        /// <summary>
        /// One cached delegate is reused by every Drain call.
        /// </summary>
        private static readonly Action<int> Collect = MapShare.AddIndex;

        internal static void Reset()
        {
            contract = null;
            failed = false;
            next = 0f;
            map = null;
            bits = null;
            tracker = null;
        }

        /// <summary>
        /// True only when the adapter is bound and TryRadius succeeds. Otherwise radius is 0.
        /// </summary>
        private static bool Active(out float radius)
        {
            radius = 0f;
            if (failed)
                return false;

            if (contract == null && Time.unscaledTime >= next)
            {
                next = Time.unscaledTime + 3f;
                if (Chainloader.PluginInfos.TryGetValue(PlanetWaterBridge.PluginID, out var info) &&
                    info.Instance)
                {
                    try
                    {
                        Type api = info.Instance.GetType().Assembly.GetType("PlanetPrototype.PlanetApi");
                        contract = new PlanetMapContract(api);
                        Plugin.Log.LogInfo("SharedMap: optional PlanetApi v2 spherical exploration enabled.");
                    }
                    catch (Exception ex)
                    {
                        Fail(ex);
                    }
                }
            }

            if (contract == null)
                return false;
            try
            {
                return contract.TryRadius(out radius);
            }
            catch (Exception ex)
            {
                Fail(ex);
                return false;
            }
        }

        private static void Fail(Exception ex)
        {
            failed = true;
            tracker = null;
            Plugin.Log.LogWarning("SharedMap: planet exploration adapter unavailable: " +
                (ex.InnerException ?? ex).Message + ". Native map sharing retained. Retry: F8.");
        }

        /// <summary>
        /// A rebuilt tracker starts from the current bits, so cells already explored at that moment
        /// are never reported.
        /// </summary>
        private static void Prepare(Minimap current)
        {
            if (map != current || !ReferenceEquals(bits, current.m_explored) || tracker == null)
            {
                map = current;
                bits = current.m_explored;
                tracker = new PlanetExploreTracker(bits, current.m_textureSize);
            }
        }

        internal static void Tick(Minimap current)
        {
            // While the adapter is inactive the cached state is dropped, so a later activation
            // starts from a fresh snapshot.
            if (!Active(out float radius))
            {
                map = null;
                bits = null;
                tracker = null;
                return;
            }
            Prepare(current);
            tracker.Drain(current.m_explored, Budget, Collect);
        }

        /// <summary>
        /// Runs before Explore marks new cells. A tracker built here therefore snapshots the bits
        /// from before this exploration, and the region queued by the postfix then reports them.
        /// </summary>
        internal static void BeforeExplore(Minimap current)
        {
            if (Settings.Get<MapSharingMode>("Map", "SharingMode") == MapSharingMode.Continuous &&
                ReferenceEquals(current, Minimap.instance) && current.m_hasGenerated &&
                current.m_explored != null && Active(out _))
            {
                Prepare(current);
            }
        }

        internal static void Explored(Minimap current, Vector3 position, float distance)
        {
            // Only Continuous sharing applies. Non-finite input and positions within 1 unit of the
            // origin are ignored.
            if (Settings.Get<MapSharingMode>("Map", "SharingMode") != MapSharingMode.Continuous ||
                !ReferenceEquals(current, Minimap.instance) || !current.m_hasGenerated ||
                current.m_explored == null || position.sqrMagnitude < 1f ||
                !DivingSpace.Finite(position.x) || !DivingSpace.Finite(position.y) ||
                !DivingSpace.Finite(position.z) || !DivingSpace.Finite(distance) ||
                distance < 0f || !Active(out float r))
            {
                return;
            }

            // Creates a tracker if none exists yet, for example after Tick dropped it while the
            // adapter was inactive.
            Prepare(current);
            // MapRegion.Around derives the cells to rescan from the explored point, the distance,
            // the planet radius r and the texture size.
            tracker.Enqueue(MapRegion.Around(position.x, position.y, position.z,
                distance, r, current.m_textureSize));
        }
    }

    [HarmonyPatch(typeof(Minimap), "Explore", new[] { typeof(Vector3), typeof(float) })]
    static class PlanetMapExploreHook
    {
        // Priority First places this prefix ahead of other prefixes on Explore, so the snapshot
        // comes before their work.
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        static void Prefix(Minimap __instance)
        {
            Modules.Run("SharedMap", delegate
            {
                PlanetMapSharing.BeforeExplore(__instance);
            });
        }

        [HarmonyPostfix]
        static void Postfix(Minimap __instance, Vector3 p, float radius)
        {
            Modules.Run("SharedMap", delegate
            {
                PlanetMapSharing.Explored(__instance, p, radius);
            });
        }
    }
}
