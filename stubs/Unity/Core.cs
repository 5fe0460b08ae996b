// Stand-in for Unity's core module (UnityEngine): objects, components, the transform, the maths
// types and the frame clock. The host's frame loop (Stubs.Host) calls the Unity messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public enum CursorLockMode { None, Locked, Confined }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = ++_nextId;
        internal bool Destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.Destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override string ToString() => name;

        /// Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object o)
        {
            if (o) Stubs.Host.DestroyLater(o);
        }

        /// <summary>
        /// This does nothing here, whereas in Unity it keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, mode);

        /// <summary>
        /// The sort mode is ignored, and results come in the order the GameObjects were made, then
        /// in component order; Unity sorts by instance ID when asked. Only components are found
        /// here, whereas Unity also returns GameObjects when T is GameObject.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
            => Stubs.Host.Live.SelectMany(g => g.Components).Where(c => !c.Destroyed).OfType<T>()
                .Where(c => inactive == FindObjectsInactive.Include || (c as Component).gameObject.activeInHierarchy)
                .ToArray();

        /// <summary>
        /// Only a GameObject, or a component copied with its whole GameObject, can be instantiated
        /// here; Unity also copies other objects, such as a ScriptableObject.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.Clone(null, true, g =>
            {
                g.transform.position = position;
                g.transform.rotation = rotation;
            });
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// A copy under the parent; its scripts wake only if it is active there.
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var copy = source.Clone(null, true, g =>
            {
                if (parent == null) return;
                if (instantiateInWorldSpace)
                {
                    g.transform.position = source.transform.position;
                    g.transform.rotation = source.transform.rotation;
                }
                g.transform.SetParent(parent, instantiateInWorldSpace);
            });
            return original is GameObject ? copy as T : copy.GetComponent(original.GetType()) as T;
        }

        /// At once, not at the end of the frame.
        public static void DestroyImmediate(Object o)
        {
            if (o) Stubs.Host.DestroyNow(o);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) Stubs.Host.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// This only constructs the object, whereas Unity's CreateInstance also calls its Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Attach(new Transform());
            Stubs.Host.Live.Add(this);
        }

        /// A RectTransform among the types takes the place of the plain Transform.
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var place = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t));
            Attach(place != null ? (Component)Activator.CreateInstance(place, true) : new Transform());
            Stubs.Host.Live.Add(this);
            foreach (var type in components.Where(t => t != place)) AddComponent(type);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Stubs.Host.ActivationChanged(this, activeInHierarchy);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Stubs.Host.Awaken(c);
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            // The component's name is copied now, so renaming the GameObject later leaves its
            // components' names as they were; in Unity a component's name is always its
            // GameObject's name.
            c.name = name;
            Components.Add(c);
        }

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Self().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components)
                .Where(c => !c.Destroyed).OfType<T>().ToArray();

        /// <summary>
        /// Inactive GameObjects are searched too, whereas Unity's GetComponentInParent without
        /// includeInactive only looks at active ones.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        internal IEnumerable<GameObject> Self() => new[] { this }.Concat(transform.Children.SelectMany(c => c.gameObject.Self()));

        /// This object and the children below it that are active of themselves.
        internal IEnumerable<GameObject> ActiveBelow() => new[] { this }.Concat(transform.Children
            .Where(c => c.gameObject.activeSelf).SelectMany(c => c.gameObject.ActiveBelow()));

        /// A copy of this object and its children with member-wise copies of their components;
        /// placed by `place`, then its scripts wake where it is active.
        internal GameObject Clone(Transform parent, bool root, Action<GameObject> place = null)
        {
            var copy = new GameObject(name + (root ? "(Clone)" : "")) { layer = layer, _active = _active };
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var c in Components.Skip(1).Where(c => !c.Destroyed))
            {
                // MemberwiseClone is shallow: a list, an array or any other reference in a field
                // is shared by the original and the copy, and references to objects inside the
                // copied hierarchy still point at the originals. Unity's Instantiate gives the
                // copy its own serialized data and remaps such references to the copies.
                var clone = (Component)c.MemberwiseCloneOf();
                clone.Destroyed = false;
                copy.Attach(clone);
            }
            foreach (var child in transform.Children.ToList())
                child.gameObject.Clone(copy.transform, false);
            if (!root) return copy;
            place?.Invoke(copy);
            foreach (var c in copy.Self().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.Skip(1)).ToList())
                Stubs.Host.Awaken(c);
            return copy;
        }
    }

    internal static class CloneHelper
    {
        private static readonly System.Reflection.MethodInfo Memberwise =
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public static object MemberwiseCloneOf(this object o) => Memberwise.Invoke(o, null);
    }

    /// Position and rotation are kept relative to the parent (no scale).
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : parent.rotation.Inverse() * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : parent.rotation.Inverse() * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position;
            Quaternion turned = rotation;
            parent?.Children.Remove(this);
            parent = p;
            p?.Children.Add(this);
            if (!worldPositionStays) return;
            position = at;
            rotation = turned;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero => new Vector2(0, 0);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector2 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Math.Max(a.x, b.x), Math.Max(a.y, b.y));

        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    /// A rectangle in GUI coordinates: y grows downward.
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect zero => new Rect(0, 0, 0, 0);
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 position => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);

        public bool Contains(Vector2 point) => point.x >= x && point.x < xMax && point.y >= y && point.y < yMax;
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        internal Quaternion Inverse() => new Quaternion(-x, -y, -z, w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }

        private static Quaternion Axis(Vector3 axis, float degrees)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        /// Unity's order: around z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
            => Axis(Vector3.up, y) * Axis(new Vector3(1, 0, 0), x) * Axis(new Vector3(0, 0, 1), z);

        /// The shortest turn that takes one direction to the other.
        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var a = fromDirection.normalized;
            var b = toDirection.normalized;
            float dot = Vector3.Dot(a, b);
            if (dot < -0.999999f)
            {
                var axis = Vector3.Cross(new Vector3(1, 0, 0), a);
                if (axis.sqrMagnitude < 1e-6f) axis = Vector3.Cross(new Vector3(0, 1, 0), a);
                return Axis(axis.normalized, 180f);
            }
            var c = Vector3.Cross(a, b);
            var q = new Quaternion(c.x, c.y, c.z, 1f + dot);
            float n = (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new Quaternion(q.x / n, q.y / n, q.z / n, q.w / n);
        }

        public static Quaternion LookRotation(Vector3 forward)
        {
            var f = forward.normalized;
            float yaw = (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI);
            float pitch = (float)(-Math.Asin(Math.Max(-1, Math.Min(1, f.y))) * 180 / Math.PI);
            return Euler(pitch, yaw, 0);
        }

        public Vector3 eulerAngles
        {
            get
            {
                var f = this * Vector3.forward;
                var u = this * Vector3.up;
                float yaw = (float)(Math.Atan2(f.x, f.z) * 180 / Math.PI);
                float pitch = (float)(-Math.Asin(Math.Max(-1, Math.Min(1, f.y))) * 180 / Math.PI);
                var flat = Euler(pitch, yaw, 0);
                var r = flat * Vector3.up;
                float roll = (float)(Math.Atan2(Vector3.Dot(Vector3.Cross(r, u), f), Vector3.Dot(r, u)) * 180 / Math.PI);
                return new Vector3((pitch + 360) % 360, (yaw + 360) % 360, (roll + 360) % 360);
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color clear => new Color(0, 0, 0, 0);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class Random
    {
        /// <summary>
        /// The generator is seeded with a fixed value, so every run draws the same sequence,
        /// whereas Unity seeds its generator differently at each start.
        /// </summary>
        private static readonly System.Random Source = new System.Random(1);
        /// <summary>
        /// Max is never returned here because NextDouble stays below 1, whereas Unity's float Range
        /// can return max.
        /// </summary>
        public static float Range(float min, float max) => min + (float)Source.NextDouble() * (max - min);

        /// From min up to, but not including, max.
        public static int Range(int min, int max) => max > min ? Source.Next(min, max) : min;

        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
                return p;
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                Vector2 p;
                do p = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (p.sqrMagnitude > 1f);
                return p;
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Every frame lasts exactly Step seconds, so game, unscaled and real time all equal
        /// frameCount / 60 with no time scale; frame 90, for example, gives 1.5 seconds. In Unity
        /// these follow the real clock, and unscaledTime and realtimeSinceStartup ignore
        /// Time.timeScale.
        /// </summary>
        public const float Step = 1f / 60f;
        public static float time => frameCount * Step;
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float deltaTime => Step;
        public static float unscaledDeltaTime => Step;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is a fixed 1920 by 1080, whereas Unity reports the size of the actual window
        /// or display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        /// <summary>
        /// These values are only stored and nothing locks or hides a pointer, as Unity does.
        /// </summary>
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
