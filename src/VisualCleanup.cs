/*
 * Applies the DisableGrass and DisableLensDirt tool settings at most twice a second from Tick, and
 * undoes them in Reset. Hiding grass saves the active ClutterSystem's quality and forces None;
 * restoring prefers the graphics manager's vegetation setting over the saved value. Lens dirt
 * keeps each post-processing profile's first-seen intensity and writes it back when the switch is
 * off. A Harmony pair wraps Attack.SpawnOnHitTerrain with DustHooks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace ValheimUnified {
  internal static class VisualCleanup {
    static readonly Dictionary<PostProcessingProfile, float> dirt = new Dictionary<PostProcessingProfile, float>();
    static ClutterSystem clutter;
    static ClutterSystem.Quality quality;
    static bool grass;
    static float next;

    internal static void Reset() {
      if (grass && clutter) {
        clutter.m_quality = GraphicsSettingsManager.Instance == null
          ? quality : GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation;
        clutter.ClearAll();
      }
      grass = false; clutter = null;
      foreach (var entry in dirt) if (entry.Key) {
        var bloom = entry.Key.bloom.settings;
        bloom.lensDirt.intensity = entry.Value;
        entry.Key.bloom.settings = bloom;
      }
      dirt.Clear(); next = 0f;
    }

    internal static void Tick() {
      // Unscaled time keeps the throttle running while the game is paused; a Tick at 10.2 s sets
      // next to 10.7 s and skips every call before that.
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + 0.5f;
      var active = ClutterSystem.instance;
      var hideGrass = Settings.Get<bool>("Tools", "DisableGrass");
      // For a new clutter instance, the old one gets its quality back first, and grass is set
      // false so the new one's quality is saved on its first hiding Tick.
      if (active != clutter) {
        if (grass && clutter) {
          clutter.m_quality = GraphicsSettingsManager.Instance == null
            ? quality : GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation;
          clutter.ClearAll();
        }
        clutter = active; grass = false;
      }
      if (active) {
        if (hideGrass) {
          // Saves the quality on the first hiding Tick, and afterwards only if something set it
          // back off None: a first Tick at Medium saves Medium, and later Ticks that see None keep
          // Medium.
          if (!grass || active.m_quality != ClutterSystem.Quality.None) quality = active.m_quality;
          if (active.m_quality != ClutterSystem.Quality.None) {
            active.m_quality = ClutterSystem.Quality.None;
            active.ClearAll();
          }
          grass = true;
        } else if (grass) {
          active.m_quality = GraphicsSettingsManager.Instance == null
            ? quality : GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation;
          active.ClearAll(); grass = false;
        }
      }
      if (!Settings.Get<bool>("Tools", "DisableLensDirt")) {
        foreach (var entry in dirt) if (entry.Key) {
          var bloom = entry.Key.bloom.settings;
          bloom.lensDirt.intensity = entry.Value;
          entry.Key.bloom.settings = bloom;
        }
        dirt.Clear(); return;
      }
      var camera = GameCamera.instance
        ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
      if (!camera) return;
      var behaviour = camera.GetComponent<PostProcessingBehaviour>();
      var profile = behaviour ? behaviour.profile : null;
      if (!profile) return;
      // Only the first sighting of a profile is stored, so the kept value is the intensity from
      // before it was zeroed.
      if (!dirt.ContainsKey(profile)) dirt[profile] = profile.bloom.settings.lensDirt.intensity;
      var settings = profile.bloom.settings;
      if (settings.lensDirt.intensity != 0f) {
        settings.lensDirt.intensity = 0f;
        profile.bloom.settings = settings;
      }
    }
  }

  [HarmonyPatch] static class TerrainDustHooks {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
    static void Begin(Character character) {
      DustHooks.Begin(character as Player);
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
    static Exception End(Exception __exception) {
      // Harmony rethrows whatever DustHooks.End returns; null means no exception.
      return DustHooks.End(__exception);
    }
  }
}
