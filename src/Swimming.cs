/*
 * Changes local-player swimming in four ways: which items may be equipped while swimming, a sprint
 * speed with its extra stamina cost, stamina recovery while floating still at the surface, and
 * letting the camera go below the waterline while diving. SwimOptions holds the checks and the
 * camera state. The hooks apply them around the game's swimming methods. Each prefix saves a value
 * in __state for the matching finalizer or postfix.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace ValheimUnified
{
    internal static class SwimOptions
    {
        private static GameCamera camera;
        private static float cameraDepth;

        internal static bool EquipmentAllowed(ItemDrop.ItemData item)
        {
            // A null item is allowed, and the excluded list is checked before any mode, so it
            // overrides all of them.
            if (item == null) return true;
            string prefab = Util.Prefab(item);
            if (Settings.InList(prefab, Settings.Get<string>("SwimmingEquipment", "ExcludedPrefabs"))) return false;
            switch (Settings.Get<SwimEquipmentMode>("SwimmingEquipment", "EquipmentMode"))
            {
                case SwimEquipmentMode.Custom:
                    return Settings.InList(prefab, Settings.Get<string>("SwimmingEquipment", "AllowedPrefabs"));
                case SwimEquipmentMode.ToolsOnly:
                    return item.m_shared.m_buildPieces || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool
                        || item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
                case SwimEquipmentMode.WeaponsOnly:
                    return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow
                        || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
                default: return true;
            }
        }

        internal static bool Sprint(Player p)
        {
            // Movement needs a squared length above 0.01, that is a direction longer than 0.1.
            return Util.Local(p) && p.IsSwimming() && p.HaveStamina(0f) && Util.InputAllowed()
                && ZInput.GetButton("Run") && p.m_moveDir.sqrMagnitude > .01f;
        }

        internal static void Reset()
        {
            // Puts back the camera's own minimum water distance that Tick saved.
            if (camera) camera.m_minWaterDistance = cameraDepth;
            camera = null;
        }

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            bool active = Util.Local(p) && Settings.Get<bool>("Diving", "UnderwaterCamera") && DivingSpace.Read(p).Underwater;
            GameCamera current = GameCamera.instance;
            // The saved depth is restored before switching to a new camera instance or when diving
            // ends.
            if (camera && (!active || camera != current)) Reset();
            if (!active || !current) return;
            if (!camera) { camera = current; cameraDepth = camera.m_minWaterDistance; }
            // The MaxDepth setting is negated so the camera may go that far below the water
            // surface.
            camera.m_minWaterDistance = -Settings.Get<float>("Diving", "MaxDepth");
        }
    }

    [HarmonyPatch]
    internal static class SwimOptionsHooks
    {
        [HarmonyPrefix, HarmonyPatch(typeof(Character), "UpdateSwimming")]
        static void Speed(Character __instance, out float __state)
        {
            // The original speed is saved before scaling, and the finalizer restores it after
            // every call, so the multiplier never accumulates.
            __state = __instance.m_swimSpeed;
            Player p = __instance as Player;
            if (p != null && Modules.Active("Diving") && SwimOptions.Sprint(p))
                __instance.m_swimSpeed *= Settings.Get<float>("Diving", "SwimSprintMultiplier");
        }

        [HarmonyFinalizer, HarmonyPatch(typeof(Character), "UpdateSwimming")]
        static Exception Restore(Character __instance, float __state, Exception __exception)
        {
            __instance.m_swimSpeed = __state;
            return __exception;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnSwimming")]
        static void Before(Player __instance, Vector3 targetVel, float dt, out float __state)
        {
            // The stamina is saved before any rest recovery. Recovery only applies when there is
            // almost no movement input and the player is neither underwater nor on the ground;
            // RestRecovery is per second, scaled by dt.
            __state = __instance.GetStamina();
            if (!Modules.Active("Diving") || !Util.Local(__instance) || !Settings.Get<bool>("Diving", "SurfaceRest")
                || targetVel.sqrMagnitude >= .01f) return;
            if (!DivingSpace.Read(__instance).Underwater && !__instance.IsOnGround())
                __instance.AddStamina(Settings.Get<float>("Diving", "RestRecovery") * dt);
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Player), "OnSwimming")]
        static void After(Player __instance, Vector3 targetVel, float dt, float __state)
        {
            if (!Modules.Active("Diving") || !Util.Local(__instance)) return;
            Modules.Run("Diving", () =>
            {
                if (SwimOptions.Sprint(__instance))
                    __instance.UseStamina(Math.Max(0f, __state - __instance.GetStamina())
                        * (Settings.Get<float>("Diving", "SwimSprintDrain") - 1f));
            });
        }
    }
    internal enum SwimEquipmentMode { All, WeaponsOnly, ToolsOnly, Custom }
}
