/*
 * Rescales the fields of guardian power status effects from JSON per-power rules and a per-mode
 * strength. Before the first write, the vanilla values of each effect are captured once per
 * ObjectDB, and every write is computed from that capture, so repeated applies do not compound.
 * Apply is skipped when the ObjectDB, mode, factor and rule text are all unchanged. Restore writes
 * the vanilla values back. Each write bumps Version. The Harmony hooks hide the HUD and block
 * manual activation when powers are constant, and they mirror a real activation to all powers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace ValheimUnified;

internal static class PowerTuning
{
    internal const string RulesKey = "PowerRules";
    /// <summary>
    /// Keyed by StatusEffect instance and cleared when the ObjectDB instance changes, so captured
    /// values never outlive their objects.
    /// </summary>
    private static readonly Dictionary<StatusEffect, Snapshot> original = new();
    private sealed class Snapshot
    {
        internal float Ttl;
        internal float Cooldown;
        internal readonly Dictionary<FieldInfo, object> Fields = new();
    }
    /// <summary>
    /// rulesRaw is the last raw setting text that was parsed. tuned is the reference to that text
    /// as of the last Apply.
    /// </summary>
    private static string tuned, rulesRaw;
    private static List<PowerRule> rules = new();
    private static ObjectDB db;
    internal static int Version;
    /// <summary>
    /// Throws ArgumentException on any invalid entry. A Duration or Cooldown of -1 means keep the
    /// vanilla value. Duration otherwise must be 1..36000, and Cooldown 0..36000.
    /// </summary>
    internal static List<PowerRule> Parse(string json)
    {
        if (json == null || json.Length > 32000) throw new ArgumentException(Lang.L("Силы богов: слишком длинный список настроек."));
        var list = JsonConvert.DeserializeObject<List<PowerRule>>(json);
        if (list == null) throw new ArgumentException(Lang.L("Силы богов: нужен список."));
        foreach (var r in list)
        {
            if (r == null || string.IsNullOrWhiteSpace(r.Power) || r.Power.Length > 80 ||
                float.IsNaN(r.Strength) || float.IsInfinity(r.Strength) || r.Strength < 0 || r.Strength > 1000 ||
                float.IsNaN(r.Duration) || r.Duration != -1 && (r.Duration < 1 || r.Duration > 36000) ||
                float.IsNaN(r.Cooldown) || r.Cooldown != -1 && (r.Cooldown < 0 || r.Cooldown > 36000))
                throw new ArgumentException(Lang.L("Силы богов: неверная настройка силы (сила 0–1000 %, длительность 1–36000 с или -1, перезарядка 0–36000 с или -1)."));
        }
        return list;
    }
    internal static List<PowerRule> Rules()
    {
        var raw = Settings.Get<string>("GuardianPowers", RulesKey);
        // Reparses only when the raw text differs. A parse failure logs a warning and leaves an
        // empty rule list, so every power falls back to a default rule.
        if (raw != rulesRaw)
        {
            rulesRaw = raw;
            try { rules = Parse(raw); }
            catch (Exception e) { Plugin.Log.LogWarning(e.Message + " Per-power settings not applied."); rules = new(); }
        }
        return rules;
    }
    internal static PowerRule Rule(string power) => Rules().FirstOrDefault(r => r.Power == power) ?? new() { Power = power };
    /// <summary>
    /// Converts the percentage settings to fractions, for example a PassiveStrength of 50 becomes
    /// 0.5. Any other mode uses full strength.
    /// </summary>
    internal static float ModeFactor(PowerMode mode) => mode switch
    {
        PowerMode.Passive or PowerMode.PassiveAll => Settings.Get<int>("GuardianPowers", "PassiveStrength") / 100f,
        PowerMode.AllAtOnce => Settings.Get<int>("GuardianPowers", "AllAtOnceStrength") / 100f,
        _ => 1
    };
    private static readonly HashSet<string> Neutral1 = new() { "m_healthRegenMultiplier", "m_staminaRegenMultiplier", "m_eitrRegenMultiplier", "m_damageModifier" };
    /// <summary>
    /// Multipliers that are neutral at 1 scale their distance from 1, so 1.5 at factor 0.5 becomes
    /// 1.25. Other floats scale directly, so 0.2 becomes 0.1.
    /// </summary>
    internal static float Scale(string field, float value, float factor) => Neutral1.Contains(field) ? 1 + (value - 1) * factor : value * factor;
    /// <summary>
    /// Timing and threshold fields listed here are never scaled and keep their vanilla values.
    /// </summary>
    private static readonly HashSet<string> Fixed = new()
    {
        "m_tickInterval", "m_healthPerTickMinHealthPercentage", "m_healthOverTimeDuration",
        "m_healthOverTimeInterval", "m_staminaOverTimeDuration", "m_eitrOverTimeDuration",
        "m_maxMaxFallSpeed", "m_pheromoneSpawnChanceOverride", "m_pheromoneLevelUpMultiplier",
        "m_blockStaminaUseFlatValue"
    };
    private static IEnumerable<FieldInfo> Tunable(StatusEffect se)
    {
        // Walks from the concrete type up to, but not including, StatusEffect. DeclaredOnly keeps
        // each field from being yielded twice.
        for (var t = se.GetType(); t != null && t != typeof(StatusEffect); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                if (!Fixed.Contains(f.Name) && (f.FieldType == typeof(float) || f.FieldType == typeof(Vector3) ||
                   f.FieldType == typeof(HitData.DamageTypes) || f.FieldType == typeof(List<HitData.DamageModPair>))) yield return f;
    }
    private static Snapshot Base(StatusEffect se)
    {
        if (original.TryGetValue(se, out var snap)) return snap;
        snap = new() { Ttl = se.m_ttl, Cooldown = se.m_cooldown };
        foreach (var f in Tunable(se))
        {
            var v = f.GetValue(se);
            // The list is copied so the snapshot does not share the live field's list object.
            if (v is List<HitData.DamageModPair> l) v = new List<HitData.DamageModPair>(l);
            snap.Fields[f] = v;
        }
        original[se] = snap;
        return snap;
    }
    internal static float BaseTtl(StatusEffect se) => Base(se).Ttl;
    internal static float BaseCooldown(StatusEffect se) => Base(se).Cooldown;
    /// <summary>
    /// Returns a scaled value without touching the snapshot. Resistance lists are all or nothing:
    /// they are kept whole at a factor of 0.5 or more and emptied below that.
    /// </summary>
    private static object Value(FieldInfo f, object v, float factor)
    {
        switch (v)
        {
            case float value: return Scale(f.Name, value, factor);
            case Vector3 vector: return vector * factor;
            case HitData.DamageTypes types: types.Modify(factor); return types;
            case List<HitData.DamageModPair> pairs:
                return factor >= 0.5f ? new List<HitData.DamageModPair>(pairs) : new List<HitData.DamageModPair>();
            default: return v;
        }
    }
    private static void Write(StatusEffect se, float factor, PowerRule rule)
    {
        // Every write starts from the snapshot, so applying factor 0.5 twice still gives half of
        // vanilla rather than a quarter.
        var snap = Base(se);
        foreach (var pair in snap.Fields) pair.Key.SetValue(se, Value(pair.Key, pair.Value, factor));
        // Duration/cooldown may independently override the vanilla effect,
        // which remains the baseline for every other field.
        se.m_ttl = rule != null && rule.Duration > 0 ? rule.Duration : snap.Ttl;
        se.m_cooldown = rule != null && rule.Cooldown >= 0 ? rule.Cooldown : snap.Cooldown;
    }
    private static ObjectDB tunedDb;
    private static PowerMode tunedMode;
    /// <summary>
    /// -1 can never equal a computed factor here, so the first Apply is never skipped.
    /// </summary>
    private static float tunedFactor = -1;
    internal static void Apply(PowerMode mode)
    {
        var current = ObjectDB.instance; if (!current) return;
        Rules();
        var factor = ModeFactor(mode);
        // Rules only reassigns rulesRaw when the text changes, so the same reference means the
        // rules are the same ones used last time.
        if (current == tunedDb && mode == tunedMode && factor == tunedFactor && ReferenceEquals(rulesRaw, tuned)) return;
        if (db != current) { original.Clear(); db = current; }
        tunedDb = current; tunedMode = mode; tunedFactor = factor; tuned = rulesRaw;
        foreach (var se in GuardianPowers.Catalog())
        {
            var rule = Rule(se.name);
            // Rule strength is a percentage on top of the mode factor. For example, mode 0.5 with
            // Strength 200 gives a factor of 1.0.
            Write(se, factor * rule.Strength / 100, rule);
        }
        Version++;
    }
    internal static void Restore()
    {
        // Unity's bool test skips destroyed effects. A null rule restores the vanilla ttl and
        // cooldown.
        foreach (var pair in original) if (pair.Key) Write(pair.Key, 1, null);
        // Clearing the snapshots and the last-applied values forces the next Apply to capture
        // again and write in full.
        original.Clear(); tuned = null; db = null; tunedDb = null; tunedFactor = -1; Version++;
    }
    /// <summary>
    /// Display labels go through Lang.L. Fields not listed here are shown by their raw field name.
    /// </summary>
    private static readonly Dictionary<string, string> names = new()
    {
        ["m_runStaminaDrainModifier"] = "Выносливость на бег",
        ["m_runStaminaUseModifier"] = "Выносливость на бег",
        ["m_jumpStaminaUseModifier"] = "Выносливость на прыжок",
        ["m_attackStaminaUseModifier"] = "Выносливость на атаку",
        ["m_blockStaminaUseModifier"] = "Выносливость на блок",
        ["m_dodgeStaminaUseModifier"] = "Выносливость на уклонение",
        ["m_swimStaminaUseModifier"] = "Выносливость на плавание",
        ["m_sneakStaminaUseModifier"] = "Выносливость на скрытность",
        ["m_homeItemStaminaUseModifier"] = "Выносливость на инструменты",
        ["m_healthRegenMultiplier"] = "Восстановление здоровья",
        ["m_staminaRegenMultiplier"] = "Восстановление выносливости",
        ["m_eitrRegenMultiplier"] = "Восстановление эйтра",
        ["m_damageModifier"] = "Урон",
        ["m_percentigeDamageModifiers"] = "Урон по типам",
        ["m_raiseSkillModifier"] = "Рост навыка",
        ["m_skillLevelModifier"] = "Уровень навыка",
        ["m_skillLevelModifier2"] = "Уровень второго навыка",
        ["m_speedModifier"] = "Скорость",
        ["m_swimSpeedModifier"] = "Скорость плавания",
        ["m_windMovementModifier"] = "Попутный ветер",
        ["m_windRunStaminaModifier"] = "Выносливость с попутным ветром",
        ["m_addMaxCarryWeight"] = "Переносимый вес",
        ["m_addArmor"] = "Броня",
        ["m_armorMultiplier"] = "Броня, множитель",
        ["m_noiseModifier"] = "Шум", ["m_stealthModifier"] = "Скрытность",
        ["m_fallDamageModifier"] = "Урон от падения",
        ["m_staggerModifier"] = "Оглушение",
        ["m_adrenalineModifier"] = "Адреналин",
        ["m_timedBlockBonus"] = "Бонус парирования",
        ["m_healthPerTick"] = "Здоровье за такт",
        ["m_healthUpFront"] = "Здоровье сразу",
        ["m_healthOverTime"] = "Здоровье со временем",
        ["m_staminaUpFront"] = "Выносливость сразу",
        ["m_staminaOverTime"] = "Выносливость со временем",
        ["m_eitrUpFront"] = "Эйтр сразу",
        ["m_eitrOverTime"] = "Эйтр со временем",
        ["m_staminaDrainPerSec"] = "Расход выносливости в секунду",
        ["m_jumpModifier"] = "Прыжок",
        ["m_mods"] = "Сопротивления",
    };
    /// <summary>
    /// Produces one line per non-neutral field, comparing the vanilla value with its value at
    /// factor, followed by the live duration and cooldown.
    /// </summary>
    internal static List<string> Describe(StatusEffect se, float factor)
    {
        var result = new List<string>();
        // For example, 0.25 becomes "+25%" and -0.1 becomes "-10%".
        string Percent(float v) => (v >= 0 ? "+" : "") + Math.Round(v * 100) + "%";
        foreach (var pair in Base(se).Fields)
        {
            var name = names.TryGetValue(pair.Key.Name, out var raw) ? Lang.L(raw) : pair.Key.Name;
            var scaled = Value(pair.Key, pair.Value, factor);
            switch (pair.Value)
            {
                case float value:
                    var neutral = Neutral1.Contains(pair.Key.Name);
                    // Skips fields at their neutral value: 1 for the multipliers in Neutral1, 0
                    // for everything else.
                    if (neutral ? Math.Abs(value - 1) < .0001 : Math.Abs(value) < .0001) break;
                    var next = (float)scaled;
                    // Fields whose names end in "Modifier" are shown as percentages. Neutral1
                    // multipliers are shown as ×values.
                    var percent = neutral || pair.Key.Name.EndsWith("Modifier", StringComparison.Ordinal);
                    result.Add($"{name}: " + (percent
                        ? (neutral ? $"×{value:0.##} → ×{next:0.##}" : Percent(value) + " → " + Percent(next))
                        : $"{value:0.##} → {next:0.##}"));
                    break;
                case List<HitData.DamageModPair> pairs when pairs.Count > 0:
                    // Resistances are listed unchanged, with a note when the factor below 0.5
                    // would remove them.
                    result.Add($"{name}: {string.Join(", ", pairs.Select(m => $"{m.m_type} {m.m_modifier}"))}" + (factor >= .5f ? "" : Lang.L(" → нет (сила меньше 50%)")));
                    break;
                case Vector3 vector when vector != Vector3.zero:
                    result.Add($"{name}: {vector} → {(Vector3)scaled}");
                    break;
                case HitData.DamageTypes types when types.GetTotalDamage() > 0.0001f:
                    result.Add($"{name}: ×{factor:0.##}");
                    break;
            }
        }
        // Reads the live ttl and cooldown, so these show what the last Write set, whatever factor
        // was passed in.
        result.Add(Lang.L("Длительность: ") + se.m_ttl.ToString("0") + Lang.L(" с · перезарядка: ") + se.m_cooldown.ToString("0") + Lang.L(" с"));
        return result;
    }
}

[HarmonyPatch]
internal static class GuardianPowerHooks
{
    [HarmonyPostfix, HarmonyPatch(typeof(Hud), "UpdateGuardianPower")]
    private static void HidePower(Hud __instance)
    {
        // Hides the guardian power panel while powers are constant.
        if (GuardianPowers.Constant && __instance.m_gpRoot && __instance.m_gpRoot.gameObject.activeSelf)
            __instance.m_gpRoot.gameObject.SetActive(false);
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), "StartGuardianPower")]
    private static bool NoActivation(Player __instance, ref bool __result)
    {
        // Returning false skips vanilla for the local player and reports a failed start.
        if (__instance != Player.m_localPlayer || !GuardianPowers.Constant) return true;
        __result = false;
        return false;
    }

    // The vanilla cooldown is the outer wrapper. Only a real activation there
    // is mirrored by passive and all-at-once side activations.
    [HarmonyPrefix, HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    private static void Before(Player __instance, out bool __state)
        => __state = __instance.m_guardianPowerCooldown <= 0 && __instance.m_guardianSE != null;

    [HarmonyPostfix, HarmonyPatch(typeof(Player), "ActivateGuardianPower")]
    private static void After(Player __instance, bool __state)
    {
        // __state is only true if the power was ready before the call. A cooldown after the call
        // means vanilla really activated it, and only then are the other powers triggered.
        if (__state && __instance.m_guardianPowerCooldown > 0)
            Modules.Run("GuardianPowers", () => GuardianPowers.ActivateAll(__instance));
    }
}
