using System;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified
{
    // Each patch guards against exceptions, so a fault affects only its own
    // feature.
    [HarmonyPatch]
    internal static class BuildingHooks
    {
        // Pieces never get wet: the rain timer is kept at the current time.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
        private static void Wear(WearNTear __instance, float time)
        {
            if (Building.NoRain) __instance.m_rainTimer = time;
        }

        // Ships and carts become removable for the duration of RemovePiece;
        // the finalizer restores the flag on every exit.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static void Remove(Player __instance, out Piece __state)
        {
            // Null tells the finalizer that no flag was changed.
            __state = null;
            if (!Building.Vehicles || __instance != Player.m_localPlayer) return;
            try
            {
                var target = Building.Target(__instance);
                // Only pieces that were not already removable are flipped, so the finalizer resets
                // only what this prefix set.
                if (target && !target.m_canBeRemoved && Building.Vehicle(target))
                {
                    target.m_canBeRemoved = true;
                    __state = target;
                }
            }
            catch (Exception ex) { Modules.Fault("Building", nameof(Remove), ex); }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece))]
        private static Exception Removed(Piece __state, Exception __exception)
        {
            // The original exception, or null, is returned unchanged, so RemovePiece's outcome is
            // not altered.
            if (__state) __state.m_canBeRemoved = false;
            return __exception;
        }

        // The trash can is emptied when it is closed, only by the owner of
        // its network object.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Container), nameof(Container.SetInUse))]
        private static void Close(Container __instance, bool inUse)
        {
            // Opening is ignored, and so is closing on any peer but the owner, so the contents are
            // deleted once.
            if (inUse || !TrashCan.Is(__instance) || !__instance.m_nview
                || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
            Modules.Run("Building", () =>
            {
                // The setting is read when the can is closed, so turning it off stops the
                // deletion.
                if (Settings.Get<bool>("Building", "TrashCan")) TrashCan.Empty(__instance);
            });
        }
    }
}
