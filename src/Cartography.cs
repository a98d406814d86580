/*
 * Harmony prefix and postfix hooks wrap Minimap.UpdateExplore. Before the call, the explore radius
 * is set to the value first seen on that Minimap times the cartography and sailing factors. After
 * the call, a change in the fog texture's updateCount counts as newly revealed fog and raises the
 * skill by SkillXp. Reset restores the saved radius.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    // The minimap's exploration radius is scaled by a common percentage,
    // the cartography skill and sailing around UpdateExplore. When a call
    // reveals new fog, the cartography skill is raised.
    internal static class Cartography
    {
        private static Minimap map;
        private static uint fogCount;
        private static bool tracking;
        private static float native = -1f;

        /// <summary>
        /// For example, common 150, skill 0.5 and bonus 40 give 1.5 × (1 + 0.5 × 40 / 100) = 1.8.
        /// The result never drops below 0.1.
        /// </summary>
        internal static float Factor(float common, float skill, float skillBonus)
            => Math.Max(.1f, common / 100f * (1f + skill * skillBonus / 100f));

        internal static float Radius(Player p)
        {
            float f = 1f;
            if (Modules.Active("Cartography"))
                f *= Factor(Settings.Get<int>("Map", "RadiusPercent"),
                    Settings.Get<bool>("Map", "Skill") ? ExtraSkills.Factor(p, ExtraSkills.Cartography) : 0f,
                    Settings.Get<int>("Map", "SkillRadius"));
            if (Modules.Active("Sailing")) f *= Sailing.ExploreFactor(p);
            return native * f;
        }

        internal static void Before(Minimap m, Player p)
        {
            // The native radius is captured only once per Minimap instance, so scaled values are
            // never taken as the base.
            if (map != m)
            {
                map = m;
                native = m.m_exploreRadius;
            }
            var wanted = Radius(p);
            if (m.m_exploreRadius != wanted) m.m_exploreRadius = wanted;
            // With no fog texture, tracking stays false and After does nothing.
            tracking = m.m_fogTexture;
            if (tracking) fogCount = m.m_fogTexture.updateCount;
        }

        internal static void After(Minimap m, Player p)
        {
            if (!tracking || !m.m_fogTexture || m.m_fogTexture.updateCount == fogCount) return;
            if (!Modules.Active("Cartography") || !Settings.Get<bool>("Map", "Skill")) return;
            p.RaiseSkill(ExtraSkills.Cartography, Settings.Get<float>("Map", "SkillXp"));
        }

        internal static void Reset()
        {
            if (map && native > 0f) map.m_exploreRadius = native;
        }
    }

    [HarmonyPatch]
    internal static class CartographyHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
        private static void Before(Minimap __instance, Player player)
        {
            if (!player) return;
            // Faults from either hook are reported under MapRadius, and the native call still
            // runs.
            try { Cartography.Before(__instance, player); }
            catch (Exception ex) { Modules.Fault("MapRadius", "Explore", ex); }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdateExplore))]
        private static void After(Minimap __instance, Player player)
        {
            if (!player) return;
            try { Cartography.After(__instance, player); }
            catch (Exception ex) { Modules.Fault("MapRadius", "Explore", ex); }
        }
    }
}
