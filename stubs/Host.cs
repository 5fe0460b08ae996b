// Stand-in for the Unity player's part of the host: the frame loop that sends the Unity messages,
// the one keyboard state, the `screen` listing and the commands that the example host and the
// tests pass on (see README: "The example host").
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
    /// The keys held in this frame and those that went down in it.
    public static class Keys
    {
        private static readonly HashSet<KeyCode> HeldNow = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> DownNow = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Queued = new HashSet<KeyCode>();

        public static bool Held(KeyCode code) => HeldNow.Contains(code);
        public static bool Down(KeyCode code) => DownNow.Contains(code);

        /// Pressed in the next frame, then released.
        public static void Press(IEnumerable<KeyCode> codes) => Queued.UnionWith(codes);

        internal static void BeginFrame()
        {
            DownNow.Clear();
            DownNow.UnionWith(Queued);
            HeldNow.Clear();
            HeldNow.UnionWith(Queued);
            Queued.Clear();
        }

        internal static void Reset()
        {
            HeldNow.Clear();
            DownNow.Clear();
            Queued.Clear();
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
            if (Echo) Console.WriteLine(line);
        }

        /// A line of what the game did, as `game: ...`.
        public static void Game(string what) => Print("game: " + what);

        // ---- Unity messages

        internal static void Send(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var t = c.GetType(); t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Print($"[Error  :     Unity] {message} of {c.GetType().Name}: {e.InnerException}");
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
            foreach (var c in go.Self().SelectMany(g => g.Components).OfType<MonoBehaviour>().ToList())
            {
                if (active && !Awoken.Contains(c)) Awaken(c);
                else if (c.enabled) Send(c, active ? "OnEnable" : "OnDisable");
            }
        }

        internal static void DestroyLater(Object o) => PendingDestroy.Add(o);

        private static void DestroyNow(Object o)
        {
            if (o.Destroyed) return;
            var components = o is GameObject go ? go.Self().SelectMany(g => g.Components).ToList() : new List<Component> { (Component)o };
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
                foreach (var each in g2.Self().ToList())
                {
                    each.Destroyed = true;
                    Live.Remove(each);
                }
        }

        private static List<MonoBehaviour> Running() => Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.Components).OfType<MonoBehaviour>().Where(c => c.enabled && !c.Destroyed).ToList();

        /// One frame: Start for new behaviours, then FixedUpdate, Update, LateUpdate, the UI's
        /// scheduled items and OnGUI; objects destroyed in it go at its end.
        public static void Frame()
        {
            Time.frameCount++;
            Keys.BeginFrame();
            foreach (var c in Running().Where(c => Started.Add(c))) Send(c, "Start");
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var c in Running()) Send(c, message);
            ScheduledItem.Tick();
            foreach (var c in Running()) Send(c, "OnGUI");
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
            _listed.Clear();
        }

        // ---- The screen

        private static IEnumerable<UIDocument> Documents() => Live.Where(g => g.activeInHierarchy)
            .SelectMany(g => g.Components).OfType<UIDocument>().Where(d => d.enabled && d.rootVisualElement.panel != null);

        private static IEnumerable<(string Kind, string Text, object Control)> Controls()
        {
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
            return string.Join("\n", _listed.Select((c, i) => $"[{i}] {c.Kind}\"{c.Text}\""));
        }

        private static object Find(string what)
        {
            if (what.StartsWith("#") && int.TryParse(what.Substring(1), out int n))
                return n < _listed.Count ? _listed[n].Control : null;
            var all = Controls().Where(c => !(c.Control is Label)).ToList();
            return all.FirstOrDefault(c => c.Text == what).Control
                ?? all.FirstOrDefault(c => c.Text != null && c.Text.Contains(what)).Control;
        }

        private static void Click(object control)
        {
            switch (control)
            {
                case Button b: b.Click(); break;
                case Toggle t when t.enabledInHierarchy: t.value = !t.value; break;
            }
        }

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
                    Keys.Press(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)));
                    Frame();
                    Frame();
                    break;
                case "click":
                    var control = Find(rest);
                    if (control == null) Print($"host: no control \"{rest}\"");
                    else Click(control);
                    Frame();
                    break;
                case "type":
                    var words = rest.Split(new[] { ' ' }, 2);
                    if (int.Parse(words[0]) < _listed.Count && _listed[int.Parse(words[0])].Control is TextField field)
                        field.value = words.Length > 1 ? words[1] : "";
                    else Print($"host: no text field {words[0]}");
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
