/*
 * Harmony prefixes that let the MultiPortal module take over TeleportWorld portals that Portals
 * knows. A plain interaction calls Portals.Open, and HaveTarget and TargetFound report true for
 * known portals. Teleport for the local player goes to Portals.Teleport. In every other case the
 * game's original method runs. While Portals.IsOpen is true, Player.TakeInput returns false.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified;
/// <summary>
/// Stores the ZDOID, position and rotation as flat fields, and its properties rebuild the Unity
/// values.
/// </summary>
internal sealed class PortalInfo { public long User; public uint Id; public string Name; public float X, Y, Z, QX, QY, QZ, QW;
  internal ZDOID UID => new ZDOID(User, Id); internal Vector3 Position => new Vector3(X, Y, Z); internal Quaternion Rotation => new Quaternion(QX, QY, QZ, QW); }
internal sealed class PortalPacket { public System.Collections.Generic.List<PortalInfo> Portals; public System.Collections.Generic.Dictionary<string, string> Links; }
[HarmonyPatch]
internal static class PortalHooks {
  [HarmonyPrefix][HarmonyPatch(typeof(TeleportWorld), "Interact")]
  private static bool Open(TeleportWorld __instance, bool hold, bool alt, ref bool __result) {
    if (hold || alt || !Modules.Active("MultiPortal")) return true;
    // When Open throws or returns false, the original Interact runs.
    if (!Modules.Try<bool>("MultiPortal", () => Portals.Open(__instance), false)) return true; __result = true; return false; }
  private static bool Found(TeleportWorld portal, ref bool result) {
    if (!Modules.Active("MultiPortal") || !Portals.Has(portal)) return true; result = true; return false; }
  [HarmonyPrefix][HarmonyPatch(typeof(TeleportWorld), "HaveTarget")] private static bool Have(TeleportWorld __instance, ref bool __result) => Found(__instance, ref __result);
  [HarmonyPrefix][HarmonyPatch(typeof(TeleportWorld), "TargetFound")] private static bool Target(TeleportWorld __instance, ref bool __result) => Found(__instance, ref __result);
  [HarmonyPrefix][HarmonyPatch(typeof(TeleportWorld), "Teleport")]
  private static bool Teleport(TeleportWorld __instance, Player player) {
    if (player != Player.m_localPlayer || !Modules.Active("MultiPortal") || !Portals.Has(__instance)) return true;
    Modules.Run("MultiPortal", () => Portals.Teleport(__instance)); return false; }
  [HarmonyPostfix][HarmonyPatch(typeof(Player), "TakeInput")] private static void Input(ref bool __result) {
    if (Modules.Active("MultiPortal") && Portals.IsOpen) __result = false; }
}
