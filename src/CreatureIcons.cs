/*
 * Renders creature icons lazily. Get records a prefab as wanted, and Update renders at most two
 * queued prefabs per call in request order, caching each sprite, or null on failure, in done.
 * Render places a copy under an inactive stage 5000 units up and strips its scripts and physics.
 * It moves the copy to layer 31, which only the hidden camera and light see, frames it from its
 * renderer bounds and reads the 128-pixel render texture into a new sprite. Setup creates that
 * camera, light and texture once and keeps them across scene loads.
 */
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu
{
    // Icons for the creature list, rendered with Unity from the game's own
    // prefabs: a stripped copy is photographed by a hidden camera parked far
    // above the world.
    internal static class CreatureIcons
    {
        const int Size = 128;
        const int Layer = 31;
        /// <summary>
        /// Icons rendered per Update call, which spreads the cost over frames.
        /// </summary>
        const int PerFrame = 2;
        static readonly Vector3 Stage = new Vector3(0f, 5000f, 0f);

        static Camera camera;
        static Light light;
        static RenderTexture target;
        /// <summary>
        /// Finished prefabs, including null for failed ones, so a failure is not retried.
        /// </summary>
        static readonly Dictionary<GameObject, Sprite> done = new Dictionary<GameObject, Sprite>();
        static readonly List<GameObject> wanted = new List<GameObject>();

        // Null until a few frames after first asked for.
        internal static Sprite Get(GameObject prefab)
        {
            if (!prefab) return null;
            Sprite sprite;
            if (done.TryGetValue(prefab, out sprite)) return sprite;
            // Each prefab is queued once. Repeated calls before it is rendered return null without
            // growing the queue.
            if (!wanted.Contains(prefab)) wanted.Add(prefab);
            return null;
        }

        /// <summary>
        /// True once a render was attempted, whether or not it produced a sprite. This lets callers
        /// tell a pending icon from one that failed.
        /// </summary>
        internal static bool Tried(GameObject prefab)
        {
            return prefab && done.ContainsKey(prefab);
        }

        internal static void Update()
        {
            int made = 0;
            while (made < PerFrame && wanted.Count > 0)
            {
                // First in, first out.
                GameObject prefab = wanted[0];
                wanted.RemoveAt(0);
                Sprite sprite = null;
                try { sprite = Render(prefab); }
                catch (System.Exception e) { Plugin.Log.LogInfo("no icon for " + (prefab ? prefab.name : "?") + ": " + e.Message); }
                // null is a verdict too: a prefab that gave no icon must never
                // be asked again every few frames.
                if (prefab) done[prefab] = sprite;
                made++;
            }
        }

        static Sprite Render(GameObject prefab)
        {
            Setup();
            GameObject stage = new GameObject("AdminMenu icon");
            // Kept inactive, so the copy made under it does not wake its scripts before Strip
            // removes them.
            stage.SetActive(false);
            stage.transform.position = Stage;
            // Keeps the copy's ZNetView from initialising on the network.
            bool force = ZNetView.m_forceDisableInit; ZNetView.m_forceDisableInit = true;
            GameObject copy;
            // The flag is restored even if Instantiate throws.
            try { copy = Object.Instantiate(prefab, stage.transform, false); }
            finally { ZNetView.m_forceDisableInit = force; }
            // The stage and the copy are destroyed however the render ends, including on the early
            // null returns.
            try
            {
                Strip(copy);
                // Any script still left could come to life once the copy is
                // activated. Give up on the icon instead.
                if (copy.GetComponentsInChildren<MonoBehaviour>(true).Length != 0) return null;
                copy.transform.localPosition = Vector3.zero;
                // Every icon uses the same 145-degree turn, so all icons share one viewing angle.
                copy.transform.localRotation = Quaternion.Euler(0f, 145f, 0f);
                // Every child goes to layer 31, the only layer in the camera's and light's culling
                // masks.
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = Layer;
                // Must be active while the camera draws.
                stage.SetActive(true);
                // Only animators on objects now active are found. AlwaysAnimate stops them being
                // skipped as off-screen, and the 0.1 s update applies a pose before the shot.
                foreach (Animator animator in copy.GetComponentsInChildren<Animator>())
                {
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    animator.Update(0.1f);
                }
                Bounds bounds;
                if (!Bounds(copy, out bounds)) return null;
                // The radius is at least 0.1, so a tiny model still gets a usable distance.
                float radius = Mathf.Max(0.1f, bounds.extents.magnitude);
                // This is the distance at which a sphere of that radius fills the field of view.
                // With the 25-degree FOV, sin 12.5° ≈ 0.216, so radius 1 gives about 4.62. The
                // clip planes then keep 1.5 radii on each side, here 3.12 to 6.12.
                float distance = radius / Mathf.Sin(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
                // Pitched 12 degrees down and backed off along its forward axis, so the bounds
                // centre lands in the middle of the frame.
                camera.transform.rotation = Quaternion.Euler(12f, 0f, 0f);
                camera.transform.position = bounds.center - camera.transform.forward * distance;
                camera.nearClipPlane = Mathf.Max(0.01f, distance - radius * 1.5f);
                camera.farClipPlane = distance + radius * 1.5f;
                light.transform.rotation = Quaternion.Euler(35f, -30f, 0f);
                // The light shines only for this one render.
                light.enabled = true;
                camera.Render();
                light.enabled = false;
                // ReadPixels copies from the active render texture, so the target is made active
                // briefly and the previous one is then restored.
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = target;
                Texture2D pixels = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
                // The texture belongs to the sprite and is not a child of the stage, so destroying
                // the stage leaves it alive.
                pixels.hideFlags = HideFlags.HideAndDontSave;
                pixels.ReadPixels(new Rect(0f, 0f, Size, Size), 0, 0);
                pixels.Apply(false, false);
                RenderTexture.active = previous;
                return Sprite.Create(pixels, new Rect(0f, 0f, Size, Size), new Vector2(0.5f, 0.5f));
            }
            finally { Object.DestroyImmediate(stage); }
        }

        // Removes every script, effect, sound and physics part from the copy.
        internal static void Strip(GameObject copy)
        {
            // Runs up to four rounds. A script still required by another is skipped and retried
            // once its dependent is gone. If scripts remain after the last round, Render gives up
            // on the icon.
            for (int round = 0; round < 4; round++)
            {
                MonoBehaviour[] scripts = copy.GetComponentsInChildren<MonoBehaviour>(true);
                if (scripts.Length == 0) break;
                // A script another one still requires waits for a later round.
                for (int i = scripts.Length - 1; i >= 0; i--)
                    if (scripts[i] && CanRemove(scripts[i])) Object.DestroyImmediate(scripts[i]);
            }
            // Particle objects are deactivated rather than destroyed, which also keeps them out of
            // Bounds.
            foreach (ParticleSystem particle in copy.GetComponentsInChildren<ParticleSystem>(true))
                particle.gameObject.SetActive(false);
            foreach (Light l in copy.GetComponentsInChildren<Light>(true)) l.enabled = false;
            foreach (AudioSource source in copy.GetComponentsInChildren<AudioSource>(true))
                Object.DestroyImmediate(source);
            foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
                Object.DestroyImmediate(joint);
            // Bodies are made kinematic and colliders disabled, so nothing simulates or collides
            // while the copy exists.
            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true)) body.isKinematic = true;
            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        }

        // False while another script on the same object requires this one.
        static bool CanRemove(MonoBehaviour script)
        {
            // Looks at every other script on the same object and checks the types in its
            // RequireComponent attributes, inherited ones included. A match on a base type of this
            // script also counts.
            foreach (MonoBehaviour owner in script.GetComponents<MonoBehaviour>())
            {
                if (!owner || owner == script) continue;
                foreach (RequireComponent require in owner.GetType().GetCustomAttributes(typeof(RequireComponent), true))
                {
                    System.Type t = script.GetType();
                    if ((require.m_Type0 != null && require.m_Type0.IsAssignableFrom(t)) ||
                        (require.m_Type1 != null && require.m_Type1.IsAssignableFrom(t)) ||
                        (require.m_Type2 != null && require.m_Type2.IsAssignableFrom(t)))
                        return false;
                }
            }
            return true;
        }

        // Bounds of the enabled renderers, particles left out.
        static bool Bounds(GameObject copy, out Bounds bounds)
        {
            bounds = new Bounds();
            bool have = false;
            // Only renderers on active objects are listed. The first enabled one seeds the bounds,
            // and the rest are encapsulated into it.
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>())
                if (renderer.enabled && !(renderer is ParticleSystemRenderer))
                {
                    if (!have) bounds = renderer.bounds;
                    else bounds.Encapsulate(renderer.bounds);
                    have = true;
                }
            // Fails when nothing qualified or the box is nearly empty: a squared diagonal of at
            // most 0.0001 means a diagonal of at most 0.01 units.
            return have && bounds.size.sqrMagnitude > 0.0001f;
        }

        static void Setup()
        {
            // Runs once; an existing camera means everything has been created.
            if (camera) return;
            GameObject housing = new GameObject("AdminMenu icon camera");
            housing.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(housing);
            // A 128-pixel square target with a 24-bit depth buffer and 4x antialiasing.
            RenderTexture t = new RenderTexture(Size, Size, 24, RenderTextureFormat.ARGB32) { antiAliasing = 4 };
            t.hideFlags = HideFlags.HideAndDontSave;
            target = t;
            camera = housing.AddComponent<Camera>();
            // Disabled, so it draws only when Render calls camera.Render.
            camera.enabled = false;
            camera.cullingMask = 1 << Layer;
            camera.clearFlags = CameraClearFlags.SolidColor;
            // A clear colour with zero alpha leaves the icon's background transparent.
            camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            camera.fieldOfView = 25f;
            camera.allowHDR = false;
            camera.allowMSAA = true;
            camera.targetTexture = target;
            GameObject bulb = new GameObject("AdminMenu icon light");
            bulb.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(bulb);
            light = bulb.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.3f;
            light.cullingMask = 1 << Layer;
            light.enabled = false;
        }
    }
}
