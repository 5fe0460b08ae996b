// Stand-in for Unity's immediate-mode GUI (UnityEngine: GUI, GUILayout, GUIStyle, Event, ...):
// controls that react to the event of the pass they are drawn in, the way IMGUI controls do, on
// top of the layout engine and the recording in ImguiEngine.cs. Nothing is rendered; the host's
// `screen` lists what the last Repaint pass drew.
using System;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, KeyUp = 5,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    public enum FocusType { Passive = 2 }

    public enum TextClipping { Overflow, Clip }

    /// Thrown to leave an OnGUI pass at once; the frame loop swallows it.
    public sealed class ExitGUIException : Exception { }

    /// The event of the pass that is running; the host builds one for every pass.
    public sealed class Event
    {
        public static Event current { get; internal set; }

        public EventType type { get; internal set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; internal set; }
        public bool shift { get; internal set; }
        public bool alt { get; internal set; }

        /// The text the host's `type` command puts into the focused field (a KeyDown pass).
        internal string Typed;

        /// The value the host's `slide` command puts the slider under the mouse to.
        internal float? Slid;

        public void Use()
        {
            if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used;
        }

        /// The type, or Ignore for a mouse event while another control holds the mouse.
        public EventType GetTypeForControl(int controlID)
        {
            bool mouse = type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag;
            return mouse && GUIUtility.hotControl != 0 && GUIUtility.hotControl != controlID ? EventType.Ignore : type;
        }
    }

    public class GUIContent
    {
        internal readonly string text = "";

        private GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }

        public static GUIContent none => new GUIContent();
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }

        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    /// Sizes come from the text: a character is about half the font size wide and a line a
    /// quarter more than it high, so layouts are stable and plausible without a font.
    public class GUIStyle
    {
        private RectOffset _margin = new RectOffset(), _padding = new RectOffset(), _border = new RectOffset(), _overflow = new RectOffset();

        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(),
            onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public RectOffset margin { get => _margin; set => _margin = value?.Copy() ?? new RectOffset(); }
        public RectOffset padding { get => _padding; set => _padding = value?.Copy() ?? new RectOffset(); }
        public RectOffset border { get => _border; set => _border = value?.Copy() ?? new RectOffset(); }
        public RectOffset overflow { get => _overflow; set => _overflow = value?.Copy() ?? new RectOffset(); }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        internal bool stretchWidth = true;
        internal bool stretchHeight;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            focused = other.focused.Copy(); onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy();
            onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            margin = other.margin; padding = other.padding; border = other.border; overflow = other.overflow;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none { get; } = new GUIStyle();

        private float Size => fontSize > 0 ? fontSize : 13f;
        private float CharWidth => Size * 0.55f;
        private float LineHeight => (float)Math.Ceiling(Size * 1.25f);

        /// The text as shown: rich-text tags are not shown.
        internal string Shown(string text) => richText ? Imgui.StripTags(text ?? "") : text ?? "";

        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = Shown(content?.text).Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            var size = new Vector2((float)Math.Ceiling(longest * CharWidth) + padding.horizontal, lines.Length * LineHeight + padding.vertical);
            if (fixedWidth > 0) size.x = fixedWidth;
            if (fixedHeight > 0) size.y = fixedHeight;
            return size;
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (fixedHeight > 0) return fixedHeight;
            if (!wordWrap) return CalcSize(content).y;
            int perLine = Math.Max(1, (int)((width - padding.horizontal) / CharWidth));
            int count = 0;
            foreach (var paragraph in Shown(content?.text).Split('\n'))
            {
                int used = 0;
                count++;
                foreach (var word in paragraph.Split(' '))
                {
                    int length = word.Length;
                    if (used > 0 && used + 1 + length > perLine) { count++; used = 0; }
                    else if (used > 0) used++;
                    // A word longer than a line takes as many lines as it needs.
                    while (length > perLine) { count++; length -= perLine; }
                    used += length;
                }
            }
            return count * LineHeight + padding.vertical;
        }

        /// Draws the style's background only; nothing is rendered here.
        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    /// The default look; styles the project copies from.
    public sealed class GUISkin : ScriptableObject
    {
        /// <summary>
        /// Only five styles are kept here, whereas Unity's skin also has styles such as window,
        /// toggle and horizontalSlider.
        /// </summary>
        public GUIStyle label = new GUIStyle { padding = new RectOffset(2, 2, 1, 1), margin = new RectOffset(4, 4, 2, 2), wordWrap = true, richText = true };
        public GUIStyle button = new GUIStyle { padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2), alignment = TextAnchor.MiddleCenter };
        public GUIStyle box = new GUIStyle { padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), alignment = TextAnchor.UpperCenter, wordWrap = true };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 2, 2), margin = new RectOffset(4, 4, 2, 2), clipping = TextClipping.Clip };
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 18, margin = new RectOffset(4, 0, 0, 0), stretchWidth = false, stretchHeight = true };
    }

    public sealed class GUILayoutOption
    {
        internal enum Kind { Width, Height, ExpandWidth, ExpandHeight }

        internal readonly Kind What;
        internal readonly float Value;

        internal GUILayoutOption(Kind what, float value) { What = what; Value = value; }
    }

    public static class GUIUtility
    {
        private static int _keyboardControl;

        /// The control that takes the mouse until the button goes up.
        public static int hotControl { get; set; }

        /// The text field that takes the keys; 0 for none.
        public static int keyboardControl
        {
            get => _keyboardControl;
            set
            {
                if (value != _keyboardControl) Imgui.EditorId = 0;
                _keyboardControl = value;
            }
        }

        public static int GetControlID(FocusType focus) => Imgui.NextId();

        public static Vector2 GUIToScreenPoint(Vector2 guiPoint) => Imgui.ToScreen(guiPoint);
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;
        /// <summary>
        /// Only the host can replace the skin here, whereas Unity lets scripts assign GUI.skin.
        /// </summary>
        public static GUISkin skin { get; internal set; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Text(position, text, style);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Imgui.Text(position, content.text, style);

        public static void Box(Rect position, GUIContent content, GUIStyle style) => Imgui.Text(position, content.text, style);

        public static bool Button(Rect position, string text, GUIStyle style) => Imgui.Button(position, text, style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Imgui.Button(position, content.text, style);

        public static void DrawTexture(Rect position, Texture image) => Imgui.Image(position, image);

        /// <summary>
        /// The texture coordinates are ignored and the image is recorded just as DrawTexture
        /// records it, whereas Unity draws only the part of the texture that texCoords selects.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Imgui.Image(position, image);

        /// A window that takes all input while it is up; the function draws its contents, in the
        /// window's own coordinates.
        public static Rect ModalWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            // The title in content is dropped here, whereas Unity shows it on the window.
            Imgui.Window(id, clientRect, func, style);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(GUILayoutOption.Kind.Width, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(GUILayoutOption.Kind.Height, height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(GUILayoutOption.Kind.ExpandHeight, expand ? 1 : 0);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.Text(Imgui.GetRect(new GUIContent(text), style, options), text, style);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.Button(Imgui.GetRect(new GUIContent(text), style, options), text, style);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
            => Imgui.TextField(Imgui.GetRect(new GUIContent(text), style, options), text ?? "", maxLength, style);

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
            => Imgui.Slider(Imgui.GetSliderRect(slider, thumb, options), value, leftValue, rightValue, thumb);

        public static void Space(float pixels) => Imgui.Space(pixels, false);
        public static void FlexibleSpace() => Imgui.Space(0, true);

        public static void BeginHorizontal(params GUILayoutOption[] options) => Imgui.BeginGroup(false, GUIStyle.none, options);
        public static void BeginVertical(params GUILayoutOption[] options) => Imgui.BeginGroup(true, GUIStyle.none, options);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Imgui.BeginGroup(true, style, options);
        public static void EndHorizontal() => Imgui.EndGroup();
        public static void EndVertical() => Imgui.EndGroup();

        /// <summary>
        /// Both alwaysShow flags and the horizontal scrollbar style are ignored, and only the
        /// vertical bar's style reaches the layout; Unity can show a horizontal bar and can keep
        /// either bar up when the content fits.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
            GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options)
            => Imgui.BeginScroll(scrollPosition, verticalScrollbar, background, options);

        public static void EndScrollView() => Imgui.EndScroll();

        public static void BeginArea(Rect screenRect) => Imgui.BeginArea(screenRect);
        public static void EndArea() => Imgui.EndArea();
    }

    public static class GUILayoutUtility
    {
        /// The rectangle of the last control or group; valid outside the Layout pass.
        public static Rect GetLastRect() => Imgui.LastRect;

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => Imgui.GetRect(width, height, options);

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Imgui.GetRect(content, style, options);
    }
}
