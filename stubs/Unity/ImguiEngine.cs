// Stand-in for the engine under Unity's immediate-mode GUI: the event passes of a frame (Layout,
// the input event and a Layout again, Repaint), the GUILayout groups, areas, scroll views and
// windows with a simple deterministic layout, the clipping of areas and scroll views, and the
// record of every control the Repaint pass drew, which the host's `screen` lists.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    /// A control the last Repaint pass drew, in screen coordinates.
    internal sealed class Drawn
    {
        public string Kind, Text;
        public Rect Screen, Visible;
        public bool Enabled;
        public float Min, Max, Thumb;
        /// The scroll views around it, outermost first.
        public int[] Scrolls;
        /// Which of the controls of the same kind and text this is, counted in drawing order.
        public int Occurrence;
        /// A button drawn without text, whose face is what is drawn over it.
        public bool Faceless;
        /// The style it was drawn with, and whether the mouse was over it (enabled).
        public GUIStyle Style;
        public bool Hovered;

        public Vector2 Centre => Visible.center;

        /// Its font and the background (of the hover state under the mouse) where they differ
        /// from the default skin's style for that kind (`{font F, bg T}`); textures without a name
        /// (painted ones) are not named. Worked out only when the screen is listed.
        public string Look
        {
            get
            {
                if (Style == null) return "";
                var skin = Kind == "button" ? GUI.skin.button : Kind == "field" ? GUI.skin.textField : GUI.skin.label;
                var background = (Hovered ? Style.hover : Style.normal).background;
                var parts = new List<string>();
                if (Style.font && Style.font != skin.font) parts.Add("font " + Style.font.name);
                if (background && background != skin.normal.background && !string.IsNullOrEmpty(background.name)) parts.Add("bg " + background.name);
                return parts.Count > 0 ? " {" + string.Join(", ", parts) + "}" : "";
            }
        }
    }

    /// A scroll view the last Repaint pass drew.
    internal sealed class DrawnScroll
    {
        /// Where its content shows, in screen coordinates; View is the part of it not cut off.
        public Rect Port, View;
        public Vector2 Position;
    }

    internal static class Imgui
    {
        // ---- layout entries

        internal class Entry
        {
            public float MinW, MaxW, MinH, MaxH;
            public bool StretchW, StretchH;
            public RectOffset Margin = new RectOffset();
            public Rect Rect;
            public GUIStyle Style;
            public GUIContent Content;
            public GUILayoutOption[] Options;

            public void WidthOptions()
            {
                foreach (var o in Options ?? Array.Empty<GUILayoutOption>())
                    if (o.What == GUILayoutOption.Kind.Width) { MinW = MaxW = o.Value; StretchW = false; }
                    else if (o.What == GUILayoutOption.Kind.ExpandWidth) StretchW = o.Value > 0;
                MaxW = Math.Max(MinW, MaxW);
            }

            public void HeightOptions()
            {
                foreach (var o in Options ?? Array.Empty<GUILayoutOption>())
                    if (o.What == GUILayoutOption.Kind.Height) { MinH = MaxH = o.Value; StretchH = false; }
                    else if (o.What == GUILayoutOption.Kind.ExpandHeight) StretchH = o.Value > 0;
                MaxH = Math.Max(MinH, MaxH);
            }

            private bool HasOption(GUILayoutOption.Kind kind) => Options != null && Options.Any(o => o.What == kind);

            public virtual void CalcWidth() { }
            public virtual void SetHorizontal(float x, float width) { Rect.x = x; Rect.width = width; }

            /// A wrapping text's height follows the width it got.
            public virtual void CalcHeight()
            {
                if (Style != null && Content != null && Style.wordWrap && Style.fixedHeight <= 0 && !HasOption(GUILayoutOption.Kind.Height))
                    MinH = MaxH = Style.CalcHeight(Content, Rect.width);
            }

            public virtual void SetVertical(float y, float height) { Rect.y = y; Rect.height = height; }
        }

        internal class Group : Entry
        {
            public bool Vertical = true;
            public RectOffset Padding = new RectOffset();
            public readonly List<Entry> Children = new List<Entry>();
            public int Cursor;

            public override void CalcWidth()
            {
                foreach (var c in Children) c.CalcWidth();
                Sum(Vertical, c => c.MinW, c => c.Margin.left, c => c.Margin.right, out MinW);
                Sum(Vertical, c => c.MaxW, c => c.Margin.left, c => c.Margin.right, out MaxW);
                MinW += Padding.horizontal;
                MaxW += Padding.horizontal;
                StretchW = Style == null || Style.stretchWidth;
                WidthOptions();
            }

            public override void SetHorizontal(float x, float width)
            {
                base.SetHorizontal(x, width);
                Place(Vertical, x + Padding.left, width - Padding.horizontal,
                    c => c.MinW, c => c.MaxW, c => c.StretchW, c => c.Margin.left, c => c.Margin.right, (c, p, s) => c.SetHorizontal(p, s));
            }

            public override void CalcHeight()
            {
                foreach (var c in Children) c.CalcHeight();
                Sum(!Vertical, c => c.MinH, c => c.Margin.top, c => c.Margin.bottom, out MinH);
                Sum(!Vertical, c => c.MaxH, c => c.Margin.top, c => c.Margin.bottom, out MaxH);
                MinH += Padding.vertical;
                MaxH += Padding.vertical;
                StretchH = Style != null && Style.stretchHeight;
                HeightOptions();
            }

            public override void SetVertical(float y, float height)
            {
                base.SetVertical(y, height);
                Place(!Vertical, y + Padding.top, height - Padding.vertical,
                    c => c.MinH, c => c.MaxH, c => c.StretchH, c => c.Margin.top, c => c.Margin.bottom, (c, p, s) => c.SetVertical(p, s));
            }

            /// Across the group's direction the widest child counts; along it the children add up,
            /// with the larger of two touching margins between them.
            private void Sum(bool across, Func<Entry, float> size, Func<Entry, int> before, Func<Entry, int> after, out float total)
            {
                total = 0;
                if (across)
                {
                    foreach (var c in Children) total = Math.Max(total, size(c) + before(c) + after(c));
                    return;
                }
                for (int i = 0; i < Children.Count; i++)
                    total += size(Children[i]) + Gap(i, before, after);
                if (Children.Count > 0) total += after(Children[Children.Count - 1]);
            }

            private float Gap(int i, Func<Entry, int> before, Func<Entry, int> after)
                => i == 0 ? before(Children[0]) : Math.Max(after(Children[i - 1]), before(Children[i]));

            private void Place(bool across, float start, float room, Func<Entry, float> min, Func<Entry, float> max,
                Func<Entry, bool> stretch, Func<Entry, int> before, Func<Entry, int> after, Action<Entry, float, float> set)
            {
                if (across)
                {
                    foreach (var c in Children)
                    {
                        float free = room - before(c) - after(c);
                        set(c, start + before(c), stretch(c) ? Math.Max(free, min(c)) : Math.Max(Math.Min(free, max(c)), min(c)));
                    }
                    return;
                }
                float gaps = 0, least = 0, most = 0;
                int stretching = 0;
                for (int i = 0; i < Children.Count; i++)
                {
                    gaps += Gap(i, before, after);
                    least += min(Children[i]);
                    most += max(Children[i]);
                    if (stretch(Children[i])) stretching++;
                }
                if (Children.Count > 0) gaps += after(Children[Children.Count - 1]);
                float space = room - gaps;
                float t = space <= least ? 0 : space >= most ? 1 : (space - least) / (most - least);
                float extra = space > most && stretching > 0 ? (space - most) / stretching : 0;
                float at = start;
                for (int i = 0; i < Children.Count; i++)
                {
                    var c = Children[i];
                    at += Gap(i, before, after);
                    float size = min(c) + (max(c) - min(c)) * t + (stretch(c) ? extra : 0);
                    set(c, at, size);
                    at += size;
                }
            }
        }

        /// A scroll view: its box takes space in the parent; its content is laid out on its own,
        /// as wide as the box (less the vertical bar when the content is taller) and as high as
        /// it needs.
        internal sealed class Scroll : Entry
        {
            public readonly Group Content = new Group();
            public GUIStyle Bar;
            public bool HasBar;
            public Vector2 Position;

            private float BarWidth => Bar == null || Bar == GUIStyle.none ? 0 : Bar.fixedWidth + Bar.margin.horizontal;
            private RectOffset Pad => Style?.padding ?? new RectOffset();
            public Rect Viewport => new Rect(Rect.x + Pad.left, Rect.y + Pad.top,
                Math.Max(0, Rect.width - Pad.horizontal - (HasBar ? BarWidth : 0)), Math.Max(0, Rect.height - Pad.vertical));

            public override void CalcWidth()
            {
                Content.CalcWidth();
                MinW = BarWidth + Pad.horizontal;
                MaxW = Content.MaxW + BarWidth + Pad.horizontal;
                StretchW = true;
                WidthOptions();
            }

            public override void SetHorizontal(float x, float width)
            {
                base.SetHorizontal(x, width);
                HasBar = false;
                Content.SetHorizontal(0, width - Pad.horizontal);
            }

            public override void CalcHeight()
            {
                Content.CalcHeight();
                MinH = Pad.vertical;
                MaxH = Content.MinH + Pad.vertical;
                StretchH = false;
                HeightOptions();
            }

            public override void SetVertical(float y, float height)
            {
                base.SetVertical(y, height);
                float view = height - Pad.vertical;
                if (Content.MinH > view && BarWidth > 0)
                {
                    HasBar = true;
                    Content.SetHorizontal(0, Rect.width - Pad.horizontal - BarWidth);
                    Content.CalcHeight();
                }
                Content.SetVertical(0, Math.Max(Content.MinH, view));
            }

            /// <summary>
            /// The horizontal scroll position is always set to 0 here, and the content is laid out
            /// no wider than the box. So a scroll view in this stub never scrolls sideways or shows
            /// a horizontal bar, unlike Unity's GUILayout.BeginScrollView, which does both when the
            /// content is wider than the view.
            /// </summary>
            public Vector2 Clamp(Vector2 p) => new Vector2(0,
                Mathf.Clamp(p.y, 0, Math.Max(0, Content.Rect.height - Viewport.height)));
        }

        // ---- the state of a pass

        private struct Clip
        {
            public Vector2 Offset;
            public Rect Visible;
        }

        /// What an End call goes back to.
        private sealed class Level
        {
            public Group Group;
            public Scroll Scroll;
            public Vector2 Area;
        }

        private static readonly Rect ScreenRect = new Rect(0, 0, Screen.width, Screen.height);
        private static readonly List<Group> Roots = new List<Group>();
        private static readonly Stack<Level> Levels = new Stack<Level>();
        private static readonly Stack<Clip> Clips = new Stack<Clip>();
        private static readonly Stack<int> ScrollChain = new Stack<int>();
        private static readonly Dictionary<int, Vector2> ScrollTo = new Dictionary<int, Vector2>();
        private static List<Drawn> _drawing = new List<Drawn>();
        private static List<DrawnScroll> _scrollsDrawing = new List<DrawnScroll>();
        private static Clip _clip;
        private static Group _group;
        private static int _rootCursor, _nextId, _scrollCount;
        private static bool _layout;
        private static EventType _passType;
        private static Drawn _lastButton;
        private static bool _modalShown, _modalNow;
        private static EventType? _blocked;
        private static Vector2 _mouse;

        /// What the last Repaint pass drew, in drawing order.
        internal static List<Drawn> Controls { get; private set; } = new List<Drawn>();
        internal static List<DrawnScroll> Scrolls { get; private set; } = new List<DrawnScroll>();

        internal static Rect LastRect { get; private set; }

        /// The focused field's own text, as IMGUI's text editor keeps it.
        internal static int EditorId;
        private static string _editorText;

        internal static int NextId() => ++_nextId;

        internal static Vector2 ToScreen(Vector2 p) => p + _clip.Offset;

        /// Scrolls view N (counted in drawing order) to the position in the next frame.
        internal static void ScrollNextFrame(int view, Vector2 position) => ScrollTo[view] = position;

        internal static void Reset()
        {
            Controls = new List<Drawn>();
            Scrolls = new List<DrawnScroll>();
            ScrollTo.Clear();
            Roots.Clear();
            GUIUtility.hotControl = 0;
            GUIUtility.keyboardControl = 0;
            _modalShown = false;
        }

        // ---- the frame

        /// Runs the frame's passes: Layout, then the input's pass and a Layout again, then Repaint.
        internal static void Frame(List<MonoBehaviour> drawers, Action<MonoBehaviour> onGui, Event input, Vector2 mouse)
        {
            _mouse = mouse;
            try
            {
                Pass(drawers, onGui, EventType.Layout, null);
                if (input != null)
                {
                    Pass(drawers, onGui, input.type, input);
                    Pass(drawers, onGui, EventType.Layout, null);
                }
                Pass(drawers, onGui, EventType.Repaint, null);
            }
            finally
            {
                ScrollTo.Clear();
                Event.current = null;
            }
        }

        private static void Pass(List<MonoBehaviour> drawers, Action<MonoBehaviour> onGui, EventType type, Event input)
        {
            _layout = type == EventType.Layout;
            _passType = type;
            _nextId = 0;
            _rootCursor = 0;
            _scrollCount = 0;
            _modalNow = false;
            if (_layout) Roots.Clear();
            if (type == EventType.Repaint)
            {
                _drawing = new List<Drawn>();
                _scrollsDrawing = new List<DrawnScroll>();
            }
            var e = input ?? new Event { type = type };
            e.shift = Stubs.Keys.Held(KeyCode.LeftShift) || Stubs.Keys.Held(KeyCode.RightShift);
            e.alt = Stubs.Keys.Held(KeyCode.LeftAlt) || Stubs.Keys.Held(KeyCode.RightAlt);
            // While a modal window is up, only the window takes the input.
            _blocked = input != null && _modalShown ? type : (EventType?)null;
            foreach (var drawer in drawers)
            {
                if (drawer.Destroyed) continue;
                if (_blocked != null && e.type != EventType.Used) e.type = EventType.Ignore;
                e.mousePosition = _mouse;
                Event.current = e;
                GUI.enabled = true;
                GUI.color = Color.white;
                _clip = new Clip { Offset = Vector2.zero, Visible = ScreenRect };
                Clips.Clear();
                Levels.Clear();
                ScrollChain.Clear();
                _lastButton = null;
                var top = NextRoot(new Group());
                _group = top;
                onGui(drawer);
                if (_layout) Lay(top, ScreenRect.width, ScreenRect.height);
            }
            // A release nobody took still ends any hold on the mouse.
            if (type == EventType.MouseUp) GUIUtility.hotControl = 0;
            if (type == EventType.Repaint)
            {
                var seen = new Dictionary<(string, string), int>();
                foreach (var d in _drawing)
                {
                    seen.TryGetValue((d.Kind, d.Text), out d.Occurrence);
                    seen[(d.Kind, d.Text)] = d.Occurrence + 1;
                }
                Controls = _drawing;
                Scrolls = _scrollsDrawing;
                _modalShown = _modalNow;
            }
        }

        private static Group NextRoot(Group fresh)
        {
            if (_layout)
            {
                Roots.Add(fresh);
                return fresh;
            }
            if (_rootCursor >= Roots.Count)
                throw new ArgumentException($"GUILayout: Mismatched LayoutGroup.{_passType}");
            var root = Roots[_rootCursor++];
            root.Cursor = 0;
            return root;
        }

        private static void Lay(Group root, float width, float height)
        {
            root.CalcWidth();
            root.SetHorizontal(0, width);
            root.CalcHeight();
            root.SetVertical(0, height);
        }

        // ---- clipping

        private static void PushClip(Rect local, Vector2 scroll)
        {
            _lastButton = null;
            Clips.Push(_clip);
            var origin = _clip.Offset + local.position;
            _clip = new Clip { Offset = origin - scroll, Visible = Intersect(_clip.Visible, new Rect(origin, local.size)) };
            if (Event.current != null) Event.current.mousePosition = _mouse - _clip.Offset;
        }

        private static void PopClip()
        {
            _lastButton = null;
            _clip = Clips.Pop();
            if (Event.current != null) Event.current.mousePosition = _mouse - _clip.Offset;
        }

        private static Rect Intersect(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Max(0, Math.Min(a.xMax, b.xMax) - x), Math.Max(0, Math.Min(a.yMax, b.yMax) - y));
        }

        /// The mouse is over the rectangle and over the visible part of where it is drawn.
        internal static bool Hit(Rect r) => r.Contains(Event.current.mousePosition) && _clip.Visible.Contains(_mouse);

        // ---- layout calls

        private static Entry Next(bool group)
        {
            if (_group.Cursor >= _group.Children.Count)
                throw new ArgumentException($"Getting control {_group.Cursor}'s position in a group with only {_group.Children.Count} controls when doing {_passType}");
            var entry = _group.Children[_group.Cursor++];
            if ((entry is Group || entry is Scroll) != group)
                throw new ArgumentException($"GUILayout: Mismatched LayoutGroup.{_passType}");
            return entry;
        }

        private static Rect Leaf(Entry entry)
        {
            if (_layout)
            {
                entry.WidthOptions();
                entry.HeightOptions();
                _group.Children.Add(entry);
                LastRect = new Rect(0, 0, 1, 1);
                return LastRect;
            }
            LastRect = Next(false).Rect;
            return LastRect;
        }

        internal static Rect GetRect(GUIContent content, GUIStyle style, GUILayoutOption[] options)
        {
            if (!_layout) return Leaf(null);
            var size = style.CalcSize(content);
            return Leaf(new Entry
            {
                MinW = style.wordWrap && style.fixedWidth <= 0 ? Math.Min(size.x, 32 + style.padding.horizontal) : size.x,
                MaxW = size.x, MinH = size.y, MaxH = size.y,
                StretchW = style.stretchWidth && style.fixedWidth <= 0, StretchH = style.stretchHeight && style.fixedHeight <= 0,
                Margin = style.margin, Style = style, Content = content, Options = options,
            });
        }

        internal static Rect GetRect(float width, float height, GUILayoutOption[] options)
        {
            if (!_layout) return Leaf(null);
            return Leaf(new Entry { MinW = width, MaxW = width, MinH = height, MaxH = height, StretchW = true, Options = options });
        }

        internal static Rect GetSliderRect(GUIStyle slider, GUIStyle thumb, GUILayoutOption[] options)
        {
            if (!_layout) return Leaf(null);
            float height = Math.Max(slider.fixedHeight, thumb.fixedHeight);
            return Leaf(new Entry
            {
                MinW = 40, MaxW = 40, MinH = height, MaxH = height, StretchW = true, Margin = slider.margin, Options = options,
            });
        }

        internal static void Space(float pixels, bool flexible)
        {
            if (!_layout)
            {
                Leaf(null);
                return;
            }
            bool vertical = _group.Vertical;
            Leaf(new Entry
            {
                MinW = vertical ? 0 : pixels, MaxW = vertical ? 0 : pixels,
                MinH = vertical ? pixels : 0, MaxH = vertical ? pixels : 0,
                StretchW = flexible && !vertical, StretchH = flexible && vertical,
            });
        }

        internal static void BeginGroup(bool vertical, GUIStyle style, GUILayoutOption[] options)
        {
            Group group;
            if (_layout)
            {
                group = new Group { Vertical = vertical, Style = style, Padding = style.padding, Margin = style.margin, Options = options };
                _group.Children.Add(group);
            }
            else group = (Group)Next(true);
            group.Cursor = 0;
            Levels.Push(new Level { Group = _group });
            _group = group;
        }

        internal static void EndGroup()
        {
            LastRect = _layout ? new Rect(0, 0, 1, 1) : _group.Rect;
            _group = Levels.Pop().Group;
        }

        internal static Vector2 BeginScroll(Vector2 position, GUIStyle bar, GUIStyle background, GUILayoutOption[] options)
        {
            int number = _scrollCount++;
            if (ScrollTo.TryGetValue(number, out var wanted)) position = wanted;
            Scroll scroll;
            if (_layout)
            {
                scroll = new Scroll { Bar = bar, Style = background, Margin = background.margin, Options = options };
                _group.Children.Add(scroll);
            }
            else
            {
                scroll = (Scroll)Next(true);
                position = scroll.Clamp(position);
            }
            scroll.Position = position;
            scroll.Content.Cursor = 0;
            Levels.Push(new Level { Group = _group, Scroll = scroll });
            _group = scroll.Content;
            var port = new Rect(scroll.Viewport.position + _clip.Offset, scroll.Viewport.size);
            PushClip(scroll.Viewport, position);
            if (_passType == EventType.Repaint)
                _scrollsDrawing.Add(new DrawnScroll
                {
                    Port = port, View = _clip.Visible, Position = position,
                });
            ScrollChain.Push(number);
            return position;
        }

        internal static void EndScroll()
        {
            var level = Levels.Pop();
            _group = level.Group;
            PopClip();
            ScrollChain.Pop();
            LastRect = _layout ? new Rect(0, 0, 1, 1) : level.Scroll.Rect;
        }

        internal static void BeginArea(Rect rect)
        {
            var root = NextRoot(new Group());
            Levels.Push(new Level { Group = _group, Area = rect.size });
            _group = root;
            PushClip(rect, Vector2.zero);
        }

        internal static void EndArea()
        {
            var level = Levels.Pop();
            if (_layout) Lay(_group, level.Area.x, level.Area.y);
            PopClip();
            _group = level.Group;
        }

        internal static void Window(int id, Rect rect, GUI.WindowFunction func, GUIStyle style)
        {
            var root = NextRoot(new Group { Padding = style.padding });
            Levels.Push(new Level { Group = _group });
            _group = root;
            PushClip(rect, Vector2.zero);
            var e = Event.current;
            bool wasEnabled = GUI.enabled;
            if (_blocked != null && e.type == EventType.Ignore) e.type = _blocked.Value;
            try
            {
                func(id);
            }
            finally
            {
                if (_blocked != null && e.type != EventType.Used) e.type = EventType.Ignore;
                GUI.enabled = wasEnabled;
                if (_layout) Lay(root, rect.width, rect.height);
                PopClip();
                _group = Levels.Pop().Group;
                _modalNow = true;
            }
        }

        // ---- controls

        private static void Record(string kind, string text, Rect local, Action<Drawn> more = null, GUIStyle style = null)
        {
            if (_passType != EventType.Repaint) return;
            var screen = new Rect(local.position + _clip.Offset, local.size);
            var drawn = new Drawn
            {
                Kind = kind, Text = (text ?? "").Replace("\r", "").Replace("\n", "\\n"), Screen = screen, Visible = Intersect(screen, _clip.Visible),
                Enabled = GUI.enabled, Scrolls = ScrollChain.Reverse().ToArray(), Style = style, Hovered = GUI.enabled && Hit(local),
            };
            more?.Invoke(drawn);
            // Text and pictures drawn over a button just after it are the button's face.
            if ((kind == "label" || kind == "image") && _lastButton != null && _lastButton.Screen.Contains(screen.center))
            {
                // A picture on a button that has its own text is only decoration.
                if (drawn.Text.Length > 0 && (kind == "label" || _lastButton.Faceless))
                    _lastButton.Text = _lastButton.Text.Length == 0 ? drawn.Text : _lastButton.Text + " | " + drawn.Text;
                return;
            }
            drawn.Faceless = kind == "button" && drawn.Text.Length == 0;
            _lastButton = kind == "button" ? drawn : null;
            if (drawn.Text.Length == 0 && kind != "button" && kind != "field") return;
            _drawing.Add(drawn);
        }

        internal static string StripTags(string text) => Regex.Replace(text, @"</?(color|b|i|size|material)(=[^>]*)?>", "");

        internal static void Text(Rect position, string text, GUIStyle style)
        {
            if (!string.IsNullOrEmpty(text)) Record("label", style?.Shown(text) ?? text, position, null, style);
        }

        internal static void Image(Rect position, Texture image)
        {
            if (image) Record("image", image.name, position);
        }

        internal static bool Button(Rect position, string text, GUIStyle style)
        {
            int id = NextId();
            var e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && e.button == 0 && Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        return Hit(position);
                    }
                    break;
                case EventType.Repaint:
                    Record("button", style?.Shown(text) ?? text ?? "", position, null, style);
                    break;
            }
            return false;
        }

        internal static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = NextId();
            var e = Event.current;
            if (GUIUtility.keyboardControl == id && EditorId != id)
            {
                EditorId = id;
                _editorText = text;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && e.button == 0 && Hit(position))
                    {
                        GUIUtility.keyboardControl = id;
                        EditorId = id;
                        _editorText = text;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (GUI.enabled && e.Typed != null && GUIUtility.keyboardControl == id)
                    {
                        // A KeyDown carrying typed text replaces the whole field text with it, cut
                        // to maxLength when that is positive. Unity's text editor instead inserts
                        // the typed character at the cursor; this stub keeps no cursor or
                        // selection.
                        _editorText = maxLength > 0 && e.Typed.Length > maxLength ? e.Typed.Substring(0, maxLength) : e.Typed;
                        e.Use();
                    }
                    break;
            }
            if (GUIUtility.keyboardControl == id) text = _editorText;
            Record("field", text, position, null, style);
            return text;
        }

        internal static float Slider(Rect position, float value, float min, float max, GUIStyle thumb)
        {
            int id = NextId();
            var e = Event.current;
            float thumbWidth = thumb.fixedWidth > 0 ? thumb.fixedWidth : position.height;
            float FromMouse()
            {
                if (e.Slid != null) return Mathf.Clamp(e.Slid.Value, Math.Min(min, max), Math.Max(min, max));
                float t = Mathf.Clamp01((e.mousePosition.x - position.x - thumbWidth / 2) / Math.Max(1, position.width - thumbWidth));
                return min + (max - min) * t;
            }
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (GUI.enabled && e.button == 0 && Hit(position))
                    {
                        GUIUtility.hotControl = id;
                        value = FromMouse();
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = FromMouse();
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
            Record("slider", value.ToString("0.##", CultureInfo.InvariantCulture), position, d =>
            {
                d.Min = min;
                d.Max = max;
                d.Thumb = thumbWidth;
            });
            return value;
        }
    }
}
