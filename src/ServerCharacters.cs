/*
 * Harmony patches connect the game's session start, connections, handshake, global-key changes,
 * respawn, frame update, saving, logout, spawning, minimap loading and saving, and input to the
 * static ServerCharacters class. ServerCharacters runs a per-connection protocol over one RPC.
 * Before its PeerInfo, a client sends an intro and the server answers with the rule. Each side's
 * handshake prefix then accepts or refuses, and the client asks to create a character, recover one
 * or load one. Once the client is active, pushes are packed on background tasks, queued and sent
 * in order from the client tick, and the server confirms each one. A logout waits until the last
 * push is confirmed or the wait runs out. All state lives in static fields, and Begin resets most
 * of them when Game.Awake runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
  /// <summary>
  /// Game.Awake starts each session, and the postfix resets the per-session state held in
  /// ServerCharacters.
  /// </summary>
  [HarmonyPatch(typeof(Game), "Awake")]
  static class CharacterSessionStart
  {
    static void Postfix(Game __instance)
    {
      ServerCharacters.Begin(__instance);
    }
  }

  /// <summary>
  /// The handler is registered as soon as a connection opens, so intro and rule messages can be
  /// exchanged before either side's PeerInfo.
  /// </summary>
  [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
  static class CharacterConnection
  {
    static void Postfix(ZNetPeer peer)
    {
      ServerCharacters.Register(peer);
    }
  }

  [HarmonyPatch(typeof(ZNet), "SendPeerInfo")]
  static class CharacterIntroduction
  {
    /// <summary>
    /// Runs before this side sends its PeerInfo, so the client's intro or the server's rule is
    /// invoked on the same connection ahead of it.
    /// </summary>
    static void Prefix(ZRpc rpc)
    {
      ServerCharacters.Introduce(rpc);
    }
  }

  [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
  static class CharacterRequiredMod
  {
    /// <summary>
    /// Returning false skips the game's RPC_PeerInfo, so the handshake does not complete for a
    /// refused side.
    /// </summary>
    static bool Prefix(ZRpc rpc)
    {
      return ServerCharacters.BeforePeerInfo(rpc);
    }
  }

  [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
  static class CharacterRulePermissions
  {
    /// <summary>
    /// A false return drops the global key change before ZoneSystem applies it; the removal patch
    /// below uses the same check.
    /// </summary>
    static bool Prefix(long sender, string name)
    {
      return ServerCharacters.AllowRuleChange(sender, name);
    }
  }

  [HarmonyPatch(typeof(ZoneSystem), "RPC_RemoveGlobalKey")]
  static class CharacterRuleRemovalPermissions
  {
    static bool Prefix(long sender, string name)
    {
      return ServerCharacters.AllowRuleChange(sender, name);
    }
  }

  [HarmonyPatch(typeof(Game), "UpdateRespawn")]
  static class CharacterSpawnGate
  {
    /// <summary>
    /// While Hold is true the game's respawn step is skipped, so the local player is not spawned
    /// during a dialog or a wait.
    /// </summary>
    static bool Prefix()
    {
      return !ServerCharacters.Hold;
    }
  }

  [HarmonyPatch(typeof(Game), "Update")]
  static class CharacterIntroGate
  {
    /// <summary>
    /// Runs every frame before Game.Update and drives the server's sweep or the client's send queue
    /// and timeouts.
    /// </summary>
    static void Prefix()
    {
      ServerCharacters.BeforeGameUpdate();
    }
  }

  [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
  static class CharacterSaveGate
  {
    /// <summary>
    /// While BlockSaving is true the game's own profile save does not run.
    /// </summary>
    static bool Prefix()
    {
      return !ServerCharacters.BlockSaving;
    }

    /// <summary>
    /// Harmony runs postfixes even when a prefix skipped the original, so BlockSaving is checked
    /// again before pushing.
    /// </summary>
    static void Postfix()
    {
      if (!ServerCharacters.BlockSaving) ServerCharacters.Push(false);
    }
  }

  // Keeps the screen's manual-save button and its throttled save together.
  [HarmonyPatch(typeof(Menu), "OnManualSave")]
  static class CharacterManualSaveButton
  {
    /// <summary>
    /// The menu's private cooldown field is read by name both before and after the click.
    /// </summary>
    static readonly AccessTools.FieldRef<Menu, int> Cooldown =
      AccessTools.FieldRefAccess<Menu, int>("m_manualSaveCooldownUntil");

    struct Click
    {
      internal int Cooldown;
      /// <summary>
      /// Push increments SaveRequests, so a difference between the two readings shows that a push
      /// already happened during the click.
      /// </summary>
      internal long Requests;
    }

    static void Prefix(Menu __instance, out Click __state)
    {
      __state = new Click { Cooldown = Cooldown(__instance), Requests = ServerCharacters.SaveRequests };
    }

    static void Postfix(Menu __instance, Click __state)
    {
      // CharacterManualSavePolicy compares the before and after values of both the cooldown and
      // the counter, and decides whether this click needs its own push.
      if (CharacterManualSavePolicy.ShouldPush(
        __state.Cooldown, Cooldown(__instance), __state.Requests, ServerCharacters.SaveRequests)) ServerCharacters.Push(false);
    }
  }

  [HarmonyPatch(typeof(Game), "Logout")]
  static class CharacterLogoutGate
  {
    /// <summary>
    /// False postpones the logout. ClientTick calls Logout again with the stored arguments, and
    /// Leave has set the phase to None by then, so that second call goes through.
    /// </summary>
    static bool Prefix(bool save, bool changeToStartScene)
    {
      return ServerCharacters.BeforeLogout(save, changeToStartScene);
    }
  }

  [HarmonyPatch(typeof(Game), "SpawnPlayer")]
  static class CharacterFirstSave
  {
    static void Postfix()
    {
      // Push ignores this unless the phase is Active.
      ServerCharacters.Push(false);
    }
  }

  [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
  static class CharacterResetAppearance
  {
    static void Postfix(PlayerProfile __instance, Player player)
    {
      // An exception while applying the appearance is logged by AppearanceFailed, which also ends
      // the join.
      try
      {
        CharacterSnapshot.ApplyAppearance(__instance, player);
      }
      catch (Exception e)
      {
        ServerCharacters.AppearanceFailed(e);
      }
    }
  }

  [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
  static class CharacterDialogInput
  {
    /// <summary>
    /// While Hold is true the controller reports an inventory-like state, so the game treats the
    /// player as busy.
    /// </summary>
    static void Postfix(ref bool __result)
    {
      if (ServerCharacters.Hold) __result = true;
    }
  }

  [HarmonyPatch(typeof(PlayerController), "TakeInput")]
  static class CharacterDialogControls
  {
    static bool Prefix(ref bool __result)
    {
      // While Hold is true the controller takes no input and reports false.
      if (!ServerCharacters.Hold) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(Player), "TakeInput")]
  static class CharacterDialogActions
  {
    static bool Prefix(Player __instance, ref bool __result)
    {
      // Only the local player is blocked; other Player instances keep their normal input.
      if (__instance != Player.m_localPlayer || !ServerCharacters.Hold) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
  static class CharacterDialogCursor
  {
    static void Postfix()
    {
      // With a dialog or message open, the cursor is unlocked and shown after the camera sets its
      // capture each frame, so the buttons can be clicked.
      if (!ServerCharacters.HasDialog) return;
      ZCursor.LockState = CursorLockMode.None;
      ZCursor.Show();
    }
  }

  [HarmonyPatch(typeof(Minimap), "LoadMapData")]
  static class CharacterMapLoaded
  {
    static void Postfix(Minimap __instance)
    {
      // Play uses the minimap remembered here to reload the map from a swapped profile.
      ServerCharacters.MapLoaded(__instance);
    }
  }

  [HarmonyPatch(typeof(Minimap), "SaveMapData")]
  static class CharacterMapKeep
  {
    static void Prefix(Minimap __instance)
    {
      // The map is read before the game saves it, and the push that follows the save consumes it.
      ServerCharacters.BeforeMapSave(__instance);
    }
  }

  /// <summary>
  /// Characters kept on the server. The world rule (global key adminmenu_characters) turns it on;
  /// the server then keeps each joining player's character in a file of its own, and the client
  /// plays that copy and pushes its progress back. The two sides talk per connection with one ZRpc
  /// name, registered when the connection opens, so they can speak before the peer handshake.
  /// Every package starts with an Op written as an int.
  /// </summary>
  internal static class ServerCharacters
  {
    /// <summary>
    /// One RPC name carries every message; OnMessage tells them apart by the leading Op.
    /// </summary>
    private const string Rpc = "AdminMenu_Character";
    private const string RuleKey = "adminmenu_characters";
    /// <summary>
    /// Versions are compared for exact equality on both sides, so any difference refuses the join.
    /// </summary>
    internal const string ModVersion = "0.10.4";
    /// <summary>Seconds between two pushes of a server character.</summary>
    private const int Interval = 60;
    /// <summary>Seconds to wait for the other side's answer.</summary>
    private const float Patience = 30f;
    /// <summary>
    /// A constant window id passed to GUI.ModalWindow so the dialog keeps the same window from
    /// frame to frame.
    /// </summary>
    private const int WindowId = 1094995284;

    /// <summary>
    /// Ops travel as ints starting at 1, so the member order is part of the wire format, and
    /// inserting a member shifts every later code.
    /// </summary>
    private enum Op { Intro = 1, Rule, Create, Load, Data, Save, Saved, Refused }

    // Where this client is with the server's copy of its character.
    private enum Phase { None, Waiting, Consent, Recover, Active, Stopped }

    /// <summary>
    /// Private game fields are reached by name; Play writes Profile to replace the game's
    /// character.
    /// </summary>
    private static readonly AccessTools.FieldRef<Game, PlayerProfile> Profile =
      AccessTools.FieldRefAccess<Game, PlayerProfile>("m_playerProfile");
    private static readonly AccessTools.FieldRef<Minimap, bool[]> Explored =
      AccessTools.FieldRefAccess<Minimap, bool[]>("m_explored");
    private static readonly AccessTools.FieldRef<Minimap, bool[]> ExploredOthers =
      AccessTools.FieldRefAccess<Minimap, bool[]>("m_exploredOthers");
    private static readonly AccessTools.FieldRef<Minimap, List<Minimap.PinData>> Pins =
      AccessTools.FieldRefAccess<Minimap, List<Minimap.PinData>>("m_pins");
    /// <summary>
    /// Calls the game's LoadMapData on demand, so the minimap reloads from the profile that was
    /// just swapped in.
    /// </summary>
    private static readonly Action<Minimap> LoadMap =
      AccessTools.MethodDelegate<Action<Minimap>>(AccessTools.Method(typeof(Minimap), "LoadMapData"));
    /// <summary>
    /// The InternalKick overload that takes a ZNetPeer, used to drop refused or replaced
    /// connections.
    /// </summary>
    private static readonly Action<ZNet, ZNetPeer> InternalKick =
      AccessTools.MethodDelegate<Action<ZNet, ZNetPeer>>(
        AccessTools.Method(typeof(ZNet), "InternalKick", new Type[] { typeof(ZNetPeer) }));

    /// <summary>What the server knows of one connection.</summary>
    private sealed class Link
    {
      /// <summary>
      /// Link objects are keyed by the connection's ZRpc in the links dictionary.
      /// </summary>
      internal ZNetPeer Peer;
      // Null until the client has introduced itself: a client without the mod never does.
      internal string Mod;
      /// <summary>
      /// The client's own setting as sent in its intro.
      /// </summary>
      internal bool OptIn;
      /// <summary>
      /// Zero means the client is not bound to any world; otherwise it is compared with this
      /// world's UID.
      /// </summary>
      internal long BoundWorld;
      internal string BoundName;
      internal long PlayerId;
      /// <summary>
      /// Set from the intro; while it is null, Create and Load do nothing.
      /// </summary>
      internal string File;
      // The connection plays the server copy; Releasing waits for its last push.
      internal bool Active, Releasing;
      /// <summary>
      /// When release started; ServerTick gives up on the release after Patience seconds.
      /// </summary>
      internal float ReleaseSince;
    }

    /// <summary>The client's record of the server its character is bound to.</summary>
    private sealed class Binding
    {
      /// <summary>
      /// The bound server's world UID, compared with the serverWorld from the rule.
      /// </summary>
      internal long World;
      internal string Name;
      // Stays true from joining until a clean exit, so a crash is seen on the next join.
      internal bool Open;
    }

    /// <summary>A push waiting for its map to be packed in the background.</summary>
    private sealed class Outgoing
    {
      /// <summary>
      /// Taken from the pushes counter, so the sequence numbers rise in queue order.
      /// </summary>
      internal long Seq;
      /// <summary>
      /// Marks a push made during a release; the server then ends the connection's Active state.
      /// </summary>
      internal bool Release;
      /// <summary>
      /// The packed character; ClientTick sends it only once the task has completed.
      /// </summary>
      internal System.Threading.Tasks.Task<byte[]> Bytes;
    }

    /// <summary>The map as read from the minimap, in fresh arrays the background work may keep.</summary>
    private sealed class MapState
    {
      internal int Size;
      internal BitArray Own, Others;
      internal byte[] Pins;

      /// <summary>
      /// Returns null without a minimap. Size is the side of the square explored grid: 4,194,304
      /// cells give 2048.
      /// </summary>
      internal static MapState Read(Minimap map)
      {
        if (!map) return null;
        bool[] own = Explored(map), others = ExploredOthers(map);
        // BitArray copies the bool arrays, so the game's later map updates do not reach the
        // background packing.
        var state = new MapState { Size = (int)Math.Round(Math.Sqrt(own.Length)), Own = new BitArray(own), Others = new BitArray(others) };
        using (var stream = new MemoryStream())
        using (var w = new BinaryWriter(stream))
        {
          // The pin layout CharacterMapMerge reads; only saved pins belong to the character.
          List<Minimap.PinData> pins = Pins(map).FindAll(pin => pin.m_save);
          // The pin count comes first, then each pin's fields in a fixed order, and this order
          // must stay in step with the reader.
          w.Write(pins.Count);
          foreach (Minimap.PinData pin in pins)
          {
            w.Write(pin.m_name ?? ""); w.Write(pin.m_pos.x); w.Write(pin.m_pos.y); w.Write(pin.m_pos.z);
            w.Write((int)pin.m_type); w.Write(pin.m_checked); w.Write(0L); w.Write("");
          }
          w.Write(false);
          w.Flush();
          state.Pins = stream.ToArray();
        }
        return state;
      }
    }

    // ---- server
    private static readonly Dictionary<ZRpc, Link> links = new Dictionary<ZRpc, Link>();
    /// <summary>
    /// The rule's last value, so ServerTick reacts only to a change and not to its first look.
    /// </summary>
    private static bool ruleSeen, ruleWas;
    /// <summary>
    /// Keeps the connection sweep to at most once a second.
    /// </summary>
    private static float nextSweep;

    // ---- client
    private static Phase phase;
    /// <summary>
    /// Set in Register; messages from any other connection are ignored.
    /// </summary>
    private static ZRpc server;
    /// <summary>
    /// heard means a rule message has arrived, and serverOn, hasCopy and inUse hold its contents.
    /// connected means this client's handshake has passed.
    /// </summary>
    private static bool heard, serverOn, hasCopy, inUse, connected;
    private static string serverVersion = "", serverName = "";
    private static long serverWorld;
    /// <summary>
    /// Seconds since the server copy was last written, shown in the recover dialog.
    /// </summary>
    private static double savedAgo;
    private static Binding binding;
    private static bool bindingFailed;
    /// <summary>
    /// A fresh character waiting for the server's answer to Create; Loaded and Saved use it to tell
    /// a create wait from a load wait.
    /// </summary>
    private static PlayerProfile pending;
    /// <summary>
    /// waitSince starts the current wait for an answer; nextPush is when the timer pushes next.
    /// </summary>
    private static float waitSince, nextPush;
    /// <summary>
    /// pushes is the last sequence number assigned, sent is the last one sent, confirmed is the
    /// highest the server acknowledged, and releaseSeq is the push whose confirmation ends a
    /// release.
    /// </summary>
    private static long pushes, sent, confirmed, releaseSeq;
    /// <summary>
    /// leaving marks a postponed logout; leaveSave and leaveToMenu keep its arguments for Leave.
    /// </summary>
    private static bool releasing, leaving, leaveSave, leaveToMenu;
    private static float leaveSince;
    /// <summary>
    /// A map read at BeforeMapSave; the next Push uses it once and clears it.
    /// </summary>
    private static MapState captured;
    private static Minimap mapLoaded;
    private static readonly Queue<Outgoing> outgoing = new Queue<Outgoing>();
    /// <summary>
    /// One encoder reused by every push's background work.
    /// </summary>
    private static readonly CharacterMapCodec codec = new CharacterMapCodec();
    // A message shown with OK; it outlives the session, so it can still be read at the menu.
    private static string message;
    /// <summary>
    /// A button's action, held until the next Layout event in Draw.
    /// </summary>
    private static Action answer;

    /// <summary>
    /// Push increments it on every call that passes its phase check; Begin does not reset it, and
    /// it is only compared as a difference.
    /// </summary>
    internal static long SaveRequests { get; private set; }

    private static bool IsServer { get { return ZNet.instance && ZNet.instance.IsServer(); } }

    /// <summary>
    /// On the server this is the global key itself; on a client it is the last rule heard, so it
    /// stays false until one arrives.
    /// </summary>
    internal static bool Enabled
    {
      get
      {
        if (!ZNet.instance) return false;
        if (!ZNet.instance.IsServer()) return heard && serverOn;
        string unused;
        return ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(RuleKey, out unused);
      }
    }

    /// <summary>
    /// On the server it is true while any connection is releasing; on a client it reflects only its
    /// own release.
    /// </summary>
    private static bool Releasing
    {
      get
      {
        if (!IsServer) return releasing;
        foreach (Link link in links.Values) if (link.Releasing) return true;
        return false;
      }
    }

    internal static string Status
    {
      get
      {
        if (Releasing) return L.T("sc.status_releasing");
        // The active status shows the push interval in seconds.
        return phase == Phase.Active ? L.F("sc.status_active", Interval) : L.T("sc.status_local");
      }
    }

    /// <summary>Joining waits for the player or the server; the player neither spawns nor moves.</summary>
    internal static bool Hold { get { return BlockSaving || message != null; } }

    internal static bool BlockSaving
    {
      // Only None and Active let the game's saves through; Stopped also blocks the save during the
      // logout that Stop starts.
      get { return phase == Phase.Waiting || phase == Phase.Consent || phase == Phase.Recover || phase == Phase.Stopped; }
    }

    internal static bool HasDialog { get { return message != null || phase == Phase.Consent || phase == Phase.Recover; } }

    /// <summary>
    /// Always the same value as HasDialog.
    /// </summary>
    internal static bool DialogTakesInput { get { return HasDialog; } }

    internal static void Begin(Game game)
    {
      // Clearing ruleSeen makes the server's first tick record the rule without treating it as a
      // change.
      links.Clear();
      ruleSeen = false;
      phase = Phase.None;
      server = null;
      heard = serverOn = hasCopy = inUse = connected = false;
      serverVersion = serverName = "";
      serverWorld = 0;
      binding = null;
      bindingFailed = false;
      pending = null;
      sent = confirmed = pushes = 0;
      releasing = leaving = false;
      captured = null;
      mapLoaded = null;
      outgoing.Clear();
    }

    internal static void Register(ZNetPeer peer)
    {
      // On the server each connection gets its own Link; on a client the only connection is the
      // server's.
      peer.m_rpc.Register<ZPackage>(Rpc, OnMessage);
      if (IsServer) links[peer.m_rpc] = new Link { Peer = peer };
      else server = peer.m_rpc;
    }

    /// <summary>
    /// Goes out right before this side's PeerInfo. The client tells its version, whether it
    /// takes part, its binding and its character; the server answers with the rule and what it
    /// keeps for that character.
    /// </summary>
    internal static void Introduce(ZRpc rpc)
    {
      try
      {
        Link link;
        if (IsServer)
        {
          // The server answers only connections it registered, and sends the rule before its own
          // PeerInfo.
          if (links.TryGetValue(rpc, out link)) SendRule(link);
          return;
        }
        PlayerProfile profile = Game.instance ? Game.instance.GetPlayerProfile() : null;
        long id = profile != null ? profile.GetPlayerID() : 0L;
        // The binding file is read for the current profile's id before being sent, and its result
        // also drives ClientPeerInfo.
        ReadBinding(id);
        Send(rpc, Op.Intro, p =>
        {
          // The field order mirrors the reads in OnServer's Intro case.
          p.Write(ModVersion);
          p.Write(Plugin.UseServerCharacters.Value);
          p.Write(binding != null ? binding.World : 0L);
          p.Write(binding != null ? binding.Name : "");
          p.Write(id);
        });
      }
      catch (Exception e) { Guard.Report("character intro", e); }
    }

    /// <summary>Lets the other side's PeerInfo through, or refuses it with the reason.</summary>
    internal static bool BeforePeerInfo(ZRpc rpc)
    {
      try
      {
        // A client decides from what it heard; only the server consults its links.
        if (!IsServer) return ClientPeerInfo();
        Link link;
        // With the rule off, or for an unknown connection, the handshake goes on untouched.
        if (!Enabled || !links.TryGetValue(rpc, out link)) return true;
        // The first matching check picks the reason: no intro, then a different version, then
        // opted out, then bound to another world. A client bound to world 123 that joins world 456
        // gets sc.bound_elsewhere, naming its stored server.
        string key = link.Mod == null ? "sc.install_mod" : link.Mod != ModVersion ? "sc.need_version"
          : !link.OptIn ? "sc.opted_out" : link.BoundWorld != 0 && link.BoundWorld != ZNet.instance.GetWorldUID() ? "sc.bound_elsewhere" : null;
        if (key == null) return true;
        object[] args = key == "sc.bound_elsewhere" ? new object[] { link.BoundName } : new object[] { ModVersion };
        Plugin.Log.LogInfo($"refused {link.Peer.m_socket.GetHostName()}: {L.F(key, args)}");
        // A client with the mod shows the reason and leaves; one without it is only told.
        if (link.Mod != null) Refuse(link, key, args);
        else
        {
          // A client without the mod cannot read an Op.Refused message, so it gets a remote print
          // and is kicked.
          ZNet.instance.RemotePrint(rpc, L.Both(key, args));
          InternalKick(ZNet.instance, link.Peer);
        }
        return false;
      }
      catch (Exception e)
      {
        Guard.Report("character handshake", e);
        // On an error the handshake is let through, as if nothing were refused.
        return true;
      }
    }

    private static bool ClientPeerInfo()
    {
      // Checks run in order. An unreadable binding always refuses. With no rule heard, only a
      // bound client refuses. A binding to another world refuses even with the rule off. With the
      // rule on, version and opt-out are checked.
      string refusal = bindingFailed ? L.T("sc.binding_read_failed")
        : !heard ? (binding != null ? L.T("sc.bound_other") : null)
        : binding != null && binding.World != serverWorld ? L.F("sc.bound_elsewhere", binding.Name)
        : !serverOn ? null
        : serverVersion != ModVersion ? L.F("sc.need_version", serverVersion)
        : !Plugin.UseServerCharacters.Value ? L.T("sc.opted_out") : null;
      if (refusal != null)
      {
        Stop(refusal);
        return false;
      }
      // From here on, a rule message acts at once in OnClient instead of waiting for the
      // handshake.
      connected = true;
      // A character bound here is freed when the rule is off.
      if (heard && !serverOn && binding != null) Unbind();
      if (heard && serverOn) Join();
      return true;
    }

    /// <summary>
    /// World rules are global keys. While the feature is on, only the server and admins change
    /// the mod's keys; the feature's own key always needs an admin, and is not switched on while
    /// characters are being released.
    /// </summary>
    internal static bool AllowRuleChange(long sender, string name)
    {
      // Non-server sides, the server's own changes and empty names pass.
      if (!IsServer || sender == ZNet.GetUID() || string.IsNullOrEmpty(name)) return true;
      // The key is the first word, lowercased, so "AdminMenu_Characters 1" becomes
      // "adminmenu_characters".
      string key = name.Trim().Split(' ')[0].ToLowerInvariant();
      bool own = key == RuleKey;
      // Other keys with the mod's prefix are guarded only while the feature is on, and unrelated
      // keys always pass.
      if (!own && !(Enabled && key.StartsWith("adminmenu_", StringComparison.Ordinal))) return true;
      ZNetPeer peer = ZNet.instance.GetPeer(sender);
      // Admin rights are checked by the peer's host name; any change to the feature's own key, set
      // or remove, is refused while a release is in progress.
      bool allowed = peer != null && AdminRights.Has(peer.m_socket.GetHostName()) && !(own && Releasing);
      if (!allowed) Plugin.Log.LogInfo($"rule change \"{name}\" from {(peer != null ? peer.m_playerName : sender.ToString())} refused");
      return allowed;
    }

    internal static void SetEnabled(bool on)
    {
      // Only switching on is held back during a release; switching off always goes to ZoneSystem.
      if (on && Releasing)
      {
        Note(L.T(IsServer ? "sc.wait_release_all" : "sc.wait_release"));
        return;
      }
      ZoneSystem zones = ZoneSystem.instance;
      if (!zones) return;
      if (on) zones.SetGlobalKey(RuleKey);
      else zones.RemoveGlobalKey(RuleKey);
    }

    internal static void BeforeGameUpdate()
    {
      try
      {
        // Exceptions are reported and not rethrown, so the game's Update still runs.
        if (IsServer) ServerTick();
        else if (ZNet.instance) ClientTick();
      }
      catch (Exception e) { Guard.Report("server characters", e); }
    }

    /// <summary>
    /// Sends the character to the server. Pushes made by the game's saves and the timer pass
    /// false; true is the last push before leaving, which also goes while the exit waits.
    /// </summary>
    internal static void Push(bool force)
    {
      // Nothing is pushed unless the phase is Active, and during a pending exit only the forced
      // last push goes.
      if (phase != Phase.Active || (leaving && !force) || !Game.instance) return;
      try
      {
        SaveRequests++;
        PlayerProfile profile = Game.instance.GetPlayerProfile();
        // The live player is written into the profile first, so the snapshot holds the current
        // state.
        if (Player.m_localPlayer) profile.SavePlayerData(Player.m_localPlayer);
        MapState map = captured ?? MapState.Read(Minimap.instance);
        captured = null;
        // Without a minimap the profile's own map goes along; with one, it is packed in the
        // background.
        byte[] whole = map == null ? CharacterSnapshot.Encode(profile, serverWorld) : null;
        CharacterPayload payload = map != null ? CharacterSnapshot.Capture(profile, serverWorld) : null;
        outgoing.Enqueue(new Outgoing
        {
          Seq = ++pushes,
          Release = releasing,
          Bytes = CharacterWorkQueue.Run(() =>
          {
            if (whole != null) return whole;
            codec.Capture(map.Size, map.Own, map.Others, map.Pins);
            return payload.WithMap(codec.Encode());
          })
        });
        // Every push restarts the timer, so a game save 30 seconds into an interval moves the next
        // timed push to 60 seconds after that save.
        nextPush = Time.unscaledTime + Interval;
      }
      catch (Exception e)
      {
        Plugin.Error("character push: " + e);
        Note(L.T("sc.save_failed"));
      }
    }

    internal static bool BeforeLogout(bool save, bool changeToStartScene)
    {
      // Without the server's connection there is nothing to wait for.
      if (phase != Phase.Active || !ZNet.instance || ZNet.instance.GetServerPeer() == null) return true;
      // Repeated logout calls while an exit is pending are swallowed.
      if (!leaving)
      {
        leaving = true;
        leaveSave = save;
        leaveToMenu = changeToStartScene;
        leaveSince = Time.unscaledTime;
        // Without save there is no last push, but ClientTick still waits for any outstanding
        // pushes.
        if (save) Push(true);
      }
      return false;
    }

    internal static void AppearanceFailed(Exception e)
    {
      Plugin.Error("character appearance: " + e);
      Stop(L.T("sc.appearance_failed"));
    }

    internal static void MapLoaded(Minimap map)
    {
      mapLoaded = map;
    }

    internal static void BeforeMapSave(Minimap map)
    {
      // The push that follows the game's save carries the map as the game saves it.
      if (phase == Phase.Active) captured = MapState.Read(map);
    }

    // ---- messages

    private static void Send(ZRpc rpc, Op op, Action<ZPackage> write)
    {
      var pkg = new ZPackage();
      // The op goes first as an int; OnMessage reads it back before the payload.
      pkg.Write((int)op);
      if (write != null) write(pkg);
      rpc.Invoke(Rpc, pkg);
    }

    private static void OnMessage(ZRpc rpc, ZPackage pkg)
    {
      try
      {
        // An op that no switch handles is ignored.
        var op = (Op)pkg.ReadInt();
        Link link;
        if (IsServer)
        {
          if (links.TryGetValue(rpc, out link)) OnServer(link, op, pkg);
        }
        // Only the server's connection speaks to a client.
        else if (rpc == server) OnClient(op, pkg);
      }
      catch (Exception e) { Guard.Report("character message", e); }
    }

    // ---- server

    private static string Folder
    {
      // Server copies are kept in one folder per world UID under the config path.
      get { return Path.Combine(Paths.ConfigPath, "AdminMenu.characters", ZNet.instance.GetWorldUID().ToString()); }
    }

    private static void OnServer(Link link, Op op, ZPackage p)
    {
      switch (op)
      {
        case Op.Intro:
          // The reads follow the write order in Introduce.
          link.Mod = p.ReadString();
          link.OptIn = p.ReadBool();
          link.BoundWorld = p.ReadLong();
          link.BoundName = p.ReadString();
          link.PlayerId = p.ReadLong();
          // The platform id comes from the connection, so one player cannot reach another's copy.
          link.File = Path.Combine(Folder, CharacterStorage.Hash(link.Peer.m_socket.GetHostName() + "/" + link.PlayerId) + ".chr");
          break;
        case Op.Create:
          // Create, Load and Save do nothing useful before the intro has set File, and Save needs
          // Active, which only Create or Load sets.
          Create(link, p.ReadByteArray());
          break;
        case Op.Load:
          Load(link, p.ReadBool());
          break;
        case Op.Save:
          Save(link, p.ReadLong(), p.ReadByteArray(), p.ReadBool());
          break;
      }
    }

    private static void SendRule(Link link)
    {
      // Reports whether a copy exists, its age in seconds, and whether another open connection
      // plays it; the write order mirrors OnClient's Rule reads.
      bool copy = link.File != null && File.Exists(link.File);
      Send(link.Peer.m_rpc, Op.Rule, p =>
      {
        p.Write(Enabled);
        p.Write(ModVersion);
        p.Write(ZNet.instance.GetWorldName());
        p.Write(ZNet.instance.GetWorldUID());
        p.Write(copy);
        p.Write(copy ? (DateTime.UtcNow - File.GetLastWriteTimeUtc(link.File)).TotalSeconds : 0d);
        p.Write(Holder(link) != null);
      });
    }

    /// <summary>Another open connection that plays the same character.</summary>
    private static Link Holder(Link link)
    {
      List<ZNetPeer> open = ZNet.instance.GetPeers();
      foreach (Link other in links.Values)
        if (other != link && other.Active && other.File == link.File && open.Contains(other.Peer)) return other;
      return null;
    }

    private static void Refuse(Link link, string key, params object[] args)
    {
      Send(link.Peer.m_rpc, Op.Refused, p => p.Write(L.ForVersion(link.Mod, key, args)));
    }

    /// <summary>Throws unless the bytes are a character of this world and this player.</summary>
    private static void Check(Link link, byte[] bytes)
    {
      // The player id must match the one from the intro, on top of anything Decode rejects.
      PlayerProfile profile = CharacterSnapshot.Decode(bytes, null, FileHelpers.FileSource.Local, ZNet.instance.GetWorldUID());
      if (profile.GetPlayerID() != link.PlayerId) throw new InvalidDataException("Another player's character");
    }

    private static void Create(Link link, byte[] bytes)
    {
      // Ignored when the rule is off, before the intro, or once the connection already plays a
      // copy.
      if (!Enabled || link.File == null || link.Active) return;
      try
      {
        // An existing copy is never overwritten by a create.
        if (File.Exists(link.File)) throw new IOException("The server copy exists already");
        Check(link, bytes);
        CharacterStorage.Write(link.File, bytes);
      }
      catch (Exception e)
      {
        Plugin.Error(L.T("sc.storage_error") + " " + e.Message);
        Refuse(link, "sc.create_failed");
        return;
      }
      // Active is set only after the file is written; a Saved answer with sequence 0 and no error
      // lets the client's pending character play.
      link.Active = true;
      Send(link.Peer.m_rpc, Op.Saved, p => { p.Write(0L); p.Write(""); });
      Plugin.Log.LogInfo($"character of {link.Peer.m_playerName} created on the server");
    }

    private static void Load(Link link, bool takeOver)
    {
      if (!Enabled || link.File == null || link.Active) return;
      Link holder = Holder(link);
      if (holder != null)
      {
        // Without takeOver nothing is answered, and the client gives up after Patience seconds.
        if (!takeOver) return;
        // The old connection of a crashed session is closed, as the recover dialog says.
        holder.Active = false;
        InternalKick(ZNet.instance, holder.Peer);
      }
      if (!File.Exists(link.File))
      {
        Refuse(link, "sc.save_missing");
        return;
      }
      byte[] bytes;
      try { bytes = CharacterStorage.Read(link.File); }
      catch (Exception e)
      {
        Plugin.Error(L.T("sc.storage_error") + " " + e.Message);
        Refuse(link, "sc.server_error");
        return;
      }
      // Active is set before the data goes out, so the client's later pushes are accepted.
      link.Active = true;
      Send(link.Peer.m_rpc, Op.Data, p => p.Write(bytes));
    }

    private static void Save(Link link, long seq, byte[] bytes, bool release)
    {
      // Pushes from a connection that is not Active get no answer, and the client stops once they
      // stay unconfirmed.
      if (!link.Active) return;
      string error = "";
      try
      {
        Check(link, bytes);
        CharacterStorage.Write(link.File, bytes);
      }
      catch (Exception e)
      {
        Plugin.Error(L.T("sc.save_failed") + " " + e.Message);
        error = L.ForVersion(link.Mod, "sc.save_failed_remote", new object[0]);
      }
      // A release push ends the connection's hold on the copy even when the write failed.
      if (release) link.Active = link.Releasing = false;
      // Every accepted push is answered with its sequence number; an empty error means it was
      // stored.
      Send(link.Peer.m_rpc, Op.Saved, p => { p.Write(seq); p.Write(error); });
      if (error.Length == 0) Plugin.Log.LogInfo($"character of {link.Peer.m_playerName} saved on the server ({seq})" + (release ? " and released" : ""));
    }

    private static void ServerTick()
    {
      bool on = Enabled;
      // The first tick only records the rule, and later ticks act when it changes.
      if (ruleSeen && on != ruleWas) RuleChanged(on);
      ruleSeen = true;
      ruleWas = on;
      if (Time.unscaledTime < nextSweep) return;
      nextSweep = Time.unscaledTime + 1f;
      // Connections that closed are forgotten; a release that gets no answer ends at the next join.
      var open = new HashSet<ZRpc>();
      foreach (ZNetPeer peer in ZNet.instance.GetPeers()) open.Add(peer.m_rpc);
      foreach (ZRpc rpc in new List<ZRpc>(links.Keys))
        if (!open.Contains(rpc)) links.Remove(rpc);
      foreach (Link link in links.Values)
        if (link.Releasing && Time.unscaledTime - link.ReleaseSince > Patience) link.Releasing = link.Active = false;
    }

    /// <summary>
    /// Switched on: connected players must accept or leave; those who cannot are told and
    /// dropped. Switched off: players on a server copy save it one last time and are freed.
    /// </summary>
    private static void RuleChanged(bool on)
    {
      foreach (Link link in new List<Link>(links.Values))
      {
        // Switching on drops every client without the exact version or without consent; a center
        // message goes first when the peer has a uid.
        if (on && (link.Mod != ModVersion || !link.OptIn))
        {
          if (ZRoutedRpc.instance != null && link.Peer.m_uid != 0)
            ZRoutedRpc.instance.InvokeRoutedRPC(link.Peer.m_uid, "ShowMessage",
              new object[] { (int)MessageHud.MessageType.Center, L.ForVersion(link.Mod, "sc.need_mod_and_consent", new object[] { ModVersion }) });
          InternalKick(ZNet.instance, link.Peer);
          continue;
        }
        // Switching off marks every playing connection as releasing, until its last push or the
        // timeout.
        if (!on && link.Active)
        {
          link.Releasing = true;
          link.ReleaseSince = Time.unscaledTime;
        }
        // The rule is resent to clients with the mod, so they join or release.
        if (link.Mod != null) SendRule(link);
      }
    }

    // ---- client

    private static void OnClient(Op op, ZPackage p)
    {
      switch (op)
      {
        case Op.Rule:
          // The reads follow SendRule's write order.
          heard = true;
          serverOn = p.ReadBool();
          serverVersion = p.ReadString();
          serverName = p.ReadString();
          serverWorld = p.ReadLong();
          hasCopy = p.ReadBool();
          savedAgo = p.ReadDouble();
          inUse = p.ReadBool();
          // Before the handshake BeforePeerInfo decides; later the rule was switched.
          if (!connected) return;
          // After the handshake, switching on starts the join, switching off releases an active
          // character, and pending dialogs or waits are dropped.
          if (serverOn && phase == Phase.None) Join();
          else if (!serverOn && phase == Phase.Active) Release();
          else if (!serverOn && (phase == Phase.Consent || phase == Phase.Recover || phase == Phase.Waiting))
          {
            phase = Phase.None;
            pending = null;
          }
          break;
        case Op.Data:
          Loaded(p.ReadByteArray());
          break;
        case Op.Saved:
          Saved(p.ReadLong(), p.ReadString());
          break;
        case Op.Refused:
          // The server's refusal text ends the join like any local refusal.
          Stop(L.Decode(p.ReadString()));
          break;
      }
    }

    private static void Join()
    {
      // Version and opt-out are checked again, since a rule can arrive after the handshake.
      if (serverVersion != ModVersion || !Plugin.UseServerCharacters.Value)
      {
        Stop(serverVersion != ModVersion ? L.F("sc.need_version", serverVersion) : L.T("sc.opted_out"));
        return;
      }
      // With no copy on the server, a bound client is refused and an unbound one is asked for
      // consent.
      if (!hasCopy)
      {
        if (binding != null) Stop(L.T("sc.save_missing"));
        else phase = Phase.Consent;
      }
      else if ((binding != null && binding.Open) || inUse) phase = Phase.Recover;
      else Ask(false);
    }

    private static void Ask(bool takeOver)
    {
      // Entering Waiting starts the timeout checked in ClientTick.
      phase = Phase.Waiting;
      waitSince = Time.unscaledTime;
      // takeOver is true only from the recover dialog, where the server then kicks the old
      // connection.
      Send(server, Op.Load, p => p.Write(takeOver));
    }

    /// <summary>Reset and bind: a fresh character keeps the name, the look and the map.</summary>
    private static void Accept()
    {
      try
      {
        PlayerProfile local = Game.instance.GetPlayerProfile();
        // Fresh and KeepLocalMaps build a new character from the local one; it is stored in
        // pending before Create is sent.
        pending = CharacterSnapshot.Fresh(local);
        CharacterSnapshot.KeepLocalMaps(local, pending, serverWorld);
        byte[] bytes = CharacterSnapshot.Encode(pending, serverWorld);
        phase = Phase.Waiting;
        waitSince = Time.unscaledTime;
        Send(server, Op.Create, p => p.Write(bytes));
      }
      catch (Exception e)
      {
        Plugin.Error("character create: " + e);
        Stop(L.T("sc.create_failed"));
      }
    }

    private static void Loaded(byte[] bytes)
    {
      // Ignored unless the client is waiting for a load, not a create.
      if (phase != Phase.Waiting || pending != null) return;
      PlayerProfile loaded;
      try
      {
        PlayerProfile local = Game.instance.GetPlayerProfile();
        // Decode is given the local profile's file name and source.
        loaded = CharacterSnapshot.Decode(bytes, local.GetFilename(), local.m_fileSource, serverWorld);
        CharacterSnapshot.KeepLocalMaps(local, loaded, serverWorld);
      }
      catch (Exception e)
      {
        Plugin.Error("character load: " + e);
        Stop(L.T("sc.load_failed"));
        return;
      }
      Play(loaded);
    }

    /// <summary>The server's copy becomes the game's character; a player already in the world
    /// is spawned anew from it.</summary>
    private static void Play(PlayerProfile profile)
    {
      try
      {
        // The binding is written open before the swap, so a crash from here on leads to recover at
        // the next join.
        WriteBinding(new Binding { World = serverWorld, Name = serverName, Open = true }, profile.GetPlayerID());
        Profile(Game.instance) = profile;
        // The map is reloaded only if the minimap that loaded it is still the current one.
        if (mapLoaded && mapLoaded == Minimap.instance) LoadMap(mapLoaded);
        // The old player object is destroyed; with the phase Active, Hold no longer blocks the
        // game's respawn.
        if (Player.m_localPlayer && ZNetScene.instance) ZNetScene.instance.Destroy(Player.m_localPlayer.gameObject);
      }
      catch (Exception e)
      {
        Plugin.Error("character load: " + e);
        Stop(L.T("sc.load_or_save_failed"));
        return;
      }
      phase = Phase.Active;
      // Pushes made before this point are not treated as outstanding.
      sent = confirmed = pushes;
      nextPush = Time.unscaledTime + Interval;
      Plugin.Log.LogInfo($"playing the character stored on {serverName}");
    }

    private static void Saved(long seq, string error)
    {
      // The first Saved answer while a create is pending confirms the new copy, which then plays.
      if (phase == Phase.Waiting && pending != null)
      {
        PlayerProfile fresh = pending;
        pending = null;
        Play(fresh);
        return;
      }
      // Confirmations only move forward.
      if (seq > confirmed) confirmed = seq;
      // Any answer restarts the wait, so Patience measures silence rather than total time.
      waitSince = Time.unscaledTime;
      if (error.Length > 0) Note(L.Decode(error));
      // The release ends when its own push is confirmed: with pushes 5 and 6 queued, the release
      // push is 7, so Saved(6) keeps waiting and Saved(7) unbinds.
      if (releasing && confirmed >= releaseSeq)
      {
        releasing = false;
        phase = Phase.None;
        Unbind();
        Plugin.Log.LogInfo("the character is local again");
      }
    }

    /// <summary>The rule was switched off: one last push, then the binding goes.</summary>
    private static void Release()
    {
      // releasing is set before the push, so that push is marked Release; releaseSeq records its
      // sequence number.
      releasing = true;
      Push(false);
      releaseSeq = pushes;
    }

    private static void ClientTick()
    {
      float now = Time.unscaledTime;
      // Packed pushes are sent strictly in queue order, stopping at the first unfinished task.
      while (outgoing.Count > 0 && outgoing.Peek().Bytes.IsCompleted)
      {
        Outgoing next = outgoing.Dequeue();
        // A failed pack is dropped with a note.
        if (next.Bytes.IsFaulted)
        {
          Plugin.Error("character push: " + next.Bytes.Exception);
          Note(L.T("sc.save_failed"));
          continue;
        }
        if (server == null) continue;
        // The wait timer starts at the first send after everything was confirmed.
        if (confirmed >= sent) waitSince = now;
        Send(server, Op.Save, p => { p.Write(next.Seq); p.Write(next.Bytes.Result); p.Write(next.Release); });
        sent = next.Seq;
      }
      // A load or create with no answer for Patience seconds ends the join.
      if (phase == Phase.Waiting && now - waitSince > Patience)
        Stop(binding != null ? L.F("sc.bound_no_load", binding.Name) : L.T("sc.no_confirmation"));
      if (phase != Phase.Active) return;
      if (leaving)
      {
        // The exit goes on once nothing is queued or unconfirmed, or after Patience seconds in any
        // case.
        bool done = outgoing.Count == 0 && confirmed >= sent;
        if (done || now - leaveSince > Patience) Leave(done);
        return;
      }
      // Pushes left unconfirmed for Patience seconds end the session.
      if (confirmed < sent && now - waitSince > Patience)
      {
        Stop(L.T("sc.saves_unconfirmed"));
        return;
      }
      // Timed pushes need a live local player.
      if (Player.m_localPlayer && now >= nextPush) Push(false);
    }

    /// <summary>The postponed logout goes on, with the arguments it was called with.</summary>
    private static void Leave(bool confirmedAll)
    {
      leaving = false;
      // The phase is None before Logout is called, so BeforeLogout lets the call through.
      phase = Phase.None;
      if (binding != null)
      {
        // Marking the binding closed records a clean exit, so the next join loads without asking
        // to recover.
        binding.Open = false;
        WriteBinding(binding, Game.instance.GetPlayerProfile().GetPlayerID());
      }
      // The message outlives the session and is shown with OK at the menu.
      if (!confirmedAll) message = L.T("sc.last_save_unconfirmed");
      Game.instance.Logout(leaveSave, leaveToMenu);
    }

    /// <summary>Joining ends with a message; the game goes back to the main menu unchanged.</summary>
    private static void Stop(string text)
    {
      Plugin.Warning(text);
      message = text;
      // Stopped keeps BlockSaving true, and Logout(false, true) returns to the start scene without
      // saving.
      phase = Phase.Stopped;
      pending = null;
      if (Game.instance) Game.instance.Logout(false, true);
    }

    private static void Note(string text)
    {
      Plugin.Log.LogInfo(text);
      // The log always gets the text; it appears on screen only with a live player.
      if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }

    // ---- binding

    private static string BindingPath(long id)
    {
      // One binding file per player id, on the client side.
      return Path.Combine(Paths.ConfigPath, "AdminMenu.characters", id + ".bound");
    }

    private static void ReadBinding(long id)
    {
      binding = null;
      bindingFailed = false;
      string path = BindingPath(id);
      if (!File.Exists(path)) return;
      try
      {
        var values = new Dictionary<string, string>();
        // Each line is split at its first '=', so "server=a=b" gives the name "a=b"; lines without
        // a key are skipped.
        foreach (string line in File.ReadAllLines(path))
        {
          int split = line.IndexOf('=');
          if (split > 0) values[line.Substring(0, split)] = line.Substring(split + 1);
        }
        binding = new Binding { World = long.Parse(values["world"]), Name = values["server"], Open = values["open"] == "1" };
      }
      catch (Exception e)
      {
        // A missing key or a bad number sets bindingFailed, and every join is then refused until
        // the file reads again.
        Plugin.Error("character binding: " + e.Message);
        bindingFailed = true;
      }
    }

    private static void WriteBinding(Binding bound, long id)
    {
      // Memory is updated before the file, so the binding is set even if the write throws.
      binding = bound;
      string path = BindingPath(id);
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllLines(path, new[] { "world=" + bound.World, "server=" + bound.Name, "open=" + (bound.Open ? "1" : "0") });
    }

    private static void Unbind()
    {
      binding = null;
      // The path comes from the current profile's id, or 0 when there is no game.
      string path = BindingPath(Game.instance ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L);
      if (File.Exists(path)) File.Delete(path);
    }

    // ---- drawing

    /// <summary>Draws the consent, recover and message dialogs, or a line while waiting (OnGUI).</summary>
    internal static void Draw()
    {
      try
      {
        // A button's action runs at the next layout pass, so one frame's passes draw the same
        // controls.
        if (Event.current.type == EventType.Layout && answer != null)
        {
          Action act = answer;
          answer = null;
          act();
        }
        // A status line shows during exit, release or waiting, with the exit taking priority.
        string line = leaving ? L.T("sc.saving_before_exit") : releasing ? L.T("sc.releasing")
          : phase == Phase.Waiting ? L.T("sc.waiting") : null;
        if (!HasDialog && line == null) return;
        // The scale is the screen height over 1080, clamped to 0.7 through 3, times the setting; a
        // 2160-pixel screen gives 2.
        Skin.Ensure(Mathf.Clamp(Screen.height / 1080f, 0.7f, 3f) * Plugin.Scale.Value);
        if (!HasDialog)
        {
          var content = new GUIContent(line);
          Vector2 size = Skin.Warn.CalcSize(content);
          // Without a dialog, the line is drawn centered near the top.
          GUI.Box(new Rect((Screen.width - size.x) / 2f, Skin.Px(48f), size.x, size.y), content, Skin.Warn);
          return;
        }
        // The dialog keeps a 20-pixel margin on each side on small screens.
        float width = Mathf.Min(Skin.Px(560f), Screen.width - 40f);
        float height = Mathf.Min(Skin.Px(300f), Screen.height - 40f);
        GUI.ModalWindow(WindowId, new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height),
          DrawDialog, GUIContent.none, Skin.Window);
      }
      catch (Exception e) when (!(e is ExitGUIException))
      {
        // ExitGUIException is let through, since Unity uses it to end a GUI pass.
        Guard.Report("character dialog", e);
      }
    }

    private static void DrawDialog(int id)
    {
      // A message takes priority; otherwise consent or recover text is shown, and a savedAgo of
      // 5400 seconds reads as 1 hour 30 minutes.
      string text = message ?? (phase == Phase.Consent ? L.F("sc.consent", serverName)
        : L.F("sc.recover", Game.instance ? Game.instance.GetPlayerProfile().GetName() : "",
          L.F("unit.hours_minutes", (int)(savedAgo / 3600), (int)(savedAgo % 3600 / 60))));
      GUILayout.Label(text, Skin.Log);
      GUILayout.FlexibleSpace();
      GUILayout.BeginHorizontal();
      GUILayout.FlexibleSpace();
      if (message != null)
      {
        // Clearing the message lifts Hold once no phase blocks.
        if (GUILayout.Button(L.T("sc.ok"), Skin.Button)) answer = () => message = null;
      }
      else
      {
        // The phase is captured at drawing time, so the deferred action matches the button that
        // was clicked.
        bool consent = phase == Phase.Consent;
        if (GUILayout.Button(L.T(consent ? "sc.accept" : "sc.restore"), Skin.Button))
          answer = () => { if (consent) Accept(); else Ask(true); };
        // Cancel ends the join with a message, like any refusal.
        if (GUILayout.Button(L.T("common.cancel"), Skin.Button))
          answer = () => Stop(L.T(consent ? "sc.cancelled" : "sc.restore_cancelled"));
      }
      GUILayout.EndHorizontal();
    }
  }
}
