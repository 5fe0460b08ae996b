// Stand-in for Valheim's view and input: GameCamera (follows the player, free fly), ZInput and
// ZCursor (the host's one keyboard state and Unity's cursor), Tracker (keeps the session's
// reference point on the player) and the text dialogs (TextInput, TextViewer).
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    private bool m_freeFly;
    private float m_freeFlySmoothness = 0.5f;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool InFreeFly() => instance && instance.m_freeFly;

    public float GetFreeFlySmoothness() => m_freeFlySmoothness;

    internal void ToggleFreeFly()
    {
        m_freeFly = !m_freeFly;
        Stubs.Host.Game("free fly " + (m_freeFly ? "on" : "off"));
    }

    internal void SetFreeFlySmoothness(float smoothness) => m_freeFlySmoothness = Mathf.Clamp01(smoothness);

    private void LateUpdate()
    {
        // Behind the player's head unless flying free.
        if (!m_freeFly && Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position + new Vector3(0f, 2f, -4f);
        UpdateMouseCapture();
    }

    /// The cursor is free while a menu, the map or the console is up, else locked to the view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMouseCapture()
    {
        bool free = Menu.IsVisible() || Minimap.IsOpen() || Console.IsVisible() || InventoryGui.IsVisible();
        ZCursor.LockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        if (free) ZCursor.Show();
        else ZCursor.Hide();
    }
}

/// The game's input, read from the host's keyboard state.
public static class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Stubs.Keys.Down(key);

    public static bool GetKey(KeyCode key, bool logWarning = true) => Stubs.Keys.Held(key);

    public static bool GetMouseButton(int button) => Stubs.Keys.Held(KeyCode.Mouse0 + button);
}

public static class ZCursor
{
    public static CursorLockMode LockState
    {
        get => Cursor.lockState;
        set => Cursor.lockState = value;
    }

    public static void Show() => Cursor.visible = true;

    internal static void Hide() => Cursor.visible = false;
}

/// Keeps the session's reference point (what is loaded around) on the local player.
public class Tracker : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (ZNet.instance && Player.m_localPlayer) ZNet.instance.SetReferencePosition(Player.m_localPlayer.transform.position);
    }
}

/// The dialog that asks for a line of text (signs, portals).
public class TextInput : MonoBehaviour
{
    internal static TextInput instance;

    private bool m_visible = false;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && instance.m_visible;
}

/// The window that shows a long text, such as the intro.
public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;

    private bool m_visible = false;
    private bool m_intro = false;

    private void Awake() => instance = this;

    public bool IsVisible() => m_visible;

    public static bool IsShowingIntro() => instance && instance.m_visible && instance.m_intro;
}
