/*
 * Builds sapling prefabs that grow into world trees and choppable destructibles, and lists them,
 * together with wild pickable plants, on the Cultivator's build table. Define scans the scene's
 * prefabs, records each eligible target and registers a lazy maker with CustomPrefabs under Prefix
 * plus the target name. Sapling then clones a base sapling on demand, and Configure applies the
 * settings-driven name, cost and ground rule. Tick rebuilds the listing only when settings, table
 * or scene change, remembering its own table entries (listed) and added Piece components (ours) so
 * Unlist and Drop can undo exactly those.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using HarmonyLib;

namespace ValheimUnified
{
    internal static class CustomPlants
    {
        /// <summary>
        /// Target rejects any name already starting with this, so a sapling can never become a
        /// target of another sapling.
        /// </summary>
        internal const string Prefix = "VU_Sapling_";
        /// <summary>
        /// Target name to prefab, filled by Define and read by Choices; entries may later point at
        /// destroyed objects, which Choices skips.
        /// </summary>
        private static readonly Dictionary<string, GameObject> targets = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names of every tree's stub prefab, so stumps are never offered as targets.
        /// </summary>
        private static readonly HashSet<string> stubs = new HashSet<string>();

        /// <summary>
        /// Both collections are cleared first, so a repeat call starts fresh; with no scene they
        /// stay empty. Stubs are gathered in a separate first pass because Target consults them.
        /// </summary>
        internal static void Define()
        {
            targets.Clear();
            stubs.Clear();
            if (!ZNetScene.instance) return;
            foreach (GameObject go in ZNetScene.instance.m_prefabs)
            {
                TreeBase tree = go ? go.GetComponent<TreeBase>() : null;
                if (tree && tree.m_stubPrefab) stubs.Add(tree.m_stubPrefab.name);
            }

            foreach (GameObject go in ZNetScene.instance.m_prefabs.ToArray())
            {
                if (!Target(go)) continue;
                targets[go.name] = go;
                // The lambda captures the name as a string, so the maker later looks the prefab up
                // again by name through Sapling instead of holding this object.
                string id = go.name;
                CustomPrefabs.Define(Prefix + id, () => Sapling(id));
            }
        }

        /// <summary>
        /// Rules are checked in order: rejects come first, then any TreeBase is accepted, and
        /// otherwise only a Destructible qualifies. Example: a networked prefab with a Destructible
        /// whose chop modifier is Immune returns false.
        /// </summary>
        internal static bool Target(GameObject p)
        {
            if (!p || p.name.StartsWith(Prefix, StringComparison.Ordinal) || stubs.Contains(p.name) ||
                !p.GetComponent<ZNetView>()) return false;
            // Buildables, growing plants, pickables, ore rocks, creatures, structures, items, logs
            // and containers are excluded even when they carry a TreeBase or Destructible.
            if (p.GetComponent<Piece>() || p.GetComponent<Plant>() || p.GetComponent<Pickable>() ||
                p.GetComponent<MineRock>() || p.GetComponent<MineRock5>() || p.GetComponent<Character>() ||
                p.GetComponent<WearNTear>() || p.GetComponent<ItemDrop>() || p.GetComponent<TreeLog>() ||
                p.GetComponent<Container>()) return false;
            if (p.GetComponent<TreeBase>()) return true;
            Destructible destructible = p.GetComponent<Destructible>();
            return destructible && destructible.m_destructibleType != DestructibleType.Character
                && destructible.m_damages.m_chop != HitData.DamageModifier.Immune
                && destructible.m_damages.m_chop != HitData.DamageModifier.Ignore;
        }

        /// <summary>
        /// A networked Pickable that is not a growing Plant and names an item prefab; Tick uses
        /// that item as the planting cost.
        /// </summary>
        internal static bool Wild(GameObject p)
        {
            return p && p.GetComponent<ZNetView>() && p.GetComponent<Pickable>()
                && !p.GetComponent<Plant>() && p.GetComponent<Pickable>().m_itemPrefab;
        }

        internal static IEnumerable<GameObject> Choices()
        {
            // Called for its Prepare side effect, which reruns Declare when the scene has changed;
            // the return value is discarded.
            CustomPrefabs.Known(0);
            HashSet<string> veg = Vegetation();
            // Yields targets that are trees or appear in the zone vegetation list, skipping
            // entries whose prefab has been destroyed.
            foreach (KeyValuePair<string, GameObject> item in targets)
                if (item.Value && (item.Value.GetComponent<TreeBase>() || veg.Contains(item.Key))) yield return item.Value;
        }
        internal static IEnumerable<GameObject> WildChoices()
        {
            if (!ZNetScene.instance) yield break;
            foreach (GameObject go in ZNetScene.instance.m_prefabs) if (Wild(go)) yield return go;
        }
        private static HashSet<string> Vegetation()
        {
            HashSet<string> set = new HashSet<string>();
            if (ZoneSystem.instance)
                foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation)
                    if (veg != null && veg.m_prefab) set.Add(veg.m_prefab.name);
            return set;
        }
        /// <summary>
        /// ORs the biome flags of every enabled vegetation entry that uses exactly this prefab.
        /// Example: entries for Meadows and BlackForest give both flags; with no entry the cast of
        /// -1 sets every bit.
        /// </summary>
        private static Heightmap.Biome Biomes(GameObject target)
        {
            Heightmap.Biome biome = 0;
            if (ZoneSystem.instance)
                foreach (ZoneSystem.ZoneVegetation veg in ZoneSystem.instance.m_vegetation)
                    if (veg != null && veg.m_enable && veg.m_prefab == target) biome |= veg.m_biome;
            return biome != 0 ? biome : (Heightmap.Biome)(-1);
        }
        /// <summary>
        /// Uses the localized hover text unless it is empty or starts with "[", then falls back to
        /// a shortened prefab name.
        /// </summary>
        internal static string Name(GameObject p)
        {
            HoverText hover = p.GetComponent<HoverText>();
            string text = hover && !string.IsNullOrEmpty(hover.m_text) ? Lang.Game(hover.m_text) : "";
            return text.Length > 0 && !text.StartsWith("[", StringComparison.Ordinal) ? text : Short(p.name);
        }
        /// <summary>
        /// Takes the first drop that has an ItemDrop from the tree's drop table or, for non-trees,
        /// from DropOnDestroyed; otherwise the "Wood" item. May return null.
        /// </summary>
        internal static ItemDrop Cost(GameObject target)
        {
            TreeBase tree = target.GetComponent<TreeBase>();
            DropTable drops = tree ? tree.m_dropWhenDestroyed : target.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed;
            ItemDrop drop = drops?.m_drops?.Select(d => d.m_item ? d.m_item.GetComponent<ItemDrop>() : null).FirstOrDefault(x => x);
            if (drop) return drop;
            GameObject wood = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Wood") : null;
            return wood ? wood.GetComponent<ItemDrop>() : null;
        }
        /// <summary>
        /// Prefers Beech_Sapling when it has both Plant and Piece, else the first buildable Plant
        /// that grows into at least one TreeBase; null if none. The caller must have checked that
        /// the scene exists.
        /// </summary>
        private static GameObject Base()
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject beech = scene.GetPrefab("Beech_Sapling");
            if (beech && beech.GetComponent<Plant>() && beech.GetComponent<Piece>()) return beech;
            return scene.m_prefabs.FirstOrDefault(p => p && p.GetComponent<Piece>()
                && p.GetComponent<Plant>()?.m_grownPrefabs?.Any(g => g && g.GetComponent<TreeBase>()) == true);
        }
        /// <summary>
        /// The maker registered by Define. Returning null when the target or base is missing leaves
        /// nothing cached, so Resolve retries on the next lookup.
        /// </summary>
        private static GameObject Sapling(string id)
        {
            GameObject target = ZNetScene.instance ? ZNetScene.instance.GetPrefab(id) : null;
            GameObject baseline = ZNetScene.instance ? Base() : null;
            if (!target || !baseline) return null;
            GameObject go = CustomPrefabs.Clone(baseline, Prefix + id);
            Plant plant = go.GetComponent<Plant>();
            plant.m_grownPrefabs = new[] { target };
            // Non-tree targets grow at fixed scale 1; trees keep the base sapling's scale range.
            if (!target.GetComponent<TreeBase>()) plant.m_minScale = plant.m_maxScale = 1f;
            // Keeps the sapling in place instead of destroying it when growth is blocked.
            plant.m_destroyIfCantGrow = false;
            plant.m_biome = Biomes(target);
            // Same token key as the piece name in Configure, so both show the same text.
            plant.m_name = Lang.Token("vu_sapling_" + target.name, () => Lang.L("Росток: ") + Name(target));
            Configure(go, target);
            return go;
        }
        /// <summary>
        /// Runs at creation and again on every Tick rebuild, so setting changes reach an already
        /// built sapling.
        /// </summary>
        private static void Configure(GameObject sapling, GameObject target)
        {
            Piece piece = sapling.GetComponent<Piece>();
            Plant plant = sapling.GetComponent<Plant>();
            if (!piece || !plant) return;
            piece.m_name = Lang.Token("vu_sapling_" + target.name, () => Lang.L("Росток: ") + Name(target));
            piece.m_description = Lang.Token("vu_sapling_desc_" + target.name, () => Lang.L("Вырастает в: ") + Name(target));
            plant.m_needCultivatedGround = Settings.Get<bool>("CustomPlants", "CultivatedOnly");
            ItemDrop item = Cost(target);
            // When no cost item is found the base sapling's own requirements stay; m_recover true
            // refunds the cost on removal.
            if (item) piece.m_resources = new[] { new Piece.Requirement
                { m_resItem = item, m_amount = Settings.Get<int>("CustomPlants", "SaplingCost"), m_recover = true } };
        }

        /// <summary>
        /// Only entries this class appended to the table, so Unlist never removes the game's own
        /// pieces.
        /// </summary>
        private static readonly List<GameObject> listed = new List<GameObject>();
        /// <summary>
        /// Piece components this class added to wild plant prefabs, keyed by the plant prefab.
        /// </summary>
        private static readonly Dictionary<GameObject, Piece> ours = new Dictionary<GameObject, Piece>();
        /// <summary>
        /// Pieces already passed to Destroy; Unity destroys them at frame end, and until then this
        /// set stops Tick from mistaking them for the plant's own Piece.
        /// </summary>
        private static readonly HashSet<Piece> dying = new HashSet<Piece>();
        private static ZNetScene scene;
        private static PieceTable table;
        private static string state;
        /// <summary>
        /// Unscaled time before which Tick does nothing; Reset sets 0 so the next Tick runs.
        /// </summary>
        private static float next;

        internal static void Reset()
        {
            Unlist();
            Drop(null);
            state = null;
            next = 0;
        }
        private static void Unlist()
        {
            if (table) foreach (GameObject go in listed) table.m_pieces.Remove(go);
            listed.Clear();
        }
        /// <summary>
        /// Destroys every added Piece whose plant is not in keep, and drops entries whose plant
        /// prefab is gone; a null keep removes all. Iterates a copy because it removes from ours.
        /// </summary>
        private static void Drop(HashSet<GameObject> keep)
        {
            foreach (KeyValuePair<GameObject, Piece> own in ours.ToArray())
                if (keep == null || !own.Key || !keep.Contains(own.Key))
                { if (own.Value) { dying.Add(own.Value); UnityEngine.Object.Destroy(own.Value); } ours.Remove(own.Key); }
        }
        internal static void Tick()
        {
            // Runs at most once per second of unscaled time and only while ObjectDB and the scene
            // exist.
            if (Time.unscaledTime < next || !ObjectDB.instance || !ZNetScene.instance) return;
            next = Time.unscaledTime + 1;
            dying.RemoveWhere(p => !p);
            ItemDrop cult = ObjectDB.instance.GetItemPrefab("Cultivator")?.GetComponent<ItemDrop>();
            PieceTable pieces = cult ? cult.m_itemData.m_shared.m_buildPieces : null;
            if (!pieces) return;
            // Joins the scene instance id and all seven settings; changing SaplingCost from 1 to 2
            // changes the key and forces a rebuild.
            string key = ZNetScene.instance.GetInstanceID() + "|" + Settings.Get<string>("CustomPlants", "Saplings") + "|" +
                Settings.Get<string>("CustomPlants", "WildPlants") + "|" + Settings.Get<int>("CustomPlants", "SaplingCost") + "|"
                + Settings.Get<int>("CustomPlants", "WildCost") + "|" + Settings.Get<bool>("CustomPlants", "CultivatedOnly") + "|"
                + Settings.Get<bool>("CustomPlants", "WildCultivatedOnly");
            if (key == state && table == pieces && scene == ZNetScene.instance) return;
            // Previous additions are removed first, so each entry listed below reflects the
            // current settings.
            Unlist();
            state = key;
            table = pieces;
            scene = ZNetScene.instance;

            HashSet<GameObject> keep = new HashSet<GameObject>();
            foreach (string id in Csv(Settings.Get<string>("CustomPlants", "Saplings")))
            {
                GameObject target = ZNetScene.instance.GetPrefab(id);
                GameObject sapling = target ? CustomPrefabs.Get(Prefix + id) : null;
                // CustomPrefabs.Get builds the sapling on first use; a missing target or failed
                // build is logged and skipped.
                if (!sapling) { Plugin.Log.LogWarning("New plantings: no object" + id + " - skipped."); continue; }
                Configure(sapling, target);
                // Avoids duplicates, and only entries appended here are tracked for Unlist.
                if (!table.m_pieces.Contains(sapling))
                {
                    table.m_pieces.Add(sapling);
                    listed.Add(sapling);
                }
            }
            foreach (string id in Csv(Settings.Get<string>("CustomPlants", "WildPlants")))
            {
                GameObject plant = ZNetScene.instance.GetPrefab(id);
                if (!Wild(plant)) { Plugin.Log.LogWarning("New plantings:" + id + " is not a pickable plant - skipped."); continue; }
                Piece ourPiece;
                ours.TryGetValue(plant, out ourPiece);
                Piece original = plant.GetComponent<Piece>();
                // A plant with its own Piece, not one of ours and not awaiting destruction, is
                // listed as is with its own cost.
                if (!ourPiece && original && !dying.Contains(original))
                {
                    if (!table.m_pieces.Contains(plant))
                    {
                        table.m_pieces.Add(plant);
                        listed.Add(plant);
                    }
                    continue;
                }
                ItemDrop item = plant.GetComponent<Pickable>().m_itemPrefab.GetComponent<ItemDrop>();
                if (!item) continue;
                // The Piece is added once and reused on later rebuilds.
                if (!ourPiece) ours[plant] = ourPiece = plant.AddComponent<Piece>();
                // Marks the plant so the final Drop keeps its Piece.
                keep.Add(plant);
                ourPiece.m_name = item.m_itemData.m_shared.m_name;
                ourPiece.m_description = Lang.Token("vu_wildplant_desc", () => Lang.L("Посадка собираемого растения"));
                ourPiece.m_icon = item.m_itemData.GetIcon();
                ourPiece.m_groundOnly = true;
                ourPiece.m_cultivatedGroundOnly = Settings.Get<bool>("CustomPlants", "WildCultivatedOnly");
                ourPiece.m_category = Piece.PieceCategory.Misc;
                // m_recover false: removing the planted result gives no refund.
                ourPiece.m_resources = new[] { new Piece.Requirement
                    { m_resItem = item, m_amount = Settings.Get<int>("CustomPlants", "WildCost"), m_recover = false } };
                if (!table.m_pieces.Contains(plant))
                {
                    table.m_pieces.Add(plant);
                    listed.Add(plant);
                }
            }
            // Removes added Pieces from plants no longer named in WildPlants.
            Drop(keep);
        }
        internal static bool Regrows(Pickable p)
        {
            return p && p.m_respawnTimeMinutes > 0;
        }
        /// <summary>
        /// Strips the first matching prefix, turns underscores into spaces, splits
        /// lowercase-uppercase boundaries, trims and caps at 18 characters plus an ellipsis.
        /// Example: "Pickable_ThistleWild" becomes "Thistle Wild".
        /// </summary>
        internal static string Short(string id)
        {
            string value = id ?? "";
            foreach (string p in new[] { "Pickable_", "pickable_", "Pickable" })
                if (value.StartsWith(p, StringComparison.Ordinal)) { value = value.Substring(p.Length); break; }
            value = Regex.Replace(value.Replace("_", " "), "(?<=[a-z])(?=[A-Z])", " ").Trim();
            return value.Length > 18 ? value.Substring(0, 18) + "…" : value;
        }
        /// <summary>
        /// Splits on comma, semicolon or newline, trims, drops empty items and removes duplicates.
        /// Example: "a, b;;a\n" gives "a" and "b".
        /// </summary>
        internal static string[] Csv(string value)
        {
            return (value ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).Distinct().ToArray();
        }
    }
}
