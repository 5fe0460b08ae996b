// Stand-in for Valheim's in-game windows the plug-in asks about: the inventory and crafting
// window, the trader's store, the HUD and its messages. Nothing is drawn; they are closed unless
// the game opens them.
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    internal static bool Shown;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && Shown;

    /// How long one craft takes; a craft in the works counts up to it (-1: none).
    public float m_craftDuration = 1.5f;
    internal float CraftTimer = -1f;
    internal System.Action Crafted;

    private void Update()
    {
        if (CraftTimer < 0f) return;
        CraftTimer += Time.deltaTime;
        if (CraftTimer < m_craftDuration) return;
        CraftTimer = -1f;
        Crafted?.Invoke();
    }

    /// Rebuilds the recipe list of the open crafting tab.
    private void UpdateCraftingPanel(bool focusView = false)
    {
        var player = Player.m_localPlayer;
        if (player) player.RefreshRecipes();
    }
}

public class StoreGui : MonoBehaviour
{
    internal static StoreGui instance;
    internal static bool Shown;

    private void Awake() => instance = this;

    public static bool IsVisible() => instance && Shown;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    internal static bool UserHidden;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsUserHidden() => UserHidden;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft, Center }

    /// The server (or anyone) shows a message on this screen through the routed "ShowMessage".
    private void Awake() => ZRoutedRpc.instance?.Register<int, string>("ShowMessage", RPC_ShowMessage);

    private void RPC_ShowMessage(long sender, int type, string text) => Stubs.Host.Game($"message ({(MessageType)type}): {text}");
}
