// Stand-in for Valheim's console: Terminal with its command table, Console (F5), Chat, and the
// registration helper the stand-ins use to fill the table (Stubs.ValheimCommands).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Stubs
{
    /// Fills Terminal's command table. `run` gets the words after the command name and returns the
    /// text to print (or null).
    public static class ValheimCommands
    {
        public static void Add(string name, bool cheat, bool onlyServer, bool remote, Func<string[], string> run)
        {
            Terminal.Register(new Terminal.ConsoleCommand(name, cheat, onlyServer, remote, run));
        }
    }
}

public class Terminal : MonoBehaviour
{
    public class ConsoleCommand
    {
        public string Command;
        public bool IsCheat;
        internal bool OnlyServer;
        public bool RemoteCommand;
        internal readonly Func<string[], string> Action;

        internal ConsoleCommand(string command, bool isCheat, bool onlyServer, bool remoteCommand, Func<string[], string> action)
        {
            Command = command;
            IsCheat = isCheat;
            OnlyServer = onlyServer;
            RemoteCommand = remoteCommand;
            Action = action;
        }

        /// May this console run the command now: cheats need cheats enabled, server commands a server.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValid(Terminal context, bool skipAllowedCheck = false)
        {
            if (skipAllowedCheck) return true;
            if (IsCheat && !context.IsCheatsEnabled()) return false;
            if (OnlyServer && ZNet.instance && !ZNet.instance.IsServer()) return false;
            return true;
        }
    }

    /// The command table, by name (the plug-in reads it by reflection).
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// Cheat (dev) commands switched on.
    public static bool m_cheat;

    public RectTransform m_chatWindow;

    /// Every line this terminal printed.
    internal readonly List<string> m_output = new List<string>();

    internal static void Register(ConsoleCommand command) => commands[command.Command] = command;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsCheatsEnabled()
    {
        return m_cheat && (!ZNet.instance || ZNet.instance.IsServer());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddString(string text)
    {
        m_output.Add(text);
        Stubs.Host.Game((this is Chat ? "chat: " : "console: ") + text);
    }

    /// Runs a typed line: the first word names the command, the rest are its words. On a client a
    /// host command (RemoteCommand) also goes to the server, which judges and runs it; one that
    /// only a server runs goes there alone.
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        Stubs.Host.Game("console> " + text);
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && commands.TryGetValue(words[0].ToLowerInvariant(), out var command)
            && command.RemoteCommand && ZNet.instance && !ZNet.instance.IsServer())
        {
            ZNet.instance.RemoteCommand(text.Trim());
            if (command.OnlyServer) return true;
        }
        return Run(text, silentFail, skipAllowedCheck, AddString);
    }

    /// Runs a line here; what it says goes to print.
    internal bool Run(string text, bool silentFail, bool skipAllowedCheck, Action<string> print)
    {
        string[] words = text.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return false;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out var command))
        {
            if (!silentFail) print("Unknown command: " + words[0]);
            return false;
        }
        if (!command.IsValid(this, skipAllowedCheck))
        {
            if (!silentFail) print("'" + words[0] + "' is not allowed now");
            return false;
        }
        string said = command.Action?.Invoke(words.Skip(1).ToArray());
        if (!string.IsNullOrEmpty(said))
            foreach (string line in said.Split('\n')) print(line);
        return true;
    }
}

/// The console window (F5): runs typed lines through the command table.
public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        m_chatWindow = (RectTransform)new GameObject("ConsoleWindow", typeof(RectTransform)).transform;
        m_chatWindow.SetParent(transform, false);
        m_chatWindow.gameObject.SetActive(false);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// The console window is open.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsVisible() => instance && instance.m_chatWindow && instance.m_chatWindow.gameObject.activeInHierarchy;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Stubs.Keys.Down(KeyCode.F5)) m_chatWindow.gameObject.SetActive(!m_chatWindow.gameObject.activeSelf);
    }
}

/// The in-game chat; also receives the routed teleport.
public class Chat : Terminal
{
    public static Chat instance;

    private bool m_focused = false;

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", RPC_TeleportPlayer);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool HasFocus() => m_focused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TeleportPlayer(long sender, Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (Player.m_localPlayer) Player.m_localPlayer.TeleportTo(pos, rot, distantTeleport);
    }
}
