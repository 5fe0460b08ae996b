using HarmonyLib;
using System;
using System.Collections.Generic;

namespace AdminMenu
{
    internal static class Commands
    {
        const int LogLimit = 80;

        // LogVersion is bumped whenever Log gains a line so the window knows
        // when to refresh.
        internal static readonly List<string> Log = new List<string>();
        internal static int LogVersion;
        static readonly List<string> queue = new List<string>();
        /// <summary>
        /// Taken from the game's static command table on first use and cached after that.
        /// </summary>
        static Dictionary<string, Terminal.ConsoleCommand> table;
        static Dictionary<string, Terminal.ConsoleCommand> Table
        {
            get { return table ?? (table = (Dictionary<string, Terminal.ConsoleCommand>)
                AccessTools.Field(typeof(Terminal), "commands").GetValue(null)); }
        }

        // Why `name` cannot run now; null when it can.
        internal static string Blocker(string name)
        {
            Console console = Console.instance;
            Terminal.ConsoleCommand cmd;
            if (!console || !Table.TryGetValue(name, out cmd))
                return L.F("block.no_command", name);
            // The game's own reasons for refusing: locked behind `cheats on`,
            // host-only, or a host command that the server decides on.
            if (cmd.IsCheat && !Terminal.m_cheat) return L.T("block.cheats_off");
            // On a client, host commands are judged by the server, so nothing is refused here.
            if (cmd.RemoteCommand && ZNet.instance && !ZNet.instance.IsServer()) return null;
            if (!cmd.IsValid(console, false))
            {
                // A cheat a client may not run locally is a rights problem unless this client is
                // admin.
                if (cmd.IsCheat && ZNet.instance && !ZNet.instance.IsServer() && !AdminRights.IsClientAdmin)
                    return L.T("block.need_rights");
                return L.T("block.host_only");
            }
            // Until cheats are confirmed for this game, every cheat is refused.
            if (cmd.IsCheat && name != "confirmcheats" && !Achievements.IsCheatedAtAll())
                return L.T("block.confirm_cheats");
            return null;
        }

        internal static bool IsCheat(string name)
        {
            Terminal.ConsoleCommand cmd;
            return Table.TryGetValue(name, out cmd) && cmd.IsCheat;
        }

        internal static bool Exists(string name)
        {
            return Console.instance && Table.ContainsKey(name);
        }

        // Runs exactly like a line typed into the console: echoed, logged and
        // executed on the next frame. Safe to call from OnGUI and from buttons.
        internal static void Run(string line)
        {
            queue.Add(line);
        }

        // Runs at once instead of on the next frame.
        internal static void RunDirect(string line)
        {
            // Unlike Flush, this needs only a console, not a local player.
            if (!Console.instance) return;
            AddLog("<color=#8a857c>» " + line + "</color>");
            Console.instance.TryRunCommand(line, silentFail: false, skipAllowedCheck: false);
        }

        /// <summary>
        /// The queue is copied and cleared before running, so lines queued by a command wait for
        /// the next Flush. Without a console or local player the queued lines are dropped.
        /// </summary>
        internal static void Flush()
        {
            if (queue.Count == 0) return;
            string[] lines = queue.ToArray();
            queue.Clear();
            if (!Console.instance || !Player.m_localPlayer) return;
            for (int n = 0; n < lines.Length; n++)
            {
                AddLog("<color=#8a857c>» " + lines[n] + "</color>");
                Console.instance.TryRunCommand(lines[n], silentFail: false, skipAllowedCheck: false);
            }
        }

        // Lines are kept only while a player or the start menu exists.
        internal static void AddLog(string text)
        {
            if (string.IsNullOrEmpty(text) || !Player.m_localPlayer && !FejdStartup.instance)
                return;
            Log.Add(text.TrimEnd());
            // Keeps the newest 80 lines. At 85, the oldest 5 go.
            if (Log.Count > LogLimit) Log.RemoveRange(0, Log.Count - LogLimit);
            LogVersion++;
        }
    }
}
