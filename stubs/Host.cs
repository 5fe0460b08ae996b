// Stand-in for the Unity player's part of the host: the frame loop that sends the Unity messages
// and runs the IMGUI passes, the one keyboard and mouse state, the `screen` listing and the
// commands that the example host and the tests pass on (see README: "The example host").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace Stubs
{
    /// The keys and mouse buttons (KeyCode.Mouse0 and on) held in this frame and those that went
    /// down in it; and where the mouse is.
    public static class Keys
    {
        private static readonly HashSet<KeyCode> HeldNow = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> DownNow = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Holding = new HashSet<KeyCode>();
        private static readonly Vector2 Middle = new Vector2(UnityEngine.Screen.width / 2f, UnityEngine.Screen.height / 2f);

        public static bool Held(KeyCode code) => HeldNow.Contains(code);
        public static bool Down(KeyCode code) => DownNow.Contains(code);

        /// The mouse in GUI coordinates: from the top left of the screen, y downward.
        public static Vector2 Mouse { get; internal set; } = Middle;

        /// Pressed in the next frame, then released.
        public static void Press(IEnumerable<KeyCode> codes) => Queued.UnionWith(codes);

        /// Held from the next frame until released.
        internal static void Hold(IEnumerable<KeyCode> codes) => Holding.UnionWith(codes);
        internal static void Release(IEnumerable<KeyCode> codes) => Holding.ExceptWith(codes);

        internal static void BeginFrame()
        {
            var before = new HashSet<KeyCode>(HeldNow);
            HeldNow.Clear();
            HeldNow.UnionWith(Queued);
            HeldNow.UnionWith(Holding);
            DownNow.Clear();
            DownNow.UnionWith(HeldNow.Where(k => !before.Contains(k) || Queued.Contains(k)));
            Queued.Clear();
        }

        internal static void Reset()
        {
            HeldNow.Clear();
            DownNow.Clear();
            Queued.Clear();
            Holding.Clear();
            Mouse = Middle;
        }
    }

    public static class Host
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<Component> Started = new HashSet<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static List<(string Kind, string Text, object Control)> _listed = new List<(string, string, object)>();

        /// Everything printed since the last Reset, a line each.
        public static readonly List<string> Output = new List<string>();

        /// Also write printed lines to standard output (the example host sets this).
        public static bool Echo { get; set; }

        /// What the game does by itself, by verb (`game VERB ARGS`); the game's content fills it.
        public static readonly Dictionary<string, Func<string[], string>> GameVerbs = new Dictionary<string, Func<string[], string>>();

        public static void Print(string line)
        {
            Output.Add(line);
            if (Echo) System.Console.WriteLine(line);
        }

        /// A line of what the game did, as `game: ...`.
        public static void Game(string what) => Print("game: " + what);

        // ---- Unity messages

        private static MethodInfo Message(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            return method;
        }

        internal static void Send(Component c, string message)
        {
            var method = Message(c, message);
            if (method == null) return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e) when (!(e.InnerException is ExitGUIException))
            {
                Print($"[Error  :     Unity] {message} of {c.GetType().Name}: {e.InnerException}");
            }
            catch (TargetInvocationException)
            {
            }
        }

        internal static void Awaken(Component c)
        {
            if (!(c is MonoBehaviour mb) || !Awoken.Add(c)) return;
            Send(c, "Awake");
            if (mb.enabled && !c.Destroyed) Send(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (var c in go.ActiveBelow().SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(c => !c.Destroyed).ToList())
            {
                if (active && !Awoken.Contains(c)) Awaken(c);
                else if (c.enabled) Send(c, active ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyLater(Object o) => PendingDestroy.Add(o);

        internal static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            if (!(o is GameObject) && !(o is Component))
            {
                o.Destroyed = true;
                return;
            }
            var components = (o is GameObject go ? go.Self().SelectMany(g => g.Components).ToList() : new List<Component> { (Component)o })
                .Where(c => !c.Destroyed).ToList();
            foreach (var c in components.OfType<MonoBehaviour>())
            {
                if (c.enabled && c.gameObject.activeInHierarchy && Awoken.Contains(c)) Send(c, "OnDisable");
                if (Awoken.Contains(c)) Send(c, "OnDestroy");
            }
            foreach (var c in components)
            {
                c.Destroyed = true;
                Awoken.Remove(c);
                Started.Remove(c);
            }
            if (o is GameObject g2)
            {
                g2.transform.SetParent(null, true);
                foreach (var each in g2.Self().ToList())
                {
                    each.Destroyed = true;
                    Live.Remove(each);
                }
            }
        }

        private static List<MonoBehaviour> Running() => Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(c => c.enabled && !c.Destroyed).ToList();

        /// One frame: Start for new behaviours, then FixedUpdate, Update, LateUpdate, the UI's
        /// scheduled items and the OnGUI passes; objects destroyed in it go at its end.
        public static void Frame() => Frame(null);

        /// A frame whose OnGUI passes carry the input event (a mouse or key event).
        private static void Frame(Event input)
        {
            Time.frameCount++;
            Keys.BeginFrame();
            foreach (var c in Running().Where(c => Started.Add(c))) Send(c, "Start");
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var c in Running()) Send(c, message);
            ScheduledItem.Tick();
            Imgui.Frame(Running().Where(c => Message(c, "OnGUI") != null).ToList(), c => Send(c, "OnGUI"), input, Keys.Mouse);
            foreach (var o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
        }

        /// Destroys everything and forgets all state, for a new start in the same process.
        public static void Reset()
        {
            foreach (var go in Live.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            Live.Clear();
            PendingDestroy.Clear();
            ScheduledItem.All.Clear();
            BepInEx.Bootstrap.Chainloader.PluginInfos.Clear();
            GameVerbs.Clear();
            Output.Clear();
            Keys.Reset();
            Imgui.Reset();
            _listed.Clear();
        }

        // ---- The screen

        private static IEnumerable<UIDocument> Documents() => Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.Components).OfType<UIDocument>().Where(d => d.enabled && d.rootVisualElement.panel != null);

        /// What the last frame showed: the IMGUI controls of its Repaint pass, then the UI trees.
        private static IEnumerable<(string Kind, string Text, object Control)> Controls()
        {
            foreach (var d in Imgui.Controls)
            {
                string off = d.Enabled || d.Kind == "label" || d.Kind == "image" ? "" : "disabled ";
                string range = d.Kind == "slider" ? $"{d.Min.ToString("0.##", CultureInfo.InvariantCulture)}-{d.Max.ToString("0.##", CultureInfo.InvariantCulture)} " : "";
                yield return ($"{d.Kind} {off}{range}", d.Text, d);
            }
            foreach (var doc in Documents())
                foreach (var e in doc.rootVisualElement.Query<VisualElement>().Where(e => e.Displayed))
                {
                    string off = e.enabledInHierarchy ? "" : "disabled ";
                    switch (e)
                    {
                        case Button b: yield return ($"button {off}", b.text, b); break;
                        case Toggle t: yield return ($"toggle {off}{(t.value ? "on" : "off")} ", t.label, t); break;
                        case TextField f: yield return ($"field {off}", f.value, f); break;
                        case Label l when !string.IsNullOrEmpty(l.text): yield return ("label ", l.text, l); break;
                    }
                }
        }

        /// The controls on screen, numbered as `click #N`, `type N` and `slide N` take them.
        public static string Screen()
        {
            _listed = Controls().ToList();
            return string.Join("\n", _listed.Select((c, i) => $"[{i}] {c.Kind}\"{c.Text}\"{Where(c.Control)}"));
        }

        /// Where an IMGUI control stands on the screen, for `drag`; then its font and background
        /// where they are not the default skin's.
        private static string Where(object control) => control is Drawn d
            ? FormattableString.Invariant($" at {d.Screen.x:0},{d.Screen.y:0} {d.Screen.width:0}x{d.Screen.height:0}") + d.Look : "";

        /// Text and pictures only show; they are clicked when nothing else has the text.
        private static bool Passive(object control) => control is Label || control is Drawn d && (d.Kind == "label" || d.Kind == "image");

        private static object Find(string what)
        {
            if (what.StartsWith("#") && int.TryParse(what.Substring(1), out int n))
                return n < _listed.Count ? _listed[n].Control : null;
            var all = Controls().Where(c => !(c.Control is Label)).OrderBy(c => Passive(c.Control)).ToList();
            return all.FirstOrDefault(c => c.Text == what).Control
                ?? all.FirstOrDefault(c => c.Text != null && c.Text.Contains(what)).Control;
        }

        /// The same control in the last frame: the one of that kind and text drawn as often before.
        private static Drawn Same(Drawn d) => Imgui.Controls.FirstOrDefault(c => c.Kind == d.Kind && c.Text == d.Text && c.Occurrence == d.Occurrence);

        /// Scrolls the views around the control until it shows, as the wheel would; null when it
        /// is gone.
        private static Drawn Reveal(Drawn d)
        {
            for (int tries = 0; tries < 8; tries++)
            {
                var now = Same(d);
                if (now == null) return null;
                if (now.Visible.width > 0 && now.Visible.height > 0) return now;
                int moved = -1;
                for (int i = 0; i < now.Scrolls.Length && moved < 0; i++)
                {
                    int number = now.Scrolls[i];
                    if (number >= Imgui.Scrolls.Count) break;
                    var view = Imgui.Scrolls[number];
                    Rect target = i + 1 < now.Scrolls.Length && now.Scrolls[i + 1] < Imgui.Scrolls.Count ? Imgui.Scrolls[now.Scrolls[i + 1]].Port : now.Screen;
                    if (target.center.y >= view.View.y && target.center.y < view.View.yMax) continue;
                    // The target's middle within the content goes to the middle of the view.
                    float middle = target.center.y - view.Port.y + view.Position.y;
                    Imgui.ScrollNextFrame(number, new Vector2(0, Math.Max(0, middle - view.Port.height / 2)));
                    moved = number;
                }
                if (moved < 0) return now;
                Frame();
            }
            return Same(d);
        }

        /// Presses the mouse button over the control in one frame, lets go in the next, and
        /// leaves one more frame for what the click queued.
        private static void ClickAt(Vector2 at, int button, KeyCode[] modifiers, float? slid = null)
        {
            var mouse = new[] { KeyCode.Mouse0 + button };
            Keys.Mouse = at;
            Keys.Hold(modifiers.Concat(mouse));
            Frame(new Event { type = EventType.MouseDown, button = button, Slid = slid });
            Keys.Release(mouse);
            Frame(new Event { type = EventType.MouseUp, button = button });
            Keys.Release(modifiers);
            Frame();
        }

        private static void Click(object control, int button, KeyCode[] modifiers)
        {
            switch (control)
            {
                case Drawn d:
                    var shown = Reveal(d);
                    if (shown != null && shown.Visible.width > 0 && shown.Visible.height > 0)
                    {
                        ClickAt(shown.Centre, button, modifiers);
                        return;
                    }
                    Print($"host: \"{d.Text}\" is {(shown == null ? "gone" : "out of view")}");
                    break;
                case Button b when button == 0: b.Click(); break;
                case Toggle t when button == 0 && t.enabledInHierarchy: t.value = !t.value; break;
            }
            Frame();
        }

        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt,
            KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftCommand, KeyCode.RightCommand,
        };

        /// `click [MODIFIERS] T`: a first word such as LeftShift or LeftShift+LeftAlt is held
        /// during the click.
        private static void ClickCommand(string rest, int button)
        {
            var modifiers = new KeyCode[0];
            var words = rest.Split(new[] { ' ' }, 2);
            if (words.Length == 2)
            {
                var keys = words[0].Split('+').Select(k => Enum.TryParse(k, out KeyCode code) ? code : KeyCode.None).ToArray();
                if (keys.All(k => ModifierKeys.Contains(k)))
                {
                    modifiers = keys;
                    rest = words[1].Trim();
                }
            }
            var control = Find(rest);
            if (control == null)
            {
                Print($"host: no control \"{rest}\"");
                Frame();
            }
            else Click(control, button, modifiers);
        }

        private static object Listed(string number) => int.TryParse(number, out int n) && n >= 0 && n < _listed.Count ? _listed[n].Control : null;

        /// Runs one command of the host (README: "The example host"); returns what it prints.
        public static string Run(string line)
        {
            int from = Output.Count;
            var parts = line.Trim().Split(new[] { ' ' }, 2);
            string verb = parts[0], rest = parts.Length > 1 ? parts[1].Trim() : "";
            switch (verb)
            {
                case "":
                    break;
                case "key":
                    // A tap: down in one frame, up in the next.
                    var codes = rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray();
                    Keys.Press(codes);
                    Frame(new Event { type = EventType.KeyDown });
                    Frame(new Event { type = EventType.KeyUp });
                    break;
                case "click":
                    ClickCommand(rest, 0);
                    break;
                case "rclick":
                    ClickCommand(rest, 1);
                    break;
                case "hover":
                    // The mouse rests there for half a second, long enough for a tooltip.
                    var hovered = Find(rest) as Drawn;
                    var over = hovered != null ? Reveal(hovered) : null;
                    if (over == null || over.Visible.width <= 0 || over.Visible.height <= 0) Print($"host: no control \"{rest}\" to hover");
                    else Keys.Mouse = over.Centre;
                    for (int i = 0; i < 30; i++) Frame();
                    break;
                case "type":
                    var words = rest.Split(new[] { ' ' }, 2);
                    string text = words.Length > 1 ? words[1] : "";
                    switch (Listed(words[0]))
                    {
                        case TextField field:
                            field.value = text;
                            Frame();
                            break;
                        case Drawn d when d.Kind == "field":
                            // Clicked into, then the text replaces what it held.
                            Click(d, 0, new KeyCode[0]);
                            Frame(new Event { type = EventType.KeyDown, Typed = text });
                            break;
                        default:
                            Print($"host: no text field {words[0]}");
                            Frame();
                            break;
                    }
                    break;
                case "slide":
                    var args2 = rest.Split(new[] { ' ' }, 2);
                    if (Listed(args2[0]) is Drawn slider && slider.Kind == "slider" && args2.Length == 2
                        && float.TryParse(args2[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                    {
                        var at = Reveal(slider);
                        if (at == null)
                        {
                            Print($"host: slider {args2[0]} is gone");
                            Frame();
                            break;
                        }
                        float t = at.Max != at.Min ? Mathf.Clamp01((value - at.Min) / (at.Max - at.Min)) : 0;
                        var point = new Vector2(at.Screen.x + at.Thumb / 2 + t * (at.Screen.width - at.Thumb), at.Screen.center.y);
                        ClickAt(point, 0, new KeyCode[0], value);
                    }
                    else
                    {
                        Print($"host: no slider {rest}");
                        Frame();
                    }
                    break;
                case "drag":
                    // Pressed at the first point, dragged to the second and let go there (screen
                    // pixels from the top left); the mouse stays there.
                    var points = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(w => float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : float.NaN).ToArray();
                    if (points.Length != 4 || points.Any(float.IsNaN))
                    {
                        Print("host: usage: drag X1 Y1 X2 Y2");
                        Frame();
                        break;
                    }
                    var leftButton = new[] { KeyCode.Mouse0 };
                    Keys.Mouse = new Vector2(points[0], points[1]);
                    Keys.Hold(leftButton);
                    Frame(new Event { type = EventType.MouseDown });
                    Keys.Mouse = new Vector2(points[2], points[3]);
                    Frame(new Event { type = EventType.MouseDrag });
                    Keys.Release(leftButton);
                    Frame(new Event { type = EventType.MouseUp });
                    Frame();
                    break;
                case "frames":
                    for (int i = int.Parse(rest, CultureInfo.InvariantCulture); i > 0; i--) Frame();
                    break;
                case "game":
                    var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (args.Length > 0 && GameVerbs.TryGetValue(args[0], out var act)) Print("game: " + act(args.Skip(1).ToArray()));
                    else Print($"host: the game has no verb \"{rest}\"; it knows: {string.Join(", ", GameVerbs.Keys)}");
                    Frame();
                    break;
                case "screen":
                    Print(Screen());
                    break;
                default:
                    Print($"host: unknown command \"{verb}\"");
                    break;
            }
            return string.Join("\n", Output.Skip(from));
        }
    }
}
