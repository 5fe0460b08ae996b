// Stand-in for Unity's canvas UI (UnityEngine: RectTransform, Canvas; UnityEngine.UI: Image,
// GraphicRaycaster): kept as set, not drawn; the IMGUI panel uses a canvas only to keep clicks
// from the game under it.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class CanvasRenderer : Component
    {
        public bool cullTransparentMesh;
    }
}

namespace UnityEngine.UI
{
    public sealed class GraphicRaycaster : MonoBehaviour { }

    public sealed class Image : MonoBehaviour
    {
        public Color color = Color.white;

        /// The renderer that draws it: on its object, added with it.
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
    }
}
