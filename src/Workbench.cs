/*
 * Adds a multi-craft amount panel beside the native craft button, repair modes and optional roof
 * and fire checks to the crafting station screen, all driven by "Workbench" settings. Tick runs
 * each frame: it builds or hides the panel, keeps Amount within one and MaxCraftAmount, and splits
 * the craft button's rectangle between the button and the panel. The hook prefixes on UpdateRecipe
 * and OnCraftPressed copy Amount into the native multi-craft fields, and Restore puts back the
 * value first seen there. Reset drops the panel, the craft button anchor and the forced values
 * together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ValheimUnified {
  internal static class Workbench {
    /// <summary>
    /// Built once per InventoryGui instance; when Tick meets a different instance, it destroys this
    /// panel and builds a new one.
    /// </summary>
    static InventoryPanel panel;
    static InventoryButton minus, count, plus, max;
    static Recipe shownRecipe;
    /// <summary>
    /// Holds the native multi-craft amount seen on the first Prepare call; -1 means nothing has
    /// been stored yet, so Restore leaves the field alone.
    /// </summary>
    static int Native = -1;
    static NativeRectAnchor craftAnchor;
    /// <summary>
    /// Crafting amount chosen in the panel; Tick sets it back to 1 whenever the selected recipe
    /// changes.
    /// </summary>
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
    /// <summary>
    /// Unlike the other settings, this one is read even when the module is off.
    /// </summary>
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

    /// <summary>
    /// A null gui, or one without a craft button, puts back the button's native rectangle and drops
    /// the anchor. Otherwise the anchor is created only once, so its stored bounds stay the native
    /// ones while Tick shrinks the button.
    /// </summary>
    static void Narrow(InventoryGui gui) {
      if (gui == null || !gui.m_craftButton) {
        if (craftAnchor != null) craftAnchor.Restore();
        craftAnchor = null;
        return;
      }

      if (craftAnchor == null) craftAnchor = new NativeRectAnchor(gui.m_craftButton.transform as RectTransform);
    }

    internal static bool RepairPressed(InventoryGui gui) {
      var mode = Mode;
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
      // These modes mend only the first broken item per press. They return false when repair is
      // not paid, which lets the native repair run instead.
      if (mode == RepairMode.OnEnter || mode == RepairMode.Off) {
        if (!Repair.Paid) return false;
        var broken = Repair.Broken(gui, player);
        if (broken.Count > 0) Repair.Fix(gui, broken.Take(1).ToList(), false, () => Repair.One(InventoryGui.instance, broken[0]));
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
      int high = Math.Max(1, Limit), low = 1;
      if (!player.HaveRequirements(recipe, false, 1, 1)) return 1;
      while (low < high) {
        int test = (low + high + 1) / 2;
        if (player.HaveRequirements(recipe, false, 1, test)
            && player.GetInventory().CanAddItem(recipe.m_item.gameObject, recipe.m_amount * test))
          low = test; else high = test - 1;
      }
      return low;
    }

    /// <summary>
    /// The limit is treated as at least 1, and the result always falls between 1 and that limit.
    /// For example, Clamp(0, 5) = 1, Clamp(12, 5) = 5, and Clamp(4, 0) = 1.
    /// </summary>
    internal static int Clamp(int value, int limit) {
      return Math.Max(1, Math.Min(Math.Max(1, limit), value));
    }

    internal static void Tick() {
      Repair.ArmorFactor = Repair.Paid
        ? Settings.Get<float>("Workbench", "ArmorDurability") : 1f;
      Repair.Present();
      var gui = InventoryGui.instance;
      var player = Player.m_localPlayer;
      // The panel is shown only on the craft tab, for a new item that is not an upgrade, while the
      // native craft button is active. Otherwise the panel is hidden and the button gets its full
      // width back.
      if (!Multi || !gui || !InventoryGui.IsVisible() || !player || !gui.InCraftTab()
          || !gui.m_selectedRecipe.Recipe || Upgrade(gui) || !gui.m_craftButton
          || !gui.m_craftButton.gameObject.activeInHierarchy) {
        if (panel != null) panel.SetVisible(false);
        Narrow(null); return;
      }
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
      if (shownRecipe != gui.m_selectedRecipe.Recipe) { shownRecipe = gui.m_selectedRecipe.Recipe; Amount = 1; }
      Amount = Clamp(Amount, Limit);
      panel.SetVisible(true); Narrow(gui);
      // Layout for a button 300 wide and 40 high: gap = max(3, 2.4) = 3; panel width = Clamp(108,
      // 88, 150) = 108; craft button width = 300 - 108 - 3 = 189; row height = 18.5. The −, ×N and
      // + buttons share the top row, and Max fills the bottom row.
      var r = craftAnchor.Bounds;
      float gap = Math.Max(3, r.height * 0.06f);
      float width = Mathf.Clamp(r.width * 0.36f, r.height * 2.2f, r.width * 0.5f);
      craftAnchor.Place(new Rect(r.x, r.y, r.width - width - gap, r.height));
      float panelX = r.xMax - width, half = (r.height - gap) / 2f;
      float button = Math.Min(half * 1.15f, width / 3.6f);
      float mid = width - 2 * button - 2 * gap;
      minus.Place(new Rect(panelX, r.y, button, half));
      count.Place(new Rect(panelX + button + gap, r.y, mid, half));
      plus.Place(new Rect(panelX + button + mid + 2 * gap, r.y, button, half));
      max.Place(new Rect(panelX, r.y + half + gap, width, half));
      minus.Set("−", null, false, Lang.L("Меньше (Shift — на 10)"));
      // The count button is highlighted only when more than one item is queued.
      count.Set("×" + Amount, null, Amount > 1, Lang.L("Сколько создать за раз; нажмите — сброс до 1"));
      plus.Set("+", null, false, Lang.L("Больше (Shift — на 10)"));
      max.Set(Lang.L("Макс"), null, false, Lang.L("Сколько хватит ресурсов рюкзака и сундуков"));
    }

    static void Step(int sign) {
      // Shift makes each press change the amount by 10 instead of 1.
      int step = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? 10 : 1;
      Amount = Clamp(Amount + sign * step, Limit);
    }

    // Drives the native multi-craft amount for a chosen amount; otherwise the
    // original value is restored.
    internal static void Prepare(InventoryGui gui) {
      if (Native < 0) Native = gui.m_multiCraftAmount;
      // Amounts of one, upgrades, and an empty recipe all use the native value.
      if (!Multi || Amount <= 1 || !gui.m_selectedRecipe.Recipe || Upgrade(gui))
        { Restore(gui); return; }
      gui.m_multiCraftAmount = Amount;
      gui.m_touchMultiCrafting = true;
      forced = true;
    }

    /// <summary>
    /// Records that Prepare switched on m_touchMultiCrafting, so Restore clears that flag only when
    /// this class set it.
    /// </summary>
    static bool forced;
    static void Restore(InventoryGui gui) {
      if (!gui) return;
      if (Native > 0 && gui.m_multiCraftAmount != Native) gui.m_multiCraftAmount = Native;
      if (forced) { gui.m_touchMultiCrafting = false; forced = false; }
    }
  }

  [HarmonyPatch] static class WorkbenchHooks {
    [HarmonyPrefix]
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckUsable))]
    static void Usable(CraftingStation __instance, out int __state) {
      __state = 0;
      if (__instance.m_craftRequireRoof && Workbench.NoRoof) { __instance.m_craftRequireRoof = false; __state |= 1; }
      if (__instance.m_craftRequireFire && Workbench.NoFire) { __instance.m_craftRequireFire = false; __state |= 2; }
    }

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
      // When Modules.Try yields true, the native repair is skipped. A false result, including the
      // fallback, lets it run.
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
      // Only a successful, non-repeated interaction by the local player triggers automatic repair.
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

    /// <summary>
    /// These prefixes set the amount before the native method reads it. An error is reported
    /// through Modules.Fault and is not rethrown, so the native craft still goes ahead.
    /// </summary>
    static void Prepare(InventoryGui gui) {
      if (!Modules.Active("Workbench")) return;
      try { Workbench.Prepare(gui); }
      catch (Exception error) { Modules.Fault("Workbench", "Multicraft", error); }
    }
  }
}
