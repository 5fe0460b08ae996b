using System;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>Putting a panel inside the Admin Menu instead of into a window of
    /// its own: the styles, sections and helpers other mods' tabs draw with.</summary>
    public static class PanelApi
    {
        /// <summary>
        /// Mods compare this value to know which PanelApi members they can call.
        /// </summary>
        public const int ApiVersion = 1;

        public static GUIStyle Style(string name) { return Panel.ApiStyle(name); }
        public static float Px(float pixels) { return Skin.Px(pixels); }
        public static bool Section(string title, string key) { return Panel.ApiSection(title, key); }
        public static void Hint(Rect rect, string text) { Panel.ApiHint(rect, text); }
        public static void Later(Action action) { Panel.ApiLater(action); }
        /// <summary>One line into the output window every panel's commands write
        /// to, instead of each mod growing a second log of its own.</summary>
        public static void Log(string text) { Commands.AddLog(text); }
        public static bool Russian { get { return L.Russian; } }
        public static string WorldBlocker() { return Commands.Blocker("god"); }
        /// <summary>
        /// Unity's implicit bool conversion: false when there is no local player, or when it is
        /// destroyed.
        /// </summary>
        public static bool InWorld { get { return Player.m_localPlayer; } }
    }
}
