/*
 * Acts as the BepInEx entry point that owns the mod's lifecycle. Awake sets shared statics, copies
 * an older config file, prepares settings and modules, and disables the plugin on failure. Update
 * runs module ticks through Modules.Run by module name: some every frame, a slower group every
 * 0.25 seconds of unscaled time, and a world-gameplay group only while Settings.Global is true.
 * LateUpdate and OnGUI run presentation and drawing, Reload rereads config and rules, and
 * OnDestroy stops modules and resets UI pieces.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
    /// <summary>
    /// Soft dependencies let the plugin load whether or not those plugins are present.
    /// </summary>
    [BepInPlugin("welvotra.valheimunified", "Valheim Unified", "0.12.5")]
    [BepInDependency("local.valheim.planetprototype", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("welvotra.numberrow", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.valheimunified";
        public const string Release = "0.12.5";
        /// <summary>
        /// Used only to find the config file written under the older identifier.
        /// </summary>
        internal const string OldGuid = "veldalio.valheimunified";
        /// <summary>
        /// Set in Awake; the static Reload relies on it to reach Config.
        /// </summary>
        internal static Plugin Instance;
        internal static ManualLogSource Log;
        internal static string RulesDir;
        /// <summary>
        /// Starts at 0, so the first Update runs the throttled group at once.
        /// </summary>
        float nextSlow;
        void Awake()
        {
            // Assigned before the try so the catch can log through Log.
            Instance = this; Log = Logger; RulesDir = Path.Combine(BepInEx.Paths.ConfigPath, "ValheimUnified");
            // Setting enabled to false in the catch stops Unity from calling Update, LateUpdate
            // and OnGUI, so a failed start leaves the plugin inert.
            try
            {
                // The flag lets OnDestroy skip UI resets during application shutdown.
                Application.quitting += () => { Ui.Quitting = true; };
                // Runs before Settings.Init so the copied values are already in Config when
                // settings are bound.
                MoveOldConfig();
                Smoke.Prepare();
                Directory.CreateDirectory(RulesDir);
                Settings.Init(Config);
                Modules.Init();
                Log.LogInfo("ValheimUnified 0.12.5; target=Valheim 1.0.17; independent modules initialized.");
            }
            catch (Exception e) { Log.LogWarning("Core initialization failed; plugin inactive: " + e); enabled = false; }
        }
        void MoveOldConfig()
        {
            // Any failure is only logged and startup continues.
            try
            {
                string old = Path.Combine(BepInEx.Paths.ConfigPath, OldGuid + ".cfg");
                // Copies only when the new file is absent and the old one exists, so an existing
                // config is never overwritten.
                if (File.Exists(Config.ConfigFilePath) || !File.Exists(old)) return;
                File.Copy(old, Config.ConfigFilePath);
                Config.Reload();
                Log.LogInfo("Settings copied from " + OldGuid + ".cfg to " + Guid + ".cfg.");
            }
            catch (Exception e) { Log.LogWarning("Old settings not copied: " + e.Message); }
        }
        void Update()
        {
            // A smoke-harness exception ends the application with exit code 3.
            if (Smoke.Enabled) try { Smoke.Tick(); } catch (Exception e) { Log.LogWarning("Smoke harness: " + e); Application.Quit(3); }
            Settings.Live = true;
            Settings.Touch();
            Modules.CleanupFaults();
            if (Time.unscaledTime >= nextSlow)
            {
                // Unscaled time keeps this group running while Time.timeScale is 0. At an
                // unscaledTime of 10.1 the next run is at 10.35.
                nextSlow = Time.unscaledTime + 0.25f;
                Modules.RefreshStates();
                Lang.Refresh();
                Modules.Run("AdminIntegration", WorldProfile.Tick);
                Modules.Run("Network", Network.Tick);
                // Both container jobs run under the Containers module, each wrapped in
                // Containers.Guard with its own label.
                Modules.Run("Containers", () => Containers.Guard("Index", Containers.Tick));
                Modules.Run("Containers", () => Containers.Guard("Legacy escrow", LegacyTransfers.Tick));
                Modules.Run("ConsumerTransport", AutoConsumption.Tick);
                Pollination.Maintain();
            }
            Modules.Run("ToolDust", VisualCleanup.Tick);
            Modules.Run("PlantCatalog", PlantCatalog.Tick);
            Modules.Run("TeleportAnything", PortalCargo.Tick);
            Modules.Run("EquipmentBindings", EquipmentBindings.Tick);
            Modules.Run("SettingsUI", SettingsUI.Tick);
            CraftFilter.Maintain();
            // anyKeyDown is checked first, which skips the key lookup on frames with no key press.
            if (Input.anyKeyDown && Input.GetKeyDown(Settings.Key("General","ReloadKey"))) Reload();
            Modules.Run("Diving", SwimOptions.Tick);
            // When Run returns false for Pollination, BeeFlights.Idle is called instead.
            if (!Modules.Run("Pollination", BeeFlights.Tick)) BeeFlights.Idle();
            Modules.Run("InventoryGuard", InventoryGuard.Tick);
            Modules.Run("WideInventory", AlraRen.Wide.Tick);
            // All ticks below run only while Settings.Global is true.
            if (!Settings.Global) return;
            Modules.Run("Diving", Water.Tick);
            Modules.Run("RoadSpeed", SurfaceEffects.Tick);
            Modules.Run("Raids", RaidProgress.Tick);
            Modules.Run("PlantGrid", Planting.Tick);
            Modules.Run("VeinMining", Mining.Tick);
            Modules.Run("AreaHarvest", Harvest.Tick);
            Modules.Run("NearbyResources", Resources.Tick);
            Modules.Run("NearbyResources", () => Containers.Guard("Build prefetch", Resources.BuildPrefetch));
            Modules.Run("SharedMap", MapShare.Tick);
            Modules.Run("QuickDeposit", Deposit.Tick);
            Modules.Run("MultiPortal", Portals.Tick);
            Modules.Run("GuardianPowers", GuardianPowers.Tick);
            Modules.Run("Fires", Fires.Tick);
            Modules.Run("Production", Production.Tick);
            Modules.Run("Building", Building.Tick);
            Modules.Run("Equipment", GearTweaks.Tick);
            Modules.Run("Sailing", Sailing.Tick);
            Modules.Run("CustomPlants", CustomPlants.Tick);
            Modules.Run("MapPins", MapPins.Tick);
        }
        /// <summary>
        /// Runs after every Update call, so these steps see state changed earlier in the same
        /// frame.
        /// </summary>
        void LateUpdate()
        {
            Modules.Run("Diving", Breath.Present);
            Modules.Run("SettingsUI", ChestToolbar.Tick);
            Modules.Run("Workbench", Workbench.Tick);
            Modules.Run("ChestNames", ChestNames.Tick);
            Modules.Run("Building", TrashSlot.Tick);
            Modules.Run("PauseMenu", PauseMenu.Tick);
        }
        /// <summary>
        /// Unity may call OnGUI several times per frame, once per GUI event.
        /// </summary>
        void OnGUI()
        {
            Modules.Run("SettingsUI", SettingsUI.Draw);
            Modules.Run("Diving", Breath.Draw);
            Modules.Run("SharedMap", MapShare.Draw);
            Modules.Run("CraftingFilter", CraftFilter.Draw);
            Modules.Run("ChestPreview", Preview.Draw);
            Modules.Run("QuickDeposit", Deposit.Draw);
            Modules.Run("NearbyResources", ChestAccess.Draw);
            Modules.Run("MultiPortal", Portals.Draw);
            Modules.Run("ChestNames", ChestNames.Draw);
        }
        /// <summary>
        /// Planet bridges are reset first, then config, world profile and rules are reloaded,
        /// faulted modules are retried and a network sync is forced. Any exception is logged
        /// without rethrowing.
        /// </summary>
        internal static void Reload()
        {
            try
            {
                PlanetWaterBridge.Reset(); PlanetMapSharing.Reset(); PlanetDiving.Reset();
                Instance.Config.Reload(); WorldProfile.Reload(); Rules.Reload(); Modules.Retry();
                Network.ForceSync();
                Log.LogInfo("Configuration/rules reloaded.");
            }
            catch (Exception e) { Log.LogWarning("Reload failed; retained valid configuration: " + e.Message); }
        }
        /// <summary>
        /// Modules always stop; UI resets are skipped when the application is quitting or headless.
        /// </summary>
        void OnDestroy() { Modules.Stop(); if (Ui.Quitting || Ui.Headless) return; RaidPictures.Reset(); MenuSkin.Reset(); ChestToolbar.Reset(); InventoryGlyphs.Reset(); }
    }
}
