using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>Tabs that other mods put into the Admin Menu themselves: any plugin
    /// shipping a type named Welvotra.AdminMenuTab with static GetTabInfo and DrawTab
    /// members picks itself up, so this mod needs no change for a new one to appear.</summary>
    internal static class ModTabs
    {
        internal sealed class Tab
        {
            internal string Id;
            internal string Title;
            internal string TitleRu;      // the player's language, for a tab whose author thought about it.
            internal string Owner;        // the plugin GUID, for the log.
            internal int Order;
            internal bool MainMenu;
            internal bool Broken;         // switched off for the rest of the run after one failure.
            internal MethodInfo Draw;     // static void DrawTab(float width)
            internal PropertyInfo Visible; // static bool IsTabVisible { get; }, optional
        }

        internal static readonly List<Tab> Tabs = new List<Tab>();
        private static readonly HashSet<string> broken = new HashSet<string>();
        private static float next;
        private static int visibleFrame = -1;
        private static readonly Dictionary<Tab, bool> visible = new Dictionary<Tab, bool>();

        /// <summary>Looks at the plugins at most every three seconds: re-reading
        /// every assembly on every frame the menu is open is not needed.</summary>
        internal static void Update()
        {
            // Unscaled time keeps the rescan going while the game is paused.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 3f;
            // Tabs are rebuilt as new objects each time. Broken is carried over through the broken
            // set, keyed by Id.
            Tabs.Clear();
            foreach (BepInEx.PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (!info.Instance) continue;
                try
                {
                    Tab tab = Read(info.Instance.GetType().Assembly.GetType("Welvotra.AdminMenuTab"), info.Metadata.GUID);
                    // When two plugins declare the same Id, the one enumerated first keeps it.
                    if (tab != null && !Tabs.Exists(t => t.Id == tab.Id)) Tabs.Add(tab);
                }
                catch (Exception e)
                {
                    // Reflection wraps the tab's own exception, so the inner message is the useful
                    // one.
                    Plugin.Warning("mod tab discovery (" + info.Metadata.GUID + "): " + (e.InnerException ?? e).Message);
                }
            }
            // Ties on Order fall back to an ordinal Id compare, so the order stays the same
            // between rescans.
            Tabs.Sort((a, b) => a.Order != b.Order ? a.Order.CompareTo(b.Order) : string.Compare(a.Id, b.Id, StringComparison.Ordinal));
        }

        private sealed class Info
        {
            public int Api;
            public string Id = "", Title = "", TitleRu = "";
            /// <summary>
            /// A tab that gives no Order sorts at 100.
            /// </summary>
            public int Order = 100;
            public bool MainMenu;
        }

        private static Tab Read(Type type, string owner)
        {
            if (type == null) return null;
            MethodInfo read = type.GetMethod("GetTabInfo", BindingFlags.Public | BindingFlags.Static, null, Type.EmptyTypes, null);
            MethodInfo draw = type.GetMethod("DrawTab", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(float) }, null);
            PropertyInfo seen = type.GetProperty("IsTabVisible", BindingFlags.Public | BindingFlags.Static);
            if (read == null || read.ReturnType != typeof(string) || draw == null || draw.ReturnType != typeof(void)) return null;
            // An IsTabVisible of the wrong type or without a getter is ignored, and the tab is
            // then always visible.
            if (seen != null && (seen.PropertyType != typeof(bool) || seen.GetGetMethod() == null)) seen = null;
            string json = (string)read.Invoke(null, null);
            // JSON that is null or over 4096 characters is refused.
            if (json == null || json.Length > 4096) return null;
            Info info = Newtonsoft.Json.JsonConvert.DeserializeObject<Info>(json);
            if (info == null || info.Api != ModCatalogApi.ApiVersion || string.IsNullOrEmpty(info.Id) || string.IsNullOrEmpty(info.Title)) return null;
            return new Tab { Id = info.Id, Title = Short(info.Title), TitleRu = Short(info.TitleRu), Order = info.Order, MainMenu = info.MainMenu, Owner = owner, Draw = draw, Visible = seen, Broken = broken.Contains(info.Id) };
        }

        /// <summary>Tab titles are cut to 24 characters so one long title cannot
        /// break the row.</summary>
        private static string Short(string title)
        {
            return string.IsNullOrEmpty(title) ? "" : (title.Length > 24 ? title.Substring(0, 24) : title);
        }

        internal static string TitleOf(Tab tab)
        {
            return L.Russian && !string.IsNullOrEmpty(tab.TitleRu) ? tab.TitleRu : tab.Title;
        }

        internal static Tab Find(string id)
        {
            return Tabs.Find(t => t.Id == id);
        }

        /// <summary>A tab only shows on the screen it asked for, and only when its own
        /// condition holds — so the main menu stays one column of buttons no matter
        /// how many sub-menus mods bring with them.</summary>
        internal static bool Shown(Tab tab, bool inMenu)
        {
            if (tab == null || tab.Broken || inMenu && !tab.MainMenu) return false;
            if (tab.Visible == null) return true;
            // IMGUI calls the GUI code several times a frame, so each getter runs at most once per
            // frame per tab.
            if (visibleFrame != Time.frameCount) { visibleFrame = Time.frameCount; visible.Clear(); }
            bool shown;
            if (!visible.TryGetValue(tab, out shown))
            {
                try { shown = (bool)tab.Visible.GetValue(null, null); }
                catch (Exception e) { shown = false; Fail(tab, e); }
                visible[tab] = shown;
            }
            return shown;
        }

        internal static void Draw(Tab tab, float width)
        {
            try { tab.Draw.Invoke(null, new object[] { width }); }
            catch (TargetInvocationException e) when (e.InnerException is ExitGUIException) { throw e.InnerException; }
            catch (Exception e) { Fail(tab, e); }
        }

        private static void Fail(Tab tab, Exception e)
        {
            // A tab that throws once will throw on every repaint of every frame the
            // menu is open, and the log then drowns whatever ours says on it.
            tab.Broken = true;
            broken.Add(tab.Id);
            Plugin.Error("mod tab " + tab.Id + " (" + tab.Owner + ") failed and is switched off: " + (e.InnerException ?? e));
        }
    }
}
