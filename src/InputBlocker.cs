using UnityEngine;
using UnityEngine.UI;

namespace AdminMenu {
  // The menu is drawn with IMGUI, which does not stop the game's own UI from taking
  // clicks. A transparent canvas above the rest, raycasting where the panel is, stops
  // the clicking through.
  //
  // Screen-space overlay, so the canvas reaches the screen whatever else the game draws.
  internal static class InputBlocker {
    private static GameObject root;
    private static RectTransform panelArea, tabArea, windowArea;

    // Rects come in GUI coordinates (top down) and are turned into screen coordinates (bottom up).
    internal static void Cover(Rect panel, Rect tab, Rect window = default(Rect)) {
      if (!root) Create();
      // Turned back on after Hide.
      if (!root.activeSelf) root.SetActive(true);
      Place(panelArea, panel);
      Place(tabArea, tab);
      // A default Rect has zero size and covers nothing.
      Place(windowArea, window);
    }

    internal static void Hide() {
      if (root && root.activeSelf) root.SetActive(false);
    }

    internal static void Remove() {
      if (root) Object.Destroy(root);
    }

    private static void Place(RectTransform area, Rect guiRect) {
      // GUI y grows downward. With a screen 1080 high and a rect at y 100, height 200, yMax is 300
      // and the bottom edge sits at 780.
      area.anchoredPosition = new Vector2(guiRect.x, Screen.height - guiRect.yMax);
      area.sizeDelta = guiRect.size;
    }

    private static void Create() {
      root = new GameObject("AdminMenu.InputBlocker");
      // Survives scene loads, so only Remove destroys it.
      Object.DontDestroyOnLoad(root);
      var canvas = root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 32000; // above the game's own canvases
      // Without a GraphicRaycaster the images would not catch clicks.
      root.AddComponent<GraphicRaycaster>();
      panelArea = AddArea("Panel");
      tabArea = AddArea("Tab");
      windowArea = AddArea("Window");
    }

    private static RectTransform AddArea(string name) {
      var area = new GameObject(name, typeof(RectTransform));
      area.transform.SetParent(root.transform, false);
      var rt = (RectTransform)area.transform;
      // Anchors and pivot at bottom left, so anchoredPosition is the screen position of the area's
      // bottom-left corner.
      rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
      var image = area.AddComponent<Image>();
      image.color = Color.clear;              // not drawn; the raycast target is what matters
      // The clear mesh is skipped when drawing, but the Image still takes raycasts.
      image.canvasRenderer.cullTransparentMesh = true;
      return rt;
    }
  }
}
