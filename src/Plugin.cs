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

        internal static ManualLogSource Log;

        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> CloseOnEscape;

        internal static ConfigEntry<bool> InvinciblePlayers;
        internal static ConfigEntry<bool> InvincibleCart;
        /// <summary>
        /// False when patching failed and the patches were rolled back.
        /// </summary>
        internal static bool PatchesApplied { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            // Assigned first so everything below can log.
            Log = Logger;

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

            _harmony = new Harmony(PluginGuid);
            try
            {
                // Applies every Harmony patch in this assembly.
                _harmony.PatchAll();
                PatchesApplied = true;
            }
            catch (Exception e)
            {
                Log.LogError($"Patching failed, likely a game update; invincibility is unavailable, the rest of the menu still works. {e}");
                // Rolls back patches applied before the failure so none stay half-installed.
                // PatchesApplied stays false.
                _harmony.UnpatchAll(_harmony.Id);
            }

            // The controller lives on its own object that survives scene loads. HideAndDontSave
            // keeps it out of the hierarchy and out of scene saves.
            var root = new GameObject(PluginName);
            DontDestroyOnLoad(root);
            root.hideFlags = HideFlags.HideAndDontSave;
            root.AddComponent<AdminMenuController>();

            Log.LogInfo($"{PluginName} {PluginVersion} loaded; press {ToggleKey.Value} while hosting to open the admin menu");
        }

        private void OnDestroy()
        {
            // Null-conditional in case Awake never created the Harmony instance.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
