/*
 * Hands the shared wide-inventory code in AlraRen.Wide its hooks into this plug-in: module state,
 * requested width, slot hotkeys, logging and the module's Harmony instance. Owner names the
 * separate plug-in when its GUID is loaded; Reset undoes the shared code's work unless the module
 * faulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified {
  internal static class WideInventory {
    internal const string StandaloneGuid = "welvotra.numberrow";
    static readonly string[] keys = { "Key9", "Key10", "Key11", "Key12" };

    // A separately installed Number Row already provides the wide inventory.
    internal static string Owner() {
      bool yours;
      try { yours = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StandaloneGuid); }
      catch { yours = false; }
      return yours ? Lang.L("Широкий инвентарь даёт отдельный мод Number Row") : null;
    }

    internal static void Wire() {
      AlraRen.Wide.On = () => Modules.Active("WideInventory");
      AlraRen.Wide.Wanted = () => Settings.Get<int>("WideInventory", "Width");
      // Slots 9 to 12 read keys[slot - 9], so slot 12 reads Key12; any other slot gets None before
      // the array is indexed.
      AlraRen.Wide.KeyFor = slot => slot < 9 || slot > 12
        ? KeyCode.None : Settings.Get<KeyCode>("WideInventory", keys[slot - 9]);
      AlraRen.Wide.Log = text => Plugin.Log.LogInfo(text);
      AlraRen.Wide.Patcher = Modules.All["WideInventory"].Harmony;
    }

    // A faulted module is left as it is.
    internal static void Reset() {
      if (Modules.All.TryGetValue("WideInventory", out var module) && module.Fault != null) return;
      AlraRen.Wide.Reset();
    }
  }
}
