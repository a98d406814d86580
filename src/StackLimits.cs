/*
 * Lets other plugins supply per-owner stack-limit callbacks, stored in Stacks.Providers keyed by
 * owner name.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

#pragma warning disable 618

namespace ValheimUnified
{
  /// <summary>Public cross-plugin stack-limit API.</summary>
  public static class StackLimits
  {
    public const int Version = 1;
    /// <summary>
    /// Registering again under the same owner replaces the earlier callback, a null callback
    /// removes it, and an empty owner is ignored.
    /// </summary>
    public static void Register(string owner, Func<Inventory, ItemDrop.ItemData, int> limit)
    { if (string.IsNullOrEmpty(owner)) return; if (limit == null) Stacks.Providers.Remove(owner); else Stacks.Providers[owner] = limit; }
    public static void Unregister(string owner) { if (owner != null) Stacks.Providers.Remove(owner); }
  }
}
#pragma warning restore 618
