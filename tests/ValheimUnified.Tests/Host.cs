using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using ValheimUnified;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the plug-in the way the example does, in a fresh game root per test.</summary>
static class Host
{
    public static string Root;
    public static Plugin Plugin;
    public static string Config => Path.Combine(Paths.ConfigPath, "welvotra.valheimunified.cfg");
    public static string Rules => Path.Combine(Paths.ConfigPath, "ValheimUnified");

    public static Plugin Start(Action before = null)
    {
        Engine.Reset();
        ManualLogSource.Lines.Clear();
        Root = Path.Combine(Path.GetTempPath(), "vu-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Paths.SetRoot(Root);
        Directory.CreateDirectory(Paths.ConfigPath);
        // The game starts the plug-in once per process; tests start it again, so what the last run
        // left in static state (other plug-ins, host values, the settings cache) is emptied first.
        BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
        Settings.ClearRemote(); Settings.WorldValues.Clear();
        ((System.Collections.IDictionary)typeof(Settings).GetField("ids", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
        before?.Invoke();
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Engine.Frame();
        return Plugin;
    }

    public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
}
