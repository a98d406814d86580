using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimUnified;

/// <summary>
/// What the Farming skill does: from a set level crops may be planted and grow in any biome, growth time shortens
/// with the planter's level, and each harvest may add to the drop.
/// </summary>
internal static class Farming
{
    // Stored on the planted object, not read from the player: the planter's level at sowing. 0 on an old plant.
    internal const string LevelKey = "VU.FarmLevel";

    private static bool On => Modules.Active("Farming");
    private static float Level(Player p) => p ? p.GetSkillLevel(Skills.SkillType.Farming) : 0f;

    /// <summary>
    /// Both the setting and the level are required, and a level equal to from already qualifies.
    /// </summary>
    internal static bool AnyBiome(bool enabled, float level, int from) => enabled && level >= from;

    /// <summary>
    /// Level 60 with percent 50 gives 1 − 0.6 × 0.5 = 0.7 of the grow time. Levels over 100 count
    /// as 100, and the result stays between 0.1 and 1.
    /// </summary>
    internal static float GrowthFactor(float level, int percent) => Mathf.Clamp(1f - Mathf.Clamp01(level / 100f) * percent / 100f, 0.1f, 1f);

    // The expected extra amount: its whole part always, the remaining fraction as a chance against the roll.
    internal static int Extra(int amount, float level, int percent, float roll)
    {
        // An amount of zero or less counts as 1. With amount 3, level 50 and percent 100, exact is
        // 1.5, so 1 is always added and a second when roll is below 0.5.
        float exact = Math.Max(1, amount) * Mathf.Clamp01(level / 100f) * percent / 100f;
        int whole = Mathf.FloorToInt(exact);
        return whole + (roll < exact - whole ? 1 : 0);
    }

    private static bool Unlocked(float level) => On && AnyBiome(Settings.Get<bool>("Farming", "AnyBiome"),
        level, Settings.Get<int>("Farming", "AnyBiomeLevel"));

    // The stamp, or 0: an unstamped plant is read as having no farmer, never from the player doing the reading.
    internal static float PlantedLevel(Plant plant) =>
        plant.m_nview && plant.m_nview.IsValid() ? plant.m_nview.GetZDO().GetFloat(LevelKey, 0f) : 0f;

    // A planting by the local player takes its level at the moment of sowing.
    internal static void Planted(Piece piece, long uid)
    {
        Player p = Player.m_localPlayer;
        // Only the local player's own plantings are stamped, and only when the piece is a plant.
        if (!p || uid != p.GetPlayerID() || !piece.GetComponent<Plant>())
        {
            return;
        }

        ZNetView view = piece.GetComponent<ZNetView>();
        // Only the owner of the network object writes the stamp.
        if (view && view.IsValid() && view.IsOwner())
        {
            view.GetZDO().Set(LevelKey, Level(p));
        }
    }

    // Lifts the biome restriction of a crop ghost for a farmer of high enough level; returns the mask to put back afterwards.
    internal static Heightmap.Biome Ghost(Player p)
    {
        Piece ghost = p.m_placementGhost ? p.m_placementGhost.GetComponent<Piece>() : null;
        // None means nothing was changed. The finalizer reads it as nothing to restore, which also
        // covers crops with no biome limit.
        if (!ghost || ghost.m_onlyInBiome == Heightmap.Biome.None || !ghost.GetComponent<Plant>() || !Unlocked(Level(p)))
        {
            return Heightmap.Biome.None;
        }

        Heightmap.Biome mask = ghost.m_onlyInBiome;
        // Cleared only for the duration of UpdatePlacementGhost; the finalizer puts the mask back.
        ghost.m_onlyInBiome = Heightmap.Biome.None;
        return mask;
    }

    // True when the plant's planter reached the any-biome level.
    internal static bool Free(Plant plant) => Unlocked(PlantedLevel(plant));

    /// <summary>Multiplier on <see cref="Plant.GetGrowTime"/> by the level stored with the planting; 1 when the module is off.</summary>
    internal static float Growth(Plant plant) => On
        ? GrowthFactor(PlantedLevel(plant), Settings.Get<int>("Farming", "GrowthBonus"))
        : 1f;

    /// <summary>How many to add to <see cref="Pickable"/> yield; -1 when the module is off or the object does not scale with farming.</summary>
    internal static int Bonus(Pickable pick, Player p) => On && pick.m_pickRaiseSkill == Skills.SkillType.Farming
        ? Extra(pick.m_amount, Level(p), Settings.Get<int>("Farming", "YieldBonus"), UnityEngine.Random.value)
        : -1;
}

/// <summary>
/// Hooks for the Farming skill: placement outside the native biome, survival there, growth time and harvest bonus.
/// </summary>
[HarmonyPatch]
internal static class FarmingHooks
{
    // Prefix/finalizer pairs: the finalizer puts the fields back even when the original throws.
    internal struct Saved
    {
        internal bool On, Heat, Cold;
        internal Heightmap.Biome Biome;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Piece), nameof(Piece.SetCreator))]
    private static void Creator(Piece __instance, long uid)
    {
        // A fault is reported and not passed on, so it does not escape through SetCreator.
        try { Farming.Planted(__instance, uid); }
        catch (Exception e) { Modules.Fault("Farming", "Planted", e); }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static void Ghost(Player __instance, out Heightmap.Biome __state)
    {
        __state = Heightmap.Biome.None;
        // Only the local player's ghost is changed.
        if (__instance != Player.m_localPlayer)
        {
            return;
        }

        try { __state = Farming.Ghost(__instance); }
        catch (Exception e) { Modules.Fault("Farming", "Placement", e); }
    }

    // Puts the ghost's biome mask back after the placement update.
    [HarmonyFinalizer, HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
    private static Exception Placed(Player __instance, Heightmap.Biome __state, Exception __exception)
    {
        if (__state != Heightmap.Biome.None)
        {
            Piece ghost = __instance.m_placementGhost ? __instance.m_placementGhost.GetComponent<Piece>() : null;
            if (ghost)
            {
                ghost.m_onlyInBiome = __state;
            }
        }

        // Returning the exception passes the original's failure on unchanged; it is null when the
        // original succeeded.
        return __exception;
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    private static void Health(Plant __instance, out Saved __state)
    {
        // With On false the finalizer does nothing. The state is filled before any field changes,
        // so a throw after that point still gets the originals back.
        __state = default;
        try
        {
            if (!Farming.Free(__instance))
            {
                return;
            }

            __state = new Saved { On = true, Biome = __instance.m_biome, Heat = __instance.m_tolerateHeat, Cold = __instance.m_tolerateCold };
            // All bits are set, so the mask contains every biome.
            __instance.m_biome = unchecked((Heightmap.Biome)(-1));
            __instance.m_tolerateHeat = __instance.m_tolerateCold = true;
        }
        catch (Exception e) { Modules.Fault("Farming", "Growth", e); }
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(Plant), nameof(Plant.UpdateHealth))]
    private static Exception Healthy(Plant __instance, Saved __state, Exception __exception)
    {
        if (__state.On)
        {
            __instance.m_biome = __state.Biome;
            __instance.m_tolerateHeat = __state.Heat;
            __instance.m_tolerateCold = __state.Cold;
        }

        return __exception;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(Plant), nameof(Plant.GetGrowTime))]
    private static void Grow(Plant __instance, ref float __result)
    {
        float f = Farming.Growth(__instance);
        if (f != 1f)
        {
            __result *= f;
        }
    }

    [HarmonyPrefix, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static void Pick(Pickable __instance, Humanoid character, out Vector2 __state)
    {
        // An x of -1 marks the fields as untouched. Otherwise x and y hold the original chance and
        // bonus amount.
        __state = new Vector2(-1f, 0f);
        if (character is not Player p || p != Player.m_localPlayer)
        {
            return;
        }

        try
        {
            int bonus = Farming.Bonus(__instance, p);
            int tier = Modules.Try("Pollination", () => Pollination.Bonus(__instance), -1);
            if (bonus < 0 && tier < 0)
            {
                return;
            }

            // Without a farming bonus the game's own bonus chance is rolled here, so it is not lost.
            if (bonus < 0)
            {
                bonus = __instance.m_pickRaiseSkill != Skills.SkillType.None
                    && UnityEngine.Random.value < p.GetSkillFactor(__instance.m_pickRaiseSkill) * __instance.m_maxLevelBonusChance
                    ? __instance.m_bonusYieldAmount : 0;
            }

            // A negative pollination tier adds nothing.
            int extra = bonus + Math.Max(0, tier);
            __state = new Vector2(__instance.m_maxLevelBonusChance, __instance.m_bonusYieldAmount);
            // With no extra the chance becomes 0, so the game's own roll, already made above,
            // cannot add a second bonus.
            __instance.m_maxLevelBonusChance = extra > 0 ? 1000 : 0; // large enough that the chance is certain
            __instance.m_bonusYieldAmount = extra;
            sure = extra > 0; // only a harvest we grant has its skill factor brought up
        }
        catch (Exception e) { Modules.Fault("Farming", "Harvest", e); }
    }

    // Set during a granted harvest: a zero skill factor would otherwise cancel the certain bonus.
    private static bool sure;

    [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.GetSkillFactor), typeof(Skills.SkillType))]
    private static void Factor(ref float __result)
    {
        // With the factor floored at 0.01, the chance is 0.01 × 1000 = 10, which is above any
        // roll.
        if (sure && __result < 0.01f)
        {
            __result = 0.01f;
        }
    }

    [HarmonyFinalizer, HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    private static Exception Picked(Pickable __instance, Vector2 __state, Exception __exception)
    {
        // Cleared on every exit, even when no bonus was granted or the original threw.
        sure = false;
        if (__state.x >= 0f)
        {
            __instance.m_maxLevelBonusChance = __state.x;
            // The amount was carried as a float; small whole numbers come back exactly.
            __instance.m_bonusYieldAmount = (int)__state.y;
        }

        return __exception;
    }
}
