/*
 * Adds a trash plaque to the inventory, copied from the weight panel and placed above it. Tick
 * builds it, shows or hides it and refreshes its label and tooltip every frame. Click deletes the
 * dragged item. The armed time links the two: with confirmation on, a first click only arms a
 * three-second window, and the deletion happens on a click inside it.
 */
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
    // A trash slot in the inventory: a plaque cloned from the weight panel.
    // Clicking it deletes the dragged item, after a confirming second click
    // unless Shift is held. Its tooltip uses a copy of the inventory's
    // tooltip template.
    internal static class TrashSlot
    {
        private static GameObject plaque;
        private static InventoryGui owner;
        private static TMP_Text label;
        private static Button button;
        private static UITooltip tip;
        private static Sprite bin;
        /// <summary>
        /// Unscaled time until which a click deletes without asking again.
        /// </summary>
        private static float armed;
        /// <summary>
        /// The last text written to the label, which avoids rewriting it every frame.
        /// </summary>
        private static string shown;

        internal static void Reset()
        {
            if (plaque) Object.Destroy(plaque);
            plaque = null;
            owner = null;
            label = null;
            button = null;
            tip = null;
            armed = 0f;
            shown = null;
        }

        // The weight panel serves as the model, if it has a plausible size.
        private static RectTransform Source(InventoryGui gui)
        {
            var panel = gui.m_weight ? gui.m_weight.transform.parent as RectTransform : null;
            if (!panel || !panel.GetComponent<Image>()) return null;
            var size = panel.rect.size;
            // A panel that is missing, lacks an Image or measures 260 or more on either side
            // yields null, and no plaque is built.
            return size.x > 0 && size.x < 260 && size.y > 0 && size.y < 260 ? panel : null;
        }

        private static void Build(InventoryGui gui)
        {
            // Reset first destroys any plaque built for an earlier inventory window.
            Reset();
            owner = gui;
            var source = Source(gui);
            if (!source) return;
            plaque = Object.Instantiate(source.gameObject, source.parent, false);
            plaque.name = "VU trash plaque";
            // Placed right above the weight panel.
            var plate = (RectTransform)plaque.transform;
            plate.anchoredPosition = source.anchoredPosition + new Vector2(0f, source.rect.height + 10f);
            // The label is set by this class, so the copied Localize components go.
            label = plaque.GetComponentsInChildren<TMP_Text>(true)
                .FirstOrDefault();
            // DestroyImmediate removes the Localize components at once, so they cannot overwrite
            // the label set in Tick.
            foreach (var localize in plaque.GetComponentsInChildren<Localize>(true))
                Object.DestroyImmediate(localize);
            // The weight icon is replaced by the bin.
            var icon = plaque.GetComponentsInChildren<Image>(true)
                .FirstOrDefault(i => i.gameObject != plaque && i.sprite);
            if (icon)
            {
                icon.sprite = Bin();
                icon.preserveAspect = true;
            }
            // The plaque's own background becomes the click target.
            var area = plaque.GetComponent<Image>();
            area.raycastTarget = true;
            button = plaque.GetComponent<Button>() ?? plaque.AddComponent<Button>();
            button.targetGraphic = area;
            button.transition = Selectable.Transition.ColorTint;
            var colors = ColorBlock.defaultColorBlock;
            colors.highlightedColor = new Color(1f, 0.86f, 0.6f);
            colors.pressedColor = new Color(1f, 0.7f, 0.4f);
            colors.disabledColor = new Color(0.62f, 0.62f, 0.62f, 0.85f);
            button.colors = colors;
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.RemoveAllListeners();
            // The click runs through Modules.Run under Building.
            button.onClick.AddListener(() => Modules.Run("Building", Click));
            // A tooltip without a prefab would fail on hover.
            tip = plaque.GetComponent<UITooltip>() ?? plaque.AddComponent<UITooltip>();
            if (!tip.m_tooltipPrefab) tip.m_tooltipPrefab = InventoryTips.Template(gui);
            shown = null;
        }

        // Bin icon drawn pixel by pixel, no assets needed.
        private static Sprite Bin()
        {
            // The sprite is built once and reused by later plaques.
            if (bin) return bin;
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.filterMode = FilterMode.Bilinear;
            var transparent = new Color(0, 0, 0, 0);
            var ink = new Color(0.86f, 0.8f, 0.68f, 1f);
            var px = new Color[1024];
            // Dots outside the 32 × 32 grid are ignored; rows start at the bottom, so y 24 to 28
            // lies near the top.
            void Dot(int x, int y) { if (x >= 0 && y >= 0 && x < 32 && y < 32) px[y * 32 + x] = ink; }
            for (var i = 0; i < px.Length; i++) px[i] = transparent;
            // the lid and its handle
            for (var x = 5; x <= 26; x++) { Dot(x, 24); Dot(x, 25); }
            for (var x = 12; x <= 19; x++) { Dot(x, 27); Dot(x, 28); }
            Dot(12, 26);
            Dot(19, 26);
            // the tapered walls, the bottom and the ribs
            for (var y = 3; y <= 22; y++)
            {
                // Integer division narrows the walls in steps: y 22 to 16 gives 0, 15 to 9 gives 1
                // and 8 to 3 gives 2.
                var taper = (22 - y) / 7;
                for (var w = 0; w < 2; w++)
                {
                    Dot(7 + taper + w, y);
                    Dot(24 - taper - w, y);
                }
            }
            for (var x = 9; x <= 22; x++) { Dot(x, 3); Dot(x, 4); }
            // Ribs at x 12, 15 to 16 and 19.
            for (var y = 6; y <= 20; y++) { Dot(12, y); Dot(15, y); Dot(16, y); Dot(19, y); }
            tex.SetPixels(px);
            tex.Apply();
            bin = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return bin;
        }

        internal static void Tick()
        {
            var gui = InventoryGui.instance;
            var show = Settings.Get<bool>("Building", "TrashSlot")
                && gui && InventoryGui.IsVisible() && !ChestNames.Editing;
            if (!show)
            {
                if (plaque && plaque.activeSelf) plaque.SetActive(false);
                return;
            }
            // A new InventoryGui instance needs a new plaque.
            if (!plaque || owner != gui) Build(gui);
            if (!plaque) return;
            if (!plaque.activeSelf) plaque.SetActive(true);
            var armedNow = gui.m_dragItem != null && Time.unscaledTime < armed;
            // The plaque can only be clicked while an item is being dragged, and the armed state
            // shows only then.
            button.interactable = gui.m_dragItem != null;
            // The label is rewritten only when it changes.
            var mark = armedNow ? Lang.L("<color=#ff6a5a>Точно?</color>") : Lang.L("Урна");
            if (label && mark != shown) { shown = mark; label.text = mark; }
            if (tip)
            {
                tip.m_topic = Lang.L("Урна");
                tip.m_text = gui.m_dragItem == null
                    ? Lang.L("Возьмите предмет из ячейки и нажмите на урну, чтобы удалить его")
                    : armedNow
                        ? Lang.L("Нажмите ещё раз — предмет удалится")
                        : Lang.L("Нажмите, чтобы удалить взятый предмет. Shift — сразу");
            }
        }

        private static void Click()
        {
            var gui = InventoryGui.instance;
            var player = Player.m_localPlayer;
            if (!gui || !player || gui.m_dragItem == null || gui.m_dragInventory == null) return;
            var instant = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Example: a click at 10 s arms the window until 13 s, a click at 12 s deletes, and a
            // click at 14 s arms it again.
            if (Settings.Get<bool>("Building", "TrashConfirm") && !instant
                && Time.unscaledTime >= armed)
            {
                armed = Time.unscaledTime + 3.0f;
                return;
            }
            armed = 0f;
            var item = gui.m_dragItem;
            var source = gui.m_dragInventory;
            // The dragged amount is clamped to the stack and raised to at least 1: amount 0 of a
            // stack of 5 removes 1, and amount 8 removes 5.
            var amount = Mathf.Max(1, Mathf.Min(gui.m_dragAmount, item.m_stack));
            // An equipped item from the player's own inventory is unequipped before it is removed.
            if (source == player.GetInventory() && player.IsItemEquiped(item))
                player.UnequipItem(item);
            source.RemoveItem(item, amount);
            // The drag is cleared so no removed item stays on the cursor.
            gui.SetupDragItem(null, null, 1);
            player.Message(MessageHud.MessageType.TopLeft,
                Lang.L("Удалено: ") + Lang.Game(item.m_shared.m_name) + (amount > 1 ? " ×" + amount : ""));
        }
    }
}
