/*
 * Turns player skill levels into bonuses on derived stats such as carry weight, health or speed.
 * Each SkillRule names one or more skills and folds their levels by sum, highest or average. The
 * folded level is multiplied by PerLevel, optionally capped by MaxBonus, and counted as either a
 * flat amount or a percent. Formula combines these as baseline × (1 + percent/100) + flat, clamped
 * to 0–1,000,000. Harmony postfixes on Player stat getters pass native values through
 * StatModifiers.Apply and keep the native value if that throws. Validate rejects malformed rules.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace ValheimUnified
{
  internal sealed class SkillRule
  {
    /// <summary>
    /// When Skills is set it replaces the single Skill; a MaxBonus of zero leaves the bonus
    /// uncapped.
    /// </summary>
    public bool Enabled = true; public string Skill = "Run";
    public List<string> Skills; public SkillAggregation Aggregation;
    public string Stat = "CarryWeight"; public BonusMode Mode; public float PerLevel = 1;
    public float MaxBonus;
  }
  internal static class SkillBonuses
  {
    internal static readonly Dictionary<string, string> Stats = new Dictionary<string, string>
    {
      {"CarryWeight", "Переносимый вес (кг)"}, {"Health", "Максимум здоровья"}, {"Stamina", "Максимум выносливости"},
      {"Eitr", "Максимум эйтра"}, {"RunSpeed", "Скорость бега (м/с)"}, {"JogSpeed", "Обычный ход (м/с)"},
      {"Armor", "Броня"}, {"Comfort", "Комфорт"}, {"Oxygen", "Дыхание (секунды)"}
    };
    internal static IEnumerable<KeyValuePair<string, string>> Offered()
    { return Stats.Where(s => s.Key != "Oxygen" || Modules.Yielded("Diving") == null); }
    internal static string StatLabel(string key)
    {
      // Known keys are translated; null or unknown keys are returned as given.
      string ru = key != null && Stats.TryGetValue(key, out ru) ? Lang.L(ru) : key;
      return key == "Oxygen" && Modules.Yielded("Diving") != null
        ? ru + Lang.L(" — не действует: дыхание у PlanetPrototype") : ru;
    }
    internal static Skills.SkillType Parse(string key)
    { if (key == "Diving" || key == Lang.Ru("Подводник")) return DivingSkill.Type; int n;
      return int.TryParse(key, out n) ? (Skills.SkillType)n
        : (Skills.SkillType)System.Enum.Parse(typeof(Skills.SkillType), key, true); }
    internal static IEnumerable<string> Selected(SkillRule r)
    { return r.Skills ?? (IEnumerable<string>)new[] { r.Skill }; }
    internal static float Level(SkillRule rule, System.Func<string, float> read)
    {
      // Each level is clamped to 0–100 first; for levels 40 and 80, Additive gives 120, Highest 80
      // and Average 60, and Average over no skills returns 0.
      float sum = 0, best = 0; int count = 0;
      foreach (string key in Selected(rule))
      { float value = System.Math.Max(0, System.Math.Min(100, read(key))); sum += value; best = System.Math.Max(best, value); count++; }
      switch (rule.Aggregation)
      { case SkillAggregation.Highest: return best; case SkillAggregation.Average: return count == 0 ? 0 : sum / count; default: return sum; }
    }
    internal static float Formula(float baseline, IEnumerable<KeyValuePair<SkillRule, float>> rows)
    {
      double additive = 0, percent = 0;
      foreach (var row in rows)
      {
        SkillRule rule = row.Key;
        if (!rule.Enabled) continue;
        // Additive sums can exceed 100, so the cap scales with the number of listed skills: three
        // skills allow 300, a single Skill allows 100.
        float maxLevel = rule.Aggregation == SkillAggregation.Additive ? 100 * System.Math.Max(1, rule.Skills?.Count ?? 1) : 100;
        double change = rule.PerLevel * System.Math.Max(0, System.Math.Min(maxLevel, row.Value));
        // With PerLevel 2, level 60 and MaxBonus 50, a change of 120 is clipped to 50; a negative
        // PerLevel is clipped at -50 the same way.
        if (rule.MaxBonus > 0) change = System.Math.Max(-rule.MaxBonus, System.Math.Min(rule.MaxBonus, change));
        if (rule.Mode == BonusMode.Percent) percent += change; else additive += change;
      }
      // Percents add up before multiplying: baseline 300, percent 20 and flat 50 give 300 × 1.2 +
      // 50 = 410.
      return (float)System.Math.Max(0, System.Math.Min(1000000, baseline * (1 + percent / 100) + additive));
    }
    /// <summary>
    /// Uses the same per-rule steps as Formula, but returns the summed percent and flat parts
    /// separately, without a baseline or Formula's final clamp.
    /// </summary>
    internal static void Terms(Player player, string stat, out double percent, out double flat)
    {
      percent = flat = 0;
      Skills data = player.GetSkills();
      foreach (var rule in Rules.Skills)
      {
        if (rule == null || rule.Stat != stat || !rule.Enabled) continue;
        float level = Level(rule, key => data.GetSkillLevel(Parse(key)));
        float maxLevel = rule.Aggregation == SkillAggregation.Additive ? 100 * System.Math.Max(1, rule.Skills?.Count ?? 1) : 100;
        double change = rule.PerLevel * System.Math.Max(0, System.Math.Min(maxLevel, level));
        if (rule.MaxBonus > 0) change = System.Math.Max(-rule.MaxBonus, System.Math.Min(rule.MaxBonus, change));
        if (rule.Mode == BonusMode.Percent) percent += change; else flat += change;
      }
    }
    internal static float Apply(Player player, string stat, float value)
    {
      // Only the local player's stats change; any other player gets the value back unchanged.
      if (!Modules.Active("SkillBonuses") || !player || player != Player.m_localPlayer) return value;
      Skills data = player.GetSkills();
      return Formula(value, Rules.Skills.Where(r => r != null && r.Stat == stat && r.Enabled)
        .Select(r => new KeyValuePair<SkillRule, float>(r, Level(r, key => data.GetSkillLevel(Parse(key))))));
    }
    internal static void Validate(IEnumerable<SkillRule> rows)
    {
      foreach (var row in rows)
      {
        // Rejects a rule with an unknown stat, a non-finite or out-of-range PerLevel or MaxBonus,
        // or an undefined enum value.
        if (row == null || !Stats.ContainsKey(row.Stat) || float.IsNaN(row.PerLevel) || float.IsInfinity(row.PerLevel) || System.Math.Abs(row.PerLevel) > 1000 ||
            float.IsNaN(row.MaxBonus) || float.IsInfinity(row.MaxBonus) || row.MaxBonus < 0 || row.MaxBonus > 1000000 ||
            !System.Enum.IsDefined(typeof(BonusMode), row.Mode) || !System.Enum.IsDefined(typeof(SkillAggregation), row.Aggregation))
          throw new System.ArgumentException(Lang.L("Неверное правило бонуса навыка."));
        HashSet<Skills.SkillType> listed = new HashSet<Skills.SkillType>(); int count = 0;
        foreach (string key in Selected(row))
        {
          count++;
          if (string.IsNullOrWhiteSpace(key)) throw new System.ArgumentException(Lang.L("Выберите навык."));
          Skills.SkillType skill = Parse(key);
          // None and All are not real skills, and the set catches a skill listed twice, including
          // once by name and once by number.
          if (skill == Skills.SkillType.None || skill == Skills.SkillType.All || !listed.Add(skill))
            throw new System.ArgumentException(Lang.L("Повторяющийся или недопустимый навык."));
        }
        // An empty Skills list reaches this point with count 0 and is rejected.
        if (count == 0 || count > 64) throw new System.ArgumentException(Lang.L("В одном бонусе должно быть от 1 до 64 навыков."));
      }
    }
  }

  [HarmonyPatch]
  internal static class SkillBonusHooks
  {
    static float Stat(Player p, string stat, float value)
    {
      // Natives and independent mods stay correct if one derived calculation faults.
      if (!Modules.Active("StatModifiers")) return value;
      try { return StatModifiers.Apply(p, stat, value); }
      catch (System.Exception e) { Modules.Fault("StatModifiers", "Runtime", e); return value; }
    }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetMaxCarryWeight")]
    static void Weight(Player __instance, ref float __result) { __result = Stat(__instance, "CarryWeight", __result); }
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetBodyArmor")]
    static void Armor(Player __instance, ref float __result) { __result = Stat(__instance, "Armor", __result); }
    /// <summary>
    /// Food totals arrive as ref parameters, so health, stamina and eitr are each rewritten
    /// separately.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    static void Food(Player __instance, ref float hp, ref float stamina, ref float eitr)
    { hp = Stat(__instance, "Health", hp); stamina = Stat(__instance, "Stamina", stamina); eitr = Stat(__instance, "Eitr", eitr); }
    // Native methods return factors. Convert target meters per second before multiplying.
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetRunSpeedFactor")]
    static void Run(Player __instance, ref float __result)
    { float baseline = __instance.m_runSpeed; if (baseline > 0) __result = Stat(__instance, "RunSpeed", __result * baseline) / baseline; }
    /// <summary>
    /// Jog uses m_speed as its baseline, and a zero baseline leaves the factor untouched; with
    /// factor 1, base 4 m/s and a target of 5 m/s, the factor becomes 1.25.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetJogSpeedFactor")]
    static void Jog(Player __instance, ref float __result)
    { float baseline = __instance.m_speed; if (baseline > 0) __result = Stat(__instance, "JogSpeed", __result * baseline) / baseline; }
    /// <summary>
    /// Comfort is an integer, so the adjusted float is rounded back.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "GetComfortLevel")]
    static void Comfort(Player __instance, ref int __result)
    { __result = Mathf.RoundToInt(Stat(__instance, "Comfort", __result)); }
  }
  /// <summary>
  /// Flat is the default, so a rule that never sets Mode adds a fixed amount.
  /// </summary>
  internal enum BonusMode { Flat, Percent }
  /// <summary>
  /// Additive is the default, so a rule that never sets Aggregation sums its skills.
  /// </summary>
  internal enum SkillAggregation { Additive, Highest, Average }
}
