/*
 * Builds one IMGUI skin on first request and reuses it. Get copies the current GUI.skin, restyles
 * its label, button, text field, box and toggle, and fills the static styles for the window's
 * panel, titles, tabs and icon cells. Every background is a small bordered texture from Frame, and
 * each one is recorded so that Reset can destroy it along with the skin. The static styles stay
 * null until Get has run, and after Reset they are only replaced by the next Get.
 */
using BepInEx.Configuration;
using System.Collections.Generic;
using System;
using UnityEngine;

namespace ValheimUnified
{
    static class MenuSkin
    {
        static readonly List<Texture2D> textures = new List<Texture2D>();
        static readonly Color Gold = new Color(0.86f, 0.68f, 0.32f), Ink = new Color(0.91f, 0.88f, 0.82f);

        static Texture2D Frame(Color fill, Color edge)
        {
            // Gives a 4x4 texture with a one-pixel outer ring in edge and a 2x2 centre in fill;
            // for example i=5 is column 1, row 1, so fill, and i=7 is column 3, so edge.
            Texture2D t = new Texture2D(4, 4, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave, filterMode = FilterMode.Point };
            Color[] px = new Color[16];
            for (int i = 0; i < 16; i++) px[i] = (i % 4 == 0 || i % 4 == 3 || i / 4 == 0 || i / 4 == 3) ? edge : fill;
            t.SetPixels(px);
            // Frees the CPU-side copy of the pixels, so the texture can no longer be read back.
            t.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // Recorded so Reset can destroy it; otherwise every rebuild would leave these textures
            // behind.
            textures.Add(t);
            return t;
        }

        static void ColorText(GUIStyle s, Color c)
        {
            // Sets all eight states so text keeps one colour when hovered, pressed, focused or
            // toggled on.
            foreach (var st in new[] { s.normal, s.hover, s.active, s.focused, s.onNormal, s.onHover, s.onActive, s.onFocused })
                st.textColor = c;
        }

        static GUIStyle Text(GUIStyle basis, int size, Color color)
        {
            // With rich text off, tags in setting text are drawn literally.
            GUIStyle s = new GUIStyle(basis) { fontSize = size, wordWrap = true, richText = false };
            ColorText(s, color);
            return s;
        }

        /// <summary>
        /// A one-pixel border matches Frame's one-pixel ring, so only the centre stretches and the
        /// edge stays thin at any size.
        /// </summary>
        static GUIStyle Box(GUIStyle basis, Color fill, Color edge) =>
            new GUIStyle(basis) { border = new RectOffset(1, 1, 1, 1), normal = { background = Frame(fill, edge) } };

        internal static GUIStyle Panel, Title, Heading, Hint, Selected, Cell, CellOn, CellText, Check, CheckOn;
        static GUISkin skin;

        internal static GUISkin Get()
        {
            // Unity's bool check is false for a destroyed skin, so after Reset the skin is built
            // again.
            if (skin) return skin;
            skin = UnityEngine.Object.Instantiate(GUI.skin);           // keep the font, put our style on top of it
            skin.hideFlags = HideFlags.HideAndDontSave;

            skin.label = Text(skin.label, 14, Ink);
            skin.label.padding = new RectOffset(3, 3, 4, 4);

            skin.button = Box(Text(skin.button, 13, Ink), new Color(0.17f, 0.18f, 0.21f), new Color(0.30f, 0.31f, 0.35f));
            skin.button.fixedHeight = 32;
            skin.button.margin = new RectOffset(2, 2, 2, 2);
            skin.button.padding = new RectOffset(8, 8, 4, 4);
            skin.button.hover.background = Frame(new Color(0.23f, 0.24f, 0.28f), Gold);
            skin.button.active.background = Frame(new Color(0.33f, 0.26f, 0.13f), Gold);
            // Copied after the button is fully styled, so the tab keeps its height, margins and
            // padding.
            Selected = new GUIStyle(skin.button);                      // active tab
            Selected.normal.background = Selected.hover.background = Frame(new Color(0.33f, 0.26f, 0.13f), Gold);
            ColorText(Selected, new Color(0.97f, 0.84f, 0.52f));

            // editing field – slightly sunken, with a gold edge on focus
            skin.textField = Box(Text(skin.textField, 14, Ink), new Color(0.04f, 0.045f, 0.05f), new Color(0.30f, 0.31f, 0.35f));
            skin.textField.fixedHeight = 30;
            skin.textField.padding = new RectOffset(6, 6, 4, 4);
            skin.textField.focused.background = Frame(new Color(0.04f, 0.045f, 0.05f), Gold);

            skin.box = Box(Text(skin.box, 14, Ink), new Color(0.10f, 0.105f, 0.12f, 0.92f), new Color(0.25f, 0.25f, 0.28f));
            skin.box.padding = new RectOffset(10, 10, 8, 8);
            skin.box.margin = new RectOffset(2, 2, 6, 6);
            skin.toggle = Text(skin.toggle, 14, Ink);

            Panel = Box(new GUIStyle(), new Color(0.07f, 0.075f, 0.085f, 0.97f), new Color(0.52f, 0.42f, 0.24f));   // window frame
            Title = Text(skin.label, 21, Gold);
            Title.fontStyle = FontStyle.Bold;
            Heading = Text(skin.label, 16, Gold);
            Heading.fontStyle = FontStyle.Bold;
            Hint = Text(skin.label, 12, new Color(0.65f, 0.62f, 0.57f));

            // group icons: a dark square, gold edge when pressed
            Cell = Box(new GUIStyle(), new Color(0.11f, 0.115f, 0.13f, 0.96f), new Color(0.24f, 0.25f, 0.28f));
            Cell.hover.background = Frame(new Color(0.18f, 0.17f, 0.15f), Gold);
            // Box replaces only the normal background, so CellOn keeps Cell's hover frame.
            CellOn = Box(Cell, new Color(0.30f, 0.24f, 0.12f), Gold);
            CellText = Text(skin.label, 11, Ink);                      // the group's name under the icon
            CellText.alignment = TextAnchor.MiddleCenter;
            CellText.clipping = TextClipping.Clip;
            Check = new GUIStyle(Cell) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
            CheckOn = new GUIStyle(CellOn) { alignment = TextAnchor.MiddleCenter, fontSize = 17 };
            ColorText(CheckOn, Gold);
            return skin;
        }

        /// <summary>
        /// Call Get again before drawing, because the static styles still refer to the destroyed
        /// textures until it replaces them.
        /// </summary>
        internal static void Reset()
        {
            if (skin) UnityEngine.Object.Destroy(skin);
            skin = null;
            foreach (Texture2D t in textures) if (t) UnityEngine.Object.Destroy(t);
            textures.Clear();
        }
    }
}
