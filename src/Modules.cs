/*
 * Registers named features, each with its own Harmony instance, patch classes and optional reset
 * action, and installs them at startup. Feature code calls Active, Run or Try by name. Active
 * derives on/off from fault, install and owner state plus settings, and caches the answer per
 * Settings.Stamp. An exception during patching or inside Run or Try goes to Fault, which only
 * marks the module; CleanupFaults later unpatches and resets it. RefreshStates installs deferred
 * modules and resets ones that turned off, Retry reinstalls faulted ones, and Stop unpatches
 * everything.
 */
namespace ValheimUnified;

/// <summary>
/// Fault holds the first exception's type and message and keeps the module inactive until Retry
/// clears it. Cleanup marks a fault whose patches still need removing.
/// </summary>
internal sealed class Module
{
    internal string Name;
    internal string Fault;
    internal Harmony Harmony;
    internal Type[] Patches;
    internal System.Action Reset;
    internal bool Installed;
    internal bool Cleanup;
    internal bool WasActive;
    /// <summary>
    /// Set when Owner returned non-null at install time; RefreshStates installs the module once
    /// Owner returns null.
    /// </summary>
    internal bool Deferred;
    internal bool ClientOnly;
    internal bool On;
    /// <summary>
    /// While this returns non-null the module computes as inactive; Yielded exposes the value.
    /// </summary>
    internal Func<string> Owner;
    /// <summary>
    /// Stamp at which On was last computed; starting at -1 makes the first Active call compute.
    /// </summary>
    internal int Seen = -1;
}

internal static class Modules
{
    internal static readonly Dictionary<string, Module> All = [];
    /// <summary>
    /// These modules switch on a key under another section. ToolDust, for example, needs
    /// Settings.Enabled("Tools") and the Tools/Dust bool.
    /// </summary>
    static readonly Dictionary<string, KeyValuePair<string, string>> merged = new() { { "ToolDust", new("Tools", "Dust") }, { "ToolStamina", new("Tools", "Stamina") }, { "SharedMap", new("Map", "Share") }, { "Cartography", new("Map", "Explore") }, { "MapPins", new("Map", "AutoPins") } };
    /// <summary>
    /// Listed modules need no setting: they are on whenever installed, unfaulted and not owned.
    /// </summary>
    static readonly HashSet<string> always = ["EquipmentBindings", "StatModifiers", "Network", "Containers", "SettingsUI", "AdminIntegration", "CustomSkills", "ConsumerTransport", "PlantCatalog", "CustomPrefabs", "MapRadius", "PauseMenu"];
    static bool cleanup;
    static readonly List<Module> faulted = [];

    /// <summary>
    /// Each module gets its own Harmony id, so UnpatchAll with that id removes only that module's patches.
    /// Re-adding a name replaces the earlier entry.
    /// </summary>
    internal static void Add(string name, System.Action reset, params Type[] patches) => All[name] = new Module { Name = name, Reset = reset, Patches = patches, Harmony = new Harmony("welvotra.valheimunified." + name) };

    internal static void Init()
    {
        Add("AdminIntegration", WorldProfile.Reset);
        Add("ConsumerTransport", AutoConsumption.Reset, typeof(ConsumerHooks));
        Add("SettingsUI", SettingsUI.Reset, typeof(SettingsHooks), typeof(MenuInputHooks));
        Add("CustomSkills", null, typeof(DivingSkillHooks));
        Add("Network", Network.Reset, typeof(NetworkHooks), typeof(ConsoleHooks));
        Add("Containers", Containers.Reset, typeof(ContainerHooks), typeof(InventoryCountHooks));
        Add("SwimmingEquipment", null, typeof(EquipmentHooks));
        Add("Diving", () => { Water.Reset(); SwimOptions.Reset(); }, typeof(DiveHooks), typeof(SwimOptionsHooks));
        // Owner is set after Add because Add builds a fresh Module, replacing any earlier one.
        All["Diving"].Owner = PlanetDiving.Owner;
        Add("TeleportAnything", PortalCargo.Reset, typeof(PortalCargoHooks), typeof(PortalItemHooks));
        Add("FloatingItems", Buoyancy.Reset, typeof(FloatHooks));
        Add("MultiPortal", Portals.Reset, typeof(PortalHooks));
        Add("RoadSpeed", SurfaceEffects.Reset, typeof(RoadHooks), typeof(GroundHooks), typeof(SurfaceComfortHook));
        Add("Raids", () => { RaidControl.Reset(); RaidProgress.Reset(); }, typeof(RaidHooks), typeof(RaidProgressHooks));
        Add("Drops", DropControl.Reset, typeof(DropHooks), typeof(DropOwnerHooks));
        Add("ChestPreview", Preview.Reset);
        Add("NearbyResources", Resources.Reset, typeof(ResourceHooks), typeof(ChestHoverHooks));
        Add("PlantCatalog", PlantCatalog.Reset, typeof(PlantCatalogHooks));
        Add("PlantGrid", Planting.Reset, typeof(PlantHooks), typeof(PlantProgressHook));
        Add("ToolDust", VisualCleanup.Reset, typeof(DustHooks), typeof(TerrainDustHooks));
        Add("ToolStamina", null, typeof(StaminaHooks));
        Add("VeinMining", Mining.Reset, typeof(MineHooks));
        Add("SharedMap", MapShare.Reset, typeof(MapHooks), typeof(MapExchangeHooks), typeof(PlanetMapExploreHook));
        Add("QuickDeposit", Deposit.Reset, typeof(FavoriteHooks), typeof(FavoriteTooltipHooks));
        Add("EquipmentBindings", EquipmentBindings.Reset, typeof(EquipmentBindingHooks));
        Add("StatModifiers", null, typeof(SkillBonusHooks));
        Add("SkillBonuses", null);
        Add("CraftingFilter", CraftFilter.Reset, typeof(CraftFilterHooks));
        Add("AreaHarvest", Harvest.Reset, typeof(AreaHarvestHooks), typeof(HarvestHintHooks), typeof(HarvestDropHooks));
        Add("GuardianPowers", GuardianPowers.Reset, typeof(GuardianPowerHooks));
        CustomPrefabs.Declare += TrashCan.Define;
        CustomPrefabs.Declare += CustomPlants.Define;
        Add("CustomPrefabs", null, typeof(CustomPrefabHooks));
        Add("MapRadius", Cartography.Reset, typeof(CartographyHooks));
        Add("PauseMenu", PauseMenu.Reset, typeof(PauseMenuHooks));
        Add("Fires", Fires.Reset, typeof(FireHooks));
        Add("Production", Production.Reset, typeof(ProductionHooks));
        Add("Workbench", Workbench.Reset, typeof(WorkbenchHooks), typeof(RepairHooks));
        Add("Building", () => { Building.Reset(); TrashSlot.Reset(); }, typeof(BuildingHooks));
        Add("Items", null, typeof(ItemTweakHooks));
        Add("Equipment", GearTweaks.Reset, typeof(GearHooks));
        Add("ChestNames", ChestNames.Reset, typeof(ChestNameHooks));
        Add("Sailing", Sailing.Reset, typeof(SailingHooks), typeof(ShipExtraHooks));
        Add("Cartography", null);
        Add("MapPins", MapPins.Reset);
        Add("CustomPlants", CustomPlants.Reset);
        Add("InventoryGuard", InventoryGuard.Reset, typeof(InventoryGuardHooks));
        Add("WideInventory", WideInventory.Reset, typeof(AlraRen.WideHooks));
        All["WideInventory"].Owner = WideInventory.Owner;
        WideInventory.Wire();
        Add("Farming", null, typeof(FarmingHooks));
        Add("Pollination", Pollination.Reset, typeof(PollinationHooks));
        Add("ComfortInfo", Comfort.Reset, typeof(ComfortHooks));
        // This must run before the install loop, because Install leaves client-only modules
        // uninstalled on headless runs.
        foreach (var id in new[] { "PauseMenu", "ChestNames", "ChestPreview", "CraftingFilter", "QuickDeposit", "ComfortInfo", "WideInventory" }) if (All.TryGetValue(id, out var module)) module.ClientOnly = true;
        foreach (var m in All.Values) Install(m);
    }

    internal static string Yielded(string name) => All.TryGetValue(name, out var m) && m.Owner != null ? m.Owner() : null;

    /// <summary>
    /// Client-only modules are skipped on headless runs and owned modules are deferred before any
    /// patching. A patch failure faults the module with stage PatchInstall and leaves Installed
    /// false. Patches applied before the failure stay until CleanupFaults. Settings.Touch runs on
    /// every path.
    /// </summary>
    static void Install(Module m)
    {
        try
        {
            if (m.ClientOnly && Ui.Headless) { m.Installed = false; return; }
            if (m.Owner?.Invoke() != null) { m.Deferred = true; m.Installed = false; return; }
            try
            {
                foreach (var type in m.Patches) m.Harmony.CreateClassProcessor(type).Patch();
                m.Installed = true;
            }
            catch (Exception ex) { Fault(m.Name, "PatchInstall", ex); }
        }
        finally { Settings.Touch(); }
    }

    /// <summary>
    /// The cached On is reused only while Settings.Live holds and the stamp is unchanged; otherwise
    /// Compute runs and its result is stored with the stamp.
    /// </summary>
    internal static bool Active(string name)
    {
        if (!All.TryGetValue(name, out var m)) return false;
        if (Settings.Live && m.Seen == Settings.Stamp) return m.On;
        var value = Compute(m);
        m.On = value;
        m.Seen = Settings.Stamp;
        return value;
    }

    /// <summary>
    /// Faulted, uninstalled or owned modules are off. InventoryGuard and WideInventory read their
    /// own keys, merged modules need section and key, and the rest need the always set or their own
    /// enabled setting.
    /// </summary>
    static bool Compute(Module m)
    {
        if (m.Fault != null || !m.Installed || m.Owner != null && m.Owner() != null) return false;
        if (m.Name == "InventoryGuard") return Settings.Get<bool>("Diagnostics", "InventoryGuard");
        if (m.Name == "WideInventory") return Settings.Get<bool>("WideInventory", "Enabled");
        if (merged.TryGetValue(m.Name, out var binding)) return Settings.Enabled(binding.Key) && Settings.Get<bool>(binding.Key, binding.Value);
        return always.Contains(m.Name) || Settings.Enabled(m.Name);
    }

    /// <summary>
    /// Returns true only when the module was active and the action finished; a thrown exception
    /// faults the module.
    /// </summary>
    internal static bool Run(string name, System.Action action)
    {
        if (!Active(name)) return false;
        try { action(); return true; }
        catch (Exception ex) { Fault(name, "Runtime", ex); return false; }
    }

    internal static T Try<T>(string name, Func<T> action, T fallback)
    {
        if (!Active(name)) return fallback;
        try { return action(); }
        catch (Exception ex) { Fault(name, "Runtime", ex); return fallback; }
    }

    /// <summary>
    /// Only the first fault per module is recorded, and unknown names are ignored. Unpatching waits
    /// for CleanupFaults. Suspected owners come from Harmony patch info for method, which defaults
    /// to the exception's TargetSite; lookup errors are swallowed.
    /// </summary>
    internal static void Fault(string name, string stage, Exception ex, System.Reflection.MethodBase method = null)
    {
        if (!All.TryGetValue(name, out var m) || m.Fault != null) return;
        m.Fault = ex.GetType().Name + ": " + ex.Message;
        m.Cleanup = true;
        cleanup = true;
        Settings.Touch();
        method ??= ex.TargetSite;
        var owners = "not determined";
        try { if (method != null) owners = string.Join(",", Harmony.GetPatchInfo(method)?.Owners ?? Enumerable.Empty<string>()); } catch { }
        var message = $"module={name} state=Faulted stage={stage} game={Version.CurrentVersion} method={method} reason={m.Fault} suspectedPatchOwners={owners}; this is not proof of conflict; retry=F8";
        Plugin.Log.LogWarning(message);
        try
        {
            // Appends the message, the full exception and up to 80 patched methods with each patch
            // owner and priority. Any failure here is ignored.
            if (Settings.Get<bool>("Diagnostics", "DetailedFile"))
            {
                var patched = string.Join(Environment.NewLine, m.Harmony.GetPatchedMethods().Take(80).Select(target => { var info = Harmony.GetPatchInfo(target); return "Patched target: " + target.DeclaringType?.FullName + "." + target.Name + "; " + string.Join(", ", info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers).Select(p => p.owner + " priority=" + p.priority + " patch=" + p.PatchMethod?.ToString())); }));
                File.AppendAllText(Path.Combine(Plugin.RulesDir, "diagnostic.log"), DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine + ex + Environment.NewLine + patched + Environment.NewLine);
            }
        }
        catch { }
    }

    /// <summary>
    /// Each flagged module is unpatched by its own Harmony id and then reset; errors are logged and
    /// the module is still marked uninstalled. Fault stays set until Retry.
    /// </summary>
    internal static void CleanupFaults()
    {
        if (!cleanup) return;
        cleanup = false;
        faulted.Clear();
        foreach (var m in All.Values) if (m.Cleanup) faulted.Add(m);
        foreach (var m in faulted)
        {
            m.Cleanup = false;
            try { m.Harmony.UnpatchAll(m.Harmony.Id); m.Reset?.Invoke(); } catch (Exception ex) { Plugin.Log.LogWarning("Module cleanup " + m.Name + ": " + ex.Message); }
            m.Installed = false;
        }
        faulted.Clear();
        Settings.Touch();
    }

    /// <summary>
    /// WasActive keeps the previous result, so Reset runs only on an active-to-inactive change,
    /// such as a setting switched off.
    /// </summary>
    internal static void RefreshStates()
    {
        Settings.Touch();
        foreach (var m in All.Values)
        {
            if (m.Deferred && m.Fault == null && m.Owner?.Invoke() == null) { m.Deferred = false; Install(m); }
            var active = Active(m.Name);
            if (m.WasActive && !active) { try { m.Reset?.Invoke(); } catch (Exception ex) { Plugin.Log.LogWarning("Disable cleanup " + m.Name + ": " + ex.Message); } }
            m.WasActive = active;
        }
    }

    /// <summary>
    /// CleanupFaults runs first so a faulted module's patches are removed before Install applies
    /// them again.
    /// </summary>
    internal static void Retry()
    {
        CleanupFaults();
        foreach (var m in All.Values) if (m.Fault != null) { m.Fault = null; Install(m); }
        Settings.Touch();
    }

    /// <summary>
    /// Reset is skipped while quitting or headless, and errors are swallowed so each module still
    /// gets unpatched.
    /// </summary>
    internal static void Stop()
    {
        foreach (var m in All.Values)
        {
            try { m.Harmony.UnpatchAll(m.Harmony.Id); if (!Ui.Quitting && !Ui.Headless) m.Reset?.Invoke(); } catch { }
        }
    }
}
