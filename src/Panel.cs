/*
 * Runs a slide-out admin panel drawn with Unity's immediate-mode GUI: a tab on one screen edge
 * opens a panel of pages, header chips and tool windows. Update handles per-frame input: it checks
 * that the panel may be used, keeps the page valid, toggles on the hotkey, and turns an ESC press
 * into one of two flags. LateUpdate acts on those flags and tells InputBlocker which rectangles to
 * cover. Draw calls Place to work out panelRect and tabRect before drawing anything. Clicks made
 * while drawing are queued in a list that RunLater runs after the frame's layout, so shared state
 * such as page, Open and ruleScope changes between frames rather than between controls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace AdminMenu
{
    /// <summary>The admin panel: a slide-out tab on the screen edge with cheats,
    /// spawning, server and map tools.</summary>
    internal static partial class Panel
    {
        /// <summary>
        /// Whether the panel is slid out. SetOpen changes it, and the tab, hotkey and ESC paths all
        /// go through SetOpen.
        /// </summary>
        internal static bool Open;

        // The page keys and the other tables below are set in the static constructor.
        static readonly string[] Pages;
        /// <summary>
        /// Each entry is an index into Pages, drawn in rows of four: player, world, spawn and
        /// effects, then search, server and rules. Page 2 is left out because the world page
        /// shows it.
        /// </summary>
        static readonly int[] TabOrder;
        /// <summary>
        /// Unity objects convert to false once destroyed, so InGame needs all four game singletons
        /// alive. InGame and InMenu can both be false, for example while a world is loading.
        /// </summary>
        static bool InGame => Player.m_localPlayer && Console.instance && Hud.instance && GameCamera.instance;
        static bool InMenu => !Player.m_localPlayer && FejdStartup.instance && ObjectDB.instance;
        /// <summary>
        /// Looser than InGame: it needs only a local player and the network instance, so it can
        /// hold while the HUD or console is missing.
        /// </summary>
        static bool InWorld => Player.m_localPlayer && ZNet.instance;
        // Pages the main menu can use.
        static readonly int[] MenuPages;
        /// <summary>
        /// Page numbers outside TabOrder's rows. The header buttons reach ModsPageIndex and
        /// SettingsPageIndex, and DrawPanel dispatches on them.
        /// </summary>
        const int ModsPageIndex = 8;
        /// <summary>
        /// A page number far above any Pages index. The mod tab drawn on this page is chosen by
        /// modTabId, not by the page number.
        /// </summary>
        const int ModTabPage = 200;
        /// <summary>
        /// Id of the mod tab shown while page is ModTabPage. ModTabButtons sets it, and DrawModTab
        /// looks it up again every frame.
        /// </summary>
        static string modTabId;
        /// <summary>
        /// ModTabPage is allowed while its mod tab is shown or has failed. Settings and mods are always
        /// allowed. Page 2 is never allowed, even though MenuPages lists it. At the main menu only
        /// the MenuPages entries pass.
        /// </summary>
        static bool PageAllowed(int index) =>
            index == ModTabPage ? ModTabs.Find(modTabId)?.Broken == true || ModTabs.Shown(ModTabs.Find(modTabId), InMenu)
            : index == SettingsPageIndex || index == ModsPageIndex ||
            (index != 2 && (!InMenu || Array.IndexOf(MenuPages, index) >= 0));
        static readonly AccessTools.FieldRef<Game, int> ForcedPlayers;

        static readonly string[] DefaultFolded;
        static readonly HashSet<string> folded;
        static bool logOpen;
        static readonly HashSet<long> openCards = new HashSet<long>();
        static string hoverLast;
        static float hoverSince;
        /// <summary>
        /// While this holds any entry, Update checks the left mouse button each frame and calls
        /// ReleaseSliders once the button is up. A release outside the panel still ends the drag.
        /// </summary>
        static readonly Dictionary<string, float> dragged = new Dictionary<string, float>();
        static readonly Dictionary<string, Action<float>> onRelease = new Dictionary<string, Action<float>>();
        /// <summary>
        /// Set by Update when ESC should close the panel. LateUpdate clears it and calls
        /// SetOpen(false), so the panel closes after this frame's drawing.
        /// </summary>
        static bool closeAtFrameEnd;
        /// <summary>
        /// Either an index into Pages or one of ModsPageIndex, SettingsPageIndex or ModTabPage.
        /// Update moves it when PageAllowed rejects it.
        /// </summary>
        static int page;
        static int logSeen;
        static Vector2 scroll;
        static Vector2 logScroll;
        static Rect panelRect;
        static Rect tabRect;
        static float contentWidth;
        static float armedUntil;
        static float infoAt;
        static string hover;
        static string hoverShown;
        static string armedId;
        static string infoText;
        static string gotoX;
        static string gotoZ;
        static string skillAmount;
        static string deleteFilter;
        static string unbanId;
        static string newAdminId;
        static string radiusText;
        static string searchInput;
        static string searchFilter;
        static LocationFinder.Kind teleportKind;
        static List<Vector3> teleportPlaces;
        static long movedPlayer;
        static int skillIndex;
        static int eventIndex;
        static int difficulty;
        static int skillLanguage;
        static float windAngle;
        static float windForce;
        static float deleteRadius;
        static Skills.SkillType[] skillTypes;
        static string[] skillNames;
        static List<KeyValuePair<string, string>> hairs;
        static List<KeyValuePair<string, string>> beards;
        static RuleScope ruleScope;
        static Vector2 mouseGui;
        static Spawner.Entry dropFor;
        static List<DropCell> dropCells;
        static string dropMessage;
        static string dropChance;
        static bool dropPicking;
        static bool dropUnified;
        static int dropSlot;
        static RuleScope dropScope;
        /// <summary>
        /// Fixed ids for the drop and recipe windows. They differ by one, so the two windows never
        /// share an id.
        /// </summary>
        const int DropWindowId = 1094995283;
        static bool effectOnTarget;
        static string effectDuration;
        static string effectInput;
        static string effectFilter;
        static List<QuickAction> actions;
        static readonly List<string> favorites = new List<string>();
        static bool favoritesLoaded;
        static Dictionary<string, QuickAction> byLabel;
        static int byLabelLanguage;
        static readonly AccessTools.FieldRef<ZNet, SyncedList> BannedList;
        static long targetPlayer;
        static string targetName;
        static int rowsWanted;
        const int RecipeWindowId = 1094995282;
        static Recipe recipeOpen;
        static Spawner.Entry recipeItem;
        static readonly List<Recipe> recipeChoices = new List<Recipe>();
        static RecipeRule recipeEdit;
        static int recipeSlot;
        static Recipe recipeDraft;
        static bool recipePickItem;
        static bool recipePickUpgrade;
        static bool recipePickStation;
        /// <summary>
        /// Set by Update when ESC is pressed while a tab window is open. LateUpdate clears it and
        /// calls CloseWindows, so that press does not also close the panel.
        /// </summary>
        static bool windowEscape;
        static bool inWindow;
        static string recipeUpgradeStations;
        static string recipeSearch;
        static string recipeCategory;
        static string windowHover;
        static string windowHoverShown;
        static Vector2 recipeScroll;
        static Rect windowRect;
        static Dictionary<string, Spawner.Entry> recipeEntries;
        static readonly List<KeyValuePair<string, CraftingStation>> recipeStations = new List<KeyValuePair<string, CraftingStation>>();
        static string recipesFor;
        static ObjectDB recipesDb;
        static int recipesCount;
        static readonly List<Recipe> itemRecipes = new List<Recipe>();
        static readonly Dictionary<string, string> stepperText = new Dictionary<string, string>();
        static readonly List<Spawner.Entry> pickerShown = new List<Spawner.Entry>();
        static string pickerFilter;
        static string pickerCategory;
        static int pickerVersion;
        static int pickerLanguage;
        static readonly Dictionary<string, int> stationLevels = new Dictionary<string, int>();
        static ZNetScene stationLevelsFrom;
        static readonly float[] SpeedSteps;
        static bool showWorldChests;
        static int rulesItemCount;
        static List<Station> stations;
        static List<Chest> chests;
        static ZNetScene rulesReadFrom;
        static int rulesReadCount;
        static readonly HashSet<string> openStations = new HashSet<string>();
        static float repairRadius;
        static float repairNowRadius;
        static RuleScope repairScope;
        static string chestInput;
        static string chestFilter;
        static bool rulesChangedOnly;
        static readonly string[] SearchModeKeys;
        static readonly char[] SearchModeSigns;
        static readonly string[] SearchGroupKeys;
        const int FewPerGroup = 12;
        const int ManyPerGroup = 150;
        static readonly string[,] SearchPrefixes;
        static string searchText;
        static string searchShown;
        static SearchMode searchMode;
        static bool searchModesOpen;
        static int searchGroup;
        static List<SearchHit> searchIndex;
        static int searchIndexLanguage;
        static string highlight;
        static string glowText;
        static string currentSection;
        static float glowUntil;
        static int highlightFrames;
        static string foundFor;
        static readonly List<SearchHit> foundPanel = new List<SearchHit>();
        static readonly List<FoundThing>[] foundThings;
        static string searchProblem;
        static string bookmarkName;
        static bool itemSetKeep;
        static List<string> itemSetNames;
        const int SettingsPageIndex = 9;
        static float stateCheckAt;
        static bool stateLoaded;
        static string savedState;
        static bool foldAll;
        static readonly HashSet<string> foldedByAll = new HashSet<string>();
        const string RussianName = "Русский";
        const int MaxStacks = 1000;
        const int MaxCreatures = 300;
        const int MaxDescription = 300;
        const int ShownInGrid = 600;
        const int ShownPerSection = 150;
        const string AllCategories = "cat.all";
        static bool spawnCreatures;
        static bool countInStacks;
        static bool spawnToGround;
        static bool spawnTamed;
        static bool showDev;
        static Spawner.Entry spawnPick;
        static Spawner.Entry spawnHover;
        static string spawnCategory;
        static string spawnAmount;
        static string spawnCount;
        static string spawnInput;
        static string spawnFilter;
        static int spawnQuality;
        static int spawnLevel;
        /// <summary>
        /// Screen-space rectangle of the page scroll view. DrawPanel refreshes it on Repaint events
        /// only.
        /// </summary>
        static Rect scrollScreen;
        static readonly Dictionary<string, string> tooltips = new Dictionary<string, string>();
        static readonly Regex UnsupportedTags;
        static readonly List<Spawner.Entry> spawnShown = new List<Spawner.Entry>();
        static string shownCategory;
        static string shownFilter;
        static bool shownCreatures;
        static bool shownDev;
        static int shownVersion;
        static int shownLanguage;
        static readonly List<string> categoryLabels = new List<string>();
        static readonly List<string> categoryNames = new List<string>();
        static Spawner.Entry stackFor;
        static string stackInput;
        static readonly Dictionary<Sprite, Rect> iconParts = new Dictionary<Sprite, Rect>();
        static readonly Action<Player> UpdateKnownRecipes;
        static readonly Action<Player> UpdateAvailablePieces;
        static readonly Action<InventoryGui, bool> UpdateCraftingPanel;
        static readonly Action<ObjectDB> UpdateRegisters;
        static bool lockKeepMine;
        static float dragHours;
        static float dragStart;
        static readonly float[] StepMinutes;
        static readonly Dictionary<string, string> WeatherNames;
        const string WackyGuid = "WackyMole.WackysDatabase";
        static bool wackyPage;
        static string wackyKind;
        static string wackyFilter;
        static string wackyPick;
        static string wackyCloneName;
        static Vector2 wackyScroll;
        static readonly string[] WackyKinds;
        static Dictionary<string, List<KeyValuePair<string, string>>> wackyLists;
        static int wackyListsFor;

        /// <summary>
        /// Stays true from the ESC press until LateUpdate acts on it, through closeAtFrameEnd and
        /// windowEscape. It is also true while the mouse is over any part of the panel.
        /// </summary>
        internal static bool HoldsKeys =>
            GUIUtility.keyboardControl != 0 || resizing || closeAtFrameEnd || windowEscape ||
            EscClosesPanel() ||
            (panelRect.Contains(mouseGui) || tabRect.Contains(mouseGui) ||
             EdgeRect().Contains(mouseGui) || (WindowOpen && windowRect.Contains(mouseGui)));

        /// <summary>
        /// Holds only on the frame ESC goes down. It also needs the panel open, no tab window open,
        /// and no inventory, map, store or text viewer on screen, so those game screens take ESC
        /// first. HoldsKeys calls it too, which makes that press count as held by the panel.
        /// </summary>
        static bool EscClosesPanel() =>
            Open && !WindowOpen && ZInput.GetKeyDown(KeyCode.Escape, false) &&
            !InventoryGui.IsVisible() && !Minimap.IsOpen() && !StoreGui.IsVisible() &&
            !TextViewer.IsShowingIntro() && (!TextViewer.instance || !TextViewer.instance.IsVisible());

        /// <summary>Runs between two frames, so it may close dialogs safely.</summary>
        internal static void Update()
        {
            // When the panel may not be used, it is closed, but queued commands are still flushed
            // so work started earlier is not left waiting.
            if (!Usable)
            {
                if (Open) SetOpen(false);
                Commands.Flush();
                return;
            }
            // Outside a world there is nothing for world-scoped rules to act on, so the scope
            // falls back to Game. ScopeSwitch also disables the World button then.
            if (!InWorld) ruleScope = RuleScope.Game;
            if (InMenu) spawnCreatures = false;
            // LoadState runs before the page checks below, so the page it leaves is checked on
            // this same frame.
            LoadState();
            if (page == 2) page = 1;                 // that tab is on the world page now
            // Fallback when the page is not allowed. At the main menu it is the first MenuPages
            // entry, in game it is page 0. Example: at the menu with page 6 selected and 6 not in
            // MenuPages, page becomes MenuPages[0].
            if (!PageAllowed(page)) page = InMenu ? MenuPages[0] : 0;
            SaveStateWhenChanged();
            // The else-if chain lets one key press do at most one thing: toggle, close the tab
            // windows, or close the panel. Example: ESC with a recipe window open sets only
            // windowEscape, so the panel stays open. The hotkey is ignored while another menu is
            // open, the game menu is visible or the player is typing.
            if (!WelvotraMenus.AnyOpen && !Menu.IsVisible() && !Typing() && HotkeyDown()) SetOpen(!Open);
            else if (WindowOpen && ZInput.GetKeyDown(KeyCode.Escape, false)) windowEscape = true;  // one ESC closes one window
            else if (EscClosesPanel()) closeAtFrameEnd = true;                  // ESC closes the panel, once
            if (dragged.Count > 0 && !ZInput.GetMouseButton(0)) ReleaseSliders();
            // Ends a resize even when the button came up without ResizeEdge seeing a MouseUp
            // event, for example after the pointer left the window.
            if (resizing && !ZInput.GetMouseButton(0)) StopResize();
            // The finder, spawner, effects and search catalog refresh only while the panel or a
            // window is on screen.
            if (Open || WindowOpen)
            {
                LocationFinder.Update();
                Spawner.Refresh();
                Effects.Refresh();
                SearchCatalog.Tick(searchShown.Length > 0);
            }
            Commands.Flush();
        }

        /// <summary>Backs off when someone else's menu has the screen, so two menus
        /// never open at once.</summary>
        static bool Shown =>
            Usable && !WelvotraMenus.AnyOpen && !Menu.IsVisible() && (Open || !Hud.IsUserHidden());

        /// <summary>Usable in the game with admin rights, or at the main menu
        /// once unlocked.</summary>
        static bool Usable =>
            (InGame && AdminRights.MayUsePanel) ||
            (InMenu && AdminRights.Unlocked);

        internal static void LateUpdate()
        {
            // While that dialog takes input, the whole screen is covered and nothing else runs.
            // Any pending windowEscape or closeAtFrameEnd stays set until a later frame.
            if (ServerCharacters.DialogTakesInput)
            {
                InputBlocker.Cover(new Rect(0f, 0f, Screen.width, Screen.height), Rect.zero, Rect.zero);
                return;
            }
            // ESC meant for a tab window closes the tab windows here.
            if (windowEscape)
            {
                // The flag is cleared before CloseWindows runs, so an exception there cannot leave
                // it set.
                windowEscape = false;
                CloseWindows();
            }
            if (closeAtFrameEnd)
            {
                closeAtFrameEnd = false;
                SetOpen(false);
            }
            if (!Shown)
            {
                InputBlocker.Hide();
                return;
            }
            // The tab is covered whenever the panel is shown. The panel area is covered only while
            // open, and the window area only while both the panel and a window are open.
            InputBlocker.Cover(
                Open ? panelRect : Rect.zero, tabRect,
                Open && WindowOpen ? windowRect : Rect.zero);
        }

        internal static void SetOpen(bool open)
        {
            Open = open;
            // Dropped on every open and close, so a button armed before the change has to be armed
            // again.
            armedId = null;
            if (!open)
            {
                // Leave the search box's keyboard handling behind with the panel.
                GUIUtility.keyboardControl = 0;
                // Closing the panel also closes its tool windows. Opening it does not reopen them.
                if (WindowOpen) CloseWindows();
            }
        }

        static bool HotkeyDown()
        {
            // KeyCode.None as the main key turns the hotkey off. Otherwise the main key must go
            // down this frame while every listed modifier is held.
            var key = Plugin.Hotkey.Value;
            if (key.MainKey == KeyCode.None || !ZInput.GetKeyDown(key.MainKey, false)) return false;
            foreach (var modifier in key.Modifiers)
                if (!ZInput.GetKey(modifier, false)) return false;
            return true;
        }

        /// <summary>No hotkey while chat, a text box or the console is open.</summary>
        static bool Typing()
        {
            if (Chat.instance && Chat.instance.HasFocus()) return true;
            if (TextInput.IsVisible() || Minimap.InTextInput()) return true;
            // The console counts as open only while its chat window object is active in the
            // hierarchy.
            return Console.instance && Console.instance.m_chatWindow &&
                Console.instance.m_chatWindow.gameObject.activeInHierarchy;
        }

        // ---------------------------------------------------------------- drawing

        internal static void Draw()
        {
            // Unity throws ExitGUIException to abort a GUI pass, so the filter lets it through.
            // Any other exception is reported and drawing stops for this event.
            try
            {
                if (!Shown) return;
                mouseGui = Event.current.mousePosition;
                // UI scale is screen height over 1080, clamped to 0.7–3, times the user's scale.
                // Example: height 1440 at scale 1 gives 1.333, and height 720 gives 0.667, which
                // is raised to 0.7.
                Skin.Ensure(Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f) * Plugin.Scale.Value);
                // Place runs first because the resize edge, panel, tab, tooltips and HoldsKeys all
                // read the rectangles it sets.
                Place();
                if (Open)
                {
                    ResizeEdge();
                    DrawPanel();
                }
                DrawTab();
                DrawSpawnTooltip();
                if (Open) DrawHoverTip();
                if (Open) DrawWindows();
                // Hover targets are collected during the pass, so only a complete Repaint pass
                // decides what counts as hovered for the next frame.
                if (Event.current.type == EventType.Repaint)
                {
                    hoverShown = hover;      // what the screen is showing now
                    hover = null;
                }
            }
            catch (Exception error) when (!(error is ExitGUIException))
            {
                Guard.Report("panel", error);
            }
            finally { RunLater(); }
        }

        /// <summary>Actions queued by this frame's drawing, run after it. A skin or
        /// the catalog must not change between two controls of the one frame being
        /// laid out.</summary>
        static readonly List<Action> later = new List<Action>();

        /// <summary>
        /// RunLater copies and clears the list before running, so an action that queues another
        /// defers it to the next Draw. Each action has its own try, so one failure does not stop
        /// the rest.
        /// </summary>
        static void RunLater()
        {
            if (later.Count == 0) return;
            var queued = later.ToArray();
            later.Clear();
            foreach (var action in queued)
                try { action(); }
                catch (Exception error) { Guard.Report("panel", error); }
        }

        /// <summary>Calculates the tab's and the panel's rectangles.</summary>
        static void Place()
        {
            bool right = Plugin.Side.Value == PanelSide.Right;
            // Config width times UI scale, capped at 90% of the screen. Example: width 800 at
            // scale 1.5 is 1200 px, which a 1280 px screen caps at 1152. While resizing, the live
            // drag width is used instead.
            float width = Mathf.Min(Skin.Px(resizing ? resizeWidth : Plugin.Width.Value), Screen.width * 0.9f);
            float edge = Skin.Px(48f);
            float tab = Skin.Px(30f);
            float tabLength = Skin.Px(78f);
            // The panel is pinned to the chosen side, 48 scaled px below the top, and 48 px short
            // of the bottom, with a 300 px minimum. Example: scale 1 and height 1080 give a height
            // of 984.
            panelRect = new Rect(right ? Screen.width - width : 0f, edge,
                width, Mathf.Max(Skin.Px(300f), Screen.height - edge * 2f));
            // When open, the tab sits against the panel's inner edge; when closed, against the
            // screen edge.
            float tabX = Open ? (right ? panelRect.x - tab : panelRect.xMax) : (right ? Screen.width - tab : 0f);
            // TabPosition is clamped to 0–1 across the free height. Example: 0.5 at height 1080
            // and scale 1 puts the tab's top at 0.5 × (1080 − 78) = 501.
            tabRect = new Rect(tabX, Mathf.Clamp01(Plugin.TabPosition.Value) * (Screen.height - tabLength), tab, tabLength);
        }

        /// <summary>The panel's inner edge, the one being dragged to resize it.</summary>
        static Rect EdgeRect()
        {
            // An 8 px strip centred on the inner edge: panelRect.x for a right-side panel, xMax
            // for a left-side one. When closed it is Rect.zero, so HoldsKeys and ResizeEdge ignore
            // it.
            if (!Open) return Rect.zero;
            float grip = Skin.Px(8f);
            return new Rect((Plugin.Side.Value == PanelSide.Left ? panelRect.xMax : panelRect.x) - grip / 2f,
                panelRect.y, grip, panelRect.height);
        }

        /// <summary>
        /// resizeWidth is in unscaled units, like Plugin.Width. Place reads it during a drag so the
        /// panel follows the pointer, and the config is written only when StopResize runs.
        /// </summary>
        static bool resizing;
        static float resizeWidth;

        static void ResizeEdge()
        {
            Rect edge = EdgeRect();
            bool right = Plugin.Side.Value == PanelSide.Right;
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && edge.Contains(Event.current.mousePosition))
            {
                resizing = true;
                resizeWidth = Plugin.Width.Value;
                Event.current.Use();
            }
            else if (resizing && Event.current.type == EventType.MouseDrag)
            {
                // Width is the pointer's distance from the panel's screen edge divided by the UI
                // scale, clamped to 360–1600. Example: right side, screen 1920, pointer x 1200,
                // scale 1.5 gives 720 / 1.5 = 480.
                resizeWidth = Mathf.Clamp((right ? Screen.width - Event.current.mousePosition.x
                    : Event.current.mousePosition.x) / Skin.Scale, 360f, 1600f);
                Event.current.Use();
            }
            else if (resizing && Event.current.type == EventType.MouseUp)
            {
                StopResize();
                Event.current.Use();
            }
            // A 2 px line marks the grip while the pointer is over it or a drag is running.
            if (Event.current.type == EventType.Repaint && (resizing || edge.Contains(Event.current.mousePosition)))
                GUI.DrawTexture(new Rect(edge.center.x - 1f, edge.y, 2f, edge.height), Skin.Mark);
        }

        /// <summary>Also commits the width to the config once, when the drag ends.</summary>
        static void StopResize()
        {
            // Update and the MouseUp branch can both call this; the guard makes only the first
            // call write the config, rounded to a whole number.
            if (!resizing) return;
            resizing = false;
            Plugin.Width.Value = Mathf.Round(resizeWidth);
        }

        static void DrawTab()
        {
            bool right = Plugin.Side.Value == PanelSide.Right;
            // The toggle is queued, so Open does not change while this frame is still being laid
            // out.
            if (GUI.Button(tabRect, GUIContent.none, Skin.TabButton))
                later.Add(() => SetOpen(!Open));
            float arrow = Skin.Px(22f);
            GUI.DrawTexture(new Rect(tabRect.center.x - arrow / 2f, tabRect.center.y - arrow / 2f, arrow, arrow),
                (right == Open) ? Skin.ArrowRight : Skin.ArrowLeft);
            // The hint, the title plus the hotkey, appears only while the panel is closed and the
            // pointer is on the tab. It is placed on the tab's inward side.
            if (Open || !tabRect.Contains(Event.current.mousePosition)) return;
            var text = new GUIContent(L.T("head.title") + " · " + Plugin.Hotkey.Value);
            var size = Skin.TabTip.CalcSize(text);
            float pad = Skin.Px(6f);
            GUI.Label(new Rect(right ? tabRect.x - size.x - pad : tabRect.xMax + pad,
                tabRect.center.y - size.y / 2f, size.x, size.y), text, Skin.TabTip);
        }

        static void DrawPanel()
        {
            GUI.Box(panelRect, GUIContent.none, Skin.Panel);
            if (Skin.PanelFrame != null) GUI.Box(panelRect, GUIContent.none, Skin.PanelFrame);
            float pad = Skin.Px(12f);
            var inner = new Rect(panelRect.x + pad, panelRect.y + pad, panelRect.width - pad * 2f, panelRect.height - pad * 2f);
            // Kept 22 px narrower than the inner area. DrawModTab passes this width to mod tabs.
            contentWidth = inner.width - 22f;
            GUILayout.BeginArea(inner);
            Header();
            Tabs();
            SearchBox();
            FavoritesBar();
            // Drawn above the scroll view, so the spawn card stays in view while a long list
            // scrolls. It is skipped while search results replace the page.
            if (searchShown.Length == 0 && page == 3) SpawnCard();   // stays up while scrolling a long list
            scroll = GUILayout.BeginScrollView(scroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
            // Any shown search text replaces the selected page with search results.
            if (searchShown.Length > 0) SearchResults();
            else if (page == 0) PlayerPage();
            else if (page == 1) WorldPage();
            else if (page == 2) TimePage();      // no tab points here, the world page shows it
            else if (page == 3) SpawnPage();
            else if (page == 4) EffectsPage();
            else if (page == 5) SearchPage();
            else if (page == 6) ServerPage();
            else if (page == 7) RulesPage();
            else if (page == ModsPageIndex) ModsPage();
            else if (page == SettingsPageIndex) SettingsPage();
            else if (page == ModTabPage) DrawModTab();
            HighlightTick();
            GUILayout.Space(Skin.Px(8f));
            GUILayout.EndScrollView();
            // GetLastRect is meaningful only on Repaint. It is converted to screen coordinates so
            // the scroll area can be compared with screen positions later.
            if (Event.current.type == EventType.Repaint)
            {
                Rect r = GUILayoutUtility.GetLastRect();
                scrollScreen = new Rect(GUIUtility.GUIToScreenPoint(r.position), r.size);
            }
            Footer();
            GUILayout.EndArea();
        }

        static void Header()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("head.title"), Skin.Title);
            GUILayout.FlexibleSpace();
            HeaderButton(L.T("head.mods"), page == ModsPageIndex, L.T("head.mods_hint"),
                () => { page = ModsPageIndex; wackyPage = false; scroll = Vector2.zero; });
            HeaderButton(L.T("head.reload"), false, L.T("reload.hint"), ReloadSystems);
            HeaderButton(L.T("head.settings"), page == SettingsPageIndex, L.T("head.settings_hint"),
                () => { page = SettingsPageIndex; scroll = Vector2.zero; });
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // Read only in game. At the menu the chips are replaced by a dim label.
            bool cheatsOn = InGame && Terminal.m_cheat;
            if (InGame)
            {
                // Blocker returns a reason or null. A reason disables the chip and becomes its
                // hint.
                string cheatsBlock = Commands.Blocker("devcommands");
                if (Chip(L.T("head.cheats"), cheatsOn, cheatsBlock ?? L.T("head.cheats_hint"), cheatsBlock == null))
                    Commands.Run("devcommands");
                // The value is captured as drawn, so the queued click writes its opposite: "0"
                // when bypass was on, "1" when it was off.
                bool achievements = PlayerProfile.s_bypassCheatChecks;
                if (Chip(L.T("head.achievements_short"), achievements, L.T("head.achievements_hint"), true))
                    later.Add(() =>
                    {
                        Player.m_localPlayer.AddUniqueKeyValue("bypasscheatchecks", achievements ? "0" : "1");
                        Commands.AddLog("<color=#8a857c>» " + L.T(achievements ? "log.achievements_off" : "log.achievements_on") + "</color>");
                    });
            }
            else GUILayout.Label(L.T("head.menu_short"), Skin.RowDim);
            GUILayout.FlexibleSpace();
            ScopeSwitch();
            GUILayout.EndHorizontal();
            if (!InGame) return;
            // The confirm prompt shows when cheats are on and reported enabled but the
            // achievements check says nothing has been cheated yet. Otherwise a client that is not
            // the server sees its admin status.
            if (cheatsOn && Console.instance.IsCheatsEnabled() && !Achievements.IsCheatedAtAll())
            {
                GUILayout.Label(L.T("head.confirm_note"), Skin.Warn);
                if (Button(L.T("head.confirm"), "confirmcheats", L.T("head.confirm_hint")))
                    Commands.Run("confirmcheats");
            }
            else if (ZNet.instance && !ZNet.instance.IsServer())
                GUILayout.Label(AdminRights.IsClientAdmin
                    ? (HostLink.HostHasMenu ? L.T("head.client_admin") : L.T("head.client_admin_no_mod"))
                    : L.T("head.client_no_rights"), Skin.Warn);
        }

        /// <summary>A header button that keeps the other pages intact.</summary>
        static void HeaderButton(string label, bool on, string hint, Action click)
        {
            // Clicks are queued like every other page change, so the page being drawn is not
            // switched mid-layout.
            if (GUILayout.Button(label, on ? Skin.TabOn : Skin.Tab, GUILayout.ExpandWidth(false)))
                later.Add(click);
            Hover(GUILayoutUtility.GetLastRect(), hint);
        }

        static bool Chip(string label, bool on, string hint, bool enabled)
        {
            // The chip is as wide as its label plus 30 scaled px.
            float width = Skin.Tab.CalcSize(new GUIContent(label)).x + Skin.Px(30f);
            return CheckButton(label, on, hint, enabled, GUILayout.Width(width));
        }

        /// <summary>Switches whether rule changes go to this world or to the whole game.</summary>
        static void ScopeSwitch()
        {
            GUILayout.Label(L.T("head.scope"), Skin.RowDim, GUILayout.ExpandWidth(false));
            // GUI.enabled is saved and restored, so only the World button is disabled outside a
            // world. Its hover hint still explains why.
            bool was = GUI.enabled;
            GUI.enabled = InWorld;
            if (GUILayout.Button(L.T("scope.world_short"), ruleScope == RuleScope.World ? Skin.TabOn : Skin.Tab,
                    GUILayout.ExpandWidth(false))) later.Add(() => ruleScope = RuleScope.World);
            GUI.enabled = was;
            Hover(GUILayoutUtility.GetLastRect(), InWorld ? L.T("scope.world_hint") : L.T("scope.world_needs_world"));
            if (GUILayout.Button(L.T("scope.game_short"), ruleScope == RuleScope.Game ? Skin.TabOn : Skin.Tab,
                    GUILayout.ExpandWidth(false))) later.Add(() => ruleScope = RuleScope.Game);
            Hover(GUILayoutUtility.GetLastRect(), L.T("scope.game_hint"));
        }

        /// <summary>Rows of four, tabs in the order of TabOrder.</summary>
        static void Tabs()
        {
            GUILayout.Space(Skin.Px(4f));
            // TabOrder is split into rows of four. Example: seven entries give a row of four and a
            // row of three.
            for (int i = 0; i < TabOrder.Length; i += 4)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Math.Min(TabOrder.Length, i + 4); j++)
                {
                    int index = TabOrder[j];
                    // A tab whose page is not allowed is drawn greyed, with a hint and no icon,
                    // and gives no click action.
                    if (!PageAllowed(index))
                    {
                        GUI.enabled = false;
                        GUILayout.Button(L.T(Pages[index]), Skin.Tab);
                        GUI.enabled = true;
                        Hover(GUILayoutUtility.GetLastRect(), L.T("head.page_needs_world"));
                        continue;
                    }
                    if (GUILayout.Button(L.T(Pages[index]), index == page ? Skin.IconTabOn : Skin.IconTab))
                        later.Add(() =>
                    {
                        // Switching pages also resets the scroll to the top.
                        page = index; scroll = Vector2.zero;
                    });
                    TabIcon(GUILayoutUtility.GetLastRect(), index);
                }
                GUILayout.EndHorizontal();
            }
            ModTabButtons();
            GUILayout.Space(Skin.Px(2f));
        }

        // a small picture in each tab's corner, a quick way to find a page
        static readonly string[] TabIconItems;
        static readonly Dictionary<int, Sprite> tabIcons = new Dictionary<int, Sprite>();
        static ObjectDB tabIconsFrom;

        static void TabIcon(Rect rect, int index)
        {
            // Icons are drawn only on Repaint. An empty TabIconItems entry means that tab has no
            // icon.
            if (Event.current.type != EventType.Repaint || index < 0 || index >= TabIconItems.Length ||
                TabIconItems[index].Length == 0) return;
            var db = ObjectDB.instance;
            // The cache is cleared whenever the ObjectDB instance changes, so icons come from the
            // current database.
            if (!ReferenceEquals(db, tabIconsFrom)) { tabIcons.Clear(); tabIconsFrom = db; }
            if (!tabIcons.TryGetValue(index, out var icon))
            {
                var prefab = db ? db.GetItemPrefab(TabIconItems[index]) : null;
                var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                // A missing prefab stores null, so a failed lookup is not repeated until the
                // ObjectDB changes.
                tabIcons[index] = icon = item ? item.m_itemData.GetIcon() : null;
            }
            if (!icon) return;
            // The icon is the tab height minus 6 px, capped at 18 px, and centred vertically near
            // the left edge.
            float size = Mathf.Min(rect.height - Skin.Px(6f), Skin.Px(18f));
            DrawIcon(new Rect(rect.x + Skin.Px(4f), rect.y + (rect.height - size) / 2f, size, size), icon);
        }

        /// <summary>Buttons for the mod tabs, in rows of three below the pages.</summary>
        static void ModTabButtons()
        {
            var shown = new List<ModTabs.Tab>();
            foreach (var tab in ModTabs.Tabs)
                if (ModTabs.Shown(tab, InMenu)) shown.Add(tab);
            // Only tabs that ModTabs.Shown accepts for the current screen are laid out, three to a
            // row.
            for (int i = 0; i < shown.Count; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Math.Min(shown.Count, i + 3); j++)
                {
                    // The id is copied per tab, so each queued click selects its own tab.
                    string id = shown[j].Id;
                    bool on = page == ModTabPage && modTabId == id;
                    if (GUILayout.Button(ModTabs.TitleOf(shown[j]), on ? Skin.TabOn : Skin.Tab))
                        later.Add(() => { page = ModTabPage; modTabId = id; scroll = Vector2.zero; });
                }
                GUILayout.EndHorizontal();
            }
        }

        static void DrawModTab()
        {
            var tab = ModTabs.Find(modTabId);
            // The tab may have been removed or hidden since it was chosen; nothing is drawn then.
            // A failed tab is not drawn again, but its page says that it failed.
            if (tab == null || !tab.Broken && !ModTabs.Shown(tab, InMenu)) return;
            GUILayout.BeginVertical();
            // A broken tab is not drawn, so a tab that failed once does not fail again on every
            // frame.
            if (!tab.Broken) ModTabs.Draw(tab, contentWidth);
            GUILayout.EndVertical();
            if (tab.Broken)
                GUILayout.Label(L.F("mods.tab_failed", ModTabs.TitleOf(tab), tab.Owner), Skin.Warn);
        }
    }
}
