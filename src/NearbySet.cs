/*
 * Buckets components by the 32-unit cell they were in when added, so Near scans only nearby cell
 * lists and then filters by real distance. Add, Near and Prune share one key scheme, and when
 * GroundDistance.Round is off every object and every search uses vertical layer 0.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>A 3D cell index of components for nearby lookups. Objects are
    /// tracked once by instance id; destroyed entries are compacted out of their
    /// cell lists in place when pruned.</summary>
    internal sealed class NearbySet<T> where T : Component
    {
        private const float Cell = 32f;
        private const float Margin = 16f;
        private readonly Dictionary<long, List<T>> cells = new Dictionary<long, List<T>>();
        private readonly HashSet<int> ids = new HashSet<int>();
        private readonly List<long> empty = new List<long>();
        internal int Count => ids.Count;
        private static int C(float v) => Mathf.FloorToInt(v / Cell);
        /// <summary>
        /// Each cell index keeps its low 21 bits, so negative indices wrap into the high end of
        /// that range: x = -1 packs as 0x1FFFFF.
        /// </summary>
        private static long Key(int x, int y, int z)
            => ((long)(x & 0x1FFFFF) << 42) | ((long)(y & 0x1FFFFF) << 21) | (z & 0x1FFFFF);

        internal void Add(T item)
        {
            // Rejects null or destroyed items and repeated instance ids; the cell is fixed from
            // this position and is not updated if the object moves.
            if (!item || !ids.Add(item.GetInstanceID())) return;
            Vector3 at = item.transform.position;
            long key = Key(C(at.x), GroundDistance.Round ? C(at.y) : 0, C(at.z));
            if (!cells.TryGetValue(key, out var list)) cells[key] = list = new List<T>();
            list.Add(item);
        }

        internal void Clear() { cells.Clear(); ids.Clear(); }

        internal void Prune()
        {
            empty.Clear();
            foreach (var cell in cells)
            {
                var list = cell.Value;
                // Walks backwards and swap-removes destroyed entries, so order inside a cell is
                // not kept. Empty cells are collected and removed after the loop because the
                // dictionary cannot change while enumerated.
                for (int i = list.Count - 1; i >= 0; --i)
                {
                    T item = list[i];
                    if (item) continue;
                    ids.Remove(item.GetInstanceID());
                    list[i] = list[list.Count - 1];
                    list.RemoveAt(list.Count - 1);
                }
                if (list.Count == 0) empty.Add(cell.Key);
            }
            foreach (long key in empty) cells.Remove(key);
            empty.Clear();
        }

        /// <summary>Fills <paramref name="into"/> with every tracked object within
        /// <paramref name="range"/> of <paramref name="point"/>, checking only the
        /// few cells a search this size can reach.</summary>
        internal void Near(Vector3 point, float range, List<T> into)
        {
            into.Clear();
            if (ids.Count == 0) return;
            // Margin adds half a cell: range 10 gives ceil(26/32) = 1, so a 3 by 3 column block is
            // checked, 27 cells when Round is on.
            int span = Mathf.CeilToInt((range + Margin) / Cell);
            int cx = C(point.x), cy = C(point.y), cz = C(point.z);
            int dy = GroundDistance.Round ? span : 0;
            for (int x = cx - span; x <= cx + span; ++x)
                for (int z = cz - span; z <= cz + span; ++z)
                    for (int y = -dy; y <= dy; ++y)
                    {
                        if (!cells.TryGetValue(Key(x, GroundDistance.Round ? cy + y : 0, z), out var list)) continue;
                        foreach (T item in list)
                            if (item && GroundDistance.Between(item.transform.position, point) <= range) into.Add(item);
                    }
        }
    }
}
