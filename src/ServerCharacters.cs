using System;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
  [HarmonyPatch(typeof(Game), "Awake")]
  static class CharacterSessionStart
  {
    static void Postfix(Game __instance)
    {
      ServerCharacters.Begin(__instance);
    }
  }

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
    static void Prefix(ZRpc rpc)
    {
      ServerCharacters.Introduce(rpc);
    }
  }

  [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
  static class CharacterRequiredMod
  {
    static bool Prefix(ZRpc rpc)
    {
      return ServerCharacters.BeforePeerInfo(rpc);
    }
  }

  [HarmonyPatch(typeof(ZoneSystem), "RPC_SetGlobalKey")]
  static class CharacterRulePermissions
  {
    static bool Prefix(long sender, string name)
    {
      // Returning false drops the key change.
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
    static bool Prefix()
    {
      return !ServerCharacters.Hold;
    }
  }

  [HarmonyPatch(typeof(Game), "Update")]
  static class CharacterIntroGate
  {
    static void Prefix()
    {
      ServerCharacters.BeforeGameUpdate();
    }
  }

  [HarmonyPatch(typeof(Game), "SavePlayerProfile")]
  static class CharacterSaveGate
  {
    static bool Prefix()
    {
      // Returning false skips the game's own save while saving is blocked.
      return !ServerCharacters.BlockSaving;
    }

    static void Postfix()
    {
      // Runs after the save, and only pushes when the save was not blocked.
      if (!ServerCharacters.BlockSaving) ServerCharacters.Push(false);
    }
  }

  // Keeps the screen's manual-save button and its throttled save together.
  [HarmonyPatch(typeof(Menu), "OnManualSave")]
  static class CharacterManualSaveButton
  {
    static readonly AccessTools.FieldRef<Menu, int> Cooldown =
      AccessTools.FieldRefAccess<Menu, int>("m_manualSaveCooldownUntil");

    struct Click
    {
      internal int Cooldown;
      internal long Requests;
    }

    /// <summary>
    /// Harmony hands __state from Prefix to Postfix, so these values are read before the game's
    /// handler runs.
    /// </summary>
    static void Prefix(Menu __instance, out Click __state)
    {
      __state = new Click { Cooldown = Cooldown(__instance), Requests = ServerCharacters.SaveRequests };
    }

    static void Postfix(Menu __instance, Click __state)
    {
      // Push only when the policy, comparing cooldown and save-request count from before and after
      // the click, says the click did something.
      if (CharacterManualSavePolicy.ShouldPush(
        __state.Cooldown, Cooldown(__instance), __state.Requests, ServerCharacters.SaveRequests)) ServerCharacters.Push(false);
    }
  }

  [HarmonyPatch(typeof(Game), "Logout")]
  static class CharacterLogoutGate
  {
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
      ServerCharacters.Push(false);
    }
  }

  [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
  static class CharacterResetAppearance
  {
    static void Postfix(PlayerProfile __instance, Player player)
    {
      try
      {
        CharacterSnapshot.ApplyAppearance(__instance, player);
      }
      catch (Exception e)
      {
        // Caught so a failed appearance restore does not throw out of the profile load.
        ServerCharacters.AppearanceFailed(e);
      }
    }
  }

  [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
  static class CharacterDialogInput
  {
    static void Postfix(ref bool __result)
    {
      // Forcing true makes the game act as if a menu were open.
      if (ServerCharacters.Hold) __result = true;
    }
  }

  [HarmonyPatch(typeof(PlayerController), "TakeInput")]
  static class CharacterDialogControls
  {
    static bool Prefix(ref bool __result)
    {
      if (!ServerCharacters.Hold) return true;
      __result = false;
      // Skipping the original with a false result makes the controller report no input while the
      // dialog holds.
      return false;
    }
  }

  [HarmonyPatch(typeof(Player), "TakeInput")]
  static class CharacterDialogActions
  {
    static bool Prefix(Player __instance, ref bool __result)
    {
      // Only the local player is held; other Player instances keep their normal input.
      if (__instance != Player.m_localPlayer || !ServerCharacters.Hold) return true;
      __result = false;
      return false;
    }
  }

  [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
  static class CharacterDialogCursor
  {
    /// <summary>
    /// Runs after the camera's own capture logic, so the dialog's free cursor wins each frame.
    /// </summary>
    static void Postfix()
    {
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
      ServerCharacters.MapLoaded(__instance);
    }
  }

  [HarmonyPatch(typeof(Minimap), "SaveMapData")]
  static class CharacterMapKeep
  {
    static void Prefix(Minimap __instance)
    {
      ServerCharacters.BeforeMapSave(__instance);
    }
  }
  /// <summary>
  /// Characters kept on the server.
  /// </summary>
  internal static class ServerCharacters
  {
    internal static bool Enabled { get; private set; }
    internal static bool Hold { get { return false; } }
    internal static bool BlockSaving { get { return false; } }
    internal static bool HasDialog { get { return false; } }
    internal static bool DialogTakesInput { get { return false; } }
    internal static long SaveRequests { get; private set; }
    internal static string Status { get { return L.T("sc.status_local"); } }

    internal static void Begin(Game game) { }
    internal static void Register(ZNetPeer peer) { }
    internal static void Introduce(ZRpc rpc) { }
    internal static bool BeforePeerInfo(ZRpc rpc) { return true; }
    internal static bool AllowRuleChange(long sender, string name) { return true; }
    internal static void BeforeGameUpdate() { }
    internal static void Push(bool force) { }
    internal static bool BeforeLogout(bool save, bool changeToStartScene) { return true; }
    internal static void AppearanceFailed(Exception e) { }
    internal static void MapLoaded(Minimap map) { }
    internal static void BeforeMapSave(Minimap map) { }
    internal static void SetEnabled(bool on) { Enabled = on; }
  }
}
