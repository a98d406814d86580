/*
 * Gates diving and vein-mining on configured equipment bindings and scales stats by the gear worn.
 * Each section's JSON setting is parsed into a requirement list and cached by its raw string.
 * Rules are matched against equipped facts: for the local player these are built from the
 * inventory, and for other players from a JSON packet the owner writes to its ZDO, checked against
 * vanilla slot data. Tick republishes at most every 0.25 seconds; when the packet or the rules
 * change, it clears the StatModifiers cache and recomputes max vitals. StatModifiers applies skill
 * terms and then the gear percent, memoizing per stat, and Harmony postfixes force a publish on
 * equip or unequip and append binding text to tooltips.
 */
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ValheimUnified
{
    /// <summary>
    /// Conditional diving and vein-mining gear bindings. A binding names an
    /// item prefab or any pickaxe, with minimum quality and tool tier, and
    /// grants percentage stat bonuses while such an item is equipped.
    /// </summary>
    internal static class EquipmentBindings
    {
        /// <summary>
        /// Setting name inside each section; IsSetting matches ids of the form
        /// "Diving.RequiredEquipment".
        /// </summary>
        internal const string Key = "RequiredEquipment";
        /// <summary>
        /// Order matters: lastRules and lastOn are parallel arrays indexed by position in this
        /// array.
        /// </summary>
        internal static readonly string[] Sections = { "Diving", "VeinMining" };
        /// <summary>
        /// Per section, the last raw setting string seen and the last list that parsed
        /// successfully.
        /// </summary>
        private static readonly Dictionary<string, Cache> cache =
            new Dictionary<string, Cache>();
        /// <summary>
        /// Stable hash, so every client computes the same ZDO key for the published equipment
        /// packet.
        /// </summary>
        private static readonly int StateKey = "VU_EquippedItems_v1".GetStableHashCode();
        /// <summary>
        /// Vanilla ZDO keys holding each slot's prefab hash. Visible uses them to check a remote
        /// packet, and Facts uses them to fill slots the packet lacks.
        /// </summary>
        private static readonly Dictionary<string, int> slots = new Dictionary<string, int>
        {
            { "Right", ZDOVars.s_rightItem },
            { "Left", ZDOVars.s_leftItem },
            { "RightBack", ZDOVars.s_rightBackItem },
            { "LeftBack", ZDOVars.s_leftBackItem },
            { "Helmet", ZDOVars.s_helmetItem },
            { "Chest", ZDOVars.s_chestItem },
            { "Legs", ZDOVars.s_legItem },
            { "Shoulder", ZDOVars.s_shoulderItem },
            { "Utility", ZDOVars.s_utilityItem },
            { "Trinket", ZDOVars.s_trinketItem },
        };
        /// <summary>
        /// Only these five slots carry a quality value; the other slots default to quality 1 in
        /// Facts.
        /// </summary>
        private static readonly Dictionary<string, int> qualities = new Dictionary<string, int>
        {
            { "Right", ZDOVars.s_rightItemQuality },
            { "Left", ZDOVars.s_leftItemQuality },
            { "RightBack", ZDOVars.s_rightBackItemQuality },
            { "LeftBack", ZDOVars.s_leftBackItemQuality },
            { "Shoulder", ZDOVars.s_shoulderItemQuality },
        };

        private sealed class Cache
        {
            internal string Raw;
            internal List<EquipmentRequirement> Valid;
        }

        internal static bool IsSetting(string id)
            => Sections.Any(s => id == s + "." + Key);

        /// <summary>
        /// Validates the whole list and throws on the first bad entry, so one bad rule rejects
        /// every rule in the setting. For Pickaxe rules an empty Prefab is allowed, and Match
        /// treats it like "*" as any pickaxe.
        /// </summary>
        internal static List<EquipmentRequirement> Parse(string json)
        {
            // Null or oversized input is rejected before any deserialization work.
            if (json == null || json.Length > 16000)
                throw new ArgumentException(Lang.L(
                    "Привязки экипировки: максимум 16000 символов на функцию."));
            // Malformed JSON throws from here; Get catches it along with the ArgumentExceptions
            // below.
            var list = JsonConvert.DeserializeObject
                <List<EquipmentRequirement>>(json);
            // The JSON literal null deserializes to a null list.
            if (list == null)
                throw new ArgumentException(Lang.L(
                    "Привязки должны быть списком."));
            foreach (var r in list)
            {
                if (r == null ||
                    r.Kind is not ("Item" or "Pickaxe") ||
                    r.Prefab == null || r.Prefab.Length > 150 ||
                    (r.Kind == "Item" && string.IsNullOrWhiteSpace(r.Prefab)) ||
                    r.MinQuality < 1 || r.MinQuality > short.MaxValue ||
                    r.MinToolTier < 0 || r.MinToolTier > short.MaxValue ||
                    r.Bonuses == null)
                    throw new ArgumentException(Lang.L(
                        "Неверная привязка предмета/качества/класса инструмента."));
                // Duplicate stats are rejected within a single rule only; the same stat may appear
                // in several rules.
                var stats = new HashSet<string>();
                foreach (var b in r.Bonuses)
                {
                    // The null-coalescing default keeps ContainsKey from throwing on a missing
                    // Stat.
                    if (b == null || !SkillBonuses.Stats.ContainsKey(b.Stat ?? "") ||
                        !stats.Add(b.Stat) || float.IsNaN(b.Percent) ||
                        float.IsInfinity(b.Percent) || b.Percent < 0 || b.Percent > 10000f)
                        throw new ArgumentException(Lang.L(
                            "Неверная характеристика или процент бонуса (0–10000%)."));
                }
            }
            return list;
        }

        /// <summary>
        /// Re-parses only when the raw string changes. On failure Raw is still updated but Valid is
        /// kept, so the same bad string is parsed and logged once rather than on every call. If no
        /// version has ever parsed, null is returned, and Allowed treats that as deny.
        /// </summary>
        internal static List<EquipmentRequirement> Get(string section)
        {
            var raw = Settings.Get<string>(section, Key);
            if (!cache.TryGetValue(section, out var e)) cache[section] = e = new Cache();
            if (e.Raw != raw)
            {
                e.Raw = raw;
                try { e.Valid = Parse(raw); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning(section
                        + " equipment bindings invalid; previous valid list retained, "
                        + "new bindings denied if none: " + ex.Message);
                }
            }
            return e.Valid;
        }

        /// <summary>
        /// Quality and tool tier are lower bounds. For example, a Pickaxe rule with MinQuality 2
        /// and Prefab "*" matches a quality 3 pickaxe but not a quality 1 one. Item rules need an
        /// exact case-insensitive prefab name and ignore the pickaxe flag.
        /// </summary>
        internal static bool Match(EquipmentRequirement rule, EquippedFact item) =>
            item != null && item.Quality >= rule.MinQuality &&
            item.ToolTier >= rule.MinToolTier &&
            (rule.Kind == "Pickaxe"
                ? item.Pickaxe && (string.IsNullOrEmpty(rule.Prefab) ||
                    rule.Prefab == "*" || string.Equals(rule.Prefab, item.Prefab,
                    StringComparison.OrdinalIgnoreCase))
                : string.Equals(rule.Prefab, item.Prefab, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A null rule list denies and an empty one allows. Otherwise any single rule matched by
        /// any single item is enough. The rules are materialized once so the Any over them does not
        /// re-enumerate a lazy source.
        /// </summary>
        internal static bool Allows(IEnumerable<EquipmentRequirement> rules,
            IEnumerable<EquippedFact> items)
        {
            if (rules == null) return false;
            var r = rules.ToArray();
            return r.Length == 0 || r.Any(rule => items.Any(item => Match(rule, item)));
        }

        /// <summary>
        /// An empty binding list allows even when the module is off. A non-empty list also requires
        /// the module to be active and a living player reference. Remote players are judged from
        /// their published facts.
        /// </summary>
        internal static bool Allowed(Player player, string section)
        {
            var rules = Get(section);
            if (rules == null) return false;
            if (rules.Count == 0) return true;
            return Modules.Active("EquipmentBindings") &&
                   player &&
                   Allows(rules, Facts(player));
        }

        /// <summary>
        /// Counts as a pickaxe if it deals pickaxe damage or uses the Pickaxes skill.
        /// </summary>
        internal static bool IsPickaxe(ItemDrop.ItemData item) =>
            item?.m_shared != null &&
            (item.m_shared.m_damages.m_pickaxe > 0 ||
             item.m_shared.m_skillType == Skills.SkillType.Pickaxes);

        /// <summary>
        /// When Util.Prefab yields nothing, scans ObjectDB for the prefab whose ItemDrop holds this
        /// exact ItemData instance. Returns "" if ObjectDB is absent or nothing matches.
        /// </summary>
        internal static string TooltipPrefab(ItemDrop.ItemData item)
        {
            var id = Util.Prefab(item);
            if (id.Length > 0 || !ObjectDB.instance) return id;
            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
            {
                var go = ObjectDB.instance.m_items[i];
                var drop = go ? go.GetComponent<ItemDrop>() : null;
                if (drop && ReferenceEquals(drop.m_itemData, item)) return go.name;
            }
            return "";
        }

        /// <summary>
        /// Identity comparison against the player's slot fields, checked in this order. An item in
        /// none of them is "Custom", which Visible accepts without any ZDO check.
        /// </summary>
        private static string Slot(Player p, ItemDrop.ItemData item)
        {
            if (ReferenceEquals(item, p.m_rightItem)) return "Right";
            if (ReferenceEquals(item, p.m_leftItem)) return "Left";
            if (ReferenceEquals(item, p.m_hiddenRightItem)) return "RightBack";
            if (ReferenceEquals(item, p.m_hiddenLeftItem)) return "LeftBack";
            if (ReferenceEquals(item, p.m_helmetItem)) return "Helmet";
            if (ReferenceEquals(item, p.m_chestItem)) return "Chest";
            if (ReferenceEquals(item, p.m_legItem)) return "Legs";
            if (ReferenceEquals(item, p.m_shoulderItem)) return "Shoulder";
            if (ReferenceEquals(item, p.m_utilityItem)) return "Utility";
            if (ReferenceEquals(item, p.m_trinketItem)) return "Trinket";
            return "Custom";
        }

        /// <summary>
        /// Items with no resolvable prefab name are dropped. The pickaxe flag is computed from the
        /// live item data.
        /// </summary>
        internal static List<EquippedFact> LocalFacts(Player player) =>
            player.GetInventory().GetEquippedItems()
                .Where(i => i != null && !string.IsNullOrEmpty(Util.Prefab(i)))
                .Select(i => new EquippedFact {
                Prefab = Util.Prefab(i),
                Quality = i.m_quality, ToolTier = i.m_shared.m_toolTier,
                Pickaxe = IsPickaxe(i), Slot = Slot(player, i) })
                .ToList();

        /// <summary>
        /// local is the last packet written, published is the player it was written for, next is
        /// the unscaled time of the next tick, and worn is the last Worn fingerprint.
        /// </summary>
        private static string local;
        private static Player published;
        private static float next;
        private static int worn;
        private static readonly string[] lastRules = new string[Sections.Length];
        private static readonly bool[] lastOn = new bool[Sections.Length];

        /// <summary>
        /// After this, the next Publish sees no published player, so it rewrites the packet. Null
        /// lastRules also differ from any non-null setting, so that counts as a rule change.
        /// </summary>
        internal static void Reset()
        {
            local = null;
            published = null;
            next = 0;
            worn = 0;
            Array.Clear(lastRules, 0, lastRules.Length);
            Array.Clear(lastOn, 0, lastOn.Length);
        }

        /// <summary>
        /// Unscaled time keeps the 0.25 second throttle running regardless of time scale.
        /// </summary>
        internal static void Tick()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 0.25f;
            Publish(Player.m_localPlayer);
        }

        /// <summary>
        /// Cheap fingerprint used to skip serialization when nothing changed, with arithmetic
        /// wrapping under unchecked. The sum over equipped items covers their identity, quality and
        /// tier. The hand and back slots are then XORed in with distinct multipliers, so moving an
        /// item between slots also changes the value.
        /// </summary>
        private static int Worn(Player p)
        {
            unchecked
            {
                int h = 0;
                foreach (var i in p.GetInventory().GetAllItems())
                {
                    if (i == null || !i.m_equipped) continue;
                    h += System.Runtime.CompilerServices
                        .RuntimeHelpers.GetHashCode(i) * 31
                        + i.m_quality * 7919
                        + (i.m_shared != null ? i.m_shared.m_toolTier : 0);
                }
                h ^= Ref(p.m_rightItem) * 3;
                h ^= Ref(p.m_leftItem) * 5;
                h ^= Ref(p.m_hiddenRightItem) * 7;
                h ^= Ref(p.m_hiddenLeftItem) * 11;
                return h;
            }
        }

        /// <summary>
        /// Identity hash, independent of any Equals or GetHashCode override; 0 for null.
        /// </summary>
        private static int Ref(object o) =>
            o != null ? System.Runtime.CompilerServices
                .RuntimeHelpers.GetHashCode(o) : 0;

        /// <summary>
        /// Only the owner of the local player's network view writes. A packet is built when forced,
        /// when the player changed, or when the fingerprint moved, but it is written only if it
        /// differs from the last one for the same player.
        /// </summary>
        internal static void Publish(Player player, bool force = false)
        {
            if (!player || !ReferenceEquals(player, Player.m_localPlayer) ||
                !player.m_nview || !player.m_nview.IsValid() ||
                !player.m_nview.IsOwner()) return;
            bool written = false;
            int w = Worn(player);
            if (force || !ReferenceEquals(player, published) || w != worn)
            {
                worn = w;
                string packet = JsonConvert.SerializeObject(LocalFacts(player));
                written = !ReferenceEquals(player, published) || packet != local;
                if (written)
                {
                    // An oversized packet is replaced by an empty list, so remote readers fall
                    // back to the vanilla slot data.
                    if (packet.Length > 16000)
                    {
                        Plugin.Log.LogWarning(
                            "Equipped state too large; restricted actions denied remotely.");
                        packet = "[]";
                    }
                    // Facts reads this key back for non-local players.
                    player.m_nview.GetZDO().Set(StateKey, packet);
                    published = player;
                    local = packet;
                }
            }
            bool rulesChanged = false;
            // Settings and module state are checked on every publish, so editing rules or toggling
            // a module also triggers the refresh below.
            for (int i = 0; i < Sections.Length; i++)
            {
                bool active = Modules.Active(Sections[i]);
                string raw = Settings.Get<string>(Sections[i], Key);
                if (active != lastOn[i] || !string.Equals(raw, lastRules[i]))
                { lastOn[i] = active; lastRules[i] = raw; rulesChanged = true; }
            }
            if (written | rulesChanged)
            {
                // Memoized stat terms are cleared before max health, stamina and eitr are reset
                // from the current food totals.
                StatModifiers.Invalidate();
                RefreshVitals(player);
            }
        }

        internal static void RefreshVitals(Player player)
        {
            if (!player || !ReferenceEquals(player, Player.m_localPlayer)) return;
            player.GetTotalFoodValue(out float hp, out float stam, out float eit);
            player.SetMaxHealth(hp, false);
            player.SetMaxStamina(stam, false);
            player.SetMaxEitr(eit, false);
        }

        /// <summary>
        /// Guards remote packets: a slot fact survives only if the vanilla slot key holds the same
        /// prefab hash. For example, Slot "Right" with Prefab "X" needs s_rightItem to equal the
        /// stable hash of "X". Unknown slot names fail the lookup.
        /// </summary>
        internal static bool Visible(EquippedFact fact, ZDO zdo)
        {
            return fact.Slot == "Custom" ||
                (slots.TryGetValue(fact.Slot!, out int h) &&
                 zdo.GetInt(h, 0) == fact.Prefab!.GetStableHashCode());
        }

        /// <summary>
        /// The local player is read directly. For others, packet entries must pass the range checks
        /// and Visible and name a prefab known to ObjectDB. Pickaxe is re-derived from that prefab
        /// rather than taken from the packet. Malformed JSON is ignored, and the slot fill below
        /// still runs.
        /// </summary>
        internal static List<EquippedFact> Facts(Player player)
        {
            if (ReferenceEquals(player, Player.m_localPlayer))
                return LocalFacts(player);
            var zdo = player.m_nview?.GetZDO();
            if (zdo == null) return new List<EquippedFact>();
            string raw = zdo.GetString(StateKey, "");
            var facts = new List<EquippedFact>();
            if (raw.Length > 0 && raw.Length <= 16000)
            try
            {
                var list = JsonConvert.DeserializeObject<List<EquippedFact>>(raw);
                if (list != null)
                    foreach (var f in list)
                        if (f != null && !string.IsNullOrEmpty(f.Prefab) &&
                            f.Prefab!.Length <= 150 && f.Slot != null &&
                            f.Quality >= 1 && f.Quality <= short.MaxValue &&
                            f.ToolTier >= 0 && f.ToolTier <= short.MaxValue &&
                            Visible(f, zdo))
                        {
                            var go = ObjectDB.instance
                                ?.GetItemPrefab(f.Prefab);
                            var drop = go
                                ? go.GetComponent<ItemDrop>() : null;
                            if (drop)
                            {
                                f.Pickaxe = IsPickaxe(drop.m_itemData);
                                facts.Add(f);
                            }
                        }
            }
            catch (JsonException) {}
            // Any vanilla slot not covered by the packet is filled from its ZDO prefab hash, so
            // players without a packet still yield facts.
            foreach (var slot in slots)
                if (!facts.Any(f => f.Slot == slot.Key))
                {
                    int h = zdo.GetInt(slot.Value, 0);
                    var p = h != 0 ? ObjectDB.instance?.GetItemPrefab(h) : null;
                    var drop = p ? p.GetComponent<ItemDrop>() : null;
                    if (drop) facts.Add(new EquippedFact {
                        Prefab = p.name, Slot = slot.Key,
                        Quality = qualities.TryGetValue(slot.Key, out int q)
                            ? zdo.GetInt(q, 1) : 1,
                        ToolTier = drop.m_itemData.m_shared.m_toolTier,
                        Pickaxe = IsPickaxe(drop.m_itemData) });
                }
            return facts;
        }

        /// <summary>
        /// Each prefab contributes its highest matching percent for the stat, and the results are
        /// summed across prefabs. For example, prefab A matched by rules giving 20 and 35 adds 35,
        /// and prefab B adding 10 brings the total to 45. Two equipped items with the same prefab
        /// name count once, because the key ignores case.
        /// </summary>
        internal static float BonusPercent(string stat,
            IEnumerable<EquipmentRequirement> rules,
            IEnumerable<EquippedFact> items)
        {
            var strongest = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
                foreach (var rule in rules.Where(r => Match(r, item)))
                    foreach (var b in rule.Bonuses.Where(b => b.Stat == stat))
                    {
                        var key = item.Prefab + "|" + stat;
                        strongest[key] = Math.Max(
                            strongest.TryGetValue(key, out var old) ? old : 0,
                            b.Percent);
                    }
            return strongest.Values.Sum();
        }

        /// <summary>
        /// Only active sections contribute, and a section whose list never parsed counts as empty.
        /// The facts are always computed from the local inventory.
        /// </summary>
        internal static float Percent(Player player, string stat)
        {
            var rules = Sections.Where(Modules.Active)
                .SelectMany(s => Get(s) ?? new List<EquipmentRequirement>());
            return BonusPercent(stat, rules, LocalFacts(player));
        }

        /// <summary>
        /// For example, baseline 50 with a 45 percent bonus gives 72.5. The result is clamped to 0
        /// through 1000000, and non-local players get the baseline unchanged.
        /// </summary>
        internal static float Apply(Player player, string stat, float baseline)
        {
            if (!player || !ReferenceEquals(player, Player.m_localPlayer))
                return baseline;
            float p = Percent(player, stat);
            return Math.Min(1000000f, Math.Max(0, baseline * (1 + p / 100)));
        }

        /// <summary>
        /// Lists every rule whose kind and prefab fit this item, ignoring the thresholds. Rules the
        /// given quality or tier does not meet, and sections that are switched off, are still shown
        /// with a marker. Sections for which Modules.Yielded returns something are skipped.
        /// </summary>
        internal static string Describe(string prefab, int quality,
            int toolTier, bool pickaxe)
        {
            var fact = new EquippedFact {
                Prefab = prefab, Quality = quality, ToolTier = toolTier,
                Pickaxe = pickaxe };
            var builder = new StringBuilder();
            foreach (var section in Sections)
            {
                if (Modules.Yielded(section) != null) continue;
                var rules = Get(section);
                if (rules == null) continue;
                foreach (var rule in rules.Where(r => r.Kind == "Pickaxe"
                    ? pickaxe && (string.IsNullOrEmpty(r.Prefab) ||
                        r.Prefab == "*" || string.Equals(r.Prefab, prefab,
                        StringComparison.OrdinalIgnoreCase))
                    : string.Equals(r.Prefab, prefab, StringComparison.OrdinalIgnoreCase)))
                {
                    // Thresholds are judged against the quality and tier passed in, not against an
                    // equipped item.
                    bool fulfilled = Match(rule, fact), active = Modules.Active(section);
                    builder.Append("\n<color=#edc878>Welvotra: ")
                        .Append(section == "Diving"
                            ? Lang.L("ныряние") : Lang.L("целая залежь руды"))
                        .Append("</color>");
                    builder.Append(Lang.L("\nПри экипировке; качество ≥ "))
                        .Append(rule.MinQuality);
                    // The tool-tier requirement is shown only when it is above zero.
                    if (rule.MinToolTier > 0)
                        builder.Append(Lang.L(", класс инструмента ≥ "))
                            .Append(rule.MinToolTier);
                    if (!fulfilled)
                        builder.Append(Lang.L(" (уровень недостаточен)"));
                    if (!active)
                        builder.Append(Lang.L(" (функция выключена)"));
                    // Bonus lines are green only when the rule is met and its section is active,
                    // otherwise grey. Percentages use invariant culture with up to two decimals.
                    foreach (var b in rule.Bonuses)
                        builder.Append("\n<color=")
                            .Append(fulfilled && active ? "#80cf98" : "#999999")
                            .Append(">").Append(SkillBonuses.StatLabel(b.Stat))
                            .Append(": +").Append(b.Percent.ToString(
                                "0.##", CultureInfo.InvariantCulture))
                            .Append("%</color>");
                }
            }
            return builder.ToString();
        }
    }

    /// <summary>Cached layer combining skill and equipment stat modifiers.</summary>
    internal static class StatModifiers
    {
        /// <summary>
        /// Percent and Flat come from SkillBonuses and Gear from the bindings. Until is when the
        /// terms expire, In and Out are the last input and result, and Seen is the settings stamp.
        /// In starts as NaN so the first equality check always fails.
        /// </summary>
        private sealed class Terms
        {
            internal double Percent, Flat;
            internal float Gear;
            internal float Until, Out;
            internal bool Skill, Equip;
            internal float In = float.NaN;
            internal int Seen = -1;
        }
        /// <summary>
        /// Keyed by stat and valid for one player; a change of player clears it.
        /// </summary>
        private static readonly Dictionary<string, Terms> cache =
            new Dictionary<string, Terms>();
        private static Player cached;

        internal static void Invalidate() => cache.Clear();

        /// <summary>
        /// Applies skill first, then gear multiplicatively, clamping each stage to 0 through
        /// 1000000. For example, value 100 with percent 10, flat 5 and gear 20 gives 115, then 138.
        /// </summary>
        internal static float Combine(float value, bool skill,
            double percent, double flat, bool equip, float gear)
        {
            float afterSkill = skill
                ? (float)Math.Max(0, Math.Min(1000000,
                    value * (1 + percent / 100) + flat))
                : value;
            if (!equip) return afterSkill;
            return Math.Min(1000000f,
                Math.Max(0f, afterSkill * (1 + gear / 100f)));
        }

        /// <summary>
        /// Uses two levels of memo. The same input with live settings and an unchanged stamp
        /// returns the stored output. Otherwise the terms are recomputed if absent or older than
        /// half a second of game time, and are reused for a new input value if not. A term that
        /// throws is reported through Modules.Fault and disabled for that memo.
        /// </summary>
        internal static float Apply(Player player, string stat, float value)
        {
            if (!player || !ReferenceEquals(player, Player.m_localPlayer))
                return value;
            if (!ReferenceEquals(cached, player)) { cache.Clear(); cached = player; }
            if (cache.TryGetValue(stat, out var memo) &&
                memo.In == value && Settings.Live && memo.Seen == Settings.Stamp)
                return memo.Out;
            if (memo == null || Time.time > memo.Until)
            {
                memo = new Terms {
                    Until = Time.time + 0.5f,
                    Skill = Modules.Active("SkillBonuses"),
                    Equip = Modules.Active("EquipmentBindings") };
                if (memo.Skill) try
                {
                    SkillBonuses.Terms(player, stat, out memo.Percent, out memo.Flat);
                }
                catch (Exception e) {
                    Modules.Fault("SkillBonuses", "Runtime", e); memo.Skill = false; }
                if (memo.Equip) try
                {
                    memo.Gear = EquipmentBindings.Percent(player, stat);
                }
                catch (Exception e) {
                    Modules.Fault("EquipmentBindings", "Runtime", e); memo.Equip = false; }
                // Only freshly built terms are stored; reused ones are updated in place below.
                cache[stat] = memo;
            }
            memo.Out = Combine(value, memo.Skill, memo.Percent,
                memo.Flat, memo.Equip, memo.Gear);
            memo.In = value;
            memo.Seen = Settings.Stamp;
            return memo.Out;
        }
    }

    /// <summary>Invalidates getter cache the moment equipment changes.</summary>
    [HarmonyPatch]
    internal static class EquipmentBindingHooks
    {
        /// <summary>
        /// Forces a publish even if the fingerprint is unchanged, and clears cached terms
        /// immediately rather than waiting for the next tick.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static void Equip(Humanoid __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            StatModifiers.Invalidate();
            Modules.Run("EquipmentBindings", () =>
                EquipmentBindings.Publish(Player.m_localPlayer, true));
        }

        /// <summary>
        /// Mirrors Equip for removal.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static void Unequip(Humanoid __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            StatModifiers.Invalidate();
            Modules.Run("EquipmentBindings", () =>
                EquipmentBindings.Publish(Player.m_localPlayer, true));
        }

        /// <summary>
        /// Skipped when appending. Passes the tooltip's qualityLevel, so requirements are judged at
        /// the displayed quality, and an empty suffix is used when the module call fails.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(ItemDrop.ItemData),
            nameof(ItemDrop.ItemData.GetTooltip),
            typeof(ItemDrop.ItemData), typeof(int), typeof(bool),
            typeof(float), typeof(int), typeof(bool))]
        private static void Tooltip(ItemDrop.ItemData item, int qualityLevel,
            bool appending, ref string __result)
        {
            if (item == null || appending) return;
            var suffix = Modules.Try("EquipmentBindings", () =>
                EquipmentBindings.Describe(EquipmentBindings.TooltipPrefab(item),
                    qualityLevel, item.m_shared.m_toolTier,
                    EquipmentBindings.IsPickaxe(item)), "");
            __result += suffix;
        }
    }
}
