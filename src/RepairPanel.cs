/*
 * Draws a floating price panel beside the pointer, styled like the inventory tooltip and showing
 * materials as copies of the crafting screen's requirement tiles. Show builds the panel on first
 * use or when the InventoryGui changes, fills the title, optional body, tiles and hint, stacks
 * them from the top-left with fixed padding, sizes the frame to fit and clamps it inside the
 * canvas. Tiles are pooled across calls; Hide only deactivates the panel, while Destroy removes it
 * so the next Show rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimUnified
{
    // Tooltip-styled panel with the price as native requirement tiles, so
    // materials get the game's icon and count text without anything re-implemented.
    internal static class RepairPanel
    {
        /// <summary>
        /// root owns every panel object, tiles included, so destroying it removes them all; owner
        /// is the InventoryGui the panel was built for.
        /// </summary>
        private static GameObject root;
        private static RectTransform rect;
        private static InventoryGui owner;
        private static TMP_Text title;
        private static TMP_Text body;
        private static TMP_Text hint;
        private static readonly List<GameObject> tiles = new List<GameObject>();
        /// <summary>
        /// Tile size used for layout; 64×64 until Build measures a real requirement tile.
        /// </summary>
        private static Vector2 tile = new Vector2(64, 64);

        /// <summary>
        /// Clearing the tile list is enough for the pool, since the tiles are children of root.
        /// </summary>
        internal static void Destroy()
        {
            if (root)
            {
                UnityEngine.Object.Destroy(root);
            }
            root = null;
            owner = null;
            tiles.Clear();
        }

        internal static void Hide()
        {
            if (root && root.activeSelf)
            {
                root.SetActive(false);
            }
        }

        /// <summary>
        /// Creates a text under the panel: font size is a multiple of the template's, or of 18
        /// without one; colour comes from the template, or from the given colour without one; no
        /// wrapping and no raycasts.
        /// </summary>
        private static TMP_Text Text(string name, TMP_Text style, float size, Color color)
        {
            TextMeshProUGUI text = UiText.Create(name, rect.transform, style);
            text.fontSize = style ? style.fontSize * size : 18 * size;
            text.color = style ? style.color : color;
            text.raycastTarget = false;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.richText = true;

            // Pivoted at the corner, so the preferred size is the whole request.
            // Left to the stretch layout it got squeezed below its own preferred
            // width and the hint ran past the right border.
            RectTransform r = text.rectTransform;
            r.anchorMax = new Vector2(0, 1);
            r.anchorMin = new Vector2(0, 1);
            r.pivot = new Vector2(0, 1);

            return text;
        }

        /// <summary>
        /// Rebuilds from scratch. Without a parent canvas it returns with root still null, and Show
        /// then draws nothing.
        /// </summary>
        private static void Build(InventoryGui gui)
        {
            Destroy();
            owner = gui;

            Canvas canvas = gui.GetComponentInParent<Canvas>();
            if (!canvas)
            {
                return;
            }

            GameObject template = InventoryTips.Template(gui);
            root = new GameObject("VU repair price",
                typeof(RectTransform), typeof(Image), typeof(CanvasGroup));
            root.layer = canvas.gameObject.layer;
            root.transform.SetParent(canvas.transform, false);
            rect = (RectTransform)root.transform;
            
            // Pivoted at the corner the mouse is at: the corner grows away from
            // the pointer and the panel's own size never feeds back into its position.
            rect.anchorMax = rect.anchorMin = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0, 1);

            // Blocking no raycasts keeps the panel from stealing hover or clicks from the slots
            // beneath it.
            CanvasGroup group = root.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            Image frame = root.GetComponent<Image>();
            frame.raycastTarget = false;
            Image native = template
                ? template.GetComponentsInChildren<Image>(true)
                    .FirstOrDefault(i => i.sprite)
                : null;
            if (native)
            {
                // Same 9-sliced sprite, the same tint as the tooltip above the
                // slot, without any code of our own drawing the frame.
                frame.sprite = native.sprite;
                frame.type = native.type;
                frame.color = native.color;
                frame.material = native.material;
                frame.pixelsPerUnitMultiplier = native.pixelsPerUnitMultiplier;
            }
            else
            {
                // Without a tooltip sprite the frame is plain, mostly opaque black.
                frame.color = new Color(0, 0, 0, 0.85f);
            }

            TMP_Text topic = template
                ? Utils.FindChild(template.transform, "Topic")?.GetComponent<TMP_Text>()
                : null;
            TMP_Text text = template
                ? Utils.FindChild(template.transform, "Text")?.GetComponent<TMP_Text>()
                : null;

            title = Text("title", topic, 1f, new Color(1, 0.8f, 0.3f));
            body = Text("body", text, 1f, Color.white);
            hint = Text("hint", text, 0.8f, new Color(0.7f, 0.68f, 0.62f));
            // Without a template the hint would be 18 × 0.8 = 14.4, so it is set to 14 outright.
            if (!text)
            {
                hint.fontSize = 14f;
            }

            // Measured off the recipe requirement tiles the panel copies.
            GameObject sample = gui.m_recipeRequirementList != null && gui.m_recipeRequirementList.Length > 0
                ? gui.m_recipeRequirementList[0]
                : null;
            if (sample)
            {
                Vector2 size = ((RectTransform)sample.transform).rect.size;
                // A side of 8 or less means the sample has no usable layout yet, so the default
                // size stays.
                if (size.x > 8 && size.y > 8)
                {
                    tile = size;
                }
            }

            // Built hidden; Show activates it after layout.
            root.SetActive(false);
        }

        /// <summary>
        /// Returns pooled tile i, cloning the first recipe requirement element until the pool is
        /// long enough. Show calls it only when that list is non-empty.
        /// </summary>
        private static GameObject Tile(int i)
        {
            while (tiles.Count <= i)
            {
                GameObject element = UnityEngine.Object.Instantiate(
                    owner.m_recipeRequirementList[0], root.transform, false);
                element.name = "VU repair tile";

                // The panel follows the mouse; its tiles must not catch it.
                foreach (Graphic graphic in element.GetComponentsInChildren<Graphic>(true))
                {
                    graphic.raycastTarget = false;
                }

                RectTransform r = (RectTransform)element.transform;
                r.anchorMax = r.anchorMin = new Vector2(0, 1);
                r.pivot = new Vector2(0, 1);
                r.sizeDelta = tile;

                tiles.Add(element);
            }

            return tiles[i];
        }

        internal static void Show(InventoryGui gui, string heading, string text,
            List<Repair.Part> parts, string footer, Vector2 pointer)
        {
            if (!root || owner != gui)
            {
                Build(gui);
            }

            if (!root)
            {
                return;
            }

            // Hides the game's own tooltip so the two do not overlap.
            UITooltip.HideTooltip();

            Player p = Player.m_localPlayer;
            title.text = heading;
            body.text = text ?? "";
            hint.text = footer ?? "";
            bool any = body.text.Length > 0;
            body.gameObject.SetActive(any);

            // No tiles when there is no price or no requirement element to clone. Tiles sit 8
            // apart, so three 64-wide tiles need 3 × 64 + 2 × 8 = 208.
            int needed = parts != null && gui.m_recipeRequirementList.Length > 0 ? parts.Count : 0;
            float tilesWidth = needed * tile.x + Math.Max(0, needed - 1) * 8;
            Vector2 first = title.GetPreferredValues(heading);
            Vector2 message = any ? body.GetPreferredValues(body.text) : Vector2.zero;
            Vector2 line = hint.GetPreferredValues(hint.text);
            // Width is the widest row plus 14 of padding on each side. top runs downward from -14
            // and ends as minus the height: title 20, body 40, tiles 64 and hint 16 high give -42,
            // -90, -162, then -192, so the panel is 192 tall.
            float width = Mathf.Max(first.x, message.x, line.x, tilesWidth) + 28f;
            float top = -14;

            title.rectTransform.anchoredPosition = new Vector2(14, top);
            title.rectTransform.sizeDelta = first;
            top -= first.y + 8;

            if (any)
            {
                body.rectTransform.anchoredPosition = new Vector2(14, top);
                body.rectTransform.sizeDelta = message;
                top -= message.y + 8;
            }

            // Runs over the larger of pool and need: tiles past the need are deactivated, the rest
            // are placed in a row and filled by the game's requirement setup against the local
            // player.
            for (int i = 0; i < tiles.Count || i < needed; i++)
            {
                GameObject element = i < needed ? Tile(i) : tiles[i];
                bool active = i < needed;
                if (element.activeSelf != active)
                {
                    element.SetActive(active);
                }

                if (active)
                {
                    ((RectTransform)element.transform).anchoredPosition = new Vector2(14 + i * (tile.x + 8), top);
                    InventoryGui.SetupRequirement(element.transform,
                        new Piece.Requirement
                        {
                            m_resItem = parts[i].Item,
                            m_amount = parts[i].Amount,
                            m_amountPerLevel = 0
                        }, p, true, 1, 1);
                }
            }

            if (needed > 0)
            {
                top -= tile.y + 8;
            }

            hint.rectTransform.anchoredPosition = new Vector2(14, top);
            hint.rectTransform.sizeDelta = line;
            top -= line.y + 14;

            rect.sizeDelta = new Vector2(width, -top);

            Canvas canvas = gui.GetComponentInParent<Canvas>();
            RectTransform target = (RectTransform)canvas.transform;
            Camera camera = canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null
                : canvas.worldCamera;
            // The clamp bounds of half the canvas size treat the converted point and the centred
            // anchor as sharing the canvas centre. The panel sits 24 right of and 24 below the
            // pointer, kept 4 units inside the edges; the lower y bound adds the height because
            // the pivot is the top-left corner.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                target, pointer, camera, out Vector2 point);
            Vector2 size = target.rect.size / 2f;
            float x = Mathf.Clamp(point.x + 24f, -size.x + 4f, size.x - width - 4f);
            float y = Mathf.Clamp(point.y - 24f, -size.y + -top + 4f, size.y - 4f);

            rect.anchoredPosition = new Vector2(x, y);

            if (!root.activeSelf)
            {
                root.SetActive(true);
            }

            // As the last sibling it draws above everything else on the canvas.
            root.transform.SetAsLastSibling();
        }
    }
}
