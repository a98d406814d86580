/*
 * Harmony postfixes that feed Pollination: when the game wakes a Beehive, Plant or Pickable, the
 * instance is registered, and each Plant.GetGrowTime result is multiplied by Pollination.Growth.
 * Both Plant hooks catch exceptions and report them through Modules.Fault, so an error there does
 * not escape into the game's method; the hive and pickable hooks do not catch.
 */
using HarmonyLib;

namespace ValheimUnified {
    /// <summary>
    /// Hives, planted crops and pickables are recorded as the game creates them, and a
    /// plant's grow time is scaled by its pollination factor.
    /// </summary>
    [HarmonyPatch]
    internal static class PollinationHooks {
        [HarmonyPostfix, HarmonyPatch(typeof(Beehive), "Awake")]
        private static void Hive(Beehive __instance) {
            Pollination.Register(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Plant), "Awake")]
        private static void Planted(Plant __instance) {
            try {
                Pollination.Register(__instance);
            }
            catch (System.Exception e) {
                // Reported under the module name and the failing step.
                Modules.Fault("Pollination", "Register", e, null);
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Pickable), "Awake")]
        private static void Crop(Pickable __instance) {
            Pollination.Register(__instance);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Plant), "GetGrowTime")]
        private static void Grow(Plant __instance, ref float __result) {
            try {
                float f = Pollination.Growth(__instance);
                // A factor of exactly 1 leaves the game's value untouched; 0.8 turns 4000 into
                // 3200.
                if (f != 1f) __result *= f;
            }
            catch (System.Exception e) {
                Modules.Fault("Pollination", "Growth", e, null);
            }
        }
    }
}
