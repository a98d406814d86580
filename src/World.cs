/*
 * Keeps light sources, fires and hot tubs burning without fuel according to settings. It can also
 * let rain and blocked smoke leave fires lit, keep fuelled cooking stations full, and stop hand
 * torches wearing out. Tick copies the settings into static flags that the Harmony hooks read. It
 * also reapplies infinite fuel to every tracked fireplace when the set of eternal kinds changes.
 * Fireplaces are registered from their Awake with a kind worked out from their parts. Destroyed
 * ones are pruned from the registry at most once every 10 seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    internal static class Fires
    {
        internal static bool Smoke, Rain, Ovens, HandTorch;
        private static bool lights, fires, tubs;
        private static float purge;

        internal enum Kind { Light, Fire, HotTub }

        /// <summary>
        /// Water decides first: with a water volume it is a HotTub whatever its comfort group.
        /// Without water, Fire comfort makes it Fire. Anything else is Light.
        /// </summary>
        internal static Kind Of(bool water, Piece.ComfortGroup comfort)
        {
            if (!water && comfort != Piece.ComfortGroup.Fire) return Kind.Light;
            return water ? Kind.HotTub : Kind.Fire;
        }

        private static Kind KindOf(Fireplace f)
        {
            Piece p = f.GetComponent<Piece>();
            // The search includes inactive children, so a water volume that is switched off still
            // marks a hot tub.
            return Of(f.GetComponentInChildren<WaterVolume>(true) != null,
                      p != null ? p.m_comfortGroup : Piece.ComfortGroup.None);
        }

        private static bool Eternal(Kind k)
        {
            switch (k)
            {
                case Kind.HotTub: return tubs;
                case Kind.Fire: return fires;
                default: return lights;
            }
        }

        internal static void Tick()
        {
            Smoke = Settings.Get<bool>("Fires", "SmokeKeepsFire");
            Rain = Settings.Get<bool>("Fires", "RainKeepsFire");
            Ovens = Settings.Get<bool>("Fires", "EternalOvens");
            HandTorch = Settings.Get<bool>("Fires", "EternalHandTorch");
            lights = Settings.Get<bool>("Fires", "EternalTorches");
            fires = Settings.Get<bool>("Fires", "EternalFires");
            tubs = Settings.Get<bool>("Fires", "EternalHotTubs");

            // Packs the three eternal flags as lights 1, fires 2, tubs 4, so fires plus tubs is 6.
            // The tracked fireplaces are re-applied only when this number changes.
            int mask = (lights ? 1 : 0) | (fires ? 2 : 0) | (tubs ? 4 : 0);
            if (mask != applied)
            {
                applied = mask;
                ApplyAll();
            }

            TidyAt(10f);
        }

        internal static void Reset()
        {
            // With every flag off, ApplyAll returns each tracked fireplace to its prefab's own
            // infinite-fuel value. Setting applied to -1 makes the next Tick apply again.
            HandTorch = Ovens = Rain = Smoke = tubs = fires = lights = false;
            ApplyAll();
            applied = -1;
        }

        /// <summary>
        /// Masks range from 0 to 7, so -1 never matches, and the first Tick always applies.
        /// </summary>
        private static int applied = -1;
        private static readonly Dictionary<Fireplace, Kind> live = new Dictionary<Fireplace, Kind>();
        private static readonly List<Fireplace> dead = new List<Fireplace>();

        internal static void Track(Fireplace f)
        {
            if (f == null) return;
            // At 512 entries a prune is attempted, but it only runs if the shared 10-second timer
            // has elapsed.
            if (live.Count >= 512) TidyAt(10f);
            Kind k = KindOf(f);
            live[f] = k;
            Apply(f, k);
        }

        private static void TidyAt(float seconds)
        {
            if (Time.unscaledTime < purge) return;
            purge = Time.unscaledTime + seconds;
            dead.Clear();
            foreach (KeyValuePair<Fireplace, Kind> e in live)
                if (!e.Key) dead.Add(e.Key);
            for (int i = 0; i < dead.Count; i++) live.Remove(dead[i]);
        }

        private static void ApplyAll()
        {
            dead.Clear();
            foreach (KeyValuePair<Fireplace, Kind> e in live)
            {
                if (e.Key) Apply(e.Key, e.Value);
                else dead.Add(e.Key);
            }
            for (int i = 0; i < dead.Count; i++) live.Remove(dead[i]);
        }

        private static void Apply(Fireplace f, Kind kind)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(f.gameObject))
                : null;
            Fireplace stock = prefab != null ? prefab.GetComponent<Fireplace>() : null;
            // A fireplace whose prefab already has infinite fuel keeps it, so turning a setting
            // off never strips it.
            bool baked = stock != null && stock.m_infiniteFuel;

            bool eternal = Eternal(kind);
            f.m_infiniteFuel = baked || eternal;

            // A fire saved empty stays dark with the flag on, so it is refilled.
            if (eternal && !baked && f.m_nview != null && f.m_nview.IsValid() && f.m_nview.IsOwner()
                && f.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) < f.m_maxFuel)
                f.m_nview.GetZDO().Set(ZDOVars.s_fuel, f.m_maxFuel);
        }

        internal static bool Listed(Fireplace f)
        {
            Kind k;
            // True only for a tracked fireplace whose kind is eternal right now.
            return live.TryGetValue(f, out k) && Eternal(k);
        }
    }

    [HarmonyPatch]
    internal static class FireHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "Awake")]
        private static void Awake(Fireplace __instance)
        {
            try { Fires.Track(__instance); }
            catch (Exception ex) { Modules.Fault("Fires", "Track", ex); }
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Fireplace), "CheckUnderTerrain")]
        private static void Smoke(Fireplace __instance, out SmokeSpawner __state)
        {
            // The smoke spawner is taken off for the duration of CheckUnderTerrain, so the check
            // runs without it. The finalizer puts it back even if the check throws.
            __state = null;
            if (!Fires.Smoke || __instance.m_smokeSpawner == null) return;
            __state = __instance.m_smokeSpawner;
            __instance.m_smokeSpawner = null;
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Fireplace), "CheckUnderTerrain")]
        private static Exception Smoked(Fireplace __instance, SmokeSpawner __state, Exception __exception)
        {
            if (__state != null) __instance.m_smokeSpawner = __state;
            // Returning the incoming exception passes it on unchanged; null means none.
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "DrainEquipedItemDurability")]
        private static bool Torch(ItemDrop.ItemData item)
        {
            // Returning false skips the durability drain, but only for torches and only while
            // HandTorch is on.
            return !Fires.HandTorch || item == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "CheckWet")]
        private static void Wet(Fireplace __instance)
        {
            if (Fires.Rain) __instance.m_wet = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Smelter), "UpdateSmoke")]
        private static void Kiln(Smelter __instance)
        {
            if (Fires.Smoke) __instance.m_blockedSmoke = false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Fireplace), "GetHoverText")]
        private static void Hover(Fireplace __instance, ref string __result)
        {
            // Fills in hover text only when the game's own result is empty and the fireplace is
            // listed as eternal, giving its name and a coloured notice line.
            if (!string.IsNullOrEmpty(__result) || __instance.m_nview == null
                || !__instance.m_nview.IsValid() || !Fires.Listed(__instance)) return;
            __result = Localization.instance.Localize(__instance.m_name) + Lang.L("\n<color=#ffc85a>Горит без топлива</color>");
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "UpdateCooking")]
        private static void Oven(CookingStation __instance)
        {
            // Before each cooking update, the owner tops a fuel-using station up to maximum fuel.
            if (!Fires.Ovens || !__instance.m_useFuel || __instance.m_nview == null
                || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            if (__instance.GetFuel() < __instance.m_maxFuel) __instance.SetFuel(__instance.m_maxFuel);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(CookingStation), "UpdateFuel")]
        private static bool OvenFuel(CookingStation __instance)
        {
            // Skips the fuel update entirely for fuel-using stations while ovens are eternal.
            return !Fires.Ovens || !__instance.m_useFuel;
        }
    }
}
