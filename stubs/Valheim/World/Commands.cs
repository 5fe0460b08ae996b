// Stand-in for Valheim's world-side console commands (cheats, time, weather, wind, events, map,
// moving about, saving, difficulty, the session's players, global keys) and for what the world does
// by itself (the host's `game` verbs, and `input`: what the game's input sees).
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Stubs
{
    /// <summary>
    /// Registers world-side console commands by passing each name, its three flags and a handler to
    /// ValheimCommands.Add, and fills Host.GameVerbs with handlers for the world's own actions and
    /// for the input report. Each handler first checks the singleton it needs and returns a usage
    /// or "No ..." message when that is missing. Otherwise it acts and returns a reply string, or
    /// null when it has nothing to say or reports through Host.Game instead. Numbers are read with
    /// the invariant culture, so "1.5" parses and "1,5" fails. The input verb's click-blocker list
    /// turns each image's anchors, pivot and size into a screen rectangle measured from the top
    /// left.
    /// </summary>
    public static class ValheimWorldCommands
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Register()
        {
            // A client's switch goes to the server too, as every host command does.
            Add("devcommands", false, false, true, a =>
            {
                Terminal.m_cheat = !Terminal.m_cheat;
                return "Dev commands: " + Terminal.m_cheat;
            });
            Add("confirmcheats", true, false, true, a =>
            {
                if (!Game.instance) return "No character";
                Game.instance.GetPlayerProfile().m_usedCheats = true;
                return "Cheats confirmed for " + Game.instance.GetPlayerProfile().GetName();
            });
            Add("goto", true, false, false, a =>
            {
                Player player = Player.m_localPlayer;
                if (!player) return "No local player";
                if (a.Length < 2 || !Number(a[0], out float x) || !Number(a[1], out float z)) return "Usage: goto X Z";
                float y = a.Length > 2 && Number(a[2], out float up) ? up : player.transform.position.y;
                player.TeleportTo(new Vector3(x, y, z), player.transform.rotation, true);
                return null;
            });
            Add("find", true, false, false, a =>
            {
                if (!ZoneSystem.instance || a.Length == 0) return "Usage: find NAME";
                Vector3 from = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                var found = ZoneSystem.instance.GetLocationList()
                    .Where(l => l.m_location != null && l.m_location.m_prefabName.IndexOf(a[0], StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(l => Utils.DistanceXZ(from, l.m_position)).ToList();
                if (found.Count == 0) return "No location " + a[0];
                return string.Join("\n", found.Select(l => $"{l.m_location.m_prefabName} at {Mathf.RoundToInt(l.m_position.x)} {Mathf.RoundToInt(l.m_position.z)} ({Mathf.RoundToInt(Utils.DistanceXZ(from, l.m_position))} m)"));
            });
            Add("recall", true, true, true, a =>
            {
                Player me = Player.m_localPlayer;
                if (!me || !ZNet.instance) return "No local player";
                int moved = 0;
                foreach (ZNetPeer peer in ZNet.instance.GetPeers().Where(p => !p.m_characterID.IsNone()))
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(peer.m_uid, "RPC_TeleportPlayer", me.transform.position, me.transform.rotation, true);
                    moved++;
                }
                return $"Recalled {moved} players";
            });
            Add("exploremap", true, false, false, a =>
            {
                if (!Minimap.instance) return "No map";
                Minimap.instance.ExploreAll();
                Host.Game($"map explored ({Minimap.instance.ExploredCount} of {Minimap.instance.CellCount} cells)");
                return null;
            });
            Add("resetmap", true, false, false, a =>
            {
                if (!Minimap.instance) return "No map";
                Minimap.instance.ResetMap();
                Host.Game($"map reset ({Minimap.instance.ExploredCount} of {Minimap.instance.CellCount} cells)");
                return null;
            });
            Add("skiptime", true, true, true, a =>
            {
                if (!ZNet.instance) return "No world";
                double seconds = a.Length > 0 && double.TryParse(a[0], NumberStyles.Float, Inv, out double s) ? s : 240d;
                ZNet.instance.SetNetTime(Math.Max(0d, ZNet.instance.GetTimeSeconds() + seconds));
                return "Skipping " + seconds.ToString("0.##", Inv) + "s";
            });
            Add("env", true, false, false, a =>
            {
                if (!EnvMan.instance) return "No environment";
                if (a.Length == 0) return "Environment: " + (EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "-");
                EnvMan.instance.m_debugEnv = string.Join(" ", a);
                Host.Game("environment forced: " + EnvMan.instance.m_debugEnv);
                return "Setting debug environment: " + EnvMan.instance.m_debugEnv;
            });
            Add("resetenv", true, false, false, a =>
            {
                if (!EnvMan.instance) return "No environment";
                EnvMan.instance.m_debugEnv = "";
                Host.Game("environment back to the world's: " + (EnvMan.instance.GetCurrentEnvironment()?.m_name ?? "-"));
                return "Resetting debug environment";
            });
            Add("wind", true, false, false, a =>
            {
                if (!EnvMan.instance) return "No environment";
                if (a.Length < 2 || !Number(a[0], out float angle) || !Number(a[1], out float intensity)) return "Usage: wind ANGLE INTENSITY";
                EnvMan.instance.SetDebugWind(angle, intensity);
                Host.Game($"wind set: {angle.ToString("0.##", Inv)} degrees, {EnvMan.instance.GetWindIntensity().ToString("0.00", Inv)}");
                return null;
            });
            Add("resetwind", true, false, false, a =>
            {
                if (!EnvMan.instance) return "No environment";
                EnvMan.instance.ResetDebugWind();
                Host.Game("wind back to the world's");
                return null;
            });
            Add("event", true, true, true, a =>
            {
                RandEventSystem events = RandEventSystem.instance;
                if (!events || a.Length == 0) return "Usage: event NAME";
                if (!events.HaveEvent(a[0])) return "Random event not found: " + a[0];
                Vector3 at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                events.SetRandomEventByName(a[0], at);
                return null;
            });
            Add("randomevent", true, true, true, a =>
            {
                if (RandEventSystem.instance) RandEventSystem.instance.StartRandomEvent();
                return null;
            });
            Add("stopevent", true, true, true, a =>
            {
                if (RandEventSystem.instance) RandEventSystem.instance.ResetRandomEvent();
                return null;
            });
            Add("save", false, true, true, a =>
            {
                if (!ZNet.instance) return "No world";
                ZNet.instance.Save(true);
                if (Game.instance) Game.instance.SavePlayerProfile(false);
                return "World saved";
            });
            Add("players", true, true, true, a =>
            {
                if (!Game.instance || a.Length == 0 || !int.TryParse(a[0], NumberStyles.Integer, Inv, out int players)) return "Usage: players N (0 = auto)";
                Game.instance.SetForcePlayerDifficulty(players);
                return "Setting players to " + players;
            });
            Add("info", false, false, false, a =>
            {
                string version = global::Version.GetVersionString();
                if (!ZNet.instance) return "Main menu, version " + version;
                return $"World {ZNet.instance.GetWorldName()} ({ZNet.World?.m_uid}), {(ZNet.instance.IsServer() ? "server" : "client")}, " +
                    $"{ZNet.instance.GetPeers().Count} peers, time {ZNet.instance.GetTimeSeconds().ToString("0", Inv)} s, version {version}";
            });
            Add("ping", false, false, false, a =>
            {
                if (!ZNet.instance) return "No world";
                if (ZNet.instance.IsServer()) return "Ping: this is the server";
                ZNet.instance.GetNetStats(out _, out _, out int ping, out _, out _);
                return "Ping: " + ping + " ms";
            });
            Add("kick", false, true, true, a =>
            {
                if (!ZNet.instance || a.Length == 0) return "Usage: kick NAME/ID";
                ZNet.instance.Kick(string.Join(" ", a));
                return null;
            });
            Add("ban", false, true, true, a =>
            {
                if (!ZNet.instance || a.Length == 0) return "Usage: ban NAME/ID";
                ZNet.instance.Ban(string.Join(" ", a));
                return null;
            });
            Add("unban", false, true, true, a =>
            {
                if (!ZNet.instance || a.Length == 0) return "Usage: unban ID";
                ZNet.instance.Unban(string.Join(" ", a));
                return null;
            });
            Add("banned", false, true, true, a =>
            {
                if (ZNet.instance) ZNet.instance.PrintBanned();
                return null;
            });
            Add("lodbias", false, false, false, a =>
            {
                if (a.Length == 0 || !Number(a[0], out float bias)) return "LOD bias: " + QualitySettings.lodBias.ToString("0.0", Inv);
                QualitySettings.lodBias = Mathf.Clamp(bias, 1f, 5f);
                return "LOD bias " + QualitySettings.lodBias.ToString("0.0", Inv);
            });
            Add("freefly", true, false, false, a =>
            {
                if (!GameCamera.instance) return "No camera";
                GameCamera.instance.ToggleFreeFly();
                return null;
            });
            Add("ffsmooth", false, false, false, a =>
            {
                if (!GameCamera.instance) return "No camera";
                if (a.Length == 0 || !Number(a[0], out float smooth)) return "Free fly smoothness: " + GameCamera.instance.GetFreeFlySmoothness().ToString("0.00", Inv);
                GameCamera.instance.SetFreeFlySmoothness(smooth);
                return "Free fly smoothness " + GameCamera.instance.GetFreeFlySmoothness().ToString("0.00", Inv);
            });
            Add("nospawn", true, false, false, a =>
            {
                SpawnSystem.m_nospawn = a.Length > 0 ? a[0] == "on" || a[0] == "1" || a[0] == "true" : !SpawnSystem.m_nospawn;
                Host.Game("creature spawning " + (SpawnSystem.m_nospawn ? "off" : "on"));
                return null;
            });
            // A global key ("name" or "name value"), kept by the server, as the rules are.
            Add("setkey", true, false, false, a =>
            {
                if (!ZoneSystem.instance || a.Length == 0) return "Syntax: setkey [key] [value]";
                ZoneSystem.instance.SetGlobalKey(string.Join(" ", a));
                return "Setting global key " + string.Join(" ", a);
            });
            Add("removekey", true, false, false, a =>
            {
                if (!ZoneSystem.instance || a.Length == 0) return "Syntax: removekey [key]";
                ZoneSystem.instance.RemoveGlobalKey(a[0]);
                return "Removing global key " + a[0];
            });
        }

        /// What the world does by itself: time passes, the weather turns, a raid comes, the ESC
        /// menu opens (or its Save is clicked), a line is typed into the console (F5), the player
        /// logs out; and `input`, what the game's input sees now (cursor, player controller,
        /// console, reference point, the canvases' click blockers).
        public static void RegisterVerbs()
        {
            Host.GameVerbs["time-passes"] = a =>
            {
                if (!ZNet.instance || a.Length == 0 || !double.TryParse(a[0], NumberStyles.Float, Inv, out double s)) return "usage: time-passes SECONDS";
                ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + s);
                return $"{s.ToString("0.##", Inv)} s passed";
            };
            Host.GameVerbs["weather-changes"] = a =>
            {
                if (!EnvMan.instance || a.Length == 0) return "usage: weather-changes ENVIRONMENT";
                return EnvMan.instance.SetNaturalEnvironment(a[0]) ? "the weather turned " + a[0] : "no environment " + a[0];
            };
            Host.GameVerbs["event-starts"] = a =>
            {
                if (!RandEventSystem.instance || a.Length == 0) return "usage: event-starts NAME";
                if (!RandEventSystem.instance.HaveEvent(a[0])) return "no event " + a[0];
                Vector3 at = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
                RandEventSystem.instance.SetRandomEventByName(a[0], at);
                return "a raid comes: " + a[0];
            };
            Host.GameVerbs["menu"] = a =>
            {
                if (!Menu.instance) return "no in-game menu";
                if (a.Length > 0 && a[0] == "save")
                {
                    Menu.instance.ClickSave();
                    return "the menu's Save is clicked";
                }
                Menu.instance.SetOpen(a.Length == 0 || a[0] != "close");
                return "the menu is " + (Menu.IsVisible() ? "open" : "closed");
            };
            Host.GameVerbs["console"] = a =>
            {
                if (!Console.instance || a.Length == 0) return "usage: console LINE";
                return Console.instance.TryRunCommand(string.Join(" ", a)) ? "console line done" : "console line not run";
            };
            Host.GameVerbs["input"] = a =>
            {
                var controller = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<PlayerController>() : null;
                string player = Player.m_localPlayer ? At(Player.m_localPlayer.transform.position) : "none";
                return $"cursor {Cursor.lockState}, {(Cursor.visible ? "shown" : "hidden")}; controller: {(controller ? controller.Asked() : "none")}; " +
                    $"Console.IsVisible {Console.IsVisible()}; reference {(ZNet.instance ? At(ZNet.instance.GetReferencePosition()) : "none")}, player {player}; " +
                    "click blockers: " + Blockers();
            };
            Host.GameVerbs["logout"] = a =>
            {
                if (!Game.instance) return "not in a world";
                Game.instance.Logout(true, true);
                return "back at the main menu";
            };
        }

        private static string At(Vector3 p) => string.Format(Inv, "{0:0.#},{1:0.#},{2:0.#}", p.x, p.y, p.z);

        /// The images that take clicks: those of the active canvases with a raycaster, as the
        /// screen listing places controls (from the top left).
        private static string Blockers()
        {
            var areas = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.enabled && c.GetComponent<GraphicRaycaster>())
                .SelectMany(c => c.GetComponentsInChildren<Image>()).Select(i => i.transform as RectTransform).Where(r => r && r.sizeDelta.x > 0 && r.sizeDelta.y > 0)
                .Select(r =>
                {
                    float left = r.anchorMin.x * Screen.width + r.anchoredPosition.x - r.pivot.x * r.sizeDelta.x;
                    float bottom = r.anchorMin.y * Screen.height + r.anchoredPosition.y - r.pivot.y * r.sizeDelta.y;
                    return string.Format(Inv, "{0} at {1:0},{2:0} {3:0}x{4:0}", r.gameObject.name, left, Screen.height - bottom - r.sizeDelta.y, r.sizeDelta.x, r.sizeDelta.y);
                }).ToList();
            return areas.Count > 0 ? string.Join(", ", areas) : "none";
        }

        private static void Add(string name, bool cheat, bool onlyServer, bool remote, Func<string[], string> run) =>
            ValheimCommands.Add(name, cheat, onlyServer, remote, run);

        private static bool Number(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, Inv, out value);
    }
}
