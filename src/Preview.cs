/*
 * Shows a preview of a hovered container's contents under the hover prompt, as long as input is
 * allowed, the player has access and Network.Ward passes. The Classic view is painted directly
 * with IMGUI on every event. The other views are built once as a screen-space uGUI canvas and then
 * only repositioned while a fingerprint of the chest, the settings and the items stays the same.
 * Reset destroys that canvas, and Draw rebuilds it whenever the fingerprint changes. Both paths
 * place their box through PreviewRect, which shrinks it to fit the screen.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified {
    internal static class Preview {
        private static GameObject canvas, root;
        private static long fingerprint;
        private static bool built;

        /// <summary>
        /// Folds the chest's instance id, the view settings, the grid size and each item's name
        /// hash, stack, quality and slot into one number, using multiply-by-397 mixing that wraps
        /// on overflow. Item order matters, so the same items in another order give a different
        /// key. The slot is packed as x*64+y, so slot (2,1) adds 129.
        /// </summary>
        internal static long Fingerprint(int chest, int view, float scale, int max, int width, int height,
                System.Collections.Generic.List<ItemDrop.ItemData> items) {
            long h = chest;
            h = h * 397 + view;
            h = h * 397 + scale.GetHashCode();
            h = h * 397 + max;
            h = h * 397 + width;
            h = h * 397 + height;
            foreach (ItemDrop.ItemData it in items) {
                h = h * 397 + (it.m_shared?.m_name?.GetHashCode() ?? 0);
                h = h * 397 + it.m_stack;
                h = h * 397 + it.m_quality;
                h = h * 397 + it.m_gridPos.x * 64 + it.m_gridPos.y;
            }
            return h;
        }

        /// <summary>
        /// Clears the cached state so the next uGUI Draw builds from scratch. The zeroed
        /// fingerprint, together with built being false, makes the cache check in Draw fail.
        /// </summary>
        internal static void Reset() {
            if (canvas) UnityEngine.Object.Destroy(canvas);
            root = canvas = null;
            fingerprint = 0;
            built = false;
        }

        /// <summary>
        /// Anchors and pivots the new node at the parent's top-left corner. Positions are therefore
        /// offsets from that corner, and a negative y moves the node down.
        /// </summary>
        private static GameObject Node(string name, Transform parent, Vector2 position, Vector2 size) {
            GameObject g = new GameObject(name, typeof(RectTransform));
            g.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)g.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            return g;
        }

        private static void Text(string value, Transform parent, Vector2 position, Vector2 size, int fontSize = 20) {
            // Passes the HUD stamina text to UiText.Create when a Hud exists, and null otherwise.
            TextMeshProUGUI label = UiText.Create("label", parent, Hud.instance ? Hud.instance.m_staminaText : null);
            RectTransform rt = label.rectTransform;
            rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;
            label.fontSize = fontSize;
            label.color = new Color(0.95f, 0.86f, 0.65f);
            label.richText = true;
            // Labels and icons turn off raycasting so the overlay never catches pointer input.
            label.raycastTarget = false;
            label.text = value;
        }

        private static void Icon(Sprite sprite, Transform parent, Vector2 position, Vector2 size) {
            // Items without an icon simply get no image; their text is still drawn.
            if (!sprite) return;
            Image image = Node("item", parent, position, size).AddComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
        }

        internal static void Draw() {
            // Hides any existing canvas rather than destroying it, so the cached build can come
            // back on a later frame.
            if (!Util.InputAllowed()) {
                if (canvas) canvas.SetActive(false);
                return;
            }
            Player player = Player.m_localPlayer;
            GameObject hover = player.GetHoverObject();
            Container container = hover ? hover.GetComponentInParent<Container>() : null;
            if (!container || !container.CheckAccess(player.GetPlayerID()) || !Network.Ward(container.transform.position, player.GetPlayerID())) {
                if (canvas) canvas.SetActive(false);
                return;
            }
            Inventory inv = container.GetInventory();
            // If there is no inventory, this returns without hiding the canvas.
            if (inv == null) return;
            ChestView view = Settings.Get<ChestView>("ChestPreview", "View");
            int max = Settings.Get<int>("ChestPreview", "MaxLines");
            float scale = Settings.Get<float>("ChestPreview", "Scale");
            // IMGUI calls this several times per frame. The uGUI views build only on the Layout
            // event so they are not built twice, but the Classic view must run on every event for
            // GUILayout to lay out and paint.
            if (view != ChestView.Classic && Event.current.type != EventType.Layout) return;
            var groups = view == ChestView.Classic ? inv.GetAllItems().GroupBy(i => i.m_shared.m_name).ToArray() : null;
            if (view == ChestView.Classic) {
                if (canvas) canvas.SetActive(false);
                // Items are grouped by shared name and their stacks summed. Only the first max
                // groups are listed, and the Classic view shows no overflow line.
                string[] lines = groups.Take(max).Select(g => Lang.Game(g.Key) + " × " + g.Sum(i => i.m_stack)).ToArray();
                // Uses a 48-unit header plus 20 units per line: three lines give 108 units, in a
                // 320-unit-wide box.
                float boxHeight = 48 + lines.Length * 20;
                Rect rect = BelowPrompt(320 * scale, boxHeight * scale);
                Matrix4x4 old = GUI.matrix;
                float gs = rect.width / 320;
                // Draws in the fixed 320-wide layout space and scales it by gs, so any shrinking
                // done by PreviewRect applies to the whole box. The finally block restores
                // GUI.matrix so other IMGUI code is not left scaled.
                GUI.matrix = old * Matrix4x4.TRS(new Vector3(rect.x, rect.y, 0), Quaternion.identity, new Vector3(gs, gs, 1));
                try {
                    GUI.Box(new Rect(0, 0, 320, boxHeight), "");
                    GUILayout.BeginArea(new Rect(10, 8, 300, boxHeight - 16));
                    GUILayout.Label(Localization.instance.Localize(container.m_name));
                    foreach (string line in lines) GUILayout.Label(line);
                    GUILayout.EndArea();
                } finally {
                    GUI.matrix = old;
                }
                return;
            }
            long key = Fingerprint(container.GetInstanceID(), (int)view, scale, max, inv.GetWidth(), inv.GetHeight(), inv.GetAllItems());
            // When nothing in the key has changed, the existing canvas is only shown and
            // re-placed, which avoids rebuilding it on every Layout event.
            if (canvas && built && key == fingerprint) {
                canvas.SetActive(true);
                PositionPreview(scale);
                return;
            }
            // Sets the new key and the built flag only after Reset, because Reset clears them.
            Reset();
            fingerprint = key;
            built = true;
            groups = inv.GetAllItems().GroupBy(i => i.m_shared.m_name).ToArray();
            canvas = new GameObject("VU Chest Preview", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            Canvas cv = canvas.GetComponent<Canvas>();
            cv.renderMode = RenderMode.ScreenSpaceOverlay;
            cv.sortingOrder = 110;
            CanvasScaler scaler = canvas.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // With matchWidthOrHeight set to 1, the canvas scales by screen height against the
            // 1080 reference.
            scaler.matchWidthOrHeight = 1;
            int rows = view == ChestView.ChestGrid ? inv.GetHeight() : Math.Min(max, groups.Length);
            float width = view == ChestView.ChestGrid ? Math.Max(240, inv.GetWidth() * 48 + 24) : 380;
            int step = view == ChestView.ChestGrid ? 48 : view == ChestView.TextIcons ? 34 : 27;
            // For example, ValheimText with 10 groups and max 8 gives 8 rows × 27 + 60 + 25 for
            // the overflow line, which is 301. ChestGrid always uses one row per inventory row and
            // never adds the overflow line.
            float height = 60 + rows * step + (groups.Length > max && view != ChestView.ChestGrid ? 25 : 0);
            // The centre anchor and zero position set here are temporary; PositionPreview
            // re-anchors the root at the end of the build.
            root = Node("contents", canvas.transform, Vector2.zero, new Vector2(width, height));
            ((RectTransform)root.transform).anchorMax = ((RectTransform)root.transform).anchorMin = new Vector2(0.5f, 0.5f);
            ((RectTransform)root.transform).pivot = new Vector2(0, 1);
            ((RectTransform)root.transform).anchoredPosition = Vector2.zero;
            Image background = root.AddComponent<Image>();
            background.color = new Color(0.07f, 0.06f, 0.04f, 0.95f);
            background.raycastTarget = false;
            Text(Localization.instance.Localize(container.m_name), root.transform, new Vector2(12, -10), new Vector2(width - 24, 35), 24);
            if (view == ChestView.ChestGrid) {
                for (int y = 0; y < inv.GetHeight(); y++) {
                    for (int x = 0; x < inv.GetWidth(); x++) {
                        GameObject slot = Node("slot", root.transform, new Vector2(12 + x * 48, -52 - y * 48), new Vector2(44, 44));
                        Image image = slot.AddComponent<Image>();
                        image.color = new Color(0.24f, 0.2f, 0.12f, 0.8f);
                        image.raycastTarget = false;
                        // Looks up the item for each slot by grid position, so empty slots keep
                        // only the background square.
                        ItemDrop.ItemData item = inv.GetAllItems().FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
                        if (item != null) {
                            Icon(item.GetIcon(), slot.transform, new Vector2(2, -2), new Vector2(40, 40));
                            Text("<color=#FFCC55>" + item.m_stack + "</color>", slot.transform, new Vector2(2, -24), new Vector2(42, 20), 16);
                        }
                    }
                }
            } else {
                int line = 0;
                foreach (var group in groups.Take(max)) {
                    bool icons = view == ChestView.TextIcons;
                    float rowHeight = icons ? 34 : 27;
                    if (icons) Icon(group.First().GetIcon(), root.transform, new Vector2(12, -52 - line * rowHeight), new Vector2(28, 28));
                    string quantity = " <color=#FFCC55>× " + group.Sum(i => i.m_stack) + "</color>";
                    Text(Lang.Game(group.Key) + quantity, root.transform, new Vector2(icons ? 49 : 12, -52 - line * rowHeight), new Vector2(width - (icons ? 60 : 24), rowHeight), 20);
                    line++;
                }
                // Rows for this line follow the same step as the item rows, matching the 25 units
                // added to height when groups exceed max.
                if (groups.Length > max) Text(Lang.L("Ещё видов: ") + (groups.Length - max), root.transform, new Vector2(12, -52 - line * (view == ChestView.TextIcons ? 34 : 27)), new Vector2(width - 24, 25), 18);
            }
            PositionPreview(scale);
        }
        /// <summary>
        /// Puts the box 8 pixels below the prompt's bottom edge. It shrinks the box uniformly,
        /// never enlarging it, until it fits the screen with 8-pixel margins, then clamps x inside
        /// those margins. For example, on a 1920×1080 screen with prompt yMax 600 and a 400×600
        /// box, top is 608 and fit is 464/600≈0.773, giving about 309×464.
        /// </summary>
        internal static Rect PreviewRect(Rect prompt, float width, float height, float screenWidth, float screenHeight) {
            float top = prompt.yMax + 8, fit = Math.Min(1f, Math.Min(Math.Max(1f, screenWidth - 16) / Math.Max(1f, width), Math.Max(1f, screenHeight - top - 8) / Math.Max(1f, height)));
            width *= fit;
            height *= fit;
            return new Rect(Mathf.Clamp(prompt.x, 8f, Math.Max(8, screenWidth - width - 8)), top, width, height);
        }

        /// <summary>
        /// Returns the prompt's area in GUI coordinates, with y measured from the top. Without a
        /// HUD prompt it falls back to a zero-width rect just below the screen centre.
        /// </summary>
        private static Rect PromptBounds() {
            TextMeshProUGUI prompt = Hud.instance ? Hud.instance.m_hoverName : null;
            if (!prompt) return new Rect(Screen.width / 2f, Screen.height / 2f + 35, 0, 20);
            var bounds = prompt.textBounds;
            Vector3 lower = prompt.transform.TransformPoint(bounds.min), upper = prompt.transform.TransformPoint(bounds.max);
            Canvas canvas = prompt.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the world-to-screen conversion, while other
            // render modes use the canvas's world camera.
            Camera camera = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            Vector2 min = RectTransformUtility.WorldToScreenPoint(camera, lower), max = RectTransformUtility.WorldToScreenPoint(camera, upper);
            // The screen y axis points up, so the top edge is flipped with Screen.height - max.y.
            if (bounds.size.y > 0) return new Rect(min.x, Screen.height - max.y, max.x - min.x, max.y - min.y);
            // When the text bounds are empty, this uses InventoryPanel.Bounds of the prompt's rect
            // instead, with the height capped at the text's preferred height.
            Rect area = InventoryPanel.Bounds(prompt.rectTransform);
            return new Rect(area.x, area.y, area.width, Math.Min(area.height, prompt.preferredHeight));
        }

        private static Rect BelowPrompt(float width, float height) => PreviewRect(PromptBounds(), width, height, Screen.width, Screen.height);

        private static void PositionPreview(float scale) {
            if (!root || !canvas) return;
            Canvas canvasComponent = canvas.GetComponent<Canvas>();
            RectTransform rect = (RectTransform)root.transform;
            float factor = canvasComponent.scaleFactor;
            // Works in screen pixels: canvas units times scaleFactor times the user scale give the
            // desired size before PreviewRect fits it.
            Rect target = BelowPrompt(rect.rect.width * factor * scale, rect.rect.height * factor * scale);
            // The resulting localScale equals scale times any fit shrink; the Math.Max guards
            // against dividing by zero on an empty rect.
            rect.localScale = Vector3.one * (target.width / Math.Max(1, rect.rect.width * factor));
            RectTransform parent = canvas.transform as RectTransform;
            Vector2 local;
            // Converts the GUI top-left corner into a bottom-up screen point. The camera is null
            // because the canvas is a screen-space overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, new Vector2(target.x, Screen.height - target.y), null, out local);
            // The local point is measured from the parent's pivot, so anchoring there makes
            // anchoredPosition equal that point. Because the root's pivot is top-left, this places
            // the box's top-left corner at the target.
            rect.anchorMin = rect.anchorMax = parent.pivot;
            rect.anchoredPosition = local;
        }
    }
    /// <summary>
    /// Classic is drawn with IMGUI. The other three values select the uGUI layouts: name lines, a
    /// slot grid, or name lines with icons.
    /// </summary>
    internal enum ChestView { Classic, ValheimText, ChestGrid, TextIcons }
}
