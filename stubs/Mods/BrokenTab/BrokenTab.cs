// Stand-in for a tab mod with a fault in its page: its tab info is good, but drawing the tab throws.
using System;
using BepInEx;
using UnityEngine;

namespace Welvotra
{
    [BepInPlugin("example.brokentab", "Broken tab", "0.3.0")]
    public class BrokenTabPlugin : BaseUnityPlugin
    {
    }

    public static class AdminMenuTab
    {
        public static string GetTabInfo() => "{\"Api\": 1, \"Id\": \"example.broken\", \"Title\": \"Broken\"}";

        public static void DrawTab(float width)
        {
            GUILayout.Label("Broken tab", GUI.skin.label);
            throw new InvalidOperationException("Broken tab: its page data is missing");
        }
    }
}
