/*
 * Builds the immediate-mode GUI styles and small textures the menu draws with, sized by one scale
 * factor, then lays a theme's colours, fonts and textures from UiLook over them. Ensure is the
 * entry point. It paints the fixed textures when they are missing, then rebuilds every style when
 * Panel is unset, the scale or UiLook.Version has changed, or the textures were just repainted.
 * BuildStyles fills the public style fields from Unity's default skin, using flat textures cached
 * by Flat. Borrow then swaps in theme pieces where UiLook offers them. Exceptions from the theme
 * are caught, leaving the built styles with whatever had already been applied.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace AdminMenu
{
    // The menu's look: styles built in code, optionally restyled by a theme's textures,
    // colours and fonts. Frames and icons are painted once and kept across scenes.
    internal static class Skin
    {
        /// <summary>
        /// BuildStyles assigns every style here, and Borrow may then restyle it. All of them stay
        /// null until Ensure first runs, and Ensure takes a non-null Panel as its sign that styles
        /// exist. PanelFrame is the exception: Borrow leaves it null unless the theme has a
        /// frame_panel texture.
        /// </summary>
        internal static GUIStyle Panel, Title, Section, Label, RowLabel, RowTag, RowDim, Value,
            Dim, Hint, Warn, Log, LogBox, Button, ButtonOn, ModsButton, ModsButtonOn, ListItem, ListItemOn, IconItem, IconItemOn, Tab, TabOn,
            Danger, Row, Field, SliderTrack, SliderThumb, TabButton, TabTip, Cell, CellOn,
            CellText, CellAmount, Tooltip, Window, LogLine, IconTab, IconTabOn, PanelFrame;

        /// <summary>
        /// BuildTextures paints these. Borrow can later swap CheckOn and CheckOff for theme art,
        /// and Ensure repaints all of them when CheckOn is missing.
        /// </summary>
        internal static Texture2D CheckOn, CheckOff, ArrowLeft, ArrowRight, ArrowDown,
            Line, DayGradient, Mark, Tick;

        // One scale for the menu; every fixed size below already goes through it.
        internal static float Scale = 1f;
        /// <summary>
        /// Scale and UiLook.Version of the last style build. -1 never matches a real build, so the
        /// next Ensure rebuilds.
        /// </summary>
        private static float builtFor = -1f;
        private static int builtLook = -1;
        /// <summary>
        /// Slider groove painted by BuildTextures and handed to SliderTrack by BuildStyles, which
        /// therefore has to run after it.
        /// </summary>
        private static Texture2D track;
        /// <summary>
        /// The painted checks, kept apart from CheckOn and CheckOff because Borrow overwrites those
        /// with theme art and needs these to return to when a later theme has none.
        /// </summary>
        private static Texture2D ownCheckOn;
        private static Texture2D ownCheckOff;
        /// <summary>
        /// Generated frame and solid textures keyed by kind and colours, so a rebuild at a new
        /// scale reuses textures instead of making new ones each time.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> flat = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Base palette for the built-in look; a theme changes text colours through LookColor, not
        /// through these.
        /// </summary>
        private static readonly Color Ink = new Color(0.91f, 0.88f, 0.82f);
        private static readonly Color Muted = new Color(0.62f, 0.59f, 0.54f);
        private static readonly Color Gold = new Color(0.86f, 0.68f, 0.32f);
        private static readonly Color PaleGold = new Color(0.97f, 0.84f, 0.52f);
        private static readonly Color Edge = new Color(0.52f, 0.42f, 0.24f);
        private static readonly Color Back = new Color(0.07f, 0.075f, 0.085f, 0.96f);
        private static readonly Color Knob = new Color(0.17f, 0.18f, 0.21f);
        private static readonly Color KnobEdge = new Color(0.3f, 0.31f, 0.35f);
        private static readonly Color HoverEdge = new Color(0.5f, 0.46f, 0.36f);

        internal static float Px(float value)
        {
            // Rounded to whole pixels: at Scale 1.25, 28 gives 35 and 12 gives 15.
            return Mathf.Round(value * Scale);
        }

        // Text follows the scale but never drops below eight points.
        private static int Pt(float size)
        {
            // At Scale 0.5 a 12-point size rounds to 6 and is raised to 8.
            return Mathf.Max(8, Mathf.RoundToInt(size * Scale));
        }

        private static RectOffset Pad(float horizontal, float vertical)
        {
            // Px has already rounded, so the cast loses nothing. The same inset goes on both sides
            // of each axis.
            int width = (int)Px(horizontal);
            int height = (int)Px(vertical);
            return new RectOffset(width, width, height, height);
        }

        /// <summary>
        /// Call it from OnGUI, because a rebuild reads GUI.skin, which Unity allows only there. It
        /// is cheap to call every frame because it returns early when nothing has changed.
        /// </summary>
        internal static void Ensure(float scale)
        {
            // Unity's object test is false for a destroyed texture as well as for null, so lost
            // textures are repainted here.
            if (!CheckOn)
            {
                BuildTextures();
            }

            // Approximately avoids rebuilding on float noise. A new UiLook.Version forces a
            // rebuild at the same scale, because Borrow's result depends on it.
            if (Panel != null && Mathf.Approximately(scale, builtFor) && builtLook == UiLook.Version)
            {
                return;
            }

            builtFor = scale;
            builtLook = UiLook.Version;
            // Px and Pt read Scale, so it has to be set before the styles are built.
            Scale = scale;
            BuildStyles();
            // Borrow runs on freshly built styles, so no theme settings from an earlier build
            // carry over. If it throws, the styles keep what it applied before failing, and the
            // build still counts as done for this scale and version.
            try
            {
                Borrow();
            }
            catch (Exception problem)
            {
                Plugin.Warning("borrowed look: " + problem.Message);
            }
        }

        private static void BuildStyles()
        {
            // Text styles start as copies of Unity's label, so they take its font and other
            // defaults before sizes and colours are set.
            GUIStyle basic = GUI.skin.label;

            Panel = Framed(new GUIStyle(), Back, Edge);

            Title = Text(basic, 18, Gold, FontStyle.Bold);
            Section = Text(basic, 14, Gold, FontStyle.Bold);
            Section.alignment = TextAnchor.MiddleLeft;

            Label = Text(basic, 14, Ink);
            RowLabel = Text(basic, 14, Ink);
            RowLabel.alignment = TextAnchor.MiddleLeft;
            // RowLabel, RowDim, Value and Button all get the same 28-unit fixed height, which
            // keeps them level in one row.
            RowLabel.fixedHeight = Px(28);
            // A long label would otherwise spill through the value and control columns.
            RowLabel.clipping = TextClipping.Clip;
            RowTag = Text(basic, 11, Muted);
            RowTag.alignment = TextAnchor.MiddleRight;
            RowDim = Text(basic, 12, Muted);
            RowDim.alignment = TextAnchor.MiddleLeft;
            RowDim.fixedHeight = Px(28);
            RowDim.clipping = TextClipping.Clip;
            Value = Text(basic, 14, Ink, FontStyle.Bold);
            Value.alignment = TextAnchor.MiddleLeft;
            Value.fixedHeight = Px(28);

            Dim = Text(basic, 12, Muted);
            Dim.wordWrap = true;
            Hint = Text(basic, 12, Muted);
            Hint.wordWrap = true;
            Hint.alignment = TextAnchor.UpperLeft;

            // Text sets Warn's colour, then Framed wraps it in an amber fill and edge, making it a
            // text box.
            Warn = Framed(Text(basic, 12, PaleGold), new Color(0.20f, 0.14f, 0.05f, 0.95f),
                new Color(0.6f, 0.43f, 0.18f));
            Warn.wordWrap = true;
            Warn.padding = Pad(8, 6);

            Log = Text(basic, 12, Ink);
            Log.wordWrap = true;
            Log.richText = true;
            // An empty RectOffset clears the label's default margin, so stacked log lines sit
            // without gaps.
            Log.margin = new RectOffset();
            Log.padding = Pad(4, 1);
            LogBox = Framed(new GUIStyle(), new Color(0.04f, 0.045f, 0.05f, 0.9f), new Color(0.2f, 0.2f, 0.22f));
            LogLine = Text(basic, 12, Muted);
            LogLine.richText = true;
            LogLine.clipping = TextClipping.Clip;
            LogLine.alignment = TextAnchor.MiddleLeft;
            LogBox.padding = Pad(4, 4);

            // Framed sets all eight states at once; the hover and active lines after it then
            // replace just those two.
            Button = Framed(Text(GUI.skin.button, 13, Ink), Knob, KnobEdge);
            Button.hover.background = Frame(new Color(0.23f, 0.24f, 0.28f), HoverEdge);
            Button.active.background = Frame(new Color(0.3f, 0.25f, 0.15f), Gold);
            Button.padding = Pad(8, 4);
            Button.margin = Pad(2, 2);
            Button.fixedHeight = Px(28);
            Button.alignment = TextAnchor.MiddleCenter;
            Button.wordWrap = false;
            Button.clipping = TextClipping.Clip;

            // ButtonOn copies Button's sizes and then changes only colours, so the on and off
            // variants keep the same layout.
            ButtonOn = new GUIStyle(Button);
            SetText(ButtonOn, PaleGold);
            SetBackground(ButtonOn, Frame(new Color(0.33f, 0.26f, 0.13f), Gold));
            ButtonOn.hover.background = Frame(new Color(0.39f, 0.31f, 0.15f), PaleGold);

            // A taller, wrapping variant of Button. The On copy takes its height and font size
            // from ModsButton so both match.
            ModsButton = new GUIStyle(Button)
            {
                fixedHeight = Px(80),
                fontSize = Pt(12),
                wordWrap = true
            };
            ModsButtonOn = new GUIStyle(ButtonOn)
            {
                fixedHeight = ModsButton.fixedHeight,
                fontSize = ModsButton.fontSize,
                wordWrap = true
            };

            ListItem = new GUIStyle(Button) { alignment = TextAnchor.MiddleLeft };
            ListItemOn = new GUIStyle(ButtonOn) { alignment = TextAnchor.MiddleLeft };

            // The 34-unit left padding keeps text clear of the item's left side, and IconItemOn is
            // given the same padding.
            IconItem = new GUIStyle(ListItem) { padding = new RectOffset((int)Px(34), (int)Px(6), (int)Px(4), (int)Px(4)) };
            IconItemOn = new GUIStyle(ListItemOn) { padding = IconItem.padding };

            Tab = new GUIStyle(Button) { padding = Pad(3, 4), fontSize = Pt(12) };
            TabOn = new GUIStyle(ButtonOn) { padding = Tab.padding, fontSize = Tab.fontSize };
            IconTab = new GUIStyle(Tab) { padding = new RectOffset((int)Px(22), (int)Px(3), (int)Px(4), (int)Px(4)) };
            IconTabOn = new GUIStyle(TabOn) { padding = IconTab.padding };

            Danger = new GUIStyle(Button);
            SetText(Danger, new Color(1f, 0.86f, 0.8f));
            SetBackground(Danger, Frame(new Color(0.38f, 0.12f, 0.10f), new Color(0.8f, 0.33f, 0.27f)));
            Danger.hover.background = Frame(new Color(0.47f, 0.15f, 0.12f), new Color(0.95f, 0.45f, 0.36f));

            // Row has no normal background, so rows are transparent until hovered or pressed, when
            // a faint white wash shows.
            Row = new GUIStyle();
            Row.hover.background = Solid(new Color(1f, 1f, 1f, 0.05f));
            Row.active.background = Solid(new Color(1f, 1f, 1f, 0.09f));

            Field = Framed(Text(GUI.skin.textField, 14, Ink), new Color(0.04f, 0.045f, 0.05f), KnobEdge);
            Field.hover.background = Frame(new Color(0.04f, 0.045f, 0.05f), HoverEdge);
            Field.focused.background = Frame(new Color(0.04f, 0.045f, 0.05f), Gold);
            Field.padding = Pad(6, 4);
            Field.margin = Pad(2, 1);
            Field.fixedHeight = Px(26);
            Field.alignment = TextAnchor.MiddleLeft;
            Field.clipping = TextClipping.Clip;

            // The track texture colours only rows 5 and 6 of its 12, so the groove shows as a thin
            // line across the 18-unit height.
            SliderTrack = new GUIStyle { fixedHeight = Px(18), margin = Pad(4, 5) };
            SliderTrack.normal.background = track;
            SliderThumb = new GUIStyle { fixedWidth = Px(12), fixedHeight = Px(18) };
            SliderThumb.normal.background = Solid(Gold);
            // The thumb brightens both on hover and while dragged.
            SliderThumb.hover.background = SliderThumb.active.background = Solid(PaleGold);

            TabButton = Framed(new GUIStyle(), Back, Edge);
            TabButton.hover.background = Frame(new Color(0.12f, 0.12f, 0.14f, 0.97f), Gold);
            TabTip = Framed(Text(basic, 13, Ink), Back, Edge);
            TabTip.padding = Pad(8, 4);

            Cell = Framed(new GUIStyle(), new Color(0.11f, 0.115f, 0.13f, 0.95f), new Color(0.24f, 0.25f, 0.28f));
            Cell.hover.background = Frame(new Color(0.18f, 0.17f, 0.15f, 0.95f), Gold);
            CellOn = Framed(new GUIStyle(), new Color(0.30f, 0.24f, 0.12f, 0.95f), PaleGold);
            // Cell text is 9 points before scaling and wraps within the cell, while CellAmount
            // sits in the lower right corner.
            CellText = Text(basic, 9, Ink);
            CellText.alignment = TextAnchor.MiddleCenter;
            CellText.wordWrap = true;
            CellText.clipping = TextClipping.Clip;
            CellAmount = Text(basic, 12, PaleGold, FontStyle.Bold);
            CellAmount.alignment = TextAnchor.LowerRight;

            Window = Framed(new GUIStyle(), Back, Gold);
            Window.padding = Pad(14, 12);
            Tooltip = Framed(Text(basic, 13, Ink), new Color(0.05f, 0.05f, 0.06f, 0.97f), Edge);
            Tooltip.richText = true;
            Tooltip.wordWrap = true;
            Tooltip.padding = Pad(10, 8);
        }

        // Nullable: a theme says what it dislikes with transparency, and that means "keep the default."
        private static Color? LookColor(string role)
        {
            // With no colour source every role keeps its default.
            if (UiLook.Color == null)
                return null;
            try
            {
                var color = UiLook.Color(role);
                // An exception from the theme's lookup also counts as keeping the default.
                return color.a > 0 ? (Color?)color : null;
            }
            catch { return null; }
        }

        private static Texture2D Look(string name)
        {
            // Returns null without a texture source or when the source throws. Callers test the
            // result with Unity's object test.
            if (UiLook.Texture == null)
                return null;
            try
            {
                return UiLook.Texture(name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Reads a border or overflow for a named theme texture; a null result lets Put choose its
        /// own.
        /// </summary>
        private static RectOffset LookOffset(Func<string, RectOffset> source, string name)
        {
            if (source == null)
                return null;
            try
            {
                return source(name);
            }
            catch
            {
                return null;
            }
        }

        // A theme states its own edges. What it stays silent on gets a third of the
        // texture's shorter side, kept between two and sixteen pixels.
        private static void Put(GUIStyle style, string name, string hoverName = null)
        {
            var texture = Look(name);
            // With nothing in the theme for this name, the style stays exactly as BuildStyles made
            // it.
            if (!texture)
                return;
            SetBackground(style, texture);
            // The hover texture is set after SetBackground, so it replaces only hover and onHover.
            var hover = hoverName != null ? Look(hoverName) : null;
            if (hover)
                style.hover.background = style.onHover.background = hover;
            var border = LookOffset(UiLook.Border, name);
            if (border == null)
            {
                // A 64 by 40 texture gives 40 / 3 = 13 pixels per side. A 4 by 4 texture gives 1,
                // raised to 2. A 96 by 96 texture gives 32, cut to 16.
                int side = Mathf.Clamp(Mathf.Min(texture.width, texture.height) / 3, 2, 16);
                border = new RectOffset(side, side, side, side);
            }

            style.border = border;
            // Overflow is reset to zero when the theme names none, so no earlier value remains.
            style.overflow = LookOffset(UiLook.Overflow, name) ?? new RectOffset();
            // A frame whose edges fill a fixed height would leave no room for the content.
            if (style.fixedHeight > 0 && border.vertical >= style.fixedHeight)
                style.fixedHeight = Mathf.Max(style.fixedHeight, texture.height);
        }

        private static string FirstLook(params string[] names)
        {
            // Returns the first name the theme has a texture for, or null when none match; the
            // argument order sets the preference.
            foreach (var name in names)
                if (Look(name))
                    return name;
            return null;
        }

        // Applies the theme's checks, colours, fonts and frames over the built styles.
        private static void Borrow()
        {
            // Theme check art wins. Otherwise the painted checks return, which also undoes art
            // from a previous theme, and CheckOn itself is the last fallback.
            CheckOn = Look("check_on") ?? (ownCheckOn ? ownCheckOn : CheckOn);
            CheckOff = Look("check_off") ?? (ownCheckOff ? ownCheckOff : CheckOff);
            // Reset so a theme without frame_panel keeps no frame from an earlier build.
            PanelFrame = null;

            // With no texture, font or colour source there is nothing more to apply, so apart from
            // the checks the styles stay as built.
            if (UiLook.Texture == null && UiLook.Font == null && UiLook.Color == null)
                return;

            var title = LookColor("title");
            if (title != null)
                foreach (var style in new[] { Title, Section })
                    SetText(style, title.Value);

            // The label colour goes on wide, including buttons. The button_text block below then
            // overrides the buttons, so these two blocks must stay in this order.
            var text = LookColor("label");
            if (text != null)
                foreach (var style in new[] { Label, RowLabel, Button, ListItem, IconItem,
                    Tab, IconTab, ModsButton, TabTip, Tooltip })
                    SetText(style, text.Value);

            // A control's own text colour goes only on the controls themselves.
            var control = LookColor("button_text");
            if (control != null)
                foreach (var style in new[] { Button, ListItem, IconItem, Tab, IconTab, ModsButton })
                    SetText(style, control.Value);

            // The data colour covers values, log text, entered text and cell text, which the label
            // list leaves out.
            var data = LookColor("text");
            if (data != null)
                foreach (var style in new[] { Value, Log, Field, CellText })
                    SetText(style, data.Value);

            // The selected colour covers each On variant plus CellAmount. Danger is left out of
            // every colour block.
            var selected = LookColor("selected");
            if (selected != null)
                foreach (var style in new[] { ButtonOn, ModsButtonOn, ListItemOn, IconItemOn,
                    TabOn, IconTabOn, CellAmount })
                    SetText(style, selected.Value);

            var inset = LookColor("inset");
            // Fill and edge are the same colour, so LogBox becomes a flat inset with no visible
            // border. Put may still replace it below with inset art.
            if (inset != null)
                SetBackground(LogBox, Frame(inset.Value, inset.Value));

            // One face and its bold; without a bold face the regular one serves for both.
            var font = UiLook.Font;
            var heavy = UiLook.BoldFont ? UiLook.BoldFont : UiLook.Font;
            // Styles built with FontStyle.Bold get the bold face: Title, Section, Value and
            // CellAmount. Every other listed style gets the regular face.
            if (font)
                foreach (var style in new[] { Title, Section, Label, RowLabel, RowTag, RowDim,
                    Value, Dim, Hint, Warn, Log, LogLine, Button, ButtonOn, ModsButton,
                    ModsButtonOn, ListItem, ListItemOn, IconItem, IconItemOn, Tab, TabOn, IconTab,
                    IconTabOn, Danger, Field, TabTip, CellText, CellAmount, Tooltip })
                    style.font = style.fontStyle == FontStyle.Bold && heavy ? heavy : font;

            var plinth = Look("panel");
            if (plinth)
            {
                // The plinth is one solid piece; the grey field's edge frame would draw a
                // stroke straight across the stone.
                SetBackground(Panel, plinth);
                Panel.border = new RectOffset();
                Panel.overflow = new RectOffset();
            }

            // PanelFrame exists only when the theme has frame_panel. Window takes frame_panel, or
            // panel when that is missing.
            if (Look("frame_panel"))
            {
                PanelFrame = new GUIStyle();
                Put(PanelFrame, "frame_panel");
            }
            Put(Window, FirstLook("frame_panel", "panel"));
            Put(Tooltip, "frame_tooltip");
            Put(TabTip, "frame_tooltip");

            // Tabs use tab art or plain button art. Pressed buttons prefer tab_active and pressed
            // list items prefer row_selected, each falling back to the other.
            var plain = FirstLook("tab", "button");
            var pressed = FirstLook("tab_active", "row_selected");
            var listPressed = FirstLook("row_selected", "tab_active");
            // Every unpressed control shares button_hover for its hover art.
            foreach (var style in new[] { Button, ModsButton, ListItem, IconItem })
                Put(style, "button", "button_hover");
            foreach (var style in new[] { ButtonOn, ModsButtonOn })
                Put(style, pressed, "button_hover");
            foreach (var style in new[] { ListItemOn, IconItemOn })
                Put(style, listPressed, "button_hover");
            foreach (var style in new[] { Tab, IconTab })
                Put(style, plain, "button_hover");
            // Unlike the other pressed styles, TabOn and IconTabOn take tab_active with no
            // fallback.
            foreach (var style in new[] { TabOn, IconTabOn })
                Put(style, "tab_active", "button_hover");

            // Fields, the log box and cells take theme art when present; otherwise their built
            // frames stay.
            Put(Field, "field");
            Put(LogBox, "inset");
            Put(Cell, "slot");
        }

        private static GUIStyleState[] States(GUIStyle style)
        {
            // All eight states, including the on-states used by toggles, so a colour or background
            // set through this list holds in whatever state the control is in.
            return new[] { style.normal, style.hover, style.active, style.focused,
                style.onNormal, style.onHover, style.onActive, style.onFocused };
        }

        private static GUIStyle Text(GUIStyle from, float size, Color color, FontStyle fontStyle = FontStyle.Normal)
        {
            // richText and wordWrap are switched off whatever the source style had; callers turn
            // them back on where needed.
            GUIStyle style = new GUIStyle(from) { fontSize = Pt(size), fontStyle = fontStyle, richText = false, wordWrap = false };
            SetText(style, color);
            return style;
        }

        private static void SetText(GUIStyle style, Color color)
        {
            foreach (GUIStyleState state in States(style))
            {
                state.textColor = color;
            }
        }

        private static void SetBackground(GUIStyle style, Texture2D texture)
        {
            foreach (GUIStyleState state in States(style))
            {
                state.background = texture;
            }
        }

        private static GUIStyle Framed(GUIStyle style, Color fill, Color edge)
        {
            // A one-pixel border matches the one-pixel edge ring of Frame's 4 by 4 texture, so
            // when stretched the edge stays one pixel and only the 2 by 2 centre grows.
            SetBackground(style, Frame(fill, edge));
            style.border = new RectOffset(1, 1, 1, 1);
            return style;
        }

        private static Texture2D Frame(Color fill, Color edge)
        {
            // Pixel centres run from 0.5 to 3.5, so x < 1 or x > 3 picks the outer columns, and
            // likewise for rows, giving a ring of edge around a 2 by 2 fill. The key holds both
            // colours' text, so equal colours share one texture.
            return Flat("frame" + fill + edge, 4, 4, (x, y) =>
                x < 1 || y < 1 || x > 3 || y > 3 ? edge : fill);
        }

        private static Texture2D Solid(Color color)
        {
            return Flat("solid" + color, 2, 2, (x, y) => color);
        }

        private static Texture2D Flat(string key, int width, int height, Func<float, float, Color> pixel)
        {
            Texture2D cached;
            // The object test also rejects a cached texture Unity has destroyed. That texture is
            // then painted again and replaces the entry.
            if (flat.TryGetValue(key, out cached) && cached)
                return cached;
            cached = Paint(width, height, pixel);
            // Point filtering keeps the one-pixel edges crisp when the texture is stretched.
            cached.filterMode = FilterMode.Point;
            flat[key] = cached;
            return cached;
        }

        private static void BuildTextures()
        {
            // Styles built on earlier textures have to be rebuilt.
            builtFor = -1;
            var dark = new Color(0.08f, 0.08f, 0.09f);

            // Both checks are 32 by 32 boxes from Box: a clear 2-pixel margin, an edge ring out to
            // 4.5, and fill inside.
            CheckOff = Paint(32, 32, (x, y) => Box(x, y, 32, new Color(0.09f, 0.095f, 0.11f),
                new Color(0.48f, 0.46f, 0.42f)));
            CheckOn = Paint(32, 32, (x, y) =>
            {
                // The tick is a 3-pixel stroke through three points. Where its coverage is 1 the
                // box colour is fully replaced by dark, blending softly at the stroke's edges.
                float fill = Stroke(new Vector2(x, y), 3f,
                    new Vector2(8, 16.5f), new Vector2(13.5f, 11), new Vector2(24, 22.5f));
                return Color.Lerp(Box(x, y, 32, Gold, PaleGold), dark, fill);
            });
            // Kept as the fallback for themes without check art.
            ownCheckOn = CheckOn;
            ownCheckOff = CheckOff;
            // Arrows are gold with Triangle's coverage as alpha, so they are transparent outside
            // the triangle and antialiased along its edges.
            ArrowRight = Paint(32, 32, (x, y) => Tint(Gold,
                Triangle(new Vector2(x, y), new Vector2(11, 6), new Vector2(24, 16), new Vector2(11, 26))));
            ArrowLeft = Paint(32, 32, (x, y) => Tint(Gold,
                Triangle(new Vector2(x, y), new Vector2(21, 6), new Vector2(21, 26), new Vector2(8, 16))));
            ArrowDown = Paint(32, 32, (x, y) => Tint(Gold,
                Triangle(new Vector2(x, y), new Vector2(6, 22), new Vector2(26, 22), new Vector2(16, 9))));
            Line = Paint(2, 2, (x, y) => Edge);
            Mark = Paint(2, 2, (x, y) => PaleGold);
            Tick = Paint(2, 2, (x, y) => new Color(0, 0, 0, 0.55f));

            // Each of the 96 pixels covers a quarter hour: pixel 28 samples x = 28.5, which is
            // 7.125 hours. Repeat wrap makes sampling past either end continue from the other end
            // of the day.
            DayGradient = Paint(96, 1, (x, y) => DayColor((x / 96f) * 24f));
            DayGradient.wrapMode = TextureWrapMode.Repeat;

            // Only rows 5 and 6 of the 12 have centres between 4.5 and 7.5, so the groove is two
            // pixels of KnobEdge with clear rows above and below.
            track = Paint(4, 12, (x, y) => y > 4.5f && y < 7.5f ? KnobEdge : Color.clear);
        }

        private static Texture2D Paint(int width, int height, Func<float, float, Color> pixel)
        {
            // HideAndDontSave keeps the texture out of the hierarchy and from being unloaded with
            // unused assets. Bilinear is the default here, and Flat switches its own textures to
            // Point.
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            var colors = new Color[width * height];

            for (int py = 0; py < height; py++)
            {
                for (int px = 0; px < width; px++)
                {
                    // Sampling at pixel centres makes shape tests symmetric: on a 32-pixel box the
                    // first and last columns are both 0.5 from an edge.
                    colors[py * width + px] = pixel(px + 0.5f, py + 0.5f);
                }
            }

            texture.SetPixels(colors);
            // No mipmaps are built, and the second argument drops the CPU-side pixel copy, so
            // these textures cannot be read or repainted afterwards.
            texture.Apply(false, true);
            return texture;
        }

        private static Color DayColor(float hour)
        {
            // Key hours, each with a colour; the first and last colours match, so midnight joins
            // up.
            float[] hours = { 0f, 4.5f, 6f, 8f, 16.5f, 18.5f, 20.5f, 24f };
            Color[] colors =
            {
                new Color(0.05f, 0.07f, 0.17f),
                new Color(0.07f, 0.09f, 0.22f),
                new Color(0.93f, 0.55f, 0.32f),
                new Color(0.48f, 0.72f, 0.95f),
                new Color(0.52f, 0.76f, 0.96f),
                new Color(0.92f, 0.47f, 0.33f),
                new Color(0.12f, 0.11f, 0.27f),
                new Color(0.05f, 0.07f, 0.17f)
            };

            // Finds the first key at or past the hour and blends from the one before. At hour 7
            // the loop stops at i = 3 (8) and blends colours 2 and 3 by (7 - 6) / (8 - 6) = 0.5.
            // An hour past 24 falls through to the midnight colour.
            for (int i = 1; i < hours.Length; i++)
            {
                if (hour <= hours[i])
                {
                    return Color.Lerp(colors[i - 1], colors[i],
                        (hour - hours[i - 1]) / (hours[i] - hours[i - 1]));
                }
            }

            return colors[0];
        }

        private static Color Box(float x, float y, int size, Color fill, Color edge)
        {
            // Distance to the nearest side of a size-by-size square. At (3.5, 16.5) on 32 it is
            // 3.5, so that pixel is edge.
            float distance = Mathf.Min(Mathf.Min(x, y), Mathf.Min(size - x, size - y));
            if (distance < 2f)
                return Color.clear;

            return distance < 4.5f ? edge : fill;
        }

        private static Color Tint(Color color, float coverage)
        {
            return new Color(color.r, color.g, color.b, color.a * coverage);
        }

        private static float Triangle(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
        {
            // The sign of the cross product gives the vertex order. Multiplying by it makes the
            // distances positive inside whichever way the corners wind.
            float winding = Mathf.Sign((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
            float gap = Mathf.Min(winding * EdgeDistance(p, a, b), Mathf.Min(winding * EdgeDistance(p, b, c),
                winding * EdgeDistance(p, c, a)));
            // The smallest distance decides. Adding 0.5 and clamping gives a one-pixel ramp: 0.5
            // or more inside is full coverage, exactly on an edge is half, and 0.5 outside is
            // none.
            return Mathf.Clamp01(gap + 0.5f);
        }

        private static float EdgeDistance(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 direction = (b - a).normalized;
            // Cross product of the unit direction with p minus a: the signed perpendicular
            // distance in pixels, whose sign tells which side of the line p is on.
            return direction.x * (p.y - a.y) - direction.y * (p.x - a.x);
        }

        // Distance to a polyline, as a soft-edged width.
        private static float Stroke(Vector2 p, float width, params Vector2[] points)
        {
            // Keeps the smallest distance over all segments, so the point where segments join is
            // covered by both.
            float distance = float.MaxValue;
            for (int i = 0; i + 1 < points.Length; i++)
            {
                Vector2 segment = points[i + 1] - points[i];
                // Clamping the projection to 0..1 measures to the nearest point on the segment
                // rather than on its endless line.
                float along = Mathf.Clamp01(Vector2.Dot(p - points[i], segment) / segment.sqrMagnitude);
                distance = Mathf.Min(distance, Vector2.Distance(p, points[i] + segment * along));
            }
            // With width 3, distances up to 1 give full coverage, 1.5 gives 0.5, and 2 or more
            // gives 0.
            return Mathf.Clamp01(width / 2f - distance + 0.5f);
        }
    }
}
