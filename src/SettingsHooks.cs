/*
 * Harmony patches suppress player input and skip the pause menu's update while MenuInput.Blocked
 * is set, and a command-line smoke mode runs a fixed battery of self-checks once the game has been
 * up for a while. Prepare must run before Tick. It redirects save data to the directory given
 * after --vu-savepath and records the start time that Tick measures against. Tick runs each check
 * through a wrapper that turns exceptions into FAIL lines. It then writes the default config and a
 * JSON manifest of results and per-module patch counts to the game root, and quits with exit code
 * 0 or 2.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

#pragma warning disable 618
namespace ValheimUnified
{
  [HarmonyPatch]
  internal static class SettingsHooks
  {
    /// <summary>
    /// The postfix forces the result to false while menu input is blocked, so the player ignores
    /// controls even when the game's own check allowed them; otherwise the original result passes
    /// through.
    /// </summary>
    [HarmonyPostfix, HarmonyPatch(typeof(Player), "TakeInput")]
    static void Input(ref bool __result) { if (MenuInput.Blocked) __result = false; }
    /// <summary>
    /// Returning false from a Harmony prefix skips the original Menu.Update entirely, so while
    /// input is blocked the menu does not process anything.
    /// </summary>
    [HarmonyPrefix, HarmonyPatch(typeof(Menu), "Update")]
    static bool Pause() { return !MenuInput.Blocked; }
  }

  internal static class Smoke
  {
    /// <summary>
    /// Evaluated once in the static initializer; only an exact match of the argument turns smoke
    /// mode on.
    /// </summary>
    internal static bool Enabled =
      System.Array.Exists(System.Environment.GetCommandLineArgs(), a => a == "--vu-smoke");
    static float started;
    static bool ran;

    internal static void Prepare()
    {
      if (!Enabled) return;
      string[] args = System.Environment.GetCommandLineArgs();
      // The save path must be the argument right after the flag; a missing flag, or the flag in
      // last position, throws before any check can touch the normal save directory.
      int i = System.Array.IndexOf(args, "--vu-savepath");
      if (i < 0 || i + 1 >= args.Length)
        throw new System.InvalidOperationException("Smoke mode requires separate save directory");
      Utils.SetSaveDataPath(args[i + 1]);
      // Keeps the game updating when the window loses focus, so Tick still reaches its checks.
      Application.runInBackground = true;
      started = Time.realtimeSinceStartup;
    }
    internal static void Tick()
    {
      // Waits 8 seconds of real time after Prepare, and the ran flag limits the battery to one run
      // per process.
      if (!Enabled || ran ||
          Time.realtimeSinceStartup - started < 8) return;
      ran = true;
      List<string> results = new List<string>();
      int failed = 0;
      // Each check signals failure by throwing; the wrapper records PASS or FAIL with the full
      // exception text and counts failures for the exit code.
      Action<string, Action> run = delegate(string name, Action check)
      {
        try { check(); results.Add("PASS " + name); }
        catch (Exception e) { failed++; results.Add("FAIL " + name + ": " + e); }
      };
      run("all module patch groups installed", delegate
      {
        // Collects every module that recorded a fault or never reached Installed, formatted as
        // Name=Fault and joined by semicolons; an empty string means the check passes.
        string bad = string.Join(";", System.Linq.Enumerable.Select(
          System.Linq.Enumerable.Where(Modules.All.Values, m => m.Fault != null || !m.Installed),
          m => m.Name + "=" + m.Fault));
        if (bad.Length > 0) throw new Exception(bad);
      });
      // Round-trips the current settings through Snapshot and Apply, then requires at least one
      // grid row; ClearRemote is reached only if both steps succeed.
      run("configuration ranges and snapshot roundtrip", delegate
      { Settings.Apply(Settings.Snapshot()); if (Settings.Get<int>("PlantGrid", "Rows") < 1) throw new Exception("Invalid grid"); Settings.ClearRemote(); });
      run("repeat JSON save retains a readable backup", delegate
      {
        // Three writes must leave the third value in the file and the second in the .bak sibling,
        // so the backup holds the version the latest write replaced.
        string path = Path.Combine(PathsRoot(), "file-save-smoke.json");
        AtomicFile.Write(path, "{\"value\":1}");
        AtomicFile.Write(path, "{\"value\":2}");
        AtomicFile.Write(path, "{\"value\":3}");
        if (JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(path))["value"] != 3 ||
            JsonConvert.DeserializeObject<Dictionary<string, int>>(File.ReadAllText(path + ".bak"))["value"] != 2)
          throw new Exception("Current/backup save mismatch");
      });
      // Shared drop prefab for the synthetic items, destroyed after the inventory checks; every
      // item has a max stack of 20, so overflow cases are easy to build.
      GameObject prefab = new GameObject("VU_SmokeResource");
      Func<int, ItemDrop.ItemData> item = delegate(int n)
      {
        return new ItemDrop.ItemData { m_dropPrefab = prefab, m_stack = n, m_quality = 1, m_shared = new ItemDrop.ItemData.SharedData { m_name = "$vu_test", m_maxStackSize = 20, m_weight = 1 } };
      };
      run("inventory add atomic on insufficient capacity", delegate
      {
        // A 1x1 inventory holding 19 of a 20-stack has room for one more, so adding 2 must be
        // refused, leaving the stack at 19 and no extra entry.
        Inventory inv = new Inventory("test", null, 1, 1);
        inv.m_inventory.Add(item(19));
        ItemDrop.ItemData original = inv.m_inventory[0];
        if (ExactInventory.Add(inv, new[] { item(2) }, true)) throw new Exception("Unexpected fit");
        if (original.m_stack != 19 || inv.m_inventory.Count != 1) throw new Exception("Partial mutation");
      });
      run("inventory fits partial stacks and preserves references", delegate
      {
        // With two slots, adding 3 to a stack of 19 must fill the same object to 20 and place the
        // remaining 1 elsewhere, for a total of 22.
        Inventory inv = new Inventory("test", null, 2, 1);
        ItemDrop.ItemData first = item(19); first.m_gridPos = new Vector2i(0, 0); inv.m_inventory.Add(first);
        if (!ExactInventory.Add(inv, new[] { item(3) }, true)) throw new Exception("Rejected valid fit");
        if (!object.ReferenceEquals(inv.m_inventory[0], first) || first.m_stack != 20 || System.Linq.Enumerable.Sum(inv.m_inventory, x => x.m_stack) != 22) throw new Exception("Lost count/reference");
      });
      run("item custom data never merges incorrectly", delegate
      {
        // Items with different custom data values cannot share a stack, and the only slot is
        // taken, so the add must fail without changing the original.
        Inventory inv = new Inventory("test", null, 1, 1);
        ItemDrop.ItemData first = item(1); first.m_customData["variant-data"] = "a"; inv.m_inventory.Add(first);
        ItemDrop.ItemData changed = item(1); changed.m_customData["variant-data"] = "b";
        if (ExactInventory.Add(inv, new[] { changed }, true)) throw new Exception("Merged incompatible custom data");
        if (first.m_stack != 1) throw new Exception("Changed original");
      });
      run("disabled modules retain originals", delegate
      {
        // Turns the Tools.Stamina entry off and expects ToolStamina to report inactive; the
        // finally restores the old value whether or not the check throws.
        BepInEx.Configuration.ConfigEntryBase entry = Settings.Entries["Tools.Stamina"];
        object old = entry.BoxedValue; entry.BoxedValue = false;
        try { if (Modules.Active("ToolStamina")) throw new Exception("Disabled module still active"); }
        finally { entry.BoxedValue = old; }
      });
      run("fault isolation with warning", delegate
      {
        // Registers a throwaway module, marks it installed and injects a fault, then requires the
        // fault to land on it and not on Network, before cleaning it out of the module table.
        Modules.Add("SmokeFault", null);
        var smokeModule = Modules.All["SmokeFault"]; smokeModule.Installed = true;
        Modules.Fault("SmokeFault", "InjectedTest", new InvalidOperationException("Intentional smoke fault"));
        if (smokeModule.Fault == null || Modules.All["Network"].Fault != null) throw new Exception("Fault escaped module");
        Modules.CleanupFaults();
        Modules.All.Remove("SmokeFault");
      });
      UnityEngine.Object.Destroy(prefab);
      File.WriteAllText(Path.Combine(PathsRoot(), "default-config.cfg"), Settings.DefaultConfig());
      var manifest = new { plugin = "0.12.5", game = Version.CurrentVersion.ToString(), failed, checks = results, modulePatchCounts = System.Linq.Enumerable.ToDictionary(Modules.All, m => m.Key, m => System.Linq.Enumerable.Count(m.Value.Harmony.GetPatchedMethods())) };
      File.WriteAllText(Path.Combine(PathsRoot(), "smoke-results.json"), JsonConvert.SerializeObject(manifest, Formatting.Indented));
      Plugin.Log.LogInfo("VU_SMOKE_COMPLETE failed=" + failed + " checks=" + results.Count);
      // Exit code 2 on any failure lets an outside runner detect a failed pass from the process
      // status alone.
      Application.Quit(failed == 0 ? 0 : 2);
    }
    /// <summary>
    /// Every smoke artifact goes to the game root, not to the redirected save path.
    /// </summary>
    static string PathsRoot() { return BepInEx.Paths.GameRootPath; }
  }
}
#pragma warning restore 618
