/*
 * Spreads one cultivator planting into a grid and previews where that grid would land. The
 * PlacePiece postfix hands the placed piece to Add, which queues the surrounding grid points; Tick
 * drains that queue a few entries per frame, checking each with Valid, covering shortages through
 * Resources, and calling PlaceGrid. The ghost postfix drives Preview, which draws a green or red
 * square per point, validating a slice of points per frame. Pollination keeps NearbySet indexes of
 * beehives and farm crops to speed growth and raise harvests near working hives.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ValheimUnified
{
    internal static class Planting
    {
        /// <summary>
        /// Pending grid points; Add fills it only while empty, so one grid is processed at a time.
        /// </summary>
        private static readonly Queue<PlantPoint> queue = new Queue<PlantPoint>();
        /// <summary>
        /// Pool reused by index: preview point i is drawn by markers[i]; surplus markers are
        /// hidden, not destroyed.
        /// </summary>
        private static readonly List<LineRenderer> markers = new List<LineRenderer>();
        private static Material material;
        private static bool grid = true;
        /// <summary>
        /// True only inside PlaceGrid, so the PlacePiece postfix it triggers does not queue a new
        /// grid from a grid-placed plant.
        /// </summary>
        private static bool placing;
        /// <summary>
        /// Set while Resources.Gate is still gathering materials; Tick waits on it before retrying
        /// the head entry.
        /// </summary>
        private static bool staging;
        private static float nextPreview;
        private static List<Vector3> previewPoints;
        private static int previewCursor;
        private static Piece previewPiece;
        private static Vector3 previewOrigin;
        private static Quaternion previewRotation;

        internal static void Reset()
        {
            queue.Clear();
            foreach (LineRenderer line in markers)
                if (line)
                    UnityEngine.Object.Destroy(line.gameObject);
            markers.Clear();
            if (material)
                UnityEngine.Object.Destroy(material);
            material = null;
            placing = false;
            staging = false;
            previewPoints = null;
            previewPiece = null;
            previewCursor = 0;
        }

        private static float Spacing(Piece piece)
        {
            // A per-prefab rule wins, clamped to 0.5–20. Otherwise, with AutoSpacing on a Plant,
            // the gap is twice the grow radius plus ExtraSpacing, at least 0.5: radius 0.5 and
            // extra 0.25 give 1.25; anything else uses the fixed Spacing setting.
            PlantRule rule =
                Rules.Plants.FirstOrDefault(x => x.Prefab == Utils.GetPrefabName(piece.gameObject));
            Plant plant = piece.GetComponent<Plant>();
            if (rule == null) return Settings.Get<bool>("PlantGrid", "AutoSpacing") && plant
                ? Math.Max(.5f, plant.m_growRadius * 2f + Settings.Get<float>("PlantGrid", "ExtraSpacing"))
                : Settings.Get<float>("PlantGrid", "Spacing");
            return Mathf.Clamp(rule.Spacing, .5f, 20f);
        }

        internal static Quaternion Frame(Vector3 origin, Quaternion rotation)
        {
            Vector3 up = PortalCargo.Up(origin);
            // Flattens the facing onto the plane normal to local up; if it is nearly parallel to
            // up (length under 0.1), up × right is used instead.
            Vector3 flat = Vector3.ProjectOnPlane(rotation * Vector3.forward, up);
            if (flat.sqrMagnitude < .01f) flat = Vector3.Cross(up, Vector3.right);
            return Quaternion.LookRotation(flat.normalized, up);
        }

        internal static IEnumerable<Vector3> Points(Piece piece, Vector3 origin, Quaternion rotation)
        {
            // As an iterator, spacing and settings are read only when enumeration starts.
            float gap = Spacing(piece);
            rotation = Frame(origin, rotation);
            int rows = Settings.Get<int>("PlantGrid", "Rows");
            int cols = Settings.Get<int>("PlantGrid", "Columns");
            for (int y = 0; y < rows; ++y)
                for (int x = 0; x < cols; ++x)
                {
                    // Offsets are centred by integer division: 3 columns give dx -1..1, 4 give
                    // -2..1. The (0,0) cell is skipped because the player's own placement fills
                    // it, so a 3 by 3 grid yields 8 points.
                    int dx = x - cols / 2, dz = y - rows / 2;
                    if (dx != 0 || dz != 0) yield return origin + rotation * new Vector3(dx * gap, 0, dz * gap);
                }
        }

        internal static bool Valid(Piece piece, Vector3 point, out Vector3 ground)
        {
            ground = point;
            Player player = Player.m_localPlayer;
            Plant plant = piece.GetComponent<Plant>();
            if (!player || !PlantCatalog.Plantable(piece) || (plant && plant.m_attachDistance > 0)) return false;
            Vector3 up = PortalCargo.Up(point);
            // Casts down along local up from 10 units above, 30 units long, against terrain only,
            // so ground becomes the terrain surface under the point.
            if (!Physics.Raycast(point + up * 10f, -up, out RaycastHit hit, 30f, LayerMask.GetMask("terrain"))) return false;
            ground = hit.point;
            if (Vector3.Distance(player.transform.position, ground) > player.m_maxPlaceDistance + .5f || !Network.Ward(ground, player.GetPlayerID())) return false;
            Heightmap map = Heightmap.FindHeightmap(ground);
            if (!map) return false;
            Heightmap.Biome biome = map.GetBiome(ground);
            // Plants need a biome bit shared with their allowed mask and, if required, cultivated
            // ground; other pieces only check their cultivated-ground flag.
            if (plant && (((biome & plant.m_biome) == 0) || (plant.m_needCultivatedGround && !map.IsCultivated(ground)))) return false;
            if (!plant && piece.m_cultivatedGroundOnly && !map.IsCultivated(ground)) return false;
            // Heat- and cold-intolerant plants are refused in Ash Lands, or Deep North and
            // Mountain, unless the point is inside a shield.
            if (plant && !plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(ground)) return false;
            if (plant && !plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain) && !ShieldGenerator.IsInsideShield(ground)) return false;
            // Anything solid above the point within 100 units counts as cover and rejects it.
            if (Physics.Raycast(ground + up * .05f, up, 100f, LayerMask.GetMask("Default", "static_solid", "piece"))) return false;
            // Searches the plant's grow radius, or 0.35 for non-plants; the ghost's own colliders
            // are skipped, and any other collider blocks unless it belongs to a Plant that is not
            // Healthy.
            foreach (Collider collider in Physics.OverlapSphere(ground, plant ? plant.m_growRadius : .35f,
                LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid")))
            {
                if (player.m_placementGhost && collider.transform.IsChildOf(player.m_placementGhost.transform)) continue;
                Plant existing = collider.GetComponentInParent<Plant>();
                if (!existing || existing.GetStatus() == Plant.Status.Healthy) return false;
            }
            return true;
        }

        internal static void Add(Piece piece, Vector3 position, Quaternion rotation)
        {
            // Ignores calls made from PlaceGrid, a disabled grid, non-plantable pieces, a grid
            // still in progress, and tools other than the Cultivator.
            if (placing || !grid || !PlantCatalog.Plantable(piece) || queue.Count > 0 ||
                Util.Tool(Player.m_localPlayer) != "Cultivator") return;
            // Each point gets its own up-aligned frame; RandomRotation adds an integer yaw of 0 to
            // 359 degrees, since the int Random.Range excludes its maximum.
            foreach (Vector3 point in Points(piece, position, rotation))
                queue.Enqueue(new PlantPoint
                {
                    Piece = piece,
                    Position = point,
                    Rotation = Settings.Get<bool>("PlantGrid", "RandomRotation")
                        ? Frame(point, rotation) * Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0)
                        : Frame(point, rotation)
                });
        }

        internal static void Preview(Player p)
        {
            Piece piece = p.GetSelectedPiece();
            if (!grid || !p.m_placementGhost || !piece || !PlantCatalog.Plantable(piece) ||
                Util.Tool(p) != "Cultivator") { Hide(); return; }
            Vector3 origin = p.m_placementGhost.transform.position;
            Quaternion rotation = Frame(origin, p.m_placementGhost.transform.rotation);
            if (Settings.Get<bool>("PlantGrid", "SnapToPlants"))
            {
                // SnapToPlants takes the nearest piece of the same prefab within 1.5 spacings that
                // is neither the ghost nor part of it.
                Piece anchor = Physics.OverlapSphere(origin, Spacing(piece) * 1.5f, LayerMask.GetMask("piece", "piece_nonsolid"))
                    .Select(c => c.GetComponentInParent<Piece>())
                    .Where(c => c && Utils.GetPrefabName(c.gameObject) == Utils.GetPrefabName(piece.gameObject)
                        && c.gameObject != p.m_placementGhost && !c.transform.IsChildOf(p.m_placementGhost.transform))
                    .OrderBy(c => (c.transform.position - origin).sqrMagnitude)
                    .FirstOrDefault();
                if (anchor)
                {
                    Quaternion axes = Frame(anchor.transform.position, anchor.transform.rotation);
                    // The ghost position is expressed in the anchor's frame and its x and z
                    // rounded to whole gaps, keeping local height: gap 1 and local (1.4, 0.1,
                    // -0.6) become (1, 0.1, -1). The ghost is moved there and the grid takes the
                    // anchor's axes.
                    Vector3 local = Quaternion.Inverse(axes) * (origin - anchor.transform.position);
                    float gap = Spacing(piece);
                    origin = anchor.transform.position + axes * new Vector3
                    {
                        x = Mathf.Round(local.x / gap) * gap,
                        y = local.y,
                        z = Mathf.Round(local.z / gap) * gap
                    };
                    p.m_placementGhost.transform.position = origin;
                    rotation = axes;
                }
            }
            // Rebuilds for a new piece, or once the current pass has finished and the ghost moved
            // over 0.2 units, turned over 2 degrees, or half a second passed; an unfinished pass
            // is not restarted for the same piece.
            if (previewPoints == null || piece != previewPiece || (previewCursor >= previewPoints.Count &&
                ((origin - previewOrigin).sqrMagnitude > .04f || Quaternion.Angle(rotation, previewRotation) > 2f ||
                    Time.time >= nextPreview)))
            {
                previewPiece = piece;
                previewOrigin = origin;
                previewRotation = rotation;
                previewPoints = Points(piece, origin, rotation).ToList();
                previewCursor = 0;
                nextPreview = Time.time + .5f;
                // Hides markers beyond the new point count so a smaller grid leaves no stale
                // squares.
                for (int leftover = previewPoints.Count; leftover < markers.Count; ++leftover)
                    markers[leftover].gameObject.SetActive(false);
            }
            // Only PreviewPerFrame points are validated per call: 24 points at 8 per frame take
            // three frames to draw.
            int end = Math.Min(previewPoints.Count, previewCursor + Settings.Get<int>("PlantGrid", "PreviewPerFrame"));
            for (int i = previewCursor; i < end; ++i)
            {
                Vector3 point = previewPoints[i];
                // Uses the rotation the points were built with, not a newer ghost rotation.
                rotation = previewRotation;
                bool ok = Valid(piece, point, out Vector3 ground);
                LineRenderer line;
                // The pool grows on demand; the shared material is made once from Sprites/Default
                // or Unlit/Color, throwing if neither shader exists.
                if (i >= markers.Count)
                {
                    GameObject marker = new GameObject("VU planting preview") { hideFlags = HideFlags.DontSave };
                    line = marker.AddComponent<LineRenderer>();
                    line.useWorldSpace = true;
                    line.positionCount = 5;
                    line.startWidth = line.endWidth = .025f;
                    if (!material)
                    {
                        Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
                        if (!shader) throw new InvalidOperationException("Preview shader unavailable");
                        material = new Material(shader);
                    }
                    line.sharedMaterial = material;
                    markers.Add(line);
                }
                else line = markers[i];
                line.gameObject.SetActive(true);
                line.startColor = line.endColor = ok ? Color.green : Color.red;
                Quaternion plantRotation = Frame(point, rotation);
                // A valid point is drawn at its terrain hit, an invalid one at the raw grid point,
                // raised 0.08 along up; five corners close a 0.3 by 0.3 square.
                Vector3 center = (ok ? ground : point) + PortalCargo.Up(point) * .08f;
                float half = .15f;
                line.SetPositions(new[]
                {
                    center + plantRotation * new Vector3(-half, 0, -half),
                    center + plantRotation * new Vector3(half, 0, -half),
                    center + plantRotation * new Vector3(half, 0, half),
                    center + plantRotation * new Vector3(-half, 0, half),
                    center + plantRotation * new Vector3(-half, 0, -half)
                });
            }
            previewCursor = end;
        }

        private static void Hide()
        {
            // Dropping the points forces the next Preview to rebuild; markers are deactivated and
            // kept for reuse.
            previewPoints = null;
            previewCursor = 0;
            foreach (LineRenderer line in markers)
                if (line)
                    line.gameObject.SetActive(false);
        }

        internal static void Tick()
        {
            // The toggle key is only read on frames where some key went down and input is allowed;
            // switching off drops the queue and preview.
            if (UnityEngine.Input.anyKeyDown && UnityEngine.Input.GetKeyDown(Settings.Key("PlantGrid", "ToggleKey"))
                && Util.InputAllowed())
            {
                grid = !grid;
                Util.Message(grid ? Lang.L("Сетка посадки включена") : Lang.L("Сетка посадки выключена"));
                if (!grid) { queue.Clear(); Hide(); }
            }
            Player player = Player.m_localPlayer;
            if (!Util.Local(player) || !grid) { queue.Clear(); Hide(); return; }
            // While Resources is still gathering, nothing is dequeued; once it finishes, the same
            // head entry is checked again.
            if (staging && Resources.Pending) return;
            staging = false;
            // At most PlantsPerFrame entries per call; discarded entries count toward that limit.
            for (int count = 0; count < Settings.Get<int>("PlantGrid", "PlantsPerFrame") && queue.Count > 0; ++count)
            {
                PlantPoint entry = queue.Peek();
                // Discards entries whose piece was destroyed, whose point no longer validates, or
                // that come up after the player leaves the Cultivator.
                if (!entry.Piece || Util.Tool(player) != "Cultivator" || !Valid(entry.Piece, entry.Position, out Vector3 ground))
                {
                    queue.Dequeue();
                    continue;
                }
                // Keeps only the shortfall per resource: a cost of 5 with 3 carried gives a need
                // of 2; fully covered resources are left out.
                List<Need> needs = (from r in entry.Piece.m_resources.Where(r => r.m_resItem && r.m_amount > 0)
                                    select new Need
                                    {
                                        Name = r.m_resItem.m_itemData.m_shared.m_name,
                                        Prefab = Utils.GetPrefabName(r.m_resItem.gameObject),
                                        Amount = Math.Max(0, r.m_amount -
                                            player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name)),
                                        Quality = -1
                                    }).Where(x => x.Amount > 0).ToList();
                bool cheat = player.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(entry.Piece.FreeBuildKey());
                if (needs.Count > 0 && !cheat)
                {
                    // Without NearbyResources building support, any shortage cancels the rest of
                    // the grid.
                    if (!Modules.Active("NearbyResources") || !Settings.Get<bool>("NearbyResources", "Build"))
                    { queue.Clear(); return; }
                    // If Gate refuses with nothing pending, the grid is cancelled; if pending,
                    // staging makes later ticks wait for it.
                    if (!Resources.Gate(player, needs, null))
                    {
                        staging = Resources.Pending;
                        if (!staging) queue.Clear();
                        return;
                    }
                }
                PlaceGrid(player, entry, ground);
            }
        }

        private static void PlaceGrid(Player p, PlantPoint point, Vector3 ground)
        {
            float stamina = p.GetBuildStamina();
            // Without stamina the entry stays at the head and is tried again on a later pass.
            if (!p.HaveStamina(stamina)) return;
            // Returns if the queue was cleared or its head changed since the entry was peeked.
            if (queue.Count == 0 || queue.Peek() != point) return;
            queue.Dequeue();
            // placing stays set across PlacePiece so the hooked postfix starts no new grid;
            // finally resets it even if placement throws.
            placing = true;
            try
            {
                bool cheat = p.NoCostCheat() || ZoneSystem.instance.GetGlobalKey(point.Piece.FreeBuildKey());
                // Places at Valid's terrain hit with the stored rotation; resources are consumed
                // only without a cost cheat, then stamina and, for durable tools, durability
                // scaled by Game.m_durabilityRate.
                p.PlacePiece(point.Piece, ground, point.Rotation, false,
                    p.GetInventory().ItemCheated(point.Piece.m_resources));
                if (!cheat) p.ConsumeResources(point.Piece.m_resources, 0);
                p.UseStamina(stamina);
                ItemDrop.ItemData tool = p.GetRightItem();
                if (tool?.m_shared.m_useDurability == true)
                    tool.m_durability -= p.GetPlaceDurability(tool) * Game.m_durabilityRate;
            }
            finally { placing = false; }
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class PlantHooks
    {
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Player), "PlacePiece")]
        private static void Place(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
        {
            if (Util.Local(__instance)) Modules.Run("PlantGrid", () => Planting.Add(piece, pos, rot));
        }

        /// <summary>
        /// Runs after the game positions the ghost each frame, so Preview's snapping overrides that
        /// position.
        /// </summary>
        [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static void Ghost(Player __instance)
        {
            if (Util.Local(__instance)) Modules.Run("PlantGrid", () => Planting.Preview(__instance));
        }
    }

    internal static class PlantRules
    {
        internal static void Validate(PlantRule r)
        {
            // Rejects a null rule, a blank or over-160-character prefab, or spacing outside
            // 0.5–20; optional numbers must be -1 or within 0 and their cap, GrowthMax below
            // GrowthMin is refused only when both are set, and Yield must be 0 to 1000.
            if (r == null || string.IsNullOrWhiteSpace(r.Prefab) || r.Prefab.Length > 160 || !DivingSpace.Finite(r.Spacing)
                || r.Spacing < .5f || r.Spacing > 20f || !Valid(r.GrowthMin, 864000f) || !Valid(r.GrowthMax, 864000f)
                || (r.GrowthMin >= 0 && r.GrowthMax >= 0 && r.GrowthMax < r.GrowthMin) || !Valid(r.GrowRadius, 20f)
                || !Valid(r.RespawnMinutes, 14400f) || r.Yield < 0 || r.Yield > 1000)
                throw new ArgumentException(Lang.L("Некорректное правило посадки: ") + (r != null ? r.Prefab : null));
        }

        private static bool Valid(float v, float max) => DivingSpace.Finite(v) && (v == -1 || (v >= 0 && v <= max));
    }

    internal static class Pollination
    {
        private static readonly NearbySet<Beehive> hives = new NearbySet<Beehive>();
        /// <summary>
        /// Holds Plants and Pickables that count as crops, filled only while watching; hives are
        /// filled only while tracking.
        /// </summary>
        private static readonly NearbySet<Component> plants = new NearbySet<Component>();
        private static readonly Dictionary<Beehive, KeyValuePair<float, bool>> working = new Dictionary<Beehive, KeyValuePair<float, bool>>();
        private static readonly List<Beehive> gone = new List<Beehive>();
        private static readonly List<Beehive> counted = new List<Beehive>();
        /// <summary>
        /// Shared list returned by Near; each call overwrites it, so callers must use it before
        /// calling again.
        /// </summary>
        private static readonly List<Beehive> seen = new List<Beehive>();
        private static readonly List<Component> near = new List<Component>();
        private static readonly Dictionary<int, bool> cropPlants = new Dictionary<int, bool>();
        private static bool tracking;
        private static bool watching;
        private static float pruned;

        internal static bool On => Modules.Active("Pollination");

        internal static void Reset()
        {
            tracking = watching = false;
            hives.Clear(); plants.Clear(); working.Clear(); BeeFlights.Reset();
        }

        internal static void Register(Beehive hive) { if (tracking && hive) hives.Add(hive); }

        internal static void Register(Plant plant) { if (watching && plant && IsCrop(plant)) plants.Add(plant); }

        internal static void Register(Pickable pick)
        {
            if (watching && pick && pick.m_pickRaiseSkill == Skills.SkillType.Farming) plants.Add(pick);
        }

        internal static void Maintain()
        {
            try
            {
                if (!On) { if (tracking || watching || hives.Count > 0 || plants.Count > 0) Reset(); return; }
                if (!tracking)
                {
                    tracking = true;
                    foreach (Beehive hive in UnityEngine.Object.FindObjectsByType<Beehive>(FindObjectsSortMode.None))
                        Register(hive);
                }
                bool show = !Ui.Headless && Settings.Get<bool>("Pollination", "ShowBees");
                // Crop tracking follows ShowBees and stays off when headless; each change clears
                // the crop index and, when turning on, rescans every Plant and Pickable.
                if (show != watching)
                {
                    watching = show;
                    plants.Clear();
                    if (show)
                    {
                        foreach (Plant plant in UnityEngine.Object.FindObjectsByType<Plant>(FindObjectsSortMode.None))
                            Register(plant);
                        foreach (Pickable pick in UnityEngine.Object.FindObjectsByType<Pickable>(FindObjectsSortMode.None))
                            Register(pick);
                    }
                }
                // Runs at most every 5 seconds, pruning destroyed hives and crops, then cache
                // entries of destroyed hives, collected first because the dictionary cannot change
                // while enumerated.
                if (Time.time < pruned) return; pruned = Time.time + 5f;
                hives.Prune(); plants.Prune(); gone.Clear();
                foreach (Beehive key in working.Keys) if (!key) gone.Add(key);
                foreach (Beehive hive in gone) working.Remove(hive); gone.Clear();
            }
            catch (Exception e) { Modules.Fault("Pollination", "Maintain", e); }
        }

        private static bool IsCrop(Plant plant)
        {
            // Networked plants are keyed by ZDO prefab hash, others by the stable hash of the
            // prefab name; a plant is a crop if any grown prefab has a Farming Pickable.
            ZDO zdo = plant.m_nview ? plant.m_nview.GetZDO() : null;
            int key = zdo != null ? zdo.GetPrefab() : Utils.GetPrefabName(plant.gameObject).GetStableHashCode();
            if (!cropPlants.TryGetValue(key, out bool crop))
                cropPlants[key] = crop = plant.m_grownPrefabs != null && plant.m_grownPrefabs.Any(g =>
                    g && g.GetComponent<Pickable>()?.m_pickRaiseSkill == Skills.SkillType.Farming);
            return crop;
        }

        private static bool Works(Beehive hive)
        {
            float now = Time.time;
            // A hive's result is reused for 10 seconds: it needs a valid network view, an
            // acceptable biome and free space.
            if (working.TryGetValue(hive, out var cached) && now < cached.Key) return cached.Value;
            bool ok = hive.m_nview && hive.m_nview.IsValid() && hive.CheckBiome() && hive.HaveFreeSpace();
            working[hive] = new KeyValuePair<float, bool>(now + 10f, ok);
            return ok;
        }

        internal static float Radius => Settings.Get<float>("Pollination", "BeeRadius");

        internal static int Hives(Vector3 point)
        {
            if (hives.Count == 0) return 0;
            float radius = Radius;
            int max = Settings.Get<int>("Pollination", "BeeHives");
            int count = 0;
            // Counts working hives within BeeRadius, stopping at BeeHives: a cap of 2 with five
            // working hives nearby gives 2.
            hives.Near(point, radius, counted);
            foreach (Beehive hive in counted)
                if (Works(hive) && ++count >= max) break;
            counted.Clear(); return count;
        }

        /// <summary>
        /// Each hive cuts growth by percentPerHive percent, floored at 0.1: 2 hives at 15 give 0.7,
        /// 10 hives at 15 give 0.1.
        /// </summary>
        internal static float GrowthFactor(int hives, int percentPerHive)
            => Mathf.Clamp(1f - hives * percentPerHive / 100f, .1f, 1f);

        internal static float Growth(Plant plant)
        {
            if (!On || hives.Count == 0 || !IsCrop(plant)) return 1f;
            int count = Hives(plant.transform.position);
            return count > 0 ? GrowthFactor(count, Settings.Get<int>("Pollination", "BeeGrowth")) : 1f;
        }

        internal static int Bonus(Pickable pick)
        {
            // -1 means no bonus; otherwise Farming.Extra gets the pick amount, the hive count
            // times BeeYield and a random roll.
            if (!On || pick.m_pickRaiseSkill != Skills.SkillType.Farming) return -1;
            int count = Hives(pick.transform.position);
            return count == 0 ? -1 : Farming.Extra(pick.m_amount, 100f,
                count * Settings.Get<int>("Pollination", "BeeYield"), UnityEngine.Random.value);
        }

        internal static List<Beehive> Near(Vector3 point, float range)
        {
            hives.Near(point, range, seen);
            seen.RemoveAll(h => !Works(h));
            return seen;
        }

        internal static Component Crop(Beehive hive)
        {
            // Picks a random crop within BeeRadius, skipping pickables that are invalid or already
            // picked; returns null when none remain, which is always the case while crops are not
            // watched.
            plants.Near(hive.transform.position, Radius, near);
            near.RemoveAll(c => c is Pickable p && (!p.m_nview || !p.m_nview.IsValid() || p.m_picked));
            Component crop = near.Count == 0 ? null : near[UnityEngine.Random.Range(0, near.Count)];
            near.Clear();
            return crop;
        }
    }
}
