/*
 * Works out what the local player is standing on and turns it into multipliers and extra status
 * effects that the Harmony hooks below read. Tick finds the ground collider, classifies it into
 * one of Kinds, and looks up that kind's row in the configured JSON table. It stores the row as
 * the static Speed, Drain, Regen, Jump, Carry and Cart fields. It then walks Rules.Surfaces: each
 * enabled rule that matches can multiply run speed, raise comfort or keep a cloned game status
 * effect on the player. The hooks use these fields only while Active is set and only for the local
 * player. Reset clears every piece of state and removes added effects whenever the player or the
 * rule list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ValheimUnified
{
    internal static class SurfaceEffects
    {
        /// <summary>
        /// Setting key, in the "RoadSpeed" section, whose string value is the JSON table read by
        /// Table.
        /// </summary>
        internal const string TableKey = "SurfaceTable";
        /// <summary>
        /// The surface names a table row may use; ParseTable rejects the whole table if any row
        /// names something else.
        /// </summary>
        internal static readonly string[] Kinds = { "Paint:Cleared", "Paint:Paved", "Paint:Cultivated",
            "Floor:Wood", "Floor:Stone", "Floor:Iron", "Floor:Grausten", "Floor:Ice", "Ground:Mud", "Ground:Snow" };
        /// <summary>
        /// Last parsed rows, paired with the raw string they came from so Table can skip reparsing
        /// an unchanged setting.
        /// </summary>
        private static List<SurfaceRow> table = new List<SurfaceRow>();
        private static string tableRaw;
        /// <summary>
        /// Status effects added to the player, keyed by rule Id; definitions holds the clone each
        /// was created from, so both can be removed together.
        /// </summary>
        private static readonly Dictionary<string, StatusEffect> owned = new Dictionary<string, StatusEffect>();
        private static readonly Dictionary<string, StatusEffect> definitions = new Dictionary<string, StatusEffect>();
        /// <summary>
        /// Rule Ids matched during the current Tick; stale is scratch space so owned is not changed
        /// while it is being enumerated.
        /// </summary>
        private static readonly HashSet<string> active = new HashSet<string>();
        private static readonly List<string> stale = new List<string>();
        private static Player player;
        /// <summary>
        /// Multipliers are 1 when neutral; Carry is an additive weight in kilograms and is 0 when
        /// neutral.
        /// </summary>
        internal static float Speed = 1f, Drain = 1f, Regen = 1f, Jump = 1f, Carry, Cart = 1f;
        internal static string Current = "";
        /// <summary>
        /// The Rules.Surfaces list instance last seen, compared by reference so that assigning a
        /// new list forces Reset.
        /// </summary>
        private static List<SurfaceRule> fingerprint;
        private static int comfort;
        internal static bool Active;
        /// <summary>
        /// Ground lookup cache: terrain and piece are only looked up again when the ground collider
        /// changes.
        /// </summary>
        private static Collider lastCol;
        private static Heightmap terrain;
        private static WearNTear piece;
        private static Heightmap.Biome biome;
        private static bool hasMask;
        private static Color mask;
        private static StatusEffect iconTemplate;
        private static StatusEffect iconActive;
        private static string iconKind = "";
        /// <summary>
        /// Debounce state: a new icon kind must stay the same for 0.3 s before it is shown;
        /// iconCheck is the next time to confirm the icon is still on the player.
        /// </summary>
        private static string pendingKind = "";
        private static float pendingSince, iconCheck;

        private static SurfaceRow Row(string s, float speed, float stamina, float regen, float jump, float carry, float cart)
        {
            return new SurfaceRow { Surface = s, Speed = speed, Stamina = stamina, Regen = regen, Jump = jump, Carry = carry, Cart = cart };
        }

        /// <summary>
        /// Values are percentage changes, except Carry, which is in kilograms; for example
        /// Paint:Paved's 40 becomes a Speed of 1.4 in Tick.
        /// </summary>
        internal static List<SurfaceRow> Defaults()
        {
            return new List<SurfaceRow>
            {
                Row("Paint:Cleared", 15, -20, 0, 10, 0, -10),
                Row("Paint:Paved", 40, -30, 0, 15, 0, -20),
                Row("Paint:Cultivated", 0, 0, 0, 0, 0, 0),
                Row("Floor:Wood", 15, -20, 0, 10, 0, -10),
                Row("Floor:Stone", 40, -30, 0, 15, 0, -20),
                Row("Floor:Iron", 40, -30, 0, 15, 0, -20),
                Row("Floor:Grausten", 40, -30, 0, 15, 0, -20),
                Row("Floor:Ice", 0, 0, 0, 0, 0, 0),
                Row("Ground:Mud", 0, 0, 0, 0, 0, 0),
                Row("Ground:Snow", 0, 0, 0, 0, 0, 0)
            };
        }

        internal static string DefaultTable() { return JsonConvert.SerializeObject(Defaults()); }

        internal static List<SurfaceRow> ParseTable(string json)
        {
            // Null input and strings over 16000 characters are rejected before deserializing;
            // errors thrown by JsonConvert also propagate to the caller.
            if (json == null || json.Length > 16000) throw new ArgumentException(Lang.L("Покрытия: слишком длинная таблица."));
            var rows = JsonConvert.DeserializeObject<List<SurfaceRow>>(json);
            if (rows == null) throw new ArgumentException(Lang.L("Покрытия: нужна таблица."));
            foreach (var r in rows)
            {
                // One out-of-range or unknown row rejects the whole table; duplicate surfaces pass
                // here, and Tick then uses the first one.
                if (r == null || Array.IndexOf(Kinds, r.Surface) < 0 || Out(r.Speed, -90, 500) || Out(r.Stamina, -100, 500)
                    || Out(r.Regen, -100, 500) || Out(r.Jump, -90, 300) || Out(r.Carry, -500, 2000) || Out(r.Cart, -90, 500))
                    throw new ArgumentException(Lang.L("Покрытия: скорость −90…500 %, выносливость и восстановление −100…500 %, прыжок −90…300 %, вес −500…2000 кг, телега −90…500 %."));
            }
            return rows;
        }

        /// <summary>
        /// The NaN check is needed because every comparison with NaN is false, so NaN would
        /// otherwise pass both bounds.
        /// </summary>
        private static bool Out(float v, float lo, float hi) { return float.IsNaN(v) || float.IsInfinity(v) || v < lo || v > hi; }

        internal static List<SurfaceRow> Table()
        {
            // The raw setting is read on every call, but it is parsed only when it differs from
            // the last one. tableRaw is updated before parsing, so a bad string is logged once
            // rather than every tick. The empty fallback table leaves every surface neutral.
            string raw = Settings.Get<string>("RoadSpeed", TableKey);
            if (raw != tableRaw)
            {
                tableRaw = raw;
                try { table = ParseTable(raw); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning(e.Message + " Surface table not applied.");
                    table = new List<SurfaceRow>();
                }
            }
            return table;
        }

        /// <summary>
        /// The order of checks sets precedence: a building piece, then terrain paint, then biome.
        /// For example, a mask of (r 0.1, g 0.2, b 0.6) gives Paved and (0.8, 0.2, 0.1) gives
        /// Cleared. Paved is tested first, so a pixel with both b &gt; 0.3 and r &gt; 0.5 counts as
        /// Paved.
        /// </summary>
        internal static string Kind(WearNTear piece, bool terrain, bool hasMask, Color mask, Heightmap.Biome biome)
        {
            if (piece) return Floor(piece.m_materialType);
            // A collider that is neither terrain nor a piece gives an empty kind, which Tick
            // treats as neutral.
            if (!terrain) return "";
            if (hasMask)
            {
                if (mask.b > 0.3f && mask.g < 0.5f) return "Paint:Paved";
                if (mask.r > 0.5f && mask.g < 0.5f) return "Paint:Cleared";
                if (mask.g > 0.5f) return "Paint:Cultivated";
            }
            switch (biome)
            {
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth: return "Ground:Snow";
                case Heightmap.Biome.Swamp: return "Ground:Mud";
            }
            return "";
        }

        /// <summary>
        /// Any material type not listed, wood included, maps to Floor:Wood.
        /// </summary>
        internal static string Floor(WearNTear.MaterialType m)
        {
            switch (m)
            {
                case WearNTear.MaterialType.Stone:
                case WearNTear.MaterialType.Marble:
                case WearNTear.MaterialType.Ancient: return "Floor:Stone";
                case WearNTear.MaterialType.Iron: return "Floor:Iron";
                case WearNTear.MaterialType.Ashstone: return "Floor:Grausten";
                case WearNTear.MaterialType.Crystal: return "Floor:Ice";
                default: return "Floor:Wood";
            }
        }

        /// <summary>
        /// The collider is null while airborne or swimming. A collider with a Heightmap parent is
        /// treated as terrain and never as a piece. Biome and paint mask are sampled again on every
        /// call because the position changes even on the same collider.
        /// </summary>
        private static void Ground(Player p)
        {
            Collider col = p.IsOnGround() && !p.IsSwimming() ? p.GetLastGroundCollider() : null;
            if (col != lastCol) { lastCol = col; terrain = col ? col.GetComponentInParent<Heightmap>() : null;
                piece = col && !terrain ? col.GetComponentInParent<WearNTear>() : null; }
            hasMask = false; biome = Heightmap.Biome.None;
            if (!col) return;
            if (terrain)
            {
                biome = terrain.GetBiome(p.transform.position, 0.02f, false);
                Texture2D tex = terrain.GetPaintMask();
                if (tex) { int vx, vy; terrain.WorldToVertexMask(p.transform.position, out vx, out vy);
                    // Clamping keeps positions at the edge of a heightmap on a valid pixel of the
                    // mask texture.
                    mask = tex.GetPixel(Mathf.Clamp(vx, 0, tex.width - 1), Mathf.Clamp(vy, 0, tex.height - 1)); hasMask = true; }
            }
        }

        /// <summary>
        /// Relies on the lastCol, terrain, piece, biome and mask values that Ground set earlier in
        /// the same Tick. Biome names are compared ignoring case. Paint rules use 0.5 thresholds
        /// for both blue and red.
        /// </summary>
        internal static bool Match(string id, Player p)
        {
            if (!lastCol) return false;
            if (id.StartsWith("Biome:", StringComparison.Ordinal)) return terrain && string.Equals(biome.ToString(), id.Substring(6), StringComparison.OrdinalIgnoreCase);
            if (id.StartsWith("Paint:", StringComparison.Ordinal))
            {
                if (!terrain || !hasMask) return false;
                switch (id)
                {
                    case "Paint:Paved": return mask.g < 0.5f && mask.b > 0.5f;
                    case "Paint:Cleared": return mask.g < 0.5f && mask.r > 0.5f;
                    default: return id == "Paint:Cultivated" && mask.g > 0.5f;
                }
            }
            // True for any building piece, whatever its material.
            if (id == "BuiltFloor") return !terrain && piece;
            if (id.StartsWith("Material:", StringComparison.Ordinal))
            {
                string name = id.Substring(9);
                // On terrain, only the heightmap's own material is compared. Otherwise, any shared
                // material on renderers under the piece, or above the bare collider, can match the
                // cleaned name.
                if (terrain) return terrain.m_material && SurfaceCatalog.Clean(terrain.m_material.name) == name;
                Renderer[] renderers = piece ? piece.GetComponentsInChildren<Renderer>() : lastCol.GetComponentsInParent<Renderer>();
                return renderers.Any(r => r.sharedMaterials.Any(m => m && SurfaceCatalog.Clean(m.name) == name));
            }
            return false;
        }

        /// <summary>
        /// Builds the icon tooltip with one line per value. Values under 0.5 in size are left out,
        /// and the rest are rounded with an explicit sign; for example, Stamina −30 gives " −30%".
        /// </summary>
        internal static string Bonuses(SurfaceRow r)
        {
            StringBuilder s = new StringBuilder();
            void Line(string name, float v, string unit)
            {
                if (Math.Abs(v) < 0.5f) return;
                s.Append(name).Append(v > 0 ? " +" : " −").Append(Math.Abs(Mathf.Round(v))).Append(unit).Append('\n');
            }
            Line(Lang.L("Скорость"), r.Speed, "%");
            Line(Lang.L("Расход выносливости на бег"), r.Stamina, "%");
            Line(Lang.L("Восстановление выносливости"), r.Regen, "%");
            Line(Lang.L("Прыжок"), r.Jump, "%");
            Line(Lang.L("Переносимый вес"), r.Carry, Lang.L(" кг"));
            Line(Lang.L("Вес телеги"), r.Cart, "%");
            return s.ToString().TrimEnd();
        }

        /// <summary>
        /// Chooses the item whose sprite is shown for a kind; Paint:Paved and Floor:Stone both fall
        /// to the default, Stone.
        /// </summary>
        private static string IconItem(string kind)
        {
            switch (kind)
            {
                case "Paint:Cleared": return "Hoe";
                case "Paint:Cultivated": return "Cultivator";
                case "Floor:Wood": return "Wood";
                case "Floor:Iron": return "Iron";
                case "Floor:Grausten": return "Grausten";
                case "Floor:Ice": case "Ground:Snow": return "FreezeGland";
                case "Ground:Mud": return "Guck";
                default: return "Stone";
            }
        }

        /// <summary>
        /// True when every value rounds to zero; GroundIcon shows no icon for such a row.
        /// </summary>
        internal static bool Plain(SurfaceRow r)
        {
            return Math.Abs(r.Speed) < 0.5f && Math.Abs(r.Stamina) < 0.5f && Math.Abs(r.Regen) < 0.5f
                && Math.Abs(r.Jump) < 0.5f && Math.Abs(r.Carry) < 0.5f && Math.Abs(r.Cart) < 0.5f;
        }

        private static void GroundIcon(Player p, SurfaceRow row)
        {
            // Once a second, checks whether the icon effect has left the player's list. If it has,
            // the state is cleared so that the icon is added again below.
            if (iconActive && Time.time >= iconCheck)
            {
                iconCheck = Time.time + 1f;
                if (!p.GetSEMan().GetStatusEffects().Contains(iconActive)) { iconActive = null; iconKind = ""; }
            }
            // An empty kind means no icon should show, whether the row is missing or plain or the
            // ShowIcon setting is off.
            string kind = row != null && !Plain(row) && Settings.Get<bool>("RoadSpeed", "ShowIcon") ? Current : "";
            if (kind != pendingKind) { pendingKind = kind; pendingSince = Time.time; }
            // Nothing changes until the kind has held for 0.3 s, or when that kind is already
            // shown.
            if (Time.time - pendingSince < 0.3f || kind == iconKind && (kind.Length == 0 || iconActive)) return;
            if (kind.Length == 0) { HideIcon(p); return; }
            if (!iconTemplate)
            {
                // The template is made once, reused for every add, and destroyed in Reset.
                iconTemplate = ScriptableObject.CreateInstance<StatusEffect>();
                iconTemplate.name = "VU_Ground";
                iconTemplate.m_ttl = 0f;
            }
            if (!iconActive)
            {
                iconTemplate.m_name = KindName(kind);
                iconTemplate.m_icon = MenuGroups.Sprite(IconItem(kind));
                iconTemplate.m_tooltip = Bonuses(row);
                // The effect returned here, not the template, is what is updated later and removed
                // by HideIcon.
                iconActive = p.GetSEMan().AddStatusEffect(iconTemplate, false, 0, 0f, -1);
            }
            if (iconActive)
            {
                // Refreshes the text and sprite when the kind changes while an icon is still
                // present.
                iconActive.m_name = KindName(kind);
                iconActive.m_icon = MenuGroups.Sprite(IconItem(kind));
                iconActive.m_tooltip = Bonuses(row);
            }
            iconKind = kind;
        }

        private static void HideIcon(Player p)
        {
            if (iconActive && p) p.GetSEMan().RemoveStatusEffect(iconActive, true);
            iconActive = null; iconKind = "";
        }

        internal static void Reset()
        {
            // HideIcon runs first, while player is still set, because removal needs the player;
            // the owned effects are removed before their clones are destroyed.
            HideIcon(player);
            if (iconTemplate) UnityEngine.Object.Destroy(iconTemplate);
            iconTemplate = null; pendingKind = "";
            if (player)
                foreach (var e in owned.Values)
                    if (e) player.GetSEMan().RemoveStatusEffect(e, true);
            owned.Clear();
            foreach (var d in definitions.Values)
                if (d) UnityEngine.Object.Destroy(d);
            definitions.Clear();
            player = null; fingerprint = null; comfort = 0; Neutral();
            Active = false; lastCol = null; terrain = null; piece = null;
        }

        private static void Neutral() { Cart = Jump = Regen = Drain = Speed = 1f; Carry = 0f; Current = ""; }

        /// <summary>
        /// Order matters: Ground must run before Kind and Match, and Neutral runs before the table
        /// lookup so a surface without a row stays at 1.
        /// </summary>
        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (!Util.Local(p))
            {
                Reset();
                return;
            }
            if (player != p) { Reset(); player = p; }
            // A new rule list drops every added effect and then rebuilds from the new rules in
            // this same Tick.
            if (!ReferenceEquals(fingerprint, Rules.Surfaces)) { Reset(); player = p; fingerprint = Rules.Surfaces; }
            Active = true;
            Ground(p);
            Neutral();
            Current = Kind(piece, terrain, hasMask, mask, biome);
            SurfaceRow row = null;
            // The first row whose Surface equals Current wins. Percentages become factors with
            // floors. Speed −90 gives 0.1, and Stamina −100 gives a Drain of 0. Speed never drops
            // below 0.05, Jump and Cart never drop below 0.1, and Drain and Regen never drop below
            // 0.
            if (Current.Length > 0)
                foreach (var r in Table())
                    if (r.Surface == Current)
                    {
                        row = r;
                        Speed = Math.Max(.05f, 1 + r.Speed / 100f);
                        Drain = Math.Max(0f, 1 + r.Stamina / 100f);
                        Regen = Math.Max(0f, 1 + r.Regen / 100f);
                        Jump = Math.Max(.1f, 1 + r.Jump / 100f);
                        Carry = r.Carry;
                        Cart = Math.Max(.1f, 1 + r.Cart / 100f);
                        break;
                    }
            GroundIcon(p, row);
            // Comfort is recomputed every tick, and the highest matching Comfort rule wins.
            comfort = 0;
            active.Clear();
            foreach (var r in Rules.Surfaces)
            {
                if (r == null || !r.Enabled || !Match(r.Surface, p)) continue;
                // RunSpeed rules multiply onto the table factor; for example, a table Speed of 1.4
                // with one +50 rule gives 2.1.
                if (r.Effect == "RunSpeed") Speed *= Mathf.Max(.05f, 1 + r.Value / 100f);
                else if (r.Effect == "Comfort") comfort = Math.Max(comfort, Mathf.RoundToInt(r.Value));
                else if (r.Effect.StartsWith("Status:", StringComparison.Ordinal))
                {
                    // A matched rule stays active even when its effect was added on an earlier
                    // tick, and it is not added twice.
                    active.Add(r.Id);
                    if (owned.ContainsKey(r.Id)) continue;
                    string nativeName = r.Effect.Substring(7);
                    StatusEffect native = ObjectDB.instance?.m_StatusEffects.FirstOrDefault(
                        (StatusEffect e) => e && e.name == nativeName);
                    // If no game status effect has that name, the rule is skipped quietly.
                    if (!native) continue;
                    StatusEffect per = UnityEngine.Object.Instantiate(native);
                    per.name = "VU_Surface_" + r.Id;
                    per.m_nameHash = 0;
                    StatusEffect added = p.GetSEMan().AddStatusEffect(per, false, r.Level, r.SkillPower, -1);
                    // If the add fails, the clone is destroyed and nothing is recorded, so the
                    // next Tick tries again.
                    if (added) { owned[r.Id] = added; definitions[r.Id] = per; }
                    else UnityEngine.Object.Destroy(per);
                }
            }
            if (owned.Count == 0) return;
            stale.Clear();
            foreach (var pair in owned)
                if (!active.Contains(pair.Key) || !pair.Value || pair.Value.IsDone()) stale.Add(pair.Key);
            foreach (string id in stale)
            {
                if (owned[id]) p.GetSEMan().RemoveStatusEffect(owned[id], true);
                owned.Remove(id);
                StatusEffect definition;
                if (definitions.TryGetValue(id, out definition))
                {
                    if (definition) UnityEngine.Object.Destroy(definition);
                    definitions.Remove(id);
                }
            }
        }

        /// <summary>
        /// Gate used by every hook: true only for the local player, and only after Tick has run for
        /// it.
        /// </summary>
        internal static bool Local(Character c) { return Active && c && c == Player.m_localPlayer; }
        /// <summary>
        /// For the local player the surface comfort can only raise the level, never lower it; other
        /// players get the value unchanged.
        /// </summary>
        internal static int Comfort(Player p, int value) { return p != Player.m_localPlayer ? value : Math.Max(value, comfort); }

        /// <summary>
        /// Throws on the first bad rule. Ids must be unique and at most 64 characters. Value must
        /// be within −95…1000, Level within 0…100 and SkillPower within 0…1000. Only BuiltFloor,
        /// Biome:, Material: and the three Paint kinds are accepted as surfaces.
        /// </summary>
        internal static void Validate(IEnumerable<SurfaceRule> rows)
        {
            HashSet<string> ids = new HashSet<string>();
            foreach (SurfaceRule r in rows)
            {
                if (r == null || string.IsNullOrWhiteSpace(r.Id) || !ids.Add(r.Id) || r.Id.Length > 64
                    || string.IsNullOrWhiteSpace(r.Surface) || string.IsNullOrWhiteSpace(r.Effect)
                    || float.IsNaN(r.Value) || float.IsInfinity(r.Value) || r.Value < -95 || r.Value > 1000
                    || r.Level < 0 || r.Level > 100 || float.IsNaN(r.SkillPower) || float.IsInfinity(r.SkillPower) || r.SkillPower < 0 || r.SkillPower > 1000)
                    throw new ArgumentException(Lang.L("Некорректное правило поверхности."));
                if (r.Surface != "BuiltFloor" && !r.Surface.StartsWith("Biome:") && !r.Surface.StartsWith("Material:")
                    && r.Surface != "Paint:Cleared" && r.Surface != "Paint:Paved" && r.Surface != "Paint:Cultivated")
                    throw new ArgumentException(Lang.L("Неизвестная поверхность."));
                if (r.Surface.StartsWith("Biome:") && !Enum.IsDefined(typeof(Heightmap.Biome), Enum.Parse(typeof(Heightmap.Biome), r.Surface.Substring(6))))
                    throw new ArgumentException(Lang.L("Неизвестный биом."));
                // Comfort is a level, so a value such as 2.5 or −1 is rejected.
                if (r.Effect == "Comfort" && (r.Value < 0 || r.Value != (int)r.Value))
                    throw new ArgumentException(Lang.L("Комфорт должен быть целым неотрицательным уровнем."));
                // Effects must be RunSpeed, Comfort, or "Status:" followed by at least one
                // character.
                if (r.Effect != "RunSpeed" && r.Effect != "Comfort" && (!r.Effect.StartsWith("Status:") || r.Effect.Length == 7))
                    throw new ArgumentException(Lang.L("Неизвестный эффект поверхности."));
            }
        }

        /// <summary>
        /// Display names for the icon; a kind not listed is shown as it is.
        /// </summary>
        internal static string KindName(string kind)
        {
            switch (kind)
            {
                case "Paint:Cleared": return Lang.L("Утоптанная дорога");
                case "Paint:Paved": return Lang.L("Мощёная дорога");
                case "Paint:Cultivated": return Lang.L("Обработанная земля");
                case "Floor:Wood": return Lang.L("Деревянный пол");
                case "Floor:Stone": return Lang.L("Каменный и мраморный пол");
                case "Floor:Iron": return Lang.L("Железный пол");
                case "Floor:Grausten": return Lang.L("Пол из граустена");
                case "Floor:Ice": return Lang.L("Ледяной пол");
                case "Ground:Mud": return Lang.L("Болотная грязь");
                case "Ground:Snow": return Lang.L("Снег гор и севера");
                default: return kind;
            }
        }
    }

    [HarmonyPatch]
    internal static class RoadHooks
    {
        /// <summary>
        /// The jog and run speed factors both get the same postfix.
        /// </summary>
        static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "GetJogSpeedFactor");
            yield return AccessTools.Method(typeof(Player), "GetRunSpeedFactor");
        }
        static void Postfix(Character __instance, ref float __result)
        {
            if (SurfaceEffects.Local(__instance))
                __result *= SurfaceEffects.Speed;
        }
    }

    [HarmonyPatch]
    internal static class GroundHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(SEMan), "ModifyRunStaminaDrain")]
        static void Drain(SEMan __instance, ref float drain)
        {
            // Scales the stamina drain of running by the surface's Drain factor.
            if (SurfaceEffects.Local(__instance.m_character)) drain *= SurfaceEffects.Drain;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(SEMan), "ModifyStaminaRegen")]
        static void Regen(SEMan __instance, ref float staminaMultiplier)
        {
            if (SurfaceEffects.Local(__instance.m_character)) staminaMultiplier *= SurfaceEffects.Regen;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
        static void Carry(Player __instance, ref float __result)
        {
            // Adds the surface's kilograms on top of the computed maximum carry weight.
            if (SurfaceEffects.Local(__instance)) __result += SurfaceEffects.Carry;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Character), "Jump")]
        static void Jump(Character __instance, out Vector2 __state)
        {
            // A zero __state tells the finalizer that nothing was changed. If both forces were
            // zero to begin with, scaling leaves them zero anyway.
            __state = Vector2.zero;
            if (!SurfaceEffects.Local(__instance) || SurfaceEffects.Jump == 1f) return;
            __state = new Vector2(__instance.m_jumpForce, __instance.m_jumpForceForward);
            __instance.m_jumpForce *= SurfaceEffects.Jump;
            __instance.m_jumpForceForward *= SurfaceEffects.Jump;
        }

        /// <summary>
        /// As a finalizer this restores both forces even if Jump throws, and returning __exception
        /// lets any error propagate unchanged.
        /// </summary>
        [HarmonyFinalizer, HarmonyPatch(typeof(Character), "Jump")]
        static Exception Jumped(Character __instance, Vector2 __state, Exception __exception)
        {
            if (__state != Vector2.zero)
            {
                __instance.m_jumpForce = __state.x;
                __instance.m_jumpForceForward = __state.y;
            }
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Vagon), "SetMass")]
        static void Cart(Vagon __instance, ref float mass)
        {
            // Only a cart attached to the local player is affected; for example, Cart −20 gives
            // 0.8, so a mass of 100 becomes 80.
            if (SurfaceEffects.Active && SurfaceEffects.Cart != 1f && __instance.m_attachedObject
                && Player.m_localPlayer && __instance.m_attachedObject == Player.m_localPlayer.gameObject)
                mass *= SurfaceEffects.Cart;
        }
    }

    [HarmonyPatch(typeof(Player), "GetComfortLevel")]
    internal static class SurfaceComfortHook
    {
        static void Postfix(Player __instance, ref int __result)
        {
            int value = __result;
            // The original value is also passed as the fallback to Modules.Try.
            __result = Modules.Try("RoadSpeed", () => SurfaceEffects.Comfort(__instance, value), value);
        }
    }
}
