/*
 * Exercises the plug-in host itself: start-up and shutdown, the separate smoke-test process, the
 * cfg file, language switching, reload by key and by console command, per-module fault isolation,
 * and the JSON rule files. Most tests call Host.Start, often with a callback that writes cfg or
 * rule files first, then edit settings or files and press F8 to reload. Faults come from patching
 * ZNetScene.GetPrefab through WithBrokenLookup, so Production throws while it reapplies a changed
 * speed; the static broken and brokenStays fields carry that choice into the patch. RunExample
 * runs the built Example.dll as a child process for the smoke tests.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;
using ValheimUnified;
using Xunit;

public class PluginJobsTests
{
    [Fact]
    public void A1_StartCopiesOldSettingsInstallsEveryModuleAndStopsOnDestroy()
    {
        // The cfg under the older file name sets ReloadKey to F9, and the test expects that value
        // read and written into Host.Config.
        Host.Start(() => File.WriteAllText(Path.Combine(Paths.ConfigPath, "veldalio.valheimunified.cfg"), "[General]\nReloadKey = F9\n"));
        Assert.True(Host.Logged("ValheimUnified 0.12.5; target=Valheim 1.0.17; independent modules initialized."));
        // Every module must be installed without a fault; its name is the failure message.
        Assert.All(Modules.All.Values, m => { Assert.Null(m.Fault); Assert.True(m.Installed, m.Name); });
        Assert.Equal(KeyCode.F9, Settings.Key("General", "ReloadKey"));
        Assert.Contains("ReloadKey = F9", File.ReadAllText(Host.Config));
        Assert.True(Directory.Exists(Host.Rules));
        Engine.Frames(3);
        Assert.Empty(Engine.Exceptions);
        // One frame after the plug-in object is destroyed, no Harmony patch whose owner id starts
        // with Plugin.Guid may remain.
        UnityEngine.Object.Destroy(Host.Plugin.gameObject);
        Engine.Frame();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Any(o => o.StartsWith(Plugin.Guid)));
    }

    [Fact]
    public void A2_SmokeModeRunsTheChecksWritesResultsAndQuitsWithZero()
    {
        // A fresh temp directory serves as the game root, and saves go to a separate path, which
        // the next test shows is required.
        var root = GameRoot();
        var (code, output) = RunExample(root, null, "--vu-smoke", "--vu-savepath", Path.Combine(root, "saves"));
        Assert.True(code == 0, output);
        // The run must exit with code 0 and print the completion line with 0 failures and 8
        // checks.
        Assert.Contains("VU_SMOKE_COMPLETE failed=0 checks=8", output);
        var results = JObject.Parse(File.ReadAllText(Path.Combine(root, "smoke-results.json")));
        Assert.Equal(8, results["checks"].Count());
        Assert.All(results["checks"], c => Assert.StartsWith("PASS ", (string)c));
        Assert.True(File.Exists(Path.Combine(root, "default-config.cfg")));
        Assert.True(File.Exists(Path.Combine(root, "BepInEx", "config", "welvotra.valheimunified.cfg")));
        // Host.Start fills Modules.All for the comparison: the patch counts must list exactly the
        // module names, and any module with patches must report more than zero.
        Host.Start();
        var counts = (JObject)results["modulePatchCounts"];
        Assert.Equal(Modules.All.Keys.Order(), counts.Properties().Select(p => p.Name).Order());
        Assert.All(Modules.All.Values, m => Assert.True(m.Patches.Length == 0 || (int)counts[m.Name] > 0, m.Name));
    }

    [Fact]
    public void A2_SmokeModeWithoutSaveDirectoryRefusesToStart()
    {
        // Without --vu-savepath the process prints "plugin inactive" and is killed, so the code is
        // null.
        var (code, output) = RunExample(GameRoot(), "plugin inactive", "--vu-smoke");
        Assert.Null(code);
        Assert.Contains("Smoke mode requires separate save directory", output);
    }

    [Fact]
    public void A3_SettingsFileHoldsEveryEntryWithItsDescriptionAndMovesRenamedKeys()
    {
        Host.Start(() => File.WriteAllText(Host.Config, "[ToolDust]\nHammer = false\n\n[RoadSpeed]\nClearedMultiplier = 2\n"));
        var text = File.ReadAllText(Host.Config);
        // Splitting on "\n[" gives one chunk per section; the first keeps its leading bracket,
        // hence TrimStart, and each key is the text up to ']'.
        var sections = text.Split("\n[").Select(s => s.TrimStart('[')).ToDictionary(s => s.Substring(0, s.IndexOf(']')));
        Assert.All(Settings.Entries.Values, e =>
        {
            var block = sections[e.Definition.Section];
            Assert.Contains("\n" + e.Definition.Key + " = ", block);
            // Only the first line of each description must appear, after "## ".
            Assert.Contains("## " + Settings.Describe(e).Split('\n')[0], block);
        });
        Assert.Contains("## Master switch for all features.", text);
        // The old [ToolDust] Hammer value moves to Tools.DustHammer, and both the old section and
        // the dropped RoadSpeed key vanish from the file.
        Assert.False(Settings.Get<bool>("Tools", "DustHammer"));
        Assert.DoesNotContain("[ToolDust]", text);
        Assert.DoesNotContain("ClearedMultiplier", text);
    }

    [Fact]
    public void A3_OldFileValuesAreHeldInRangeMigratedAndRaisedButOwnersChoicesKept()
    {
        Host.Start(() =>
        {
            File.WriteAllText(Host.Config, "[PlantGrid]\nRows = 99\nPlantWildResources = true\n[CustomPlants]\nWildPlants = Pickable_Mushroom\n"
                + "[Tools]\nDustHoe = false\n[ToolDust]\nHoe = true\n[VeinMining]\nMaxParts = 100\nOreDropTokens = Ore, Obsidian\n");
            // Columns from the older-named file must not win here: the result is 3.
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "veldalio.valheimunified.cfg"), "[PlantGrid]\nColumns = 7\n");
        });
        // Rows 99 is held at 20.
        Assert.Equal(20, Settings.Get<int>("PlantGrid", "Rows"));
        Assert.Equal(3, Settings.Get<int>("PlantGrid", "Columns"));
        // The owner's Tools.DustHoe false wins over the old ToolDust Hoe true.
        Assert.False(Settings.Get<bool>("Tools", "DustHoe"));
        Assert.Equal(100, Settings.Get<int>("VeinMining", "MaxParts"));
        // The old token list is replaced by Migrations.OreTokens, while MaxParts 100 is kept.
        Assert.Equal(Migrations.OreTokens, Settings.Get<string>("VeinMining", "OreDropTokens"));
        // The owner's mushroom stays first, followed by the catalog's wild plants with duplicates
        // removed; the old PlantWildResources key leaves the file.
        Assert.Equal(string.Join(",", PlantCatalog.Wild.Prepend("Pickable_Mushroom").Distinct()), Settings.Get<string>("CustomPlants", "WildPlants"));
        Assert.DoesNotContain("PlantWildResources", File.ReadAllText(Host.Config));
    }

    [Fact]
    public void A4_LanguageSwitchesTextsAndRewritesCfgDescriptions()
    {
        // The language pref is global, so the finally block sets it back for later tests.
        PlatformPrefs.SetString("language", "russian");
        try
        {
            Host.Start();
            Welvotra.ModMenuApi.OpenSettings(null);
            Engine.Frame();
            Assert.Contains("Перечитать настройки", ImguiHost.Drawn);
            Assert.Contains("## Перечитать cfg и JSON, повторить запуск исправленных модулей.", File.ReadAllText(Host.Config));
            // Switching the setting to English must change the drawn texts and the cfg
            // descriptions within six frames.
            Settings.Entries["General.Language"].BoxedValue = ModLanguage.English;
            Engine.Frames(6);
            Assert.Contains("Reload settings", ImguiHost.Drawn);
            Assert.Contains("Reload the cfg and JSON and restart modules that were fixed.", ImguiHost.Drawn);
            Assert.Contains("## Reload the cfg and JSON and restart modules that were fixed.", File.ReadAllText(Host.Config));
            // After the section is opened by its localized label, its Russian text must no longer
            // be drawn.
            ImguiHost.Click(Lang.L("Сундуки и инвентарь"));
            Engine.Frame();
            Assert.DoesNotContain("Сундуки и инвентарь", ImguiHost.Drawn);
        }
        finally { PlatformPrefs.SetString("language", "English"); }
    }

    [Fact]
    public void A5_ReloadKeyRereadsCfgAndRuleFilesAndRetriesFaultedModule()
    {
        var smelter = StartWithSmelter();
        // Production is faulted first, so the reload must also retry it.
        FaultProduction();
        // With SmelterSpeed 5 in the cfg, the prefab's 30 s divided by 5 gives the 6 s asserted
        // below.
        File.WriteAllText(Host.Config, Regex.Replace(File.ReadAllText(Host.Config), @"SmelterSpeed = \S+", "SmelterSpeed = 5"));
        File.WriteAllText(Path.Combine(Host.Rules, "drops.json"), Drop);
        Engine.Press(KeyCode.F8);
        Engine.Frames(2);
        Assert.True(Host.Logged("Configuration/rules reloaded."));
        Assert.Equal(5f, Settings.Get<float>("Production", "SmelterSpeed"));
        Assert.Equal("Coins", Assert.Single(Rules.Drops).Item);
        Assert.Null(Modules.All["Production"].Fault);
        Assert.True(Modules.All["Production"].Installed);
        Assert.Equal(6f, smelter.m_secPerProduct);
    }

    [Fact]
    public void A5_FailedReloadKeepsTheValidWorldConfiguration()
    {
        Host.Start();
        TestWorld.Start();
        var profile = Path.Combine(Host.Rules, "world-settings", "1000.json");
        Directory.CreateDirectory(Path.GetDirectoryName(profile));
        // A world profile for uid 1000 sets SmelterSpeed to 4 through a string value.
        File.WriteAllText(profile, "{\"World\": 1000, \"Schema\": 1, \"Settings\": {\"Production.SmelterSpeed\": \"4\"}}");
        Engine.Frames(6);
        Assert.Equal(4f, Settings.Get<float>("Production", "SmelterSpeed"));
        // A profile value of 50 makes the reload fail, and the speed stays at the last valid 4.
        File.WriteAllText(profile, "{\"World\": 1000, \"Schema\": 1, \"Settings\": {\"Production.SmelterSpeed\": \"50\"}}");
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        Assert.True(Host.Logged("Reload failed; retained valid configuration"));
        Assert.Equal(4f, Settings.Get<float>("Production", "SmelterSpeed"));
    }

    [Fact]
    public void A6_ConsoleCommandPrintsModuleStatesAndReloads()
    {
        StartWithSmelter();
        FaultProduction();
        var console = new GameObject("Console").AddComponent<Console>();
        Assert.True(console.TryRunCommand("vu status"));
        Assert.Contains("Network: Active", console.m_chatBuffer);
        // Drops was never enabled, so it reports Disabled.
        Assert.Contains("Drops: Disabled", console.m_chatBuffer);
        // A faulted module's line starts with the exception type.
        Assert.Contains(console.m_chatBuffer, l => l.StartsWith("Production: InvalidOperationException"));
        console.m_chatBuffer.Clear();
        console.TryRunCommand("vu reload");
        Assert.True(Host.Logged("Configuration/rules reloaded."));
        Assert.Contains("Production: Active", console.m_chatBuffer);
    }

    [Fact]
    public void A7_ExceptionInOneModuleTickFaultsOnlyThatModule()
    {
        var smelter = StartWithSmelter();
        // 30 s divided by speed 2 gives 15 s.
        Assert.Equal(15f, smelter.m_secPerProduct);
        FaultProduction();
        var production = Modules.All["Production"];
        Assert.StartsWith("InvalidOperationException", production.Fault);
        Assert.False(production.Installed);
        Assert.True(Host.Logged("module=Production state=Faulted stage=Runtime"));
        // The Production patch on Smelter.Awake must be gone, and the smelter is back to the
        // prefab's 30 s.
        Assert.DoesNotContain("welvotra.valheimunified.Production", Harmony.GetPatchInfo(AccessTools.Method(typeof(Smelter), "Awake"))?.Owners ?? []);
        Assert.Equal(30f, smelter.m_secPerProduct);
        Assert.Contains("module=Production", File.ReadAllText(Path.Combine(Host.Rules, "diagnostic.log")));
        // Only Production is faulted, and Network keeps running.
        Assert.All(Modules.All.Values.Where(m => m != production), m => Assert.Null(m.Fault));
        Assert.True(Modules.Active("Network"));
    }

    [Fact]
    public void A7_PersistentFaultSurvivesFailedCleanupAndFaultsAgainOnRetry()
    {
        StartWithSmelter();
        // With the persistent lookup still throwing, cleanup after the fault also fails, and that
        // failure is logged.
        WithBrokenLookup(true, () =>
        {
            Settings.Entries["Production.SmelterSpeed"].BoxedValue = 3f;
            Engine.Frames(2);
            Assert.True(Host.Logged("Module cleanup Production: prefab table broken"));
            Assert.False(Modules.All["Production"].Installed);
            Engine.Press(KeyCode.F8);
            Engine.Frames(3);
            // Two fault lines are expected: the first fault and the retry on F8.
            Assert.Equal(2, ManualLogSource.Lines.Count(l => l.Contains("module=Production state=Faulted")));
            Assert.NotNull(Modules.All["Production"].Fault);
            Assert.False(Modules.All["Production"].Installed);
        });
        Assert.All(Modules.All.Values.Where(m => m.Name != "Production"), m => Assert.Null(m.Fault));
    }

    [Fact]
    public void A8_RuleFilesAreCreatedLoadedAndAMalformedOneIsRefused()
    {
        Host.Start(() => { Directory.CreateDirectory(Host.Rules); File.WriteAllText(Path.Combine(Host.Rules, "drops.json"), Drop); });
        // Missing rule files are created holding an empty JSON array.
        foreach (var name in new[] { "raids", "plants", "surfaces", "skills" })
            Assert.Equal("[]", File.ReadAllText(Path.Combine(Host.Rules, name + ".json")).Trim());
        Assert.Equal("Coins", Assert.Single(Rules.Drops).Item);
        // Truncated JSON is refused, and the earlier Coins rule stays.
        File.WriteAllText(Path.Combine(Host.Rules, "drops.json"), "[{\"Item\": ");
        Engine.Press(KeyCode.F8);
        Engine.Frame();
        Assert.True(Host.Logged("drops.json invalid; previous valid rules retained"));
        Assert.Equal("Coins", Assert.Single(Rules.Drops).Item);
    }

    [Fact]
    public void A8_RuleFilesFailingValidationAreRefused()
    {
        Host.Start(() =>
        {
            Directory.CreateDirectory(Host.Rules);
            File.WriteAllText(Path.Combine(Host.Rules, "drops.json"), Drop);
            File.WriteAllText(Path.Combine(Host.Rules, "raids.json"), "[{\"Event\": \"army_eikthyr\"}]");
        });
        // An empty Event name fails validation for raids.json, so the earlier army_eikthyr rule
        // stays.
        File.WriteAllText(Path.Combine(Host.Rules, "raids.json"), "[{\"Event\": \"\"}]");
        // "null" and a rule whose Min becomes Chance 2 are both refused; the log is cleared each
        // round so each refusal is checked on its own.
        foreach (var bad in new[] { "null", Drop.Replace("\"Min\": 2", "\"Chance\": 2") })
        {
            File.WriteAllText(Path.Combine(Host.Rules, "drops.json"), bad);
            ManualLogSource.Lines.Clear();
            Engine.Press(KeyCode.F8);
            Engine.Frame();
            Assert.True(Host.Logged("drops.json invalid"), bad);
            Assert.Equal("Coins", Assert.Single(Rules.Drops).Item);
        }
        Assert.True(Host.Logged("raids.json invalid"));
        Assert.Equal("army_eikthyr", Assert.Single(Rules.Raids).Event);
    }

    const string Drop = "[{\"Source\": \"Boar\", \"Item\": \"Coins\", \"Min\": 2, \"Max\": 3}]";
    /// <summary>
    /// Name of the prefab for which GetPrefab throws; null turns the throw off.
    /// </summary>
    static string broken;
    /// <summary>
    /// When false, the patch clears broken before throwing, so only the first lookup fails.
    /// </summary>
    static bool brokenStays;

    /// <summary>A started world with Production on at double smelter speed and one smelter (30 s per product).</summary>
    static Smelter StartWithSmelter()
    {
        Host.Start();
        TestWorld.Start();
        Settings.Entries["Production.Enabled"].BoxedValue = true;
        Settings.Entries["Production.SmelterSpeed"].BoxedValue = 2f;
        var prefab = TestWorld.Prefab("vu_smelter", typeof(ZNetView), typeof(Smelter));
        // The prefab's 30 s is set before spawning, so the module's speed applies to the spawned
        // smelter.
        prefab.GetComponent<Smelter>().m_secPerProduct = 30f;
        var smelter = TestWorld.Spawn<Smelter>(prefab, Vector3.zero);
        Engine.Frames(3);
        return smelter;
    }

    /// <summary>Production re-applies a changed speed while the game's prefab table throws for the smelter.</summary>
    static void FaultProduction() => WithBrokenLookup(false, () =>
    {
        // A new speed makes Production reapply to the smelter, which reaches the throwing lookup.
        Settings.Entries["Production.SmelterSpeed"].BoxedValue = 3f;
        Engine.Frames(2);
    });

    static void WithBrokenLookup(bool persistent, Action run)
    {
        // A separate Harmony id lets the finally block unpatch only this prefix.
        var harmony = new Harmony("tests.broken-game");
        // The prefix returns void, so for other names the original GetPrefab still runs.
        harmony.Patch(AccessTools.Method(typeof(ZNetScene), "GetPrefab", [typeof(string)]), prefix: new HarmonyMethod(typeof(PluginJobsTests), nameof(BrokenLookup)));
        // The finally block unpatches and clears broken even if run throws, so later tests get a
        // normal prefab table.
        try { broken = "vu_smelter"; brokenStays = persistent; run(); }
        finally { harmony.UnpatchAll(harmony.Id); broken = null; }
    }

    static void BrokenLookup(string name)
    {
        if (name != broken) return;
        if (!brokenStays) broken = null;
        throw new InvalidOperationException("prefab table broken");
    }

    static string GameRoot()
    {
        // A unique directory per call keeps runs from sharing files.
        var root = Path.Combine(Path.GetTempPath(), "vu-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>Runs the built example in the game root until it quits (code) or prints until (then it is ended, code null).</summary>
    static (int? code, string output) RunExample(string root, string until, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = root, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
        foreach (var a in args) start.ArgumentList.Add(a);
        var output = new System.Text.StringBuilder();
        using var process = new Process { StartInfo = start };
        // Output arrives on other threads, hence the lock on the builder here and in the loop.
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        var clock = Stopwatch.StartNew();
        // The loop ends after 60 s, when the process exits, or once the until text appears.
        while (!process.HasExited && clock.Elapsed.TotalSeconds < 60)
        {
            lock (output) if (until != null && output.ToString().Contains(until)) break;
            Thread.Sleep(100);
        }
        int? code = null;
        // WaitForExit without a timeout also waits for the redirected output to finish, so the
        // last lines are captured.
        if (process.HasExited) { process.WaitForExit(); code = process.ExitCode; }
        else { process.Kill(); process.WaitForExit(); }
        lock (output) return (code, output.ToString());
    }
}
