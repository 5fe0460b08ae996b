/*
 * Carries three yes/no flags about a panel and has no logic of its own.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace AdminMenu {
internal struct PanelCandidate {
  public bool IsToast;
  public bool HasTheme;
  public bool HasTargetTexture;
}
}
