// Stand-in for TextMesh Pro (TMPro), written from this plug-in's calls; not the real package.
// Texts keep their state and are not rendered; sizes use a plain metric: half the font size per
// character, 1.2 font sizes per line, rich-text tags not counted.

using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Center }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextWrappingModes { Normal, NoWrap }
    public enum FontStyles { Normal }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public TextWrappingModes textWrappingMode;
        public FontStyles fontStyle;
        public bool richText = true;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;

        public Vector2 GetPreferredValues(string text)
        {
            var shown = richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
            var lines = shown.Split('\n');
            return new Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }

        public float preferredHeight => GetPreferredValues(text).y;

        /// <summary>The text's extent in local space, centred in its rect; empty text has none.</summary>
        public Bounds textBounds
        {
            get
            {
                if (string.IsNullOrEmpty(text)) return new Bounds(Vector3.zero, Vector3.zero);
                var rect = rectTransform ? rectTransform.rect : new Rect(0f, 0f, 0f, 0f);
                return new Bounds(rect.center, GetPreferredValues(text));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
