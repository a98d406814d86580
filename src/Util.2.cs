using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.PostProcessing;

namespace ValheimUnified {
  internal static class UiText {
    static TMPro.TMP_FontAsset fallback;
    internal static TMPro.TMP_FontAsset GameFont(TMPro.TMP_Text source) {
      if (source && source.font) return source.font;
      if (Hud.instance && Hud.instance.m_hoverName && Hud.instance.m_hoverName.font)
        return Hud.instance.m_hoverName.font;
      if (!fallback) fallback = UnityEngine.Resources.FindObjectsOfTypeAll<TMPro.TMP_FontAsset>()
        .FirstOrDefault(f => f);
      return fallback;
    }

    internal static TMPro.TextMeshProUGUI Create(string name, Transform parent,
      TMPro.TMP_Text source) {
      // The object stays hidden while the text component is added and the
      // copied font/material are applied, then it is shown.
      var go = new GameObject(name, typeof(RectTransform));
      go.SetActive(false);
      if (parent) {
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
      }
      var text = go.AddComponent<TMPro.TextMeshProUGUI>();
      var font = GameFont(source);
      if (font) text.font = font;
      // The material is copied only when the font matches the source's, because a TMP material
      // belongs to its font atlas.
      if (source && source.font == font && source.fontSharedMaterial)
        text.fontSharedMaterial = source.fontSharedMaterial;
      go.SetActive(true);
      return text;
    }
  }

  internal sealed class MenuEntry {
    internal string Id, Name, Group, Type;
    internal Sprite Icon;
    internal GameObject Prefab;
    internal bool Creature, Model;
  }

  internal static class VisualCleanup {
    static readonly Dictionary<PostProcessingProfile, float> dirt = new Dictionary<PostProcessingProfile, float>();
    static ClutterSystem clutter;
    static ClutterSystem.Quality quality;
    static bool grass;
    static float next;

    internal static void Reset() {
      if (grass && clutter) {
        // The current graphics setting wins over the saved quality. The saved value is used only
        // without a settings manager.
        clutter.m_quality = GraphicsSettingsManager.Instance == null
          ? quality : GraphicsSettingsManager.Instance.ActiveSettings.m_vegetation;
        clutter.ClearAll();
      }
      grass = false; clutter = null;
      // Destroyed profiles compare as false in Unity and are skipped.
      foreach (var entry in dirt) if (entry.Key) {
        var begin = entry.Key.bloom.settings;
        begin.lensDirt.intensity = entry.Value;
        entry.Key.bloom.settings = begin;
      }
      dirt.Clear(); next = 0f;
    }

    internal static void Tick() {
      // Runs at most every 0.5 s of unscaled time, so it keeps working while the game is paused.
      if (Time.unscaledTime < next) return;
      next = Time.unscaledTime + 0.5f;
      var active = ClutterSystem.instance;
      var hideGrass = Settings.Get<bool>("Tools", "DisableGrass");
      // A new ClutterSystem, for example after a scene change, is tracked from scratch. The
      // previous one gets its vegetation quality back first.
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
          // While grass is already hidden the quality reads None, so the saved value is kept.
          // Re-enabling grass then restores the real quality rather than None.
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
          var begin = entry.Key.bloom.settings;
          begin.lensDirt.intensity = entry.Value;
          entry.Key.bloom.settings = begin;
        }
        dirt.Clear(); return;
      }
      var camera = GameCamera.instance
        ? GameCamera.instance.GetComponent<Camera>() : Camera.main;
      if (!camera) return;
      var behaviour = camera.GetComponent<PostProcessingBehaviour>();
      var profile = behaviour ? behaviour.profile : null;
      if (!profile) return;
      // The original intensity is stored on first sight of each profile, so turning the option off
      // or resetting can restore it.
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

    /// <summary>
    /// As a finalizer this runs even if SpawnOnHitTerrain throws, so every Begin is paired with an
    /// End.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(Attack), nameof(Attack.SpawnOnHitTerrain))]
    static Exception End(Exception __exception) {
      return DustHooks.End(__exception);
    }
  }

  internal static class WideInventory {
    internal const string StandaloneGuid = "welvotra.numberrow";
    static readonly string[] keys = { "Key9", "Key10", "Key11", "Key12" };

    // A separately installed Number Row already provides the wide inventory.
    internal static string Owner() {
      // If the plugin table cannot be read, the standalone mod is treated as absent.
      bool yours;
      try { yours = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StandaloneGuid); }
      catch { yours = false; }
      return yours ? Lang.L("Широкий инвентарь даёт отдельный мод Number Row") : null;
    }

    internal static void Wire() {
      AlraRen.Wide.On = () => Modules.Active("WideInventory");
      AlraRen.Wide.Wanted = () => Settings.Get<int>("WideInventory", "Width");
      // Slots 9 to 12 map to the four configured keys, and every other slot gets KeyCode.None.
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

  internal static class Workbench {
    static InventoryPanel panel;
    static InventoryButton minus, count, plus, max;
    static Recipe shownRecipe;
    static int Native = -1;
    static NativeRectAnchor craftAnchor;
    internal static int Amount = 1;
    internal static bool NoRoof {
      get { return Modules.Active("Workbench") && Settings.Get<bool>("Workbench", "NoRoof"); }
    }
    internal static bool NoFire {
      get { return Modules.Active("Workbench") && Settings.Get<bool>("Workbench", "NoFire"); }
    }
    internal static RepairMode Mode {
      get {
        if (!Modules.Active("Workbench")) return RepairMode.Off;
        return Settings.Get<RepairMode>("Workbench", "RepairMode");
      }
    }
    internal static bool RepairOnButton {
      get { return Mode == RepairMode.ButtonAll || Mode == RepairMode.ButtonAndEnter; }
    }
    internal static bool RepairOnEnter {
      get { return Mode == RepairMode.OnEnter || Mode == RepairMode.ButtonAndEnter; }
    }
    internal static bool Multi {
      get { return Modules.Active("Workbench") && Settings.Get<bool>("Workbench", "Multicraft"); }
    }
    internal static int Limit {
      get { return Settings.Get<int>("Workbench", "MaxCraftAmount"); }
    }

    internal static void Reset() {
      Amount = 1; shownRecipe = null;
      Narrow(null);
      if (panel != null) panel.Destroy(); panel = null;
      Restore(InventoryGui.instance);
      Repair.Reset();
    }

    static void Narrow(InventoryGui gui) {
      if (gui == null || !gui.m_craftButton) {
        if (craftAnchor != null) craftAnchor.Restore();
        craftAnchor = null;
        return;
      }

      // Captures the craft button's native rectangle once. Narrow(null) puts it back.
      if (craftAnchor == null) craftAnchor = new NativeRectAnchor(gui.m_craftButton.transform as RectTransform);
    }

    internal static bool RepairPressed(InventoryGui gui) {
      var mode = Mode;
      // Shift in Hammer mode skips the toggle and falls through to repairing everything.
      var precise = Input.GetKey(KeyCode.LeftShift)
        || Input.GetKey(KeyCode.RightShift);
      var player = Player.m_localPlayer;
      if (!player) return false;
      // Hammer mode toggles preselect; with nothing damaged it only reports that.
      if (mode == RepairMode.Hammer && !precise) {
        if (!Repair.Hammer && Repair.Broken(gui, player).Count == 0)
          player.Message(MessageHud.MessageType.Center, Lang.L("Чинить нечего"));
        else Repair.Hammer = !Repair.Hammer;
        return true;
      }
      // In these modes the button repairs a single item and only when repairs are paid. Otherwise
      // the native button behaviour is kept.
      if (mode == RepairMode.OnEnter || mode == RepairMode.Off) {
        if (!Repair.Paid) return false;
        var take = Repair.Broken(gui, player);
        if (take.Count > 0) Repair.Fix(gui, take.Take(1).ToList(), false, () => Repair.One(InventoryGui.instance, take[0]));
        else player.Message(MessageHud.MessageType.Center, Lang.L("Чинить нечего"));
        return true;
      }
      Repair.All(gui, false);
      return true;
    }

    internal static bool Upgrade(InventoryGui gui) {
      return gui.m_selectedRecipe.ItemData != null;
    }

    // Binary search for the largest affordable amount that still fits in the inventory.
    internal static int Most(InventoryGui gui, Player player) {
      var recipe = gui.m_selectedRecipe.Recipe;
      if (!recipe) return 1;
      // A limit below 1 is treated as 1.
      int high = Math.Max(1, Limit), low = 1;
      // One unit is checked first, so the result is 1 even when nothing is affordable.
      if (!player.HaveRequirements(recipe, false, 1, 1)) return 1;
      while (low < high) {
        // The midpoint rounds up so the loop always moves. With low 1 and high 2 the test is 2;
        // rounding down would test 1 again and never finish.
        int test = (low + high + 1) / 2;
        if (player.HaveRequirements(recipe, false, 1, test)
            && player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * test))
          low = test; else high = test - 1;
      }
      return low;
    }

    internal static int Clamp(int value, int limit) {
      // Returns a value from 1 to the limit, with a limit below 1 taken as 1. Value 15 with limit
      // 10 gives 10, value −3 gives 1, and limit 0 gives 1.
      return Math.Max(1, Math.Min(Math.Max(1, limit), value));
    }

    internal static void Tick() {
      Repair.ArmorFactor = Repair.Paid
        ? Settings.Get<float>("Workbench", "ArmorDurability") : 1f;
      Repair.Present();
      var gui = InventoryGui.instance;
      var player = Player.m_localPlayer;
      if (!Multi || !gui || !InventoryGui.IsVisible() || !player || !gui.InCraftTab()
          || !gui.m_selectedRecipe.Recipe || Upgrade(gui) || !gui.m_craftButton
          || !gui.m_craftButton.gameObject.activeInHierarchy) {
        // Whenever multicraft does not apply, the panel hides and the craft button regains its
        // full size.
        if (panel != null) panel.SetVisible(false);
        Narrow(null); return;
      }
      // The panel is rebuilt when the InventoryGui instance changes. The old anchor is restored
      // first so the new one records the button's native rectangle.
      if (panel == null || panel.Gui != gui) {
        if (craftAnchor != null) craftAnchor.Restore(); craftAnchor = null;
        if (panel != null) panel.Destroy();
        panel = new InventoryPanel(gui, "multicraft", "Workbench");
        minus = panel.Add(gui.m_craftButton, "−", () => Step(-1));
        count = panel.Add(gui.m_craftButton, "×1", () => { Amount = 1; });
        plus = panel.Add(gui.m_craftButton, "+", () => Step(1));
        max = panel.Add(gui.m_craftButton, Lang.L("Макс"), () => {
          var g = InventoryGui.instance;
          if (g && Player.m_localPlayer) Amount = Most(g, Player.m_localPlayer);
        });
      }
      // Choosing another recipe resets the amount to 1.
      if (shownRecipe != gui.m_selectedRecipe.Recipe) { shownRecipe = gui.m_selectedRecipe.Recipe; Amount = 1; }
      Amount = Clamp(Amount, Limit);
      panel.SetVisible(true); Narrow(gui);
      var r = craftAnchor.Bounds;
      float gap = Math.Max(3, r.height * 0.06f);
      // Panel width is 36% of the craft button, kept between 2.2 heights and half the width. For a
      // 300×40 button: 108 lies within 88..150, the gap is max(3, 2.4) = 3, and the craft button
      // shrinks to 300 − 108 − 3 = 189.
      float width = Mathf.Clamp(r.width * 0.36f, r.height * 2.2f, r.width * 0.5f);
      craftAnchor.Place(new Rect(r.x, r.y, r.width - width - gap, r.height));
      float panelX = r.xMax - width, half = (r.height - gap) / 2f;
      // Each row gets half the height minus the gap, (40 − 3) / 2 = 18.5. The side buttons are
      // min(18.5 × 1.15, 108 / 3.6) ≈ 21.3 wide, which leaves 108 − 42.6 − 6 ≈ 59.4 for the count.
      float button = Math.Min(half * 1.15f, width / 3.6f);
      float mid = width - 2 * button - 2 * gap;
      minus.Place(new Rect(panelX, r.y, button, half));
      count.Place(new Rect(panelX + button + gap, r.y, mid, half));
      plus.Place(new Rect(panelX + button + mid + 2 * gap, r.y, button, half));
      max.Place(new Rect(panelX, r.y + half + gap, width, half));
      minus.Set("−", null, false, Lang.L("Меньше (Shift — на 10)"));
      count.Set("×" + Amount, null, Amount > 1, Lang.L("Сколько создать за раз; нажмите — сброс до 1"));
      plus.Set("+", null, false, Lang.L("Больше (Shift — на 10)"));
      max.Set(Lang.L("Макс"), null, false, Lang.L("Сколько хватит ресурсов рюкзака и сундуков"));
    }

    static void Step(int sign) {
      int step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;
      Amount = Clamp(Amount + sign * step, Limit);
    }

    // Drives the native multi-craft amount for a chosen amount; otherwise the
    // original value is restored.
    internal static void Prepare(InventoryGui gui) {
      // The native amount is captured once, before this class ever writes it, so Restore can bring
      // it back.
      if (Native < 0) Native = gui.m_multiCraftAmount;
      if (!Multi || Amount <= 1 || !gui.m_selectedRecipe.Recipe || Upgrade(gui))
        { Restore(gui); return; }
      gui.m_multiCraftAmount = Amount;
      gui.m_touchMultiCrafting = true;
      // Records that this class switched touch multicrafting on, so Restore switches it off only
      // in that case.
      forced = true;
    }

    static bool forced;
    static void Restore(InventoryGui gui) {
      if (!gui) return;
      // Restores only when a positive native amount was captured.
      if (Native > 0 && gui.m_multiCraftAmount != Native) gui.m_multiCraftAmount = Native;
      if (forced) { gui.m_touchMultiCrafting = false; forced = false; }
    }
  }

  [HarmonyPatch] static class WorkbenchHooks {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
    static void Usable(CraftingStation __instance, out int __state) {
      // Bit 1 means this prefix cleared the roof flag and bit 2 the fire flag. Only those are put
      // back afterwards.
      __state = 0;
      if (__instance.m_craftRequireRoof && Workbench.NoRoof) { __instance.m_craftRequireRoof = false; __state |= 1; }
      if (__instance.m_craftRequireFire && Workbench.NoFire) { __instance.m_craftRequireFire = false; __state |= 2; }
    }

    /// <summary>
    /// A finalizer runs even when CheckUsable throws, so the station's flags are never left
    /// cleared. The exception is returned unchanged so Harmony still rethrows it.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
    static Exception Checked(CraftingStation __instance, int __state, Exception __exception) {
      if ((__state & 1) != 0) __instance.m_craftRequireRoof = true;
      if ((__state & 2) != 0) __instance.m_craftRequireFire = true;
      return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRepairPressed))]
    static bool RepairButton(InventoryGui __instance) {
      if (!Modules.Active("Workbench")) return true;
      // When the lambda reports the press as handled, the prefix returns false and the game's own
      // repair is skipped. Otherwise the native handler runs.
      return !Modules.Try("Workbench", () => {
        __instance.SetActiveGroup(__instance.m_uiGroups[3], true);
        if (!Workbench.RepairPressed(__instance)) return false;
        __instance.UpdateRepair(); __instance.UpdateCraftingPanel();
        return true;
      }, false);
    }

    // Repair automatically when the local player enters the workbench.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    static void Enter(Humanoid user, bool repeat, bool __result) {
      // Only a successful, non-repeated interaction by the local player triggers the repair, so
      // holding the key does not repeat it.
      if (!__result || repeat || (user as Player) != Player.m_localPlayer
          || !Workbench.RepairOnEnter) return;
      Modules.Run("Workbench", () => Repair.All(InventoryGui.instance, true));
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRecipe))]
    static void Recipe(InventoryGui __instance) { Prepare(__instance); }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
    static void Craft(InventoryGui __instance) { Prepare(__instance); }

    static void Prepare(InventoryGui gui) {
      if (!Modules.Active("Workbench")) return;
      try { Workbench.Prepare(gui); }
      catch (Exception error) { Modules.Fault("Workbench", "Multicraft", error); }
    }
  }

  // ----- separable world profiles -------------------------------------------

  internal sealed class WorldProfileData {
    public long World;
    public int Schema = 1;
    public Dictionary<string, string> Settings = new Dictionary<string, string>();
    public string Drops = "[]", Raids = "[]", Plants = "[]",
      Surfaces = "[]", Skills = "[]";
  }

  internal static class WorldProfileCodec {
    internal static void RequireHost(bool host, long world) {
      // A world id of 0 is treated as no world loaded.
      if (!host || world == 0) throw new InvalidOperationException(Lang.L(
        "Настройки мира может менять только хост в загруженном мире."));
    }

    // Validates size, schema, world id and every setting.
    internal static WorldProfileData Read(string json, long world) {
      // A null text is rejected together with text over 240000 characters.
      if (json == null || json.Length > 240000) throw new ArgumentException(
        Lang.L("Размер правил превышает 240000 символов."));
      var data = JsonConvert.DeserializeObject<WorldProfileData>(json);
      // Only schema 1 is accepted, and the profile must carry the id of the loaded world.
      if (data == null || data.Schema != 1 || data.World != world || data.Settings == null)
        throw new ArgumentException(Lang.L("Неверная версия или идентификатор мира."));
      if (data.Settings.Count > 256) throw new ArgumentException(Lang.L("Слишком много параметров."));
      foreach (var pair in data.Settings) if (pair.Key == null || pair.Key.Length > 150
          || pair.Value == null || pair.Value.Length > 16000)
        throw new ArgumentException(Lang.L("Недопустимый параметр."));
      Migrations.Rewrite(data.Settings, true);
      // Set after migration, so an imported profile always leaves rules locked by the server.
      data.Settings["General.ServerLocksRules"] = "true";
      return data;
    }

    internal static List<T> Rows<T>(string json) {
      // A null string becomes an empty list. The JSON literal null deserializes to null and is
      // rejected below.
      var rows = JsonConvert.DeserializeObject<List<T>>(json ?? "[]");
      if (rows == null) throw new ArgumentException(
        Lang.L("Правила должны быть JSON-массивом."));
      // At most 2048 rows are allowed, and a null row fails the whole import.
      if (rows.Count > 2048 || rows.Exists(x => x == null))
        throw new ArgumentException(Lang.L(
          "Максимум 2048 правил; пустые строки запрещены."));
      return rows;
    }
  }
}
