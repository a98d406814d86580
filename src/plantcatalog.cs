/*
 * Overrides the growth and harvest values of plants and pickables from configured plant rules, and
 * records enough original values to write them back. Tick runs at most once per second of unscaled
 * time once the network, world id and game databases exist. It resets everything when the
 * ObjectDB, ZNetScene or world id changes, takes a deep copy of Rules.Plants on the first enabled
 * pass, and afterwards acts only when the PlantGrid switch changes. ApplyAll patches prefabs and
 * loaded instances, the Awake hooks patch objects spawned later, and RestoreRules undoes the
 * changes. A hover-text hook adds the minutes left until growth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified
{
    static class PlantCatalog
    {
        /// <summary>
        /// Values a Plant or Pickable had before a rule changed it. RestoreRules writes them back.
        /// </summary>
        private sealed class Original
        {
            internal Plant Plant;
            internal Pickable Pick;
            internal float Min, Max, Radius, Respawn;
            internal int Yield;
            internal bool Cultivated;
            internal Heightmap.Biome Biome;
        }

        private static List<PlantRule> activeRules = new List<PlantRule>();
        /// <summary>
        /// Original values taken from the registered prefab itself, keyed by prefab name. Instances
        /// copy them, because an instance's own fields may already hold the prefab's overridden
        /// values.
        /// </summary>
        private static readonly Dictionary<string, Original> baselines = new Dictionary<string, Original>();
        /// <summary>
        /// Components that have already been patched. A second Apply on the same component would
        /// otherwise record overridden values as originals.
        /// </summary>
        private static readonly HashSet<Component> applied = new HashSet<Component>();
        private static readonly List<GameObject> added = new List<GameObject>();
        private static readonly List<Piece> components = new List<Piece>();
        private static readonly List<Original> originals = new List<Original>();
        /// <summary>
        /// Maps plant prefab names, and the names of their grown prefabs, to the rule for them. The
        /// first rule listed for a name wins.
        /// </summary>
        private static Dictionary<string, PlantRule> lookup = new Dictionary<string, PlantRule>();
        private static ObjectDB db;
        private static ZNetScene scene;
        private static PieceTable table;
        private static bool configured;
        private static float next;
        private static long world;
        private static bool wasEnabled;
        /// <summary>
        /// Wild pickable prefab names that Plantable accepts even though they have no Plant
        /// component.
        /// </summary>
        internal static readonly string[] Wild =
        {
            "RaspberryBush", "BlueberryBush", "CloudberryBush", "LingonberryBush",
            "Pickable_Mushroom", "Pickable_Mushroom_yellow", "Pickable_Mushroom_blue",
            "Pickable_Thistle", "Pickable_Dandelion", "Pickable_Fiddlehead",
            "Pickable_Branch", "Pickable_Stone", "Pickable_Flint"
        };

        /// <summary>
        /// Writes the recorded values back to every component that still exists, and restarts
        /// respawn timers so the restored interval takes effect. Clearing applied and baselines
        /// lets a later ApplyAll record fresh originals.
        /// </summary>
        static void RestoreRules()
        {
            foreach (Original item in originals)
            {
                if (item.Plant)
                {
                    item.Plant.m_growTime = item.Min;
                    item.Plant.m_growTimeMax = item.Max;
                    item.Plant.m_growRadius = item.Radius;
                    item.Plant.m_needCultivatedGround = item.Cultivated;
                    item.Plant.m_biome = item.Biome;
                }
                if (item.Pick)
                {
                    item.Pick.m_amount = item.Yield;
                    item.Pick.m_respawnTimeMinutes = item.Respawn;
                    Respawn(item.Pick);
                }
            }
            originals.Clear();
            applied.Clear();
            baselines.Clear();
        }

        /// <summary>
        /// Removes the tracked pieces from the cultivator table and destroys the tracked Piece
        /// components. It then restores the rules and drops every cached reference, so the next
        /// Tick configures from scratch.
        /// </summary>
        internal static void Reset()
        {
            if (table)
                foreach (GameObject piece in added)
                    table.m_pieces.Remove(piece);
            foreach (Piece piece in components)
                if (piece)
                    UnityEngine.Object.Destroy(piece);
            RestoreRules();
            activeRules.Clear();
            added.Clear();
            components.Clear();
            originals.Clear();
            table = null;
            db = null;
            scene = null;
            configured = false;
            next = 0f;
            world = 0;
            wasEnabled = false;
        }

        internal static void Tick()
        {
            if (!Network.Ready || !ZNet.instance || WorldProfile.WorldId == 0 || !ObjectDB.instance ||
                !ZNetScene.instance || Time.unscaledTime < next)
                return;
            next = Time.unscaledTime + 1f;
            // Drops entries whose objects were destroyed, so later restores and duplicate checks
            // ignore dead components.
            originals.RemoveAll(o => !o.Plant && !o.Pick);
            applied.RemoveWhere(c => !c);
            // A new ObjectDB, scene or world means the cached prefabs belong to an old session, so
            // everything is restored and rebuilt against the new instances.
            if (db != ObjectDB.instance || scene != ZNetScene.instance || world != WorldProfile.WorldId)
            {
                Reset();
                db = ObjectDB.instance;
                scene = ZNetScene.instance;
                world = WorldProfile.WorldId;
            }
            bool enabled = Modules.Active("PlantGrid");
            // Once configured, work happens only when the PlantGrid switch changes: pieces are
            // added to or removed from the table, and the rules are applied or restored.
            if (configured)
            {
                if (wasEnabled != enabled && table)
                {
                    foreach (GameObject piece in added)
                    {
                        if (enabled && !table.m_pieces.Contains(piece)) table.m_pieces.Add(piece);
                        else if (!enabled) table.m_pieces.Remove(piece);
                    }
                    wasEnabled = enabled;
                    if (enabled) ApplyAll(); else RestoreRules();
                }
                return;
            }
            if (!enabled) return;
            wasEnabled = true;
            // If the cultivator prefab or its build table is missing, configured stays false, and
            // a later tick tries again.
            ItemDrop cultivator = db.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
            if (!cultivator || !cultivator.m_itemData.m_shared.m_buildPieces) return;
            table = cultivator.m_itemData.m_shared.m_buildPieces;
            // The JSON round trip makes a deep copy, so later changes to Rules.Plants do not alter
            // the rules in use.
            activeRules = JsonConvert.DeserializeObject<List<PlantRule>>(
                JsonConvert.SerializeObject(Rules.Plants));
            configured = true;
            ApplyAll();
        }

        /// <summary>
        /// Indexes each rule under its prefab name and under the names of its Plant's grown
        /// prefabs, so crops that grow from a plant find the same rule. Null rules and empty prefab
        /// names are skipped.
        /// </summary>
        private static void BuildLookup()
        {
            lookup = new Dictionary<string, PlantRule>();
            foreach (PlantRule rule in activeRules)
            {
                if (rule == null || string.IsNullOrEmpty(rule.Prefab)) continue;
                if (!lookup.ContainsKey(rule.Prefab)) lookup[rule.Prefab] = rule;
                Plant source = scene ? scene.GetPrefab(rule.Prefab)?.GetComponent<Plant>() : null;
                if (source) foreach (GameObject crop in source.m_grownPrefabs)
                        if (crop && !lookup.ContainsKey(crop.name)) lookup[crop.name] = rule;
            }
        }

        /// <summary>
        /// Patches the prefabs first so their values become baselines, then every loaded Plant and
        /// Pickable whose prefab name is in lookup.
        /// </summary>
        private static void ApplyAll()
        {
            BuildLookup();
            foreach (PlantRule rule in activeRules)
            {
                GameObject prefab = scene.GetPrefab(rule.Prefab);
                if (!prefab) continue;
                Apply(prefab.GetComponent<Plant>(), prefab.GetComponent<Pickable>(), rule);
                Plant source = prefab.GetComponent<Plant>();
                // A grown crop prefab is patched only through its Pickable, and only when the rule
                // sets a yield.
                if (source && rule.Yield > 0) foreach (GameObject crop in source.m_grownPrefabs)
                    if (crop) Apply(null, crop.GetComponent<Pickable>(), rule);
            }
            if (lookup.Count == 0) return;
            foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None)) ApplyInstance(plant);
            foreach (Pickable pick in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None)) ApplyInstance(pick);
        }

        /// <summary>
        /// Called from the Awake hooks and from ApplyAll. It does nothing before configuration,
        /// while PlantGrid is off, or when the prefab name has no rule.
        /// </summary>
        internal static void ApplyInstance(Component component)
        {
            if (!component || !configured || !Modules.Active("PlantGrid")) return;
            if (lookup.Count == 0) return;
            if (lookup.TryGetValue(Utils.GetPrefabName(component.gameObject), out PlantRule rule))
                Apply(component as Plant, component as Pickable, rule);
        }

        /// <summary>
        /// Records the originals, then overrides. Negative growth, radius or respawn values and a
        /// yield of zero or less keep the current value.
        /// </summary>
        private static void Apply(Plant plant, Pickable pick, PlantRule rule)
        {
            if (!plant && !pick) return;
            Component key = plant ? plant : (Component)pick;
            if (!applied.Add(key)) return;
            Original original = new Original { Plant = plant, Pick = pick };
            if (plant)
            {
                original.Min = plant.m_growTime; original.Max = plant.m_growTimeMax;
                original.Radius = plant.m_growRadius; original.Cultivated = plant.m_needCultivatedGround;
                original.Biome = plant.m_biome;
                if (rule.GrowthMin >= 0f) plant.m_growTime = rule.GrowthMin;
                if (rule.GrowthMax >= 0f) plant.m_growTimeMax = rule.GrowthMax;
                // Keeps the range ordered. For example, GrowthMin 5000 with an existing maximum of
                // 4000 raises the maximum to 5000.
                plant.m_growTimeMax = Math.Max(plant.m_growTime, plant.m_growTimeMax);
                if (rule.GrowRadius >= 0f) plant.m_growRadius = rule.GrowRadius;
                if (rule.Cultivated.HasValue) plant.m_needCultivatedGround = rule.Cultivated.Value;
                // Casting -1 sets every bit of the biome flags, so the plant accepts any biome.
                if (rule.AllBiomes) plant.m_biome = (Heightmap.Biome)(-1);
            }
            if (pick)
            {
                original.Yield = pick.m_amount; original.Respawn = pick.m_respawnTimeMinutes;
                if (rule.Yield > 0) pick.m_amount = rule.Yield;
                if (rule.RespawnMinutes >= 0f)
                {
                    pick.m_respawnTimeMinutes = rule.RespawnMinutes;
                    // Restarts the respawn timer so the new interval applies without waiting for
                    // the old schedule.
                    Respawn(pick);
                }
            }
            string name = Utils.GetPrefabName(key.gameObject);
            // The registered prefab provides the baseline. Any other object takes the prefab's
            // recorded values as its originals.
            if ((scene ? scene.GetPrefab(name) : null) == key.gameObject)
                baselines[name] = original;
            else if (baselines.TryGetValue(name, out Original baseline))
            {
                original.Min = baseline.Min; original.Max = baseline.Max; original.Radius = baseline.Radius;
                original.Cultivated = baseline.Cultivated; original.Biome = baseline.Biome;
                original.Yield = baseline.Yield; original.Respawn = baseline.Respawn;
            }
            originals.Add(original);
        }

        /// <summary>
        /// Cancels any repeating UpdateRespawn and restarts it after 1 second with a 60 second
        /// period when a respawn time is set. Objects without a valid network view are left alone.
        /// </summary>
        private static void Respawn(Pickable pick)
        {
            if (!pick.m_nview || !pick.m_nview.IsValid()) return;
            pick.CancelInvoke("UpdateRespawn");
            if (pick.m_respawnTimeMinutes > 0f) pick.InvokeRepeating("UpdateRespawn", 1f, 60f);
        }

        internal static bool Plantable(Piece piece)
        {
            // A piece qualifies if it has a Plant, or if its prefab name is in Wild and it also
            // has a Pickable.
            return piece && (piece.GetComponent<Plant>() || Wild.Contains(Utils.GetPrefabName(piece.gameObject)) && piece.GetComponent<Pickable>());
        }
    }

    /// <summary>
    /// Awake postfixes pass newly created plants and pickables to ApplyInstance under the
    /// PlantCatalog module name.
    /// </summary>
    [HarmonyLib.HarmonyPatch]
    static class PlantCatalogHooks
    {
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Plant), "Awake")]
        static void Plant(Plant __instance) { Modules.Run("PlantCatalog", delegate { PlantCatalog.ApplyInstance(__instance); }); }
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Pickable), "Awake")]
        static void Pick(Pickable __instance) { Modules.Run("PlantCatalog", delegate { PlantCatalog.ApplyInstance(__instance); }); }
    }

    [HarmonyLib.HarmonyPatch(typeof(Plant), "GetHoverText")]
    static class PlantProgressHook
    {
        static void Postfix(Plant __instance, ref string __result)
        {
            if (!Modules.Active("PlantGrid")) return;
            if (!__instance.m_nview || !__instance.m_nview.IsValid()) return;
            string original = __result;
            __result = Modules.Try("PlantGrid", delegate
            {
                // Remaining seconds are clamped at zero and rounded up to whole minutes. For
                // example, 61 seconds left shows 2.
                float left = Math.Max(0f, __instance.GetGrowTime() -
                    (float)__instance.TimeSincePlanted());
                return original + Lang.L("\n<color=#ffc85a>До роста: ") +
                    UnityEngine.Mathf.CeilToInt(left / 60f) +
                    Lang.L(" мин.</color>");
            }, original);
        }
    }

    sealed class PlantPoint
    {
        internal Piece Piece;
        internal Vector3 Position;
        internal Quaternion Rotation;
    }
}
