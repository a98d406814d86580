/*
 * Adjusts the drop lists the game generates for creatures and for world drop tables. Harmony
 * postfixes pass each list to DropControl, which scales base drops by a multiplier setting,
 * applies matching rules from Rules.Drops and caps the output with the MaxStacks setting. For
 * world tables, Awake or Start postfixes on component types that declare a DropTable field record
 * each table's prefab name and owner component. Those records supply the rule source and the
 * position used for biome checks.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimUnified
{
    internal static class DropControl
    {
        private sealed class SourceName { internal string Value; internal WeakReference Owner; }
        /// <summary>
        /// Keyed weakly by table, and Owner is a weak reference, so the index keeps neither the
        /// table nor the component alive.
        /// </summary>
        private static readonly ConditionalWeakTable<DropTable, SourceName> sources = new ConditionalWeakTable<DropTable, SourceName>();
        /// <summary>
        /// Holds id plus reason strings already logged, so each problem is warned once until Reset
        /// clears the set.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();
        internal static void Reset() { warned.Clear(); }
        internal static void Index(Component c)
        {
            foreach (System.Reflection.FieldInfo field in AccessTools.GetDeclaredFields(c.GetType()))
            {
                if (field.FieldType != typeof(DropTable)) continue;
                if (!(field.GetValue(c) is DropTable table)) continue;
                // ConditionalWeakTable.Add throws on an existing key, so any earlier entry is
                // removed first and the last component indexed wins.
                sources.Remove(table);
                sources.Add(table, new SourceName { Value = Utils.GetPrefabName(c.gameObject), Owner = new WeakReference(c) });
            }
        }
        internal static string Source(DropTable t) { return sources.TryGetValue(t, out SourceName name) ? name.Value : "unknown"; }
        /// <summary>
        /// Null when the table was never indexed or its owner has been collected or destroyed;
        /// rules with a Biome then never match that table.
        /// </summary>
        private static Vector3? Position(DropTable t)
        {
            if (sources.TryGetValue(t, out SourceName name) && name.Owner.Target is Component c && c) return c.transform.position;
            return null;
        }
        /// <summary>
        /// Rounds stochastically so the mean equals count times multiplier: 3 at 1.5 gives 4.5,
        /// returned as 4, or as 5 when Random.value falls below 0.5. Results are clamped to
        /// 0..1,000,000, so a negative multiplier yields 0.
        /// </summary>
        internal static int Scale(int count, float multiplier)
        {
            double exact = count * (double)multiplier;
            return (int)Math.Min(1000000, Math.Max(0, Math.Floor(exact) + (UnityEngine.Random.value < exact - Math.Floor(exact) ? 1 : 0)));
        }
        /// <summary>
        /// Lazily yields matching rules in Rules.Drops order: kind ignoring case, source exact or
        /// "*", level within the inclusive range, and the biome if one is set, skipped when
        /// position is null. A matched rule with bad Min, Max or Chance is warned about and
        /// skipped.
        /// </summary>
        internal static IEnumerable<DropRule> Valid(string kind, string source, int level = 1, Vector3? position = null)
        {
            foreach (DropRule r in Rules.Drops)
            {
                if (!string.Equals(r.Kind, kind, StringComparison.OrdinalIgnoreCase) || (r.Source != "*" && r.Source != source)) continue;
                if (level < r.MinLevel || level > r.MaxLevel) continue;
                if (!string.IsNullOrEmpty(r.Biome))
                {
                    if (position == null || !string.Equals(Heightmap.FindBiome(position.Value).ToString(), r.Biome, StringComparison.OrdinalIgnoreCase)) continue;
                }
                if (r.Min < 0 || r.Max < r.Min || r.Max > 10000 || float.IsNaN(r.Chance) || r.Chance < 0 || r.Chance > 1) { Warn(r.Item, "Invalid drop quantity/chance"); continue; }
                yield return r;
            }
        }
        internal static GameObject Item(string id)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(id) ?? ZNetScene.instance?.GetPrefab(id);
            if (!prefab || !prefab.GetComponent<ItemDrop>()) { Warn(id, "Unknown item prefab"); return null; }
            return prefab;
        }
        private static void Warn(string id, string reason) { if (warned.Add(id + reason)) Plugin.Log.LogWarning("drops.json " + reason + ": " + id); }

        /// <summary>
        /// Level defaults to 1 when the object has no Character.
        /// </summary>
        internal static List<KeyValuePair<GameObject,int>> Creature(CharacterDrop d, List<KeyValuePair<GameObject,int>> input)
        {
            string source = Utils.GetPrefabName(d.gameObject);
            Character character = d.GetComponent<Character>();
            List<KeyValuePair<GameObject,int>> result = input.Select(x => new KeyValuePair<GameObject,int>(x.Key, Scale(x.Value, Settings.Get<float>("Drops","CreatureMultiplier")))).Where(x => x.Value > 0).ToList();
            // Only a valid ReplaceAll rule for this level and biome, naming exactly this prefab
            // with Kind spelled "Creature", clears the scaled base drops.
            List<DropRule> rules = Valid("Creature", source, character ? character.GetLevel() : 1, d.transform.position).ToList();
            if (rules.Any(r => r.Kind == "Creature" && r.Source == source && r.ReplaceAll)) result.Clear();
            foreach (DropRule r in rules)
            {
                // A ReplaceAll rule with no Item only clears the list and adds nothing.
                if (r.ReplaceAll && string.IsNullOrEmpty(r.Item)) continue;
                GameObject item = Item(r.Item); if (!item) continue;
                // Replace removes every existing entry of this prefab before the chance roll, so
                // the removal stands even when the roll fails.
                if (r.Replace) result.RemoveAll(x => x.Key == item);
                if (UnityEngine.Random.value > r.Chance) continue;
                // Integer Random.Range excludes its upper bound, so Max + 1 lets Min 1, Max 3 give
                // 1, 2 or 3.
                int amount = UnityEngine.Random.Range(r.Min, r.Max + 1);
                if (amount > 0) result.Add(new KeyValuePair<GameObject,int>(item, amount));
            }
            // MaxStacks counts stacks, not items: each entry is capped at the remaining stacks
            // times its max stack and uses up the rounded-up number of stacks. With 3 left and a
            // max stack of 50, 120 items use all 3 and end the loop.
            int stackLimit = Settings.Get<int>("Drops","MaxStacks");
            List<KeyValuePair<GameObject,int>> limited = new List<KeyValuePair<GameObject,int>>();
            foreach (KeyValuePair<GameObject,int> drop in result)
            {
                ItemDrop item = drop.Key?.GetComponent<ItemDrop>();
                if (!item) continue;
                int stack = Math.Max(1, item.m_itemData.m_shared.m_maxStackSize);
                int amount = Math.Min(drop.Value, stackLimit * stack);
                if (amount > 0) limited.Add(new KeyValuePair<GameObject,int>(drop.Key, amount));
                stackLimit -= (amount + stack - 1) / stack;
                if (stackLimit <= 0) break;
            }
            return limited;
        }
        /// <summary>
        /// Each list entry is one dropped object, so MaxStacks caps the object count here, and base
        /// drops, scaled from 1 one by one, can fill the cap before any rule adds items.
        /// </summary>
        internal static List<GameObject> World(DropTable table, List<GameObject> input)
        {
            int stackLimit = Settings.Get<int>("Drops","MaxStacks");
            List<GameObject> result = new List<GameObject>();
            foreach (GameObject item in input)
            {
                int amount = Scale(1, Settings.Get<float>("Drops","WorldMultiplier"));
                for (int i = 0; i < amount && result.Count < stackLimit; i++) result.Add(item);
            }
            foreach (DropRule r in Valid("World", Source(table), 1, Position(table)))
            {
                GameObject item = Item(r.Item); if (!item) continue;
                if (r.Replace) result.RemoveAll(x => x == item);
                if (UnityEngine.Random.value > r.Chance) continue;
                int amount = UnityEngine.Random.Range(r.Min, r.Max + 1);
                for (int i = 0; i < amount && result.Count < stackLimit; i++) result.Add(item);
            }
            return result;
        }
        /// <summary>
        /// Each input stack is scaled by the world multiplier, then split into copies no larger
        /// than the item's max stack: 30 items at 2.0 with a max stack of 50 become stacks of 50
        /// and 10. MaxStacks limits the number of stacks.
        /// </summary>
        internal static List<ItemDrop.ItemData> WorldItems(DropTable table, List<ItemDrop.ItemData> input)
        {
            List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
            int stackLimit = Settings.Get<int>("Drops","MaxStacks");
            foreach (ItemDrop.ItemData item in input)
            {
                int amount = Scale(item.m_stack, Settings.Get<float>("Drops","WorldMultiplier"));
                while (amount > 0 && result.Count < stackLimit)
                {
                    ItemDrop.ItemData copy = item.Clone();
                    copy.m_stack = Math.Min(amount, Math.Max(1, item.m_shared.m_maxStackSize));
                    result.Add(copy); amount -= copy.m_stack;
                }
            }
            foreach (DropRule r in Valid("World", Source(table), 1, Position(table)))
            {
                GameObject drop = Item(r.Item); if (!drop) continue;
                if (r.Replace) result.RemoveAll(x => Util.Prefab(x) == r.Item);
                if (UnityEngine.Random.value > r.Chance) continue;
                int amount = UnityEngine.Random.Range(r.Min, r.Max + 1);
                while (amount > 0 && result.Count < stackLimit)
                {
                    ItemDrop.ItemData item = drop.GetComponent<ItemDrop>().m_itemData.Clone(); item.m_dropPrefab = drop;
                    item.m_stack = Math.Min(amount, Math.Max(1,item.m_shared.m_maxStackSize)); result.Add(item); amount -= item.m_stack;
                }
            }
            return result;
        }
    }

    [HarmonyPatch] internal static class DropOwnerHooks
    {
        /// <summary>
        /// Scans the game assembly for Component types that declare a DropTable field and patches
        /// the Awake they declare, or Start if there is none; types with neither are skipped.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (Type type in typeof(Player).Assembly.GetTypes())
            {
                if (!typeof(Component).IsAssignableFrom(type)) continue;
                if (!AccessTools.GetDeclaredFields(type).Any(f => f.FieldType == typeof(DropTable))) continue;
                System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly;
                var method = type.GetMethod("Awake", flags) ?? type.GetMethod("Start", flags);
                if (method != null) yield return method;
            }
        }
        /// <summary>
        /// Runs after the patched Awake or Start; indexing stops once the Drops module has a fault
        /// recorded, and any exception is recorded as one.
        /// </summary>
        private static void Postfix(Component __instance)
        {
            if (Modules.All["Drops"].Fault != null) return;
            try { DropControl.Index(__instance); }
            catch (Exception e) { Modules.Fault("Drops", "SourceIndex", e); }
        }
    }

    [HarmonyPatch] internal static class DropHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        private static void Creature(CharacterDrop __instance, ref List<KeyValuePair<GameObject,int>> __result)
        {
            // A lambda cannot capture a ref parameter, so the list is copied to a local; it is
            // also passed to Modules.Try as the third argument.
            List<KeyValuePair<GameObject,int>> original = __result;
            __result = Modules.Try("Drops", () => DropControl.Creature(__instance, original), original);
        }

        /// <summary>
        /// Only the GetDropList overload taking an int is patched.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(DropTable), "GetDropList", new Type[] { typeof(int) })]
        private static void World(DropTable __instance, ref List<GameObject> __result)
        {
            List<GameObject> original = __result;
            __result = Modules.Try("Drops", () => DropControl.World(__instance, original), original);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(DropTable), "GetDropListItems")]
        private static void WorldItems(DropTable __instance, ref List<ItemDrop.ItemData> __result)
        {
            List<ItemDrop.ItemData> original = __result;
            __result = Modules.Try("Drops", () => DropControl.WorldItems(__instance, original), original);
        }
    }
}
