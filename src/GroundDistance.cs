using System.Reflection;
using UnityEngine;

namespace ValheimUnified {
    /// <summary>
    /// Lateral distance handed to the game's own distance tests. When the planet plugin is
    /// installed and its surface distance method resolves, that is used; otherwise the
    /// plain XZ distance.
    /// </summary>
    internal static class GroundDistance {
        /// <summary>
        /// Resolved on first use and kept until Reset, so the plugin lookup and reflection run once
        /// per world.
        /// </summary>
        private static System.Func<Vector3, Vector3, float> planet;
        private static bool looked;

        /// <summary>Called per world.</summary>
        internal static void Reset() {
            planet = null;
            looked = false;
        }

        /// <summary>True when the world is a round planet rather than the flat map.</summary>
        internal static bool Round {
            get {
                if (!looked) { looked = true; Find(); }
                return planet != null;
            }
        }

        internal static float Between(Vector3 a, Vector3 b) {
            if (!looked) { looked = true; Find(); }
            return planet == null ? Utils.DistanceXZ(a, b) : planet(a, b);
        }

        private static void Find() {
            BepInEx.PluginInfo info;
            try {
                // Returning here leaves planet null with looked already set, so plain XZ distances
                // are used until the next Reset.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos
                    .TryGetValue("local.valheim.planetprototype", out info) || !info.Instance) return;
            }
            catch {
                return;
            }
            try {
                var method = info.Instance.GetType().Assembly.GetType("PlanetPrototype.PlanetApi")?
                    .GetMethod("SurfaceDistance",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[] { typeof(Vector3), typeof(Vector3) },
                        null);
                // If the plugin is present but the method is absent, straight 3D distance is used
                // rather than XZ, and Round still reports true.
                planet = method != null
                    ? (System.Func<Vector3, Vector3, float>)
                        System.Delegate.CreateDelegate(
                            typeof(System.Func<Vector3, Vector3, float>), method)
                    : Vector3.Distance;
            }
            catch (System.Exception e) {
                // A failed bind also falls back to 3D distance with Round true.
                planet = Vector3.Distance;
                Plugin.Log.LogWarning("PlanetApi.SurfaceDistance not usable, straight distances used: "
                    + e.Message);
            }
        }
    }
}
