/*
 * Scales the rates of smelters, fermenters, beehives and sap collectors from settings, and builds
 * hover-text countdowns for them and for cooking stations. An Awake postfix registers each object
 * through Track, which adds it to a live set and rewrites its fields from the prefab's unmodified
 * values. Tick rereads settings and reapplies to the live objects only when a factor changed.
 * Every 10 seconds it also drops destroyed entries. Reset reapplies factor 1, restoring prefab
 * values. Cooking is applied differently: the elapsed time of each station is multiplied instead
 * of rewriting its fields.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
namespace ValheimUnified;

internal static class Production {
  internal const string unit = "Production";
  /// <summary>
  /// These are the current factors, and 1 means prefab values. Cooking is read live by the
  /// CookingStation hooks, not written into objects.
  /// </summary>
  internal static float Speed = 1, Capacity = 1, Cooking = 1, Ferment = 1, Bees = 1, Sap = 1;
  internal static bool Timers;
  /// <summary>
  /// Destroyed Unity objects compare false but stay in live until purged. dead collects them so
  /// they can be removed after the foreach, because the set cannot change during iteration.
  /// </summary>
  private static readonly HashSet<MonoBehaviour> live = new HashSet<MonoBehaviour>();
  private static readonly List<MonoBehaviour> dead = new List<MonoBehaviour>();
  /// <summary>
  /// state stays null until the first Read, which forces one initial apply even when every factor
  /// still equals 1.
  /// </summary>
  private static string state;
  private static float purge;
  /// <summary>
  /// SmelterLine and CookingLine share this builder. Each one clears it first and returns a
  /// finished string.
  /// </summary>
  private static readonly StringBuilder text = new StringBuilder();
  internal static void Tick() {
    Read(true);
    // The purge runs at most once per 10 seconds of real time. The test x => !x uses Unity's
    // overloaded null check, so it also catches destroyed components.
    if (Time.unscaledTime >= purge) { purge = Time.unscaledTime + 10; live.RemoveWhere(x => !x); } }
  internal static void Reset() => Read(false);
  private static void Read(bool on) {
    // With on false every factor is 1, which is how Reset restores unscaled values.
    float speed = on ? Settings.Get<float>(unit, "SmelterSpeed") : 1, capacity = on ? Settings.Get<float>(unit, "SmelterCapacity") : 1;
    float cooking = on ? Settings.Get<float>(unit, "CookingSpeed") : 1, ferment = on ? Settings.Get<float>(unit, "FermenterSpeed") : 1;
    Timers = on && Settings.Get<bool>(unit, "ShowTimers"); Cooking = cooking;
    float bees = on ? Settings.Get<float>(unit, "BeehiveSpeed") : 1, sap = on ? Settings.Get<float>(unit, "SapSpeed") : 1;
    // Cooking and Timers are left out of this comparison because they are read live, not applied
    // to objects.
    if (speed == Speed && capacity == Capacity && ferment == Ferment && bees == Bees && sap == Sap && state != null) return;
    Speed = speed; Capacity = capacity; Ferment = ferment; Bees = bees; Sap = sap; state = "set"; dead.Clear();
    foreach (MonoBehaviour x in live) if (x) Apply(x); else dead.Add(x);
    foreach (MonoBehaviour x in dead) live.Remove(x);
  }
  internal static void Track(MonoBehaviour x) { if (!x) return; live.Add(x); Apply(x); }
  /// <summary>
  /// Finds the registered prefab by the instance's prefab name and returns its component, whose
  /// fields hold the base values. It returns null without a ZNetScene or a matching prefab, and
  /// Apply then leaves the object unchanged.
  /// </summary>
  private static T Native<T>(Component c) where T : Component {
    GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(c.gameObject)) : null;
    return prefab ? prefab.GetComponent<T>() : null;
  }
  /// <summary>
  /// Positive counts are rounded and never drop below 1; zero and negative values pass through. For
  /// example, 10 at 0.04 rounds to 0 and is raised to 1, while 10 at 2.5 gives 25.
  /// </summary>
  internal static int Scaled(int value, float factor) { return value > 0 ? Math.Max(1, Mathf.RoundToInt(value * factor)) : value; }
  /// <summary>
  /// Durations divide by their factor, and Capacity multiplies counts. Each factor is clamped to at
  /// least 0.01, so zero or negative settings make production 100× slower instead of dividing by
  /// zero. For example, 30 s per product at Speed 2 becomes 15 s.
  /// </summary>
  private static void Apply(MonoBehaviour x) {
    Smelter smelter = x as Smelter;
    if (smelter != null) {
      Smelter native = Native<Smelter>(smelter); if (!native) return;
      smelter.m_secPerProduct = native.m_secPerProduct / Math.Max(0.01f, Speed);
      smelter.m_maxOre = Scaled(native.m_maxOre, Capacity); smelter.m_maxFuel = Scaled(native.m_maxFuel, Capacity); return; }
    Fermenter fermenter = x as Fermenter;
    if (fermenter != null) {
      Fermenter native = Native<Fermenter>(fermenter);
      if (native) fermenter.m_fermentationDuration = native.m_fermentationDuration / Math.Max(0.01f, Ferment);
      return; }
    Beehive hive = x as Beehive;
    if (hive != null) { Beehive native = Native<Beehive>(hive); if (native) hive.m_secPerUnit = native.m_secPerUnit / Math.Max(0.01f, Bees); return; }
    SapCollector sap = x as SapCollector;
    if (sap != null) { SapCollector native = Native<SapCollector>(sap); if (native) sap.m_secPerUnit = native.m_secPerUnit / Math.Max(0.01f, Sap); }
  }
  /// <summary>
  /// Remaining time is period minus the elapsed time stored in the ZDO under s_product. The result
  /// is empty when the object is not producing or the view is invalid.
  /// </summary>
  internal static string NextLine(ZNetView view, float period, bool producing, string what) {
    if (!producing || !view || !view.IsValid()) return "";
    float left = period - view.GetZDO().GetFloat(ZDOVars.s_product, 0);
    return "\n<color=#ffc85a>" + what + Lang.L(" через ") + Clock(left) + "</color>";
  }
  /// <summary>
  /// Rounds up to whole seconds, clamps negatives to 0, and formats as m:ss, or as h:mm:ss from one
  /// hour up. For example, 3725.2 becomes 3726, shown as 1:02:06, and 59.1 becomes 60, shown as
  /// 1:00.
  /// </summary>
  internal static string Clock(float seconds) {
    int whole = Mathf.Max(0, Mathf.CeilToInt(seconds));
    return whole >= 3600 ? (whole / 3600) + ":" + (whole / 60 % 60).ToString("00") + ":" + (whole % 60).ToString("00") : (whole / 60) + ":" + (whole % 60).ToString("00");
  }
  /// <summary>
  /// Shows the first blocking reason in this order: fuel, roof, smoke, wind. If nothing blocks, it
  /// shows the time to the next product and to the last one in the queue. Windmill power divides
  /// both times. For example, secPerProduct 30, bake timer 10, power 1 and queue 3 give 0:20 for
  /// the next product and 20+2×30 = 1:20 for all of them.
  /// </summary>
  internal static string SmelterLine(Smelter target) {
    int queue = target.GetQueueSize();
    if (queue <= 0 || !target.m_nview || !target.m_nview.IsValid()) return "";
    float power = target.m_windmill ? target.m_windmill.GetPowerOutput() : 1;
    text.Clear().Append("\n<color=#ffc85a>");
    if (target.m_maxFuel > 0 && target.GetFuel() <= 0) text.Append(Lang.L("Нет топлива"));
    else if (target.m_requiresRoof && !target.m_haveRoof) text.Append(Lang.L("Нужна крыша"));
    else if (target.m_blockedSmoke) text.Append(Lang.L("Мешает дым"));
    else if (power <= 0.01f) text.Append(Lang.L("Нет ветра"));
    else {
      float interval = target.m_secPerProduct / power, current = Math.Max(0, target.m_secPerProduct - target.GetBakeTimer()) / power;
      text.Append(Lang.L("Следующий через ")).Append(Clock(current));
      if (queue > 1) text.Append(Lang.L(" · всё через ")).Append(Clock(current + (queue - 1) * interval));
      // Fuel is converted into the number of products it covers and is shown only when it runs out
      // before the queue does. fuelPerProduct is clamped to 1, and the small epsilon stops float
      // error just below a whole number from flooring one lower.
      if (target.m_maxFuel > 0) { float fuel = target.GetFuel() / Math.Max(1, target.m_fuelPerProduct); if (fuel < queue) text.Append(Lang.L(" · топлива на ")).Append(Mathf.FloorToInt(fuel + .0001f)); } 
    }
    return text.Append("</color>").ToString();
  }
  /// <summary>
  /// Adds one line per occupied slot. Before the item is done it counts down to cookTime; after
  /// that, when the station can overcook, it counts down to 2×cookTime. Both are divided by Cooking
  /// because the GetDeltaTime postfix runs the timer that much faster. For example, cookTime 25,
  /// cook 10 and Cooking 2 give 7.5, shown as 0:08.
  /// </summary>
  internal static string CookingLine(CookingStation target) {
    if (!target.m_nview || !target.m_nview.IsValid()) return "";
    text.Clear();
    for (int i = 0; i < target.m_slots.Length; i++) {
      target.GetSlot(i, out string item, out float cook, out CookingStation.Status status, out bool fuel);
      if (item == "") continue;
      CookingStation.ItemConversion conversion = target.GetItemConversion(item);
      if (conversion == null) continue;
      float speed = Math.Max(.01f, Cooking);
      if (status == CookingStation.Status.NotDone) text.Append(Lang.L("\n<color=#ffc85a>Готово через ")).Append(Clock((conversion.m_cookTime - cook) / speed)).Append("</color>");
      else if (status == CookingStation.Status.Done && target.m_canOvercookItems) text.Append(Lang.L("\n<color=#ff8a5a>Сгорит через ")).Append(Clock((conversion.m_cookTime * 2 - cook) / speed)).Append("</color>");
    }
    return text.ToString();
  }
}
/// <summary>
/// Awake postfixes register every production object so scaling applies as soon as it exists, and
/// failures go to Modules.Fault instead of escaping Awake. The hover postfixes append text only
/// while Timers is on.
/// </summary>
[HarmonyPatch]
internal static class ProductionHooks {
  [HarmonyPostfix][HarmonyPatch(typeof(Smelter), "Awake")] private static void TrackSmelter(Smelter __instance) { try { Production.Track(__instance); } catch (Exception ex) { Modules.Fault("Production", "Track", ex); } }
  [HarmonyPostfix][HarmonyPatch(typeof(Fermenter), "Awake")] private static void TrackFermenter(Fermenter __instance) { try { Production.Track(__instance); } catch (Exception ex) { Modules.Fault("Production", "Track", ex); } }
  [HarmonyPostfix][HarmonyPatch(typeof(Beehive), "Awake")] private static void TrackHive(Beehive __instance) { try { Production.Track(__instance); } catch (Exception ex) { Modules.Fault("Production", "Track", ex); } }
  [HarmonyPostfix][HarmonyPatch(typeof(SapCollector), "Awake")] private static void TrackSap(SapCollector __instance) { try { Production.Track(__instance); } catch (Exception ex) { Modules.Fault("Production", "Track", ex); } }
  [HarmonyPostfix][HarmonyPatch(typeof(Beehive), "GetHoverText")] private static void HiveHover(Beehive __instance, ref string __result) {
    if (!Production.Timers || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
    __result += Production.NextLine(__instance.m_nview, __instance.m_secPerUnit, __instance.GetHoneyLevel() < __instance.m_maxHoney && __instance.CheckBiome() && __instance.HaveFreeSpace(), Lang.L("Следующий мёд")); }
  [HarmonyPostfix][HarmonyPatch(typeof(SapCollector), "GetHoverText")] private static void SapHover(SapCollector __instance, ref string __result) {
    if (!Production.Timers || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
    __result += Production.NextLine(__instance.m_nview, __instance.m_secPerUnit, __instance.GetLevel() < __instance.m_maxLevel && __instance.m_root && __instance.m_root.CanDrain(1), Lang.L("Следующая смола")); }
  /// <summary>
  /// Multiplying the elapsed time each station sees speeds up cooking and burning alike without
  /// changing stored cook times.
  /// </summary>
  [HarmonyPostfix][HarmonyPatch(typeof(CookingStation), "GetDeltaTime")] private static void Cook(ref float __result) { if (Production.Cooking != 1) __result *= Production.Cooking; }
  [HarmonyPostfix][HarmonyPatch(typeof(Smelter), "OnHoverAddOre")] private static void SmelterHover(Smelter __instance, ref string __result) {
    if (!Production.Timers) return;
    string line = Modules.Try(Production.unit, () => Production.SmelterLine(__instance), "");
    if (line.Length > 0) __result += line; }
  [HarmonyPostfix][HarmonyPatch(typeof(CookingStation), "HoverText")] private static void CookHover(CookingStation __instance, ref string __result) {
    if (!Production.Timers) return;
    string line = Modules.Try(Production.unit, () => Production.CookingLine(__instance), "");
    if (line.Length > 0) __result += line; }
  [HarmonyPostfix][HarmonyPatch(typeof(Fermenter), "GetHoverText")] private static void FermentHover(Fermenter __instance, ref string __result) {
    if (!Production.Timers || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
    // The remaining time uses the fermenter's current, already scaled duration minus its elapsed
    // fermentation time.
    if (__instance.GetStatus() == Fermenter.Status.Fermenting) __result += Lang.L("\n<color=#ffc85a>Готово через ") + Production.Clock(__instance.m_fermentationDuration - (float)__instance.GetFermentationTime()) + "</color>"; }
}
