/*
 * BepInEx entry point. Awake binds every config entry, loads the game rules, applies the Harmony
 * patches and creates a persistent hidden GameObject carrying AdminMenuController. The Unity
 * callbacks on this component then drive the panel subsystems in Update, FixedUpdate, LateUpdate
 * and OnGUI, and OnDestroy removes the input blocker and the patches. The static entries and Log
 * are only assigned in Awake, so code reading them needs Awake to have run.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.pelvitor.trashday.adminmenu";
        public const string PluginName = "AdminMenu";
        public const string PluginVersion = "0.1.1";

        /// <summary>
        /// Set from the plugin's Logger in Awake. Warning and Error forward to it, so they need
        /// Awake to have run first.
        /// </summary>
        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> CloseOnEscape;

        internal static ConfigEntry<bool> InvinciblePlayers;
        internal static ConfigEntry<bool> InvincibleCart;

        // The Valheim panel's settings and remembered state.
        internal static ConfigEntry<KeyboardShortcut> Hotkey;
        internal static ConfigEntry<PanelSide> Side;
        internal static ConfigEntry<float> Width;
        internal static ConfigEntry<float> Scale;
        internal static ConfigEntry<float> TabPosition;
        internal static ConfigEntry<LanguageMode> Language;
        internal static ConfigEntry<bool> FreeFlyLoadsWorld;
        internal static ConfigEntry<bool> UseServerCharacters;
        internal static ConfigEntry<bool> PanelLocked;
        internal static ConfigEntry<string> UnlockedFor;
        internal static ConfigEntry<string> StatePage;
        internal static ConfigEntry<string> StateFolded;
        internal static ConfigEntry<bool> StateLogOpen;
        internal static ConfigEntry<bool> StateRulesForGame;
        internal static ConfigEntry<string> StateSpawnCategory;
        internal static ConfigEntry<string> StateFavorites;
        /// <summary>
        /// False when patching failed and the patches were rolled back.
        /// </summary>
        internal static bool PatchesApplied { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;

            // The Order values 4 to 1 rank the four main entries in a configuration manager. The
            // entries bound after them carry no display attributes.
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F1),
                new ConfigDescription("Opens and closes the admin menu. Only the host can open it.",
                    null, new ConfigurationManagerAttributes { DispName = "Toggle key", Order = 4 }));
            CloseOnEscape = Config.Bind("General", "CloseOnEscape", true,
                new ConfigDescription("Esc closes the admin menu (without opening the pause menu).",
                    null, new ConfigurationManagerAttributes { DispName = "Close on Esc", Order = 3 }));
            InvinciblePlayers = Config.Bind("Cheats", "InvinciblePlayers", false,
                new ConfigDescription("Players take no damage. Also on the menu's Players tab.",
                    null, new ConfigurationManagerAttributes { DispName = "Invincible players", Order = 2 }));
            InvincibleCart = Config.Bind("Cheats", "InvincibleCart", false,
                new ConfigDescription("The cart, its panels and its wheels take no damage. Also on the menu's Cart tab.",
                    null, new ConfigurationManagerAttributes { DispName = "Invincible cart", Order = 1 }));

            Hotkey = Config.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.F2),
                "Opens and closes the Valheim admin panel.");
            Side = Config.Bind("Panel", "Side", PanelSide.Right, "Screen edge of the panel.");
            // AcceptableValueRange makes BepInEx clamp the stored value, so a hand-edited Width of
            // 2000 reads back as 1600.
            Width = Config.Bind("Panel", "Width", 560f,
                new ConfigDescription("Panel width.", new AcceptableValueRange<float>(360f, 1600f)));
            Scale = Config.Bind("Panel", "Scale", 1f,
                new ConfigDescription("Panel size (1 = 100%).", new AcceptableValueRange<float>(0.6f, 2f)));
            TabPosition = Config.Bind("Panel", "TabPosition", 0.5f,
                new ConfigDescription("Height of the arrow on the screen edge (0 = top, 1 = bottom).",
                    new AcceptableValueRange<float>(0f, 1f)));
            Language = Config.Bind("Panel", "Language", LanguageMode.Auto, "Panel language; Auto follows the game.");
            FreeFlyLoadsWorld = Config.Bind("General", "FreeFlyLoadsWorld", false,
                "In free fly, load the world around the camera instead of around the character.");
            UseServerCharacters = Config.Bind("General", "UseServerCharacters", true,
                "Lets a server that keeps characters store this one; off refuses joining such servers.");
            PanelLocked = Config.Bind("Access", "PanelLocked", false,
                "Hides the panel and its arrow; the rules keep working.");
            UnlockedFor = Config.Bind("Access", "UnlockedFor", "",
                "Player IDs or character names (separated by , or ;) that keep the panel while it is locked.");
            // The State section holds remembered panel state, with empty or false defaults, rather
            // than user settings.
            StatePage = Config.Bind("State", "Page", "", "Last page shown.");
            StateFolded = Config.Bind("State", "Folded", "", "Folded sections.");
            StateLogOpen = Config.Bind("State", "LogOpen", false, "Command log open.");
            StateRulesForGame = Config.Bind("State", "RulesForGame", false, "Rule edits go to the whole game.");
            StateSpawnCategory = Config.Bind("State", "SpawnCategory", "", "Last spawn category.");
            StateFavorites = Config.Bind("State", "Favorites", "", "Favourite actions.");

            // Read before any rule edit, so a save keeps the file's other rules.
            WorldRules.LoadGameRules();

            // Both the rollback and OnDestroy unpatch by this id, the plugin GUID, so they remove
            // only patches owned by this instance.
            _harmony = new Harmony(PluginGuid);
            try
            {
                // PatchAll applies every Harmony patch class in this assembly. If any throws, all
                // patches applied under this id are removed and PatchesApplied stays false.
                _harmony.PatchAll();
                PatchesApplied = true;
            }
            catch (Exception e)
            {
                Log.LogError($"Patching failed, likely a game update; invincibility is unavailable, the rest of the menu still works. {e}");
                _harmony.UnpatchAll(_harmony.Id);
            }

            // DontDestroyOnLoad keeps the controller across scene loads. HideAndDontSave hides the
            // object from the hierarchy and keeps it out of saved scenes.
            var root = new GameObject(PluginName);
            DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<AdminMenuController>();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded; press {ToggleKey.Value} while hosting to open the admin menu");
        }

        internal static void Warning(string text) => Log.LogWarning(text);

        internal static void Error(string text) => Log.LogError(text);

        // The Valheim panel's per-frame work. Mod tabs and other mods' menus are listed before the
        // panel reads them; the creature icons' queue and the free-fly hand-back run whatever else
        // is up.
        private void Update()
        {
            ModTabs.Update();
            WelvotraMenus.Update();
            Panel.Update();
            HostLink.Update();
            WorldRules.Update();
            DevHammer.Update();
            CreatureIcons.Update();
            FreeFlyLoader.Tick();
            FreeFlyLoader.Hold();
        }

        /// <summary>
        /// Hold runs in Update, FixedUpdate and LateUpdate, so it is reapplied at each of these
        /// stages.
        /// </summary>
        private void FixedUpdate() => FreeFlyLoader.Hold();

        private void LateUpdate()
        {
            Panel.LateUpdate();
            FreeFlyLoader.Hold();
        }

        /// <summary>
        /// Unity can call OnGUI several times per frame, once per GUI event, so these draws repeat
        /// per event.
        /// </summary>
        private void OnGUI()
        {
            Panel.Draw();
            HostLink.DrawWaiting();
            ServerCharacters.Draw();
        }

        private void OnDestroy()
        {
            // _harmony is null-checked because it is only set during Awake.
            InputBlocker.Remove();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
