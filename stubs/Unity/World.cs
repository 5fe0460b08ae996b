// Stand-in for Unity's scene-side parts (UnityEngine): cameras, lights, renderers, animators,
// particles, sounds, physics bodies and colliders with a plain ray test, layers, bounds, and the
// player's settings and services. Cameras and renderers are blank placeholders: they render
// nothing and a renderer's bounds are what its content sets.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum LightType { Directional = 1, Point = 2 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public enum AnimatorCullingMode { AlwaysAnimate }

    public enum RenderingThreadingMode { MultiThreaded = 2 }

    /// A component that needs the listed ones on its object (no stand-in carries one).
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
    }

    public struct Bounds
    {
        public Vector3 center, extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size => extents * 2f;
        internal Vector3 Min => center - extents;
        internal Vector3 Max => center + extents;

        public void Encapsulate(Bounds bounds)
        {
            Vector3 lo = Min, hi = Max, bl = bounds.Min, bh = bounds.Max;
            var min = new Vector3(Math.Min(lo.x, bl.x), Math.Min(lo.y, bl.y), Math.Min(lo.z, bl.z));
            var max = new Vector3(Math.Max(hi.x, bh.x), Math.Max(hi.y, bh.y), Math.Max(hi.z, bh.z));
            center = (min + max) * 0.5f;
            extents = (max - min) * 0.5f;
        }
    }

    public sealed class Camera : Behaviour
    {
        public int cullingMask = -1;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderTexture targetTexture;

        /// Draws nothing: the picture stays blank; the target is only named after what stood in view.
        public void Render()
        {
            if (targetTexture) targetTexture.name = string.Join(", ", Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None)
                .Where(r => r.enabled && (cullingMask & (1 << r.gameObject.layer)) != 0).Select(r => r.gameObject.name.Replace("(Clone)", "")));
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float intensity = 1f;
        public int cullingMask = -1;
    }

    /// What makes a part visible. Its bounds come from the content (a point where it stands until
    /// set).
    public class Renderer : Component
    {
        private Bounds? _bounds;

        public bool enabled { get; set; } = true;

        public Bounds bounds
        {
            get => _bounds ?? new Bounds(transform.position, Vector3.zero);
            set => _bounds = value;
        }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component { }

    public sealed class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;

        /// Evaluates the pose: nothing moves here.
        public void Update(float deltaTime) { }
    }

    public sealed class AudioSource : Behaviour { }

    public class Joint : Component { }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity, angularVelocity;
    }

    /// A shape that rays hit: its bounds, a point where it stands unless a subclass gives a size.
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;

        internal virtual Bounds Shape => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;

        internal override Bounds Shape => new Bounds(transform.position + transform.rotation * center, Vector3.one * (radius * 2f));
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        /// Every enabled collider on an active object whose box the ray passes through.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (var collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!collider.enabled) continue;
                var box = collider.Shape;
                float near = 0f, far = maxDistance;
                bool missed = false;
                for (int axis = 0; axis < 3 && !missed; axis++)
                {
                    float o = axis == 0 ? origin.x : axis == 1 ? origin.y : origin.z;
                    float v = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                    float lo = axis == 0 ? box.Min.x : axis == 1 ? box.Min.y : box.Min.z;
                    float hi = axis == 0 ? box.Max.x : axis == 1 ? box.Max.y : box.Max.z;
                    if (Math.Abs(v) < 1e-8f)
                    {
                        missed = o < lo || o > hi;
                        continue;
                    }
                    float t1 = (lo - o) / v, t2 = (hi - o) / v;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    missed = near > far;
                }
                if (!missed) hits.Add(new RaycastHit { collider = collider, distance = near });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        /// The project's layer names by number: Unity's own; the game's content adds its own.
        internal static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI",
            null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null,
            null, null, null, null, null, null, null, null };

        public static int NameToLayer(string layerName) => layerName == null ? -1 : Array.IndexOf(Names, layerName);
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    public static class SystemInfo
    {
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.MultiThreaded;
    }

    public static class Application
    {
        /// The system opens the address; the host prints it.
        public static void OpenURL(string url) => Stubs.Host.Game("open " + url);
    }
}
