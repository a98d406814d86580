// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event),
// written from this plug-in's calls; not the real engine. Nothing is drawn. Each OnGUI pass keeps
// the texts its controls showed with their screen rects, so a run can read the screen
// (ImguiHost.Drawn), click a control by its text (ImguiHost.Click) and type into a field
// (ImguiHost.Type). GUILayout places controls one after another: down in a vertical group,
// right in a horizontal one, sized by their options or by a plain text-length metric.

using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseUp = 1, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
        /// <summary>The pointer in the current GUI space (matrix and area applied).</summary>
        public Vector2 mousePosition => ImguiHost.ToLocal(point);
        public int button { get; internal set; }
        public KeyCode keyCode { get; internal set; }
        public bool shift { get; internal set; }
        /// <summary>The wheel's steps in a ScrollWheel event (positive: down).</summary>
        public Vector2 delta { get; internal set; }
        public void Use() => type = EventType.Used;

        internal EventType pass;
        /// <summary>The pointer on the screen, in pixels from the top left.</summary>
        internal Vector2 point;
    }

    /// <summary>
    /// Runs the OnGUI passes of a frame (Engine.Frame calls Passes, Begin and End) and is the
    /// run's handle on the IMGUI screen. A frame has a Layout pass, a KeyDown pass for each key
    /// pressed in it (Engine.Press), at most one queued click, typing or wheel pass, then Repaint.
    /// </summary>
    public static class ImguiHost
    {
        sealed class Shown
        {
            public string Text, Name, Before;
            public Rect Screen;
            public int Field = -1;
        }

        sealed class Pending
        {
            public string Click, Field, Text;
            public int Index;
            public Vector2 Point;
            public float? Scroll;
        }

        static List<Shown> marks = new List<Shown>(), layoutMarks = new List<Shown>(), shown = new List<Shown>();
        static readonly Queue<Pending> pending = new Queue<Pending>();
        static int fieldCount, typeTarget = -1;
        static string typeText, nextName, lastText;

        /// <summary>The texts of labels, buttons, toggles, fields and boxes of the last frame, in drawing order.</summary>
        public static IReadOnlyList<string> Drawn => shown.Select(m => m.Text).ToList();

        /// <summary>
        /// Clicks, in the next frame, the control drawn with this text (the index-th one with
        /// exactly this text, else containing it): the pointer moves to the centre of its rect
        /// and a MouseUp pass follows, so a button there returns true.
        /// </summary>
        public static void Click(string text, int index = 0)
        {
            var mark = Find(shown, text, index);
            if (mark == null) throw new ArgumentException("No control drawn with the text '" + text + "' (#" + index + "). Drawn: " + string.Join(" | ", Drawn));
            pending.Enqueue(new Pending { Click = text, Index = index, Point = mark.Screen.center });
        }

        /// <summary>
        /// Types, in the next frame, into the text field named by GUI.SetNextControlName, else the
        /// one showing this text, else the one right after a label with this text: that
        /// TextField returns the new text.
        /// </summary>
        public static void Type(string field, string text)
        {
            if (FindField(shown, field) == null) throw new ArgumentException("No text field '" + field + "'. Drawn: " + string.Join(" | ", Drawn));
            pending.Enqueue(new Pending { Field = field, Text = text });
        }

        /// <summary>Presses a key for the next frame: Input sees it and OnGUI gets its KeyDown pass.</summary>
        public static void Key(KeyCode key) => Engine.Press(key);

        /// <summary>Turns the mouse wheel by these steps (positive: down) in the next frame's ScrollWheel pass.</summary>
        public static void Scroll(float steps) => pending.Enqueue(new Pending { Scroll = steps });

        static Shown Find(List<Shown> list, string text, int index)
        {
            var exact = list.Where(m => m.Text == text).ToList();
            var matches = exact.Count > 0 ? exact : list.Where(m => m.Text.Contains(text)).ToList();
            return index < matches.Count ? matches[index] : null;
        }

        static Shown FindField(List<Shown> list, string field) =>
            list.FirstOrDefault(m => m.Field >= 0 && m.Name == field)
            ?? list.FirstOrDefault(m => m.Field >= 0 && m.Text == field)
            ?? list.FirstOrDefault(m => m.Field >= 0 && m.Before == field);

        internal static IEnumerable<Event> Passes()
        {
            Canvas.WillRender();
            yield return NewEvent(EventType.Layout);
            foreach (var key in Input.down.ToArray())
                if (key != KeyCode.None && key < KeyCode.Mouse0) yield return NewEvent(EventType.KeyDown, key);
            if (pending.Count > 0)
            {
                var p = pending.Dequeue();
                if (p.Click != null)
                {
                    // Placed by this frame's Layout pass, else where the last frame showed it.
                    var at = Find(layoutMarks, p.Click, p.Index)?.Screen.center ?? p.Point;
                    Input.mousePosition = new Vector3(at.x, Screen.height - at.y, 0f);
                    yield return NewEvent(EventType.MouseUp);
                }
                else if (p.Scroll.HasValue)
                {
                    var wheel = NewEvent(EventType.ScrollWheel);
                    wheel.delta = new Vector2(0f, p.Scroll.Value);
                    yield return wheel;
                }
                else
                {
                    var field = FindField(layoutMarks, p.Field);
                    if (field != null)
                    {
                        typeTarget = field.Field;
                        typeText = p.Text;
                        yield return NewEvent(EventType.KeyDown);
                        typeTarget = -1;
                    }
                }
            }
            yield return NewEvent(EventType.Repaint);
        }

        static Event NewEvent(EventType type, KeyCode key = KeyCode.None)
        {
            var mouse = Input.mousePosition;
            return new Event
            {
                type = type, pass = type, keyCode = key,
                point = new Vector2(mouse.x, Screen.height - mouse.y),
                shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift),
            };
        }

        internal static void Begin(Event pass)
        {
            Event.current = pass;
            marks = new List<Shown>();
            fieldCount = 0; nextName = null; lastText = null;
            GUI.Reset();
            areas.Clear(); groups.Clear();
            groups.Push(new Group());
        }

        internal static void End(Event pass)
        {
            if (pass.pass == EventType.Layout) layoutMarks = marks;
            if (pass.pass == EventType.Repaint) shown = marks;
            Event.current = null;
        }

        /// <summary>Forgets the screen, queued input, focus and canvas listeners (for Engine.Reset).</summary>
        internal static void Reset()
        {
            marks = new List<Shown>(); layoutMarks = new List<Shown>(); shown = new List<Shown>();
            pending.Clear();
            GUIUtility.keyboardControl = 0;
            Canvas.ClearListeners();
        }

        // ---- Recording and hits

        /// <summary>Keeps a control's text (or tooltip) and screen rect; returns true if it was clicked.</summary>
        internal static bool Control(Rect rect, GUIContent content, bool clickable)
        {
            string text = string.IsNullOrEmpty(content?.text) ? content?.tooltip : content.text;
            Record(rect, text, -1);
            return clickable && Hit(rect);
        }

        static Shown Record(Rect rect, string text, int field)
        {
            string name = nextName; nextName = null;
            if (string.IsNullOrEmpty(text) && field < 0) return null;
            Vector2 min = ToScreen(rect.min), max = ToScreen(rect.max);
            var screen = new Rect(Vector2.Min(min, max), new Vector2(Math.Abs(max.x - min.x), Math.Abs(max.y - min.y)));
            var mark = new Shown { Text = text ?? "", Screen = screen, Field = field, Name = name, Before = lastText };
            marks.Add(mark);
            if (field < 0) lastText = text;
            return mark;
        }

        internal static bool Hit(Rect rect)
        {
            var e = Event.current;
            if (e == null || e.type != EventType.MouseUp || e.button != 0 || !GUI.enabled || !rect.Contains(e.mousePosition)) return false;
            e.Use();
            return true;
        }

        internal static string Field(Rect rect, string text, int maxLength)
        {
            int index = fieldCount++;
            Record(rect, text, index);
            var e = Event.current;
            if (index != typeTarget || e == null || e.type != EventType.KeyDown || !GUI.enabled) return text;
            e.Use();
            GUIUtility.keyboardControl = index + 1;
            return maxLength > 0 && typeText.Length > maxLength ? typeText.Substring(0, maxLength) : typeText;
        }

        internal static void NameNext(string name) => nextName = name;

        // ---- GUI space: GUI.matrix, then the GUILayout areas' offsets

        static Vector2 Offset => areas.Count > 0 ? areas.Peek().Offset : Vector2.zero;

        static Vector2 ToScreen(Vector2 local) => GUI.matrix.MultiplyPoint3x4(local + Offset);

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)GUI.matrix.inverse.MultiplyPoint3x4(screen) - Offset;

        // ---- GUILayout placement

        const float Spacing = 4f;

        sealed class Group
        {
            public float X, Y, Width, Height;
            public bool Horizontal;
            public GUILayoutOption[] Options;
        }

        sealed class Area
        {
            public Vector2 Offset;
            public int Depth;
        }

        static readonly Stack<Group> groups = new Stack<Group>();
        static readonly Stack<Area> areas = new Stack<Area>();

        static void Grow(Group g, float width, float height)
        {
            if (g.Horizontal) { g.Width += width + Spacing; g.Height = Math.Max(g.Height, height); }
            else { g.Height += height + Spacing; g.Width = Math.Max(g.Width, width); }
        }

        static Vector2 Cursor(Group g) => g.Horizontal ? new Vector2(g.X + g.Width, g.Y) : new Vector2(g.X, g.Y + g.Height);

        /// <summary>The next rect of the current group.</summary>
        internal static Rect Next(float width, float height)
        {
            var g = groups.Peek();
            var rect = new Rect(Cursor(g), new Vector2(width, height));
            Grow(g, width, height);
            return rect;
        }

        /// <summary>The rect of a layout control: options first, then the style's fixed height, then the text metric.</summary>
        internal static Rect Next(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            var size = style.CalcSize(content);
            if (style.fixedHeight > 0f) size.y = style.fixedHeight;
            return Next(GUILayoutOption.Get(options, GUILayoutOption.Kind.Width) ?? size.x, Height(options, size.y));
        }

        internal static float Height(GUILayoutOption[] options, float natural)
        {
            float height = GUILayoutOption.Get(options, GUILayoutOption.Kind.Height) ?? natural;
            return Math.Max(height, GUILayoutOption.Get(options, GUILayoutOption.Kind.MinHeight) ?? 0f);
        }

        internal static void BeginGroup(bool horizontal, GUILayoutOption[] options)
        {
            var at = Cursor(groups.Peek());
            groups.Push(new Group { X = at.x, Y = at.y, Horizontal = horizontal, Options = options });
        }

        internal static void EndGroup()
        {
            int floor = areas.Count > 0 ? areas.Peek().Depth : 1;
            if (groups.Count <= floor) return;
            var g = groups.Pop();
            float width = GUILayoutOption.Get(g.Options, GUILayoutOption.Kind.Width) ?? g.Width;
            Grow(groups.Peek(), width, Height(g.Options, g.Height));
        }

        internal static void BeginArea(Rect rect)
        {
            areas.Push(new Area { Offset = Offset + rect.position, Depth = groups.Count + 1 });
            groups.Push(new Group());
        }

        internal static void EndArea()
        {
            if (areas.Count == 0) return;
            var area = areas.Pop();
            while (groups.Count >= area.Depth) groups.Pop();
        }
    }

    public static class GUI
    {
        static GUISkin skinValue, defaultSkin;

        public static GUISkin skin
        {
            get
            {
                if (skinValue) return skinValue;
                if (!defaultSkin) defaultSkin = new GUISkin();
                return defaultSkin;
            }
            set => skinValue = value;
        }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
        public static Color backgroundColor { get; set; } = Color.white;

        /// <summary>Each OnGUI pass starts from the default skin, matrix, colours and enabled state.</summary>
        internal static void Reset()
        {
            skinValue = null; matrix = Matrix4x4.identity; enabled = true; backgroundColor = Color.white;
        }

        public static void Label(Rect position, string text) => ImguiHost.Control(position, new GUIContent(text), false);
        public static void Label(Rect position, string text, GUIStyle style) => ImguiHost.Control(position, new GUIContent(text), false);
        public static bool Button(Rect position, string text) => ImguiHost.Control(position, new GUIContent(text), true);
        public static bool Button(Rect position, string text, GUIStyle style) => ImguiHost.Control(position, new GUIContent(text), true);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Control(position, content, true);
        public static void Box(Rect position, string text) => ImguiHost.Control(position, new GUIContent(text), false);
        public static void Box(Rect position, string text, GUIStyle style) => ImguiHost.Control(position, new GUIContent(text), false);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => ImguiHost.Control(position, content, false);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        /// <summary>Names the next control; ImguiHost.Type finds a text field by it.</summary>
        public static void SetNextControlName(string name) => ImguiHost.NameNext(name);
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);

        public static void Label(string text, params GUILayoutOption[] options) => Label(new GUIContent(text), GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(new GUIContent(text), style, options);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            ImguiHost.Control(ImguiHost.Next(content, style, options), content, false);
        public static void Label(Texture image, params GUILayoutOption[] options) =>
            ImguiHost.Next(GUILayoutOption.Get(options, GUILayoutOption.Kind.Width) ?? 32f, ImguiHost.Height(options, 32f));

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) =>
            ImguiHost.Control(ImguiHost.Next(content, style, options), content, true);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            var content = new GUIContent(text);
            return ImguiHost.Control(ImguiHost.Next(content, GUI.skin.toggle, options), content, true) ? !value : value;
        }

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, -1, options);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            var rect = ImguiHost.Next(new GUIContent(text), GUI.skin.textField, options);
            return ImguiHost.Field(rect, text ?? "", maxLength);
        }

        /// <summary>Cells of xCount columns; a click on one selects it.</summary>
        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            var style = GUI.skin.button;
            int columns = Math.Max(1, xCount), rows = (texts.Length + columns - 1) / columns;
            float cellHeight = style.fixedHeight > 0f ? style.fixedHeight : style.CalcSize(new GUIContent("")).y;
            float cellWidth = texts.Select(t => style.CalcSize(new GUIContent(t)).x).DefaultIfEmpty(0f).Max();
            float? width = GUILayoutOption.Get(options, GUILayoutOption.Kind.Width);
            if (width.HasValue) cellWidth = width.Value / columns;
            var grid = ImguiHost.Next(cellWidth * columns, ImguiHost.Height(options, cellHeight * rows));
            for (int i = 0; i < texts.Length; i++)
            {
                var cell = new Rect(grid.x + i % columns * cellWidth, grid.y + i / columns * cellHeight, cellWidth, cellHeight);
                if (ImguiHost.Control(cell, new GUIContent(texts[i]), true)) selected = i;
            }
            return selected;
        }

        public static void Space(float pixels) => ImguiHost.Next(pixels, pixels);
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => ImguiHost.BeginGroup(true, options);
        public static void EndHorizontal() => ImguiHost.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => ImguiHost.BeginGroup(false, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => ImguiHost.BeginGroup(false, options);
        public static void EndVertical() => ImguiHost.EndGroup();

        /// <summary>The view is as large as its content, so it never scrolls: the position comes back unchanged.</summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            ImguiHost.BeginGroup(false, options);
            return scrollPosition;
        }
        public static void EndScrollView() => ImguiHost.EndGroup();

        /// <summary>Controls inside are placed from the area's top left corner.</summary>
        public static void BeginArea(Rect screenRect) => ImguiHost.BeginArea(screenRect);
        public static void EndArea() => ImguiHost.EndArea();
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) =>
            ImguiHost.Next(GUILayoutOption.Get(options, GUILayoutOption.Kind.Width) ?? width, ImguiHost.Height(options, height));
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => ImguiHost.Next(content, style, options);
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, MinHeight, ExpandWidth }
        internal readonly Kind kind;
        internal readonly float value;
        internal GUILayoutOption(Kind kind, float value) { this.kind = kind; this.value = value; }

        internal static float? Get(GUILayoutOption[] options, Kind kind)
        {
            if (options != null) foreach (var o in options) if (o != null && o.kind == kind) return o.value;
            return null;
        }
    }

    public static class GUIUtility
    {
        /// <summary>The focused text field (0: none); typing into a field focuses it.</summary>
        public static int keyboardControl { get; set; }
    }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public class GUIContent
    {
        public string text;
        public string tooltip;
        public GUIContent() : this("", "") { }
        public GUIContent(string text) : this(text, "") { }
        public GUIContent(string text, string tooltip) { this.text = text ?? ""; this.tooltip = tooltip ?? ""; }
        public static GUIContent none => new GUIContent();
    }

    [Serializable]
    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    [Serializable]
    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// <summary>Look of a control. Sizes use a plain metric: half the font size per character, 1.3 font sizes per line.</summary>
    [Serializable]
    public sealed class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
        public bool richText = true;
        public float fixedHeight;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping;
            wordWrap = other.wordWrap; richText = other.richText; fixedHeight = other.fixedHeight;
        }

        float Font => fontSize > 0 ? fontSize : 13f;
        float LineHeight => (float)Math.Ceiling(Font * 1.3f);

        public Vector2 CalcSize(GUIContent content)
        {
            var lines = (content?.text ?? "").Split('\n');
            float width = lines.Max(l => l.Length) * Font * 0.5f;
            return new Vector2(width + padding.left + padding.right, lines.Length * LineHeight + padding.top + padding.bottom);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            float inner = Math.Max(1f, width - padding.left - padding.right);
            int lines = 0;
            foreach (var line in (content?.text ?? "").Split('\n'))
                lines += wordWrap ? Math.Max(1, (int)Math.Ceiling(line.Length * Font * 0.5f / inner)) : 1;
            return lines * LineHeight + padding.top + padding.bottom;
        }
    }

    /// <summary>The styles GUI controls use; GUI.skin starts as a default one.</summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box = new GUIStyle { alignment = TextAnchor.UpperLeft, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle label = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 3, 3) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle toggle = new GUIStyle { padding = new RectOffset(15, 0, 3, 3) };
    }
}
