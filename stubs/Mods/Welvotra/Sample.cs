// Stand-in for a Welvotra mod: it puts a tab of its own into the admin panel (Welvotra.AdminMenuTab,
// drawn with the panel's PanelApi) and offers its settings menu on the panel's Mods page
// (Welvotra.ModMenuApi). Its one setting shows or hides that tab.
using System;
using AdminMenu;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace Welvotra
{
    [BepInPlugin(Guid, "Welvotra Sample", "1.2.0")]
    public class SamplePlugin : BaseUnityPlugin
    {
        public const string Guid = "welvotra.sample";

        internal static SamplePlugin Instance;
        internal ConfigEntry<bool> ShowTab;
        internal bool SettingsOpen;
        private bool drawn;
        private Action closed;

        private void Awake()
        {
            Instance = this;
            ShowTab = Config.Bind("Tab", "Show", true, "Show the Sample tab in the admin panel.");
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        internal void OpenSettings(Action onClosed)
        {
            SettingsOpen = true;
            closed = onClosed;
        }

        /// The settings menu, a window of its own in the middle of the screen. Whether it shows is
        /// decided in the layout pass, so that every pass of a frame draws the same controls.
        private void OnGUI()
        {
            if (Event.current.type == EventType.Layout) drawn = SettingsOpen;
            if (!drawn) return;
            GUILayout.BeginArea(new Rect(760, 400, 400, 200));
            GUILayout.Label("Welvotra Sample settings", GUI.skin.label);
            if (GUILayout.Button("Sample tab: " + (ShowTab.Value ? "shown" : "hidden"), GUI.skin.button))
                ShowTab.Value = !ShowTab.Value;
            if (GUILayout.Button("Close the settings", GUI.skin.button))
            {
                SettingsOpen = false;
                Action then = closed;
                closed = null;
                then?.Invoke();
            }
            GUILayout.EndArea();
        }
    }

    /// What the panel's Mods page reads and calls.
    public static class ModMenuApi
    {
        public static string GetMenuInfo()
            => "{\"Api\": 1, \"Publisher\": \"Welvotra\", \"Name\": \"Welvotra Sample\", \"Id\": \"" + SamplePlugin.Guid + "\", \"Version\": \"1.2.0\"}";

        public static void OpenSettings(Action onClosed) => SamplePlugin.Instance.OpenSettings(onClosed);

        public static bool IsSettingsOpen => SamplePlugin.Instance && SamplePlugin.Instance.SettingsOpen;
    }

    /// The tab: shown at the main menu too, while the setting is on.
    public static class AdminMenuTab
    {
        public static string GetTabInfo()
            => "{\"Api\": 1, \"Id\": \"welvotra.sample\", \"Title\": \"Sample\", \"TitleRu\": \"Пример\", \"Order\": 10, \"MainMenu\": true}";

        public static bool IsTabVisible => SamplePlugin.Instance && SamplePlugin.Instance.ShowTab.Value;

        public static void DrawTab(float width)
        {
            bool ru = PanelApi.Russian;
            GUILayout.Label(ru ? "Вкладка мода Welvotra Sample" : "A tab of the Welvotra Sample mod", PanelApi.Style("Title"));
            if (PanelApi.Section(ru ? "Игрок" : "Player", "player"))
            {
                GUILayout.Label(PanelApi.InWorld ? Player.m_localPlayer.GetPlayerName() : ru ? "Не в мире" : "Not in a world", PanelApi.Style("Value"));
                PanelApi.Hint(GUILayoutUtility.GetLastRect(), ru ? "Игрок за этим компьютером" : "The player at this computer");
                // Giving things changes the world: the panel says when that is not allowed.
                string blocker = PanelApi.WorldBlocker();
                bool enabled = GUI.enabled;
                GUI.enabled = blocker == null && PanelApi.InWorld;
                var size = GUILayout.Width(Math.Min(width, PanelApi.Px(200f)));
                if (GUILayout.Button(ru ? "Дать 10 монет" : "Give 10 coins", PanelApi.Style("Button"), size))
                    PanelApi.Later(GiveCoins);
                GUI.enabled = enabled;
                if (blocker != null) GUILayout.Label(blocker, PanelApi.Style("Warn"));
            }
            if (PanelApi.Section(ru ? "Журнал" : "Log", "log")
                && GUILayout.Button(ru ? "Написать в журнал" : "Write to the log", PanelApi.Style("Button")))
                PanelApi.Later(() => PanelApi.Log("Welvotra Sample: hello from its tab"));
        }

        private static void GiveCoins()
        {
            var coins = ObjectDB.instance.GetItemPrefab("Coins").GetComponent<ItemDrop>().m_itemData.Clone();
            coins.m_stack = 10;
            Player.m_localPlayer.GetInventory().AddItem(coins);
            PanelApi.Log("Welvotra Sample: 10 coins given");
        }
    }
}
