using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu {
  // Requests a client admin sends to the server, and the server's answers.
  //
  // Moving a player uses what the game has itself: RPC_TeleportPlayer already exists for
  // the portals, and InvokeRoutedRPC reaches a player on another machine. What is new
  // here is only that it is accepted from a client.
  internal static class HostLink {
    /// <summary>
    /// Both sides register these two names, and every package starts with an Op written as an int,
    /// which the receiver reads first.
    /// </summary>
    private const string RequestRpc = "AdminMenu_Request";
    private const string ReplyRpc = "AdminMenu_Reply";

    // GameRules carries the world rules from the server to each client.
    private enum Op { Hello = 1, Teleport, Locations, Event, RandomEvent, StopEvent, Players, Message, SkipTime, GameRules }

    /// <summary>
    /// The routed RPC instance is replaced with each new session. Comparing against it is how a
    /// reconnect is noticed, so handlers are registered again and the old session's state is
    /// dropped.
    /// </summary>
    private static ZRoutedRpc registered;
    private static int hellos;
    private static float nextHello;
    private static float helloAnsweredAt;

    private static readonly AccessTools.FieldRef<ZNet, SyncedList> AdminList =
        AccessTools.FieldRefAccess<ZNet, SyncedList>("m_adminList");
    private static readonly Func<ZNet, SyncedList, string, bool> ListContainsId =
        AccessTools.MethodDelegate<Func<ZNet, SyncedList, string, bool>>(
            AccessTools.Method(typeof(ZNet), "ListContainsId"));

    internal static bool Client => ZNet.instance && !ZNet.instance.IsServer();

    // A client whose server runs the mod: requests go through the server.
    internal static bool Relayed => Client && HostHasMenu;

    internal static bool HostHasMenu;
    // The game hands out one location list for the whole world, so one cache is enough.
    internal static readonly List<KeyValuePair<string, Vector3>> Locations = new List<KeyValuePair<string, Vector3>>();
    internal static int LocationsVersion;
    /// <summary>
    /// Starts far in the past so the first request is never held back by the 15 second wait.
    /// </summary>
    private static float locationsAsked = -100f;

    // Server only: what each connected client runs, by relay address.
    // No entry: the peer has not been heard from yet.
    private static readonly Dictionary<long, string> clientVersions = new Dictionary<long, string>();
    private static readonly Dictionary<long, float> firstSeen = new Dictionary<long, float>();
    private static readonly Dictionary<long, float> kickAt = new Dictionary<long, float>();

    private static readonly Action<ZNet, ZNetPeer> InternalKick =
        AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(
            AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) }));

    private const float Grace = 40f; // seconds a client gets before the mod is demanded
    private const float KickDelay = 5f;

    private static float nextCheck;
    // When the world rule was turned on. The grace counts from here, not from when a player connected.
    private static float requiredSince = -1f;

    internal static void Update() {
      var rpc = ZRoutedRpc.instance;
      // The routed RPC instance changed, so this is a new session.
      if (rpc == null) { registered = null; return; }
      if (rpc != registered) {
        registered = rpc;
        HostHasMenu = false;
        hellos = 0;
        nextHello = 0f;
        Locations.Clear();
        LocationsVersion = 0;
        // The argument is true only on a client.
        WorldRules.ResetHostRules(ZNet.instance && !ZNet.instance.IsServer());
        rpc.Register<ZPackage>(RequestRpc, OnRequest);
        rpc.Register<ZPackage>(ReplyRpc, OnReply);
        PlayerLink.Register(rpc);
      }

      // At most three hellos, ten seconds apart. With no answer the handshake gives up about 30
      // seconds after the first one.
      if (Client && !HostHasMenu && hellos < 3 && Player.m_localPlayer && Time.unscaledTime > nextHello) {
        hellos++;
        nextHello = Time.unscaledTime + 10f;
        // A host without the mod answers nothing, and after a few tries we stay quiet.
        Send(Op.Hello, p => p.Write(ServerCharacters.ModVersion));
      }
      // The wait for the server's rules ends a while after the handshake, or after the last unanswered hello.
      if (WorldRules.HostRulesPending && Client && ((hellos >= 3 && Time.unscaledTime > nextHello) || (HostHasMenu && Time.unscaledTime > helloAnsweredAt + 5f))) WorldRules.ResetHostRules(false);

      // A machine that is not hosting keeps no client answers, so nothing carries over into a
      // later hosted session.
      if (ZNet.instance && ZNet.instance.IsServer()) CheckClients();
      else if (clientVersions.Count > 0) clientVersions.Clear();
    }

    // What a connected client answered with, or null if they told us nothing.
    internal static string ClientVersion(long session)
      => clientVersions.TryGetValue(session, out string v) ? v : null;

    private static void CheckClients() {
      // Runs at most once a second.
      if (Time.unscaledTime < nextCheck) return;
      nextCheck = Time.unscaledTime + 1f;

      var peers = ZNet.instance.GetPeers();
      var here = new HashSet<long>();
      foreach (var p in peers) here.Add(p.m_uid);
      // Entries for peers that have left are dropped, so the maps only hold connected sessions.
      Forget(clientVersions, here);
      Forget(firstSeen, here);
      Forget(kickAt, here);

      // There is nothing to enforce when the world rule is off, but we keep knowing who runs the mod.
      if (!WorldRules.NeedModEverywhere) { requiredSince = -1f; kickAt.Clear(); return; }

      // Set once when the rule turns on, and reset to -1 when it is off.
      if (requiredSince < 0) requiredSince = Time.unscaledTime;

      foreach (var p in peers) {
        // A peer without a character has no grace clock yet, so time spent loading does not count
        // against it.
        if (p.m_characterID.IsNone()) continue; // still loading in
        if (!firstSeen.ContainsKey(p.m_uid)) firstSeen[p.m_uid] = Time.unscaledTime;

        // A kick already scheduled is carried out after KickDelay, so the centre message can show
        // first. The continue keeps the message from being sent again every second.
        if (kickAt.TryGetValue(p.m_uid, out float k)) {
          if (Time.unscaledTime >= k) {
            kickAt.Remove(p.m_uid);
            Plugin.Log.LogInfo($"kicking {p.m_playerName}: AdminMenu {ClientVersion(p.m_uid) ?? "missing"}");
            InternalKick(ZNet.instance, p);
          }
          continue;
        }

        string v = ClientVersion(p.m_uid);
        // The grace runs from whichever is later, first seen or rule on. With the rule on at 100
        // s, a peer seen at 30 s is late after 140 s, and one seen at 120 s is late after 160 s.
        bool slow = Time.unscaledTime - Mathf.Max(firstSeen[p.m_uid], requiredSince) > Grace;
        // Exact string match: any other version, newer or older, is treated as wrong.
        if (v == ServerCharacters.ModVersion) continue;
        // A wrong version is acted on at once, while a silent client gets the full grace.
        if (v != null || slow) {
          // A client that answered but runs another version is told so, not treated
          // like someone with no mod at all.
          string why = v == null ? L.Both("host.need_mod", ServerCharacters.ModVersion)
                                 : L.Both("host.wrong_version", ServerCharacters.ModVersion, v);
          ZRoutedRpc.instance.InvokeRoutedRPC(p.m_uid, "ShowMessage", new object[] { (int)MessageHud.MessageType.Center, why });
          kickAt[p.m_uid] = Time.unscaledTime + KickDelay;
        }
      }
    }

    /// <summary>
    /// Keys are collected first because removing from a Dictionary while enumerating its Keys
    /// throws.
    /// </summary>
    private static void Forget<T>(Dictionary<long, T> map, HashSet<long> here) {
      List<long> gone = new List<long>();
      foreach (long uid in map.Keys) if (!here.Contains(uid)) gone.Add(uid);
      foreach (long uid in gone) map.Remove(uid);
    }

    internal static void SendGameRules(long to) {
      if (!ZNet.instance || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
      var snapshot = WorldRules.GameRulesToSend();
      var recipients = new List<long>();
      // With 0, the rules go to every client that answered and whose version knows the keys.
      // Clients not yet heard from get them on their hello.
      if (to != 0) recipients.Add(to);
      else foreach (var c in clientVersions)
        if (L.KnowsKeys(c.Value)) recipients.Add(c.Key);
      // An empty list is sent too.
      foreach (long uid in recipients) {
        // One snapshot is taken for all recipients, so each gets the same rules. They are written
        // as a count and then key/value pairs.
        Reply(uid, Op.GameRules, p => {
          p.Write(snapshot.Count);
          foreach (var kv in snapshot) { p.Write(kv.Key); p.Write(kv.Value); }
        });
      }
    }

    // Between joining and the host's rules arriving there are a few seconds where nothing
    // else shows the sync is still running.
    internal static void DrawWaiting() {
      // Shown only once a hello has gone out.
      if (!WorldRules.HostRulesPending || !Client || hellos == 0 || !Player.m_localPlayer) return;
      var content = new GUIContent(L.T("host.rules_waiting"));
      var style = GUI.skin.box;
      Vector2 s = style.CalcSize(content);
      // Centred horizontally with 12 px padding on each side. For a 1920 px screen and text 200 px
      // wide, the box is 224 px wide at x = 848.
      GUI.Box(new Rect((Screen.width - s.x - 24f) / 2f, 12f, s.x + 24f, s.y + 8f), content, style);
    }

    // Pressed by hand: starts the handshake with the server over.
    internal static void AskAgain() {
      if (!Client) return;
      hellos = 0;
      nextHello = 0f;
      HostHasMenu = false;
      WorldRules.ResetHostRules(true);
    }

    // Why the panel cannot act yet, shown instead of buttons that would not work.
    internal static string Blocker() {
      if (!Terminal.m_cheat) return L.T("block.cheats_off");
      if (!AdminRights.IsClientAdmin) return L.T("block.need_rights");
      if (!HostHasMenu) return L.T("host.server_lacks_mod");
      if (!Achievements.IsCheatedAtAll()) return L.T("block.confirm_cheats");
      return null;
    }

    internal static void Teleport(long who, ZDOID to) {
      Send(Op.Teleport, L.T("host.log_move"), p => { p.Write(who); p.Write(to); });
    }

    internal static void RequestLocations() {
      // At most one request per 15 s.
      if (Time.unscaledTime - locationsAsked < 15f) return;
      locationsAsked = Time.unscaledTime;
      Send(Op.Locations, null);
    }

    internal static void StartEvent(string name) {
      Send(Op.Event, L.F("host.log_event", name), p => p.Write(name));
    }

    internal static void RandomEvent() => Send(Op.RandomEvent, L.T("host.log_random_event"), null);
    internal static void StopEvent() => Send(Op.StopEvent, L.T("host.log_stop_event"), null);

    internal static void Players(int players) {
      Send(Op.Players, L.F("host.log_difficulty", players), p => p.Write(players));
    }

    // The time is set on the server.
    internal static void SkipTime(double seconds) {
      // The log shows whole seconds with an explicit sign, so 90.4 becomes "+90". Negatives
      // already carry "-".
      Send(Op.SkipTime, L.F("host.log_time", ((seconds >= 0 ? "+" : "") + Mathf.RoundToInt((float)seconds).ToString())), p => p.Write(seconds));
    }

    private static void Send(Op op, Action<ZPackage> write) => Send(op, null, write);

    private static void Send(Op op, string log, Action<ZPackage> write) {
      // Without a server peer nothing is sent and nothing is logged.
      var to = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
      if (to == null || ZRoutedRpc.instance == null) return;
      if (log != null) Commands.AddLog("<color=#8a857c>» " + L.F("host.log_sent", log) + "</color>");
      var pkg = new ZPackage();
      pkg.Write((int)op);
      write?.Invoke(pkg);
      ZRoutedRpc.instance.InvokeRoutedRPC(to.m_uid, RequestRpc, pkg);
    }

    private static void Reply(long to, Op op, Action<ZPackage> write) {
      var pkg = new ZPackage();
      pkg.Write((int)op);
      write?.Invoke(pkg);
      ZRoutedRpc.instance.InvokeRoutedRPC(to, ReplyRpc, pkg);
    }

    // A message for that one player, in the form their client's version understands.
    private static void Tell(long to, string key, params object[] args) {
      Reply(to, Op.Message, p => p.Write(L.ForVersion(ClientVersion(to), key, args)));
    }

    // ---- server ----

    private static void OnRequest(long sender, ZPackage pkg) {
      try {
        if (!ZNet.instance || !ZNet.instance.IsServer()) return;
        var op = (Op)pkg.ReadInt();

        if (op == Op.Hello) {
          // A hello with no version string counts as "0.1.0".
          clientVersions[sender] = pkg.GetPos() < pkg.Size() ? pkg.ReadString() : "0.1.0";
          // Hello is answered before the rights check, so any client learns the server runs the
          // mod.
          Reply(sender, Op.Hello, null);
          // At once, if the client understands the keys.
          if (L.KnowsKeys(clientVersions[sender])) SendGameRules(sender);
          return;
        }

        var peer = ZNet.instance.GetPeer(sender);
        var adminList = AdminList(ZNet.instance);
        // Everything below Hello needs the sender's host name in the server's admin list.
        if (peer == null || adminList == null || !ListContainsId(ZNet.instance, adminList, peer.m_socket.GetHostName())) {
          Tell(sender, "host.no_rights");
          return;
        }

        switch (op) {
          case Op.Teleport: {
            long target = pkg.ReadLong();
            var to = pkg.ReadZDOID();
            // The host's own player is not moved this way.
            if (target == ZNet.GetUID() && Player.m_localPlayer) { Tell(sender, "host.no_move_host"); break; }
            var zdo = ZDOMan.instance.GetZDO(to);
            if (zdo == null) { Tell(sender, "host.no_player"); break; }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, "RPC_TeleportPlayer", new object[] { zdo.GetPosition(), zdo.GetRotation(), true });
            Plugin.Log.LogInfo($"{peer.m_playerName} teleports {NameOf(target)} to {NameOf(to.UserID)}");
            break;
          }

          // Sent whole in one reply.
          case Op.Locations:
            Reply(sender, Op.Locations, WriteLocations);
            break;

          case Op.Event: {
            string name = pkg.ReadString();
            if (!RandEventSystem.instance || !RandEventSystem.instance.HaveEvent(name)) {
              Tell(sender, "host.no_event", name);
              break;
            }
            // Beside the person who asked.
            var zdo = ZDOMan.instance.GetZDO(peer.m_characterID);
            // If the asker's character is not found, the event starts at the peer's reference
            // position.
            RandEventSystem.instance.SetRandomEventByName(name, zdo != null ? zdo.GetPosition() : peer.GetRefPos());
            Plugin.Log.LogInfo($"{peer.m_playerName} starts event {name}");
            break;
          }

          case Op.RandomEvent:
            if (RandEventSystem.instance) RandEventSystem.instance.StartRandomEvent();
            break;
          case Op.StopEvent:
            if (RandEventSystem.instance) RandEventSystem.instance.ResetRandomEvent();
            break;

          case Op.SkipTime: {
            double by = pkg.ReadDouble();
            // Clamped at 0. At 100 s, skipping by -300 gives 0, not -200.
            ZNet.instance.SetNetTime(Math.Max(0d, ZNet.instance.GetTimeSeconds() + by));
            Plugin.Log.LogInfo($"{peer.m_playerName} moves time by {by:0} s");
            break;
          }

          // The server sets the player count; 0 goes back to automatic.
          case Op.Players: {
            int players = pkg.ReadInt();
            if (Game.instance) Game.instance.SetForcePlayerDifficulty(players);
            Tell(sender, players > 0 ? "host.difficulty_set" : "host.difficulty_auto", players);
            break;
          }
        }
      } catch (Exception ex) { Guard.Report("host request", ex); }
    }

    private static void WriteLocations(ZPackage pkg) {
      // Names are short and repeat a lot (a world has hundreds of locations, a few
      // dozen different ones), so each is sent once and referred to by its place in the
      // list. The entries go into their own package and are copied in whole after the names.
      var names = new List<string>();
      var seen = new Dictionary<string, int>();
      var rest = new ZPackage();
      int count = 0;
      foreach (var inst in ZoneSystem.instance.GetLocationList()) {
        var loc = inst.m_location;
        string name = loc != null ? loc.m_prefab.Name : null;
        // Entries without a prefab name are skipped, and count covers only written entries, so the
        // reader's loop matches.
        if (string.IsNullOrEmpty(name)) continue;
        if (!seen.TryGetValue(name, out int i)) { seen[name] = i = names.Count; names.Add(name); }
        rest.Write(i);
        rest.Write(inst.m_position);
        count++;
      }
      var whole = new ZPackage();
      whole.Write(names.Count);
      foreach (var n in names) whole.Write(n);
      whole.Write(count);
      // Layout: name count, names, entry count, then the entries as one nested package of (index,
      // position). For 500 entries from 30 names, each name is sent once.
      whole.Write(rest);
      pkg.WriteCompressed(whole);
    }

    // ---- client ----

    private static void OnReply(long sender, ZPackage pkg) {
      try {
        var server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
        // Replies are accepted only from the server peer.
        if (server == null || sender != server.m_uid) return; // someone else's relay, not ours
        var op = (Op)pkg.ReadInt();
        if (op == Op.Hello) { HostHasMenu = true; helloAnsweredAt = Time.unscaledTime; }
        else if (op == Op.GameRules) {
          var rules = new Dictionary<string, string>();
          // C# evaluates the index before the right side, so the key is read before the value,
          // matching the order written.
          for (int i = pkg.ReadInt(); i > 0; i--) rules[pkg.ReadString()] = pkg.ReadString();
          // Read before SetHostRules, so the message depends on whether the wait was still running
          // when these rules came.
          bool waiting = WorldRules.HostRulesPending;
          WorldRules.SetHostRules(rules);
          int n = WorldRules.CountOf(rules);
          if (waiting && n > 0 && Player.m_localPlayer)
            Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, L.F("host.rules_received", n));
        }
        else if (op == Op.Message)
          Commands.AddLog("<color=#e0a040>" + L.Decode(pkg.ReadString()) + "</color>");
        else if (op == Op.Locations) {
          var sent = pkg.ReadCompressedPackage();
          int nameCount = sent.ReadInt();
          var names = new string[nameCount];
          for (int i = 0; i < nameCount; i++) names[i] = sent.ReadString();
          int count = sent.ReadInt();
          var list = sent.ReadPackage();
          // The cache is replaced whole. LocationsVersion++ lets readers see that it changed.
          Locations.Clear();
          for (int i = 0; i < count; i++) {
            int n = list.ReadInt();
            // An index outside names throws, and the exception is reported below.
            Locations.Add(new KeyValuePair<string, Vector3>(names[n], list.ReadVector3()));
          }
          LocationsVersion++;
        }
      } catch (Exception ex) { Guard.Report("host reply", ex); }
    }

    // The player's name for a session, or the number when they are not in the list.
    private static string NameOf(long session) {
      foreach (var p in ZNet.instance.GetPlayerList())
        if (p.m_characterID.UserID == session) return p.m_name;
      return session.ToString();
    }
  }
}
