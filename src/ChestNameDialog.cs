using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified;

static class ChestNames {
  const string NameKey = "VU.ChestName", ColorKey = "VU.ChestColor", StyleKey = "VU.ChestStyle";

  internal static readonly string[] Palette = { "#ffffff", "#ffc85a", "#ff8a5a", "#ff5a5a", "#ff6fd8", "#b28dff",
                                                "#6fa8ff", "#5ad8ff", "#5affb0", "#9fe05a", "#e0d85a", "#c8a070" };
  static readonly Regex Hex = new("^#[0-9A-Fa-f]{6}$");

  // Strip the rich-text tags out of user input, so that a player cannot paint someone else's
  // nameplate or change its size by typing markup themselves.
  internal static string Clean(string text, int limit) {
    if (string.IsNullOrEmpty(text)) return "";
    var s = new System.Text.StringBuilder();
    foreach (var ch in text)
      if (ch != '<' && ch != '>' && !char.IsControl(ch)) s.Append(ch);
    var result = s.ToString().Trim();
    // The text is cut after trimming, so the limit counts only the characters that are kept.
    return result.Length <= limit ? result : result.Substring(0, limit);
  }

  internal static bool ValidColor(string c) => c != null && Hex.IsMatch(c);

  internal static string Styled(string text, string c, int style) {
    if (string.IsNullOrEmpty(text)) return "";
    var result = text;
    // Bold goes inside italic, and both go inside the colour. For "Ore", "#ff5a5a" and style 3 the
    // result is <color=#ff5a5a><i><b>Ore</b></i></color>.
    if ((style & 1) != 0) result = "<b>" + result + "</b>";
    if ((style & 2) != 0) result = "<i>" + result + "</i>";
    // A colour that is not #RRGGBB adds no colour tag.
    return ValidColor(c) ? "<color=" + c + ">" + result + "</color>" : result;
  }

  // The name on a chest as the mod stored it, empty for every ordinary chest.
  internal static string Of(Container c) {
    var zdo = Containers.Zdo(c);
    if (zdo == null) return "";
    var name = zdo.GetString(NameKey, "");
    return name.Length == 0 ? "" : Styled(name, zdo.GetString(ColorKey, ""), zdo.GetInt(StyleKey, 0));
  }

  // Put a chest's own name in place of its label in the hover text, or above the text when
  // the text does not start with the label.
  internal static string Hover(Container c, string text) {
    var name = Of(c);
    if (name.Length == 0) return text;
    var label = Localization.instance.Localize(c.m_name);
    return text.StartsWith(label, System.StringComparison.Ordinal)
      ? name + text.Substring(label.Length)
      : name + "\n" + text;
  }

  internal static void Reset() {
    Close();
    panel?.Destroy();
    panel = null;
    button = null;
  }

  // Only the owner of the chest's data who may also manage the chest may name it.
  static bool May(Container c) {
    var player = Player.m_localPlayer;
    return c && player && Containers.Zdo(c) != null && c.m_nview.IsOwner()
      && ChestAccess.MayManage(c, player.GetPlayerID(), Network.ServerSide);
  }

  internal static bool Editing;
  static Container chest;
  static string name = "", color = "#ffc85a", hex = "#ffc85a";
  static bool bold, italic;
  static InventoryPanel panel;
  static InventoryButton button;

  internal static void Tick() {
    var gui = InventoryGui.instance;
    var open = gui && InventoryGui.IsVisible() ? gui.m_currentContainer : null;
    var usable = open && Containers.Ordinary(open) && !TrashCan.Is(open) && gui.m_container
                 && gui.m_container.gameObject.activeInHierarchy;
    // While the toolbar was used this or the previous frame, the panel is left out.
    var selecting = ChestToolbar.AccessFrame >= Time.frameCount - 1;

    // The dialog is over a particular chest; if that chest is no longer the one open, the
    // dialog has nothing left to do.
    if (Editing && open != chest) Close();

    if (!usable || selecting) {
      panel?.SetVisible(false);
      // The title is kept in sync even while the button panel is hidden.
      if (usable) Title(gui, open);
      return;
    }

    // The panel belongs to one InventoryGui instance and is rebuilt when that instance changes.
    if (panel == null || panel.Gui != gui) {
      panel?.Destroy();
      panel = new InventoryPanel(gui, "chest name", "ChestNames");
      button = panel.Add(gui.m_takeAllButton, Lang.L("Имя"), () => Open(InventoryGui.instance
        ? InventoryGui.instance.m_currentContainer : null));
    }
    panel.SetVisible(true);

    var scale = Mathf.Clamp(Screen.height / 1080f, 0.6f, 2f);
    var bounds = InventoryPanel.Bounds(gui.m_container);
    button.Place(new Rect(bounds.x + 8 * scale, bounds.y + 8 * scale, 78 * scale, 30 * scale));
    button.Set(Lang.L("Имя"), null, Of(open).Length > 0,
                May(open) ? Lang.L("Назвать сундук, выбрать цвет и стиль")
                          : Lang.L("Назвать сундук может тот, кто управляет его режимом"));
    button.Button.interactable = May(open);
    Title(gui, open);
  }

  // Spell the chest's name out in the window's title as well.
  static void Title(InventoryGui gui, Container c) {
    if (!Settings.Get<bool>("ChestNames", "ShowInWindow") || !gui.m_containerName) return;
    var name = Of(c);
    if (name.Length > 0 && gui.m_containerName.text != name) gui.m_containerName.text = name;
  }

  internal static bool Available(Container c) => Modules.Active("ChestNames") && May(c);

  internal static void Open(Container c) {
    if (!May(c)) return;
    var zdo = Containers.Zdo(c);
    chest = c;
    name = zdo.GetString(NameKey, "");
    color = zdo.GetString(ColorKey, "#ffc85a");
    // A stored colour that fails validation falls back to the default swatch.
    if (!ValidColor(color)) color = "#ffc85a";
    hex = color;
    var style = zdo.GetInt(StyleKey, 0);
    bold = (style & 1) != 0;
    italic = (style & 2) != 0;
    Editing = true;
    MenuInput.FreeCursor();
  }

  static void Close() {
    Editing = false;
    chest = null;
    Ui.ClearFocus();
  }

  static void Save(bool clear) {
    // Ownership or access may have changed while the dialog was open, so it is checked again here.
    if (!May(chest)) {
      Util.Message(Lang.L("Сундук нужно открыть заново"));
      Close();
      return;
    }

    var zdo = Containers.Zdo(chest);
    var value = clear ? "" : Clean(name, Settings.Get<int>("ChestNames", "MaxLength"));
    zdo.Set(NameKey, value);
    // An invalid colour is stored as empty, and Styled then leaves the name uncoloured.
    zdo.Set(ColorKey, ValidColor(color) ? color : "");
    // Style bits are 1 for bold and 2 for italic, so 3 means both.
    zdo.Set(StyleKey, (bold ? 1 : 0) | (italic ? 2 : 0));

    var gui = InventoryGui.instance;
    // Title only writes names that are not empty, so a cleared name would otherwise leave the old
    // name in the window.
    if (gui && gui.m_containerName && value.Length == 0)
      gui.m_containerName.text = Localization.instance.Localize(chest.GetInventory().GetName());
    Close();
  }

  // ---- the plates over the chests in the world

  static Vector3 Top(Container c) => c.transform.position + c.transform.up * 1.1f;

  // A nameplate hangs in the air; it should be shown only to a player who could see the chest,
  // not through the hill it stands on.
  static bool Seen(Camera cam, Container c) {
    // The mask is built on first use, and zero means it has not been built yet.
    if (plateMask == 0) plateMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
    // The line runs from the camera to the plate point. A hit on the chest's own collider still
    // counts as seen, so only something else in between hides the plate.
    return !Physics.Linecast(cam.transform.position, Top(c), out var hit, plateMask)
      || hit.collider.GetComponentInParent<Container>() == c;
  }

  static readonly System.Collections.Generic.List<Container> plates = new();
  static int plateMask;
  static float nextPlates;
  static GUIStyle plateStyle;

  // The named ordinary chests within range that the camera can see, at most 24.
  static void Collect(Player p, Camera cam) {
    plates.Clear();
    var range = Settings.Get<float>("ChestNames", "PlateDistance");
    foreach (var c in Containers.Index) {
      if (!c || !Containers.Ordinary(c)) continue;
      var zdo = Containers.Zdo(c);
      if (zdo == null || zdo.GetString(NameKey, "").Length == 0) continue;
      // Comparing squared lengths avoids a square root. For example, a range of 20 is compared
      // against 400.
      if ((c.transform.position - p.transform.position).sqrMagnitude > range * range || !Seen(cam, c)) continue;
      plates.Add(c);
      if (plates.Count >= 24) return;
    }
  }

  static void Plates() {
    // IMGUI calls this once per event, so drawing and collecting happen only on Repaint.
    if (Event.current.type != EventType.Repaint || !Settings.Get<bool>("ChestNames", "ShowPlates")) return;
    var cam = Utils.GetMainCamera();
    var player = Player.m_localPlayer;
    if (!cam || !player || InventoryGui.IsVisible() || Minimap.IsOpen() || Menu.IsVisible() || SettingsUI.IsOpen || Hud.IsUserHidden()) return;

    // Unscaled time keeps the 0.3-second refresh going while the game's time scale is slowed or
    // stopped.
    if (Time.unscaledTime >= nextPlates) {
      nextPlates = Time.unscaledTime + 0.3f;
      Collect(player, cam);
    }
    if (plates.Count == 0) return;

    if (plateStyle == null) plateStyle = new GUIStyle(GUI.skin.box) {
      richText = true, alignment = TextAnchor.MiddleCenter, wordWrap = false,
      padding = new RectOffset(8, 8, 3, 3) };
    // At 1080 pixels high the font is 15. At 2160 it is 30. At 540 the scale is held at 0.7, which
    // gives 10.
    plateStyle.fontSize = Mathf.RoundToInt(15f * Mathf.Clamp(Screen.height / 1080f, 0.7f, 2f));

    foreach (var c in plates) {
      if (!c) continue;
      var name = Of(c);
      if (name.Length == 0) continue;
      var sp = cam.WorldToScreenPoint(Top(c));
      // A z of zero or less means the point is behind the camera.
      if (sp.z <= 0) continue;
      var content = new GUIContent(name);
      var sz = plateStyle.CalcSize(content);
      // GUI y grows downward while screen points grow upward, so y is flipped. The box's bottom
      // edge sits on the point above the chest.
      GUI.Box(new Rect(sp.x - sz.x / 2f, Screen.height - sp.y - sz.y, sz.x, sz.y), content, plateStyle);
    }
  }

  // The editor: name, colour and style of the chest, drawn in the menu skin.
  internal static void Draw() {
    Plates();
    if (!Editing) return;
    // The chest can be destroyed while the dialog is open.
    if (!chest) { Close(); return; }

    var saved = GUI.skin;
    GUI.skin = MenuSkin.Get();
    // The menu skin is put back even if drawing throws.
    try {
      // Scaled with the screen height, centred on the screen.
      float scale = Mathf.Clamp(Screen.height / 1080f, 0.7f, 1.6f);
      Matrix4x4 restore = GUI.matrix;
      GUI.matrix = Matrix4x4.TRS(new Vector3((Screen.width - 440f * scale) / 2f, (Screen.height - 470f * scale) / 2f, 0),
        Quaternion.identity, new Vector3(scale, scale, 1));
      GUI.Box(new Rect(0, 0, 440, 470), "", MenuSkin.Panel);
      GUILayout.BeginArea(new Rect(16, 12, 408, 446));
      GUILayout.Label(Lang.L("Имя сундука"), MenuSkin.Title);
      GUI.SetNextControlName("vu_chest_name");
      // This caps only what is typed. Save cleans the name again.
      name = GUILayout.TextField(name, Settings.Get<int>("ChestNames", "MaxLength"));

      GUILayout.Label(Lang.L("Цвет"), MenuSkin.Heading);
      for (int row = 0; row < 2; row++) {
        GUILayout.BeginHorizontal();
        // Two rows of six read Palette entries 0 to 11.
        for (int i = row * 6; i < row * 6 + 6; i++) {
          var back = GUI.backgroundColor;
          ColorUtility.TryParseHtmlString(Palette[i], out var swatch);
          GUI.backgroundColor = swatch;
          // The ✓ marks the swatch that is set.
          if (GUILayout.Button(color == Palette[i] ? "✓" : "",
                               GUILayout.Width(58), GUILayout.Height(30))) color = hex = Palette[i];
          GUI.backgroundColor = back;
        }
        GUILayout.EndHorizontal();
      }
      GUILayout.BeginHorizontal();
      GUILayout.Label(Lang.L("Свой цвет (#RRGGBB)"), GUILayout.Width(190));
      hex = GUILayout.TextField(hex, 7);
      // The colour is lowercased so that a typed "#FF5A5A" matches its palette entry and gets the
      // ✓.
      if (ValidColor(hex)) color = hex.ToLowerInvariant();
      GUILayout.EndHorizontal();

      GUILayout.BeginHorizontal();
      bold = GUILayout.Toggle(bold, Lang.L(" Жирный"));
      italic = GUILayout.Toggle(italic, Lang.L(" Курсив"));
      GUILayout.EndHorizontal();

      GUILayout.Label(Lang.L("Так будет видно:"), MenuSkin.Hint);
      var preview = new GUIStyle(MenuSkin.Heading) { richText = true };
      GUILayout.Label(Styled(Clean(name, 64).Length > 0 ? Clean(name, 64) : Lang.L("Сундук"), color,
        (bold ? 1 : 0) | (italic ? 2 : 0)), preview, GUILayout.Height(36));

      GUILayout.FlexibleSpace();
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(Lang.L("Сохранить"), MenuSkin.Selected, GUILayout.Height(34))) Save(false);
      if (GUILayout.Button(Lang.L("Убрать имя"), GUILayout.Height(34))) Save(true);
      if (GUILayout.Button(Lang.L("Отмена"), GUILayout.Height(34))) Close();
      GUILayout.EndHorizontal();
      GUILayout.EndArea();
      GUI.matrix = restore;

      // Use() stops the same Escape from also reaching other handlers.
      if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) {
        Close();
        Event.current.Use();
      }
    } finally { GUI.skin = saved; }
  }
}

[HarmonyPatch]
static class ChestNameHooks {
  // Put the player's name of a chest into the hover label.
  [HarmonyPostfix, HarmonyPatch(typeof(Container), nameof(Container.GetHoverText))]
  static void Hover(Container __instance, ref string __result) {
    if (string.IsNullOrEmpty(__result) || !Modules.Active("ChestNames")) return;
    // A failure is reported to Modules, and the unchanged hover text is still shown.
    try {
      __result = ChestNames.Hover(__instance, __result);
    } catch (System.Exception e) { Modules.Fault("ChestNames", "Hover", e); }
  }

  // While the name dialog is open, the inventory does not react to what is typed into it.
  [HarmonyPrefix, HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
  static bool Inventory() => !ChestNames.Editing;
}
