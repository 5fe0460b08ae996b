using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace AdminMenu;

internal static partial class Panel
{
  private sealed class QuickAction
  {
    internal string Id;
    internal string LabelKey;
    internal Func<bool> State;
    internal Func<string> Blocker;
    internal Action Run;
  }

  private sealed class Station
  {
    internal string Prefab;
    internal string Name;
    internal bool Crafting;
    /// <summary>
    /// A station that states no level is treated as having one level.
    /// </summary>
    internal int MaxLevel = 1;
  }

  private sealed class Chest
  {
    internal string Prefab;
    internal string Name;
    internal int Width;
    internal int Height;
    internal bool Buildable;
  }

  private sealed class SearchHit
  {
    internal string Text;
    internal string Page;
    internal int PageIndex;
  }

  private sealed class FoundThing
  {
    internal SearchCatalog.Thing Thing;
    internal string Detail;
  }

  private enum SearchMode
  {
    All,
    Name,
    Key,
    Description,
    Property,
    Mod,
    Language,
    Panel,
  }
}

// Creature drops as edited by the Valheim Unified mod, reached through its
// bridge type when that mod is loaded.
internal static class UnifiedDrops
{
  private static MethodInfo Method(string name, params Type[] types)
  {
    // Null means the mod is not loaded or has no live instance, and callers treat that as "no
    // bridge". The bridge type and method are looked up again on every call.
    if (!Chainloader.PluginInfos.TryGetValue("veldalio.valheimunified", out PluginInfo info) || !info.Instance)
    {
      return null;
    }
    return info.Instance.GetType().Assembly.GetType("ValheimUnified.AdminBridge")
      ?.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, types, null);
  }

  private static string ScopeName(RuleScope scope)
  {
    return scope == RuleScope.Game ? "game" : "world";
  }

  internal static List<DropCellRule> Read(string prefab, RuleScope scope)
  {
    try
    {
      MethodInfo scoped = Method("GetCreatureDropsScoped", typeof(string), typeof(string));
      // The unscoped getter can only answer for the game scope, so a world-scope read with no
      // scoped method gets nothing.
      MethodInfo plain = scoped == null && scope == RuleScope.Game ? Method("GetCreatureDrops", typeof(string)) : null;
      JObject reply = scoped != null
        ? JObject.Parse((string)scoped.Invoke(null, new object[] { prefab, ScopeName(scope) }))
        : plain != null
          ? JObject.Parse((string)plain.Invoke(null, new object[] { prefab }))
          : null;
      // A reply without customised drops gives null, just like a failure, so callers cannot tell
      // "not edited" from "unavailable". A missing Customized flag counts as not customised.
      if (reply == null || !(bool)reply["Success"] || !((bool?)reply["Customized"]).GetValueOrDefault())
      {
        return null;
      }
      var rows = new List<DropCellRule>();
      foreach (JToken row in reply["Rows"])
      {
        rows.Add(new DropCellRule((string)row["Item"], (int)row["Min"], (int)row["Max"], (float)row["Chance"]));
      }
      return rows;
    }
    catch (Exception e)
    {
      Plugin.Warning("Unified drops: " + (e.InnerException ?? e).Message);
      return null;
    }
  }

  /// <summary>
  /// Returns null both on success and when no bridge is found. Text comes back only when the bridge
  /// reports a failure.
  /// </summary>
  internal static string Reset(string prefab, RuleScope scope)
  {
    MethodInfo method = Method("SetCreatureDropsScoped", typeof(string), typeof(string), typeof(string));
    // The rows argument is the JSON text null rather than a list of rows.
    object[] args = new object[] { prefab, "null", ScopeName(scope) };
    if (method == null && scope == RuleScope.Game)
    {
      method = Method("SetCreatureDrops", typeof(string), typeof(string));
      args = new object[] { prefab, "null" };
    }
    if (method == null)
    {
      return null;
    }
    // Unlike Read, exceptions here reach the caller.
    JObject reply = JObject.Parse((string)method.Invoke(null, args));
    if (!(bool)reply["Success"])
    {
      return (string)reply["Message"];
    }
    return null;
  }
}

// Settings menus that other mods offer through their Welvotra.ModMenuApi type.
internal static class WelvotraMenus
{
  internal static readonly List<Entry> Entries = new List<Entry>();
  internal static string Message = "";

  private static float next;
  private static bool cachedOpen;
  private static int checkedFrame = -1;

  /// <summary>
  /// Cached per frame because several patches ask on every frame. Setting checkedFrame to -1 forces
  /// the next read to ask each menu again.
  /// </summary>
  internal static bool AnyOpen
  {
    get
    {
      if (checkedFrame == Time.frameCount)
      {
        return cachedOpen;
      }
      checkedFrame = Time.frameCount;
      cachedOpen = false;
      foreach (Entry entry in Entries)
      {
        try
        {
          if ((bool)(entry.IsOpen?.GetValue(null, null) ?? false))
          {
            cachedOpen = true;
            break;
          }
        }
        catch
        {
          // A menu that cannot be asked counts as closed.
        }
      }
      return cachedOpen;
    }
  }

  internal static bool TryOpen(Entry entry, Action onClosed = null)
  {
    // Only one outside menu may be open at a time.
    if (entry == null || AnyOpen)
    {
      return false;
    }
    // The panel hides while the other menu is up, and the close callback below brings it back if
    // it was open.
    bool wasOpen = Panel.Open;
    try
    {
      Panel.SetOpen(false);
      entry.Open.Invoke(null, new object[]
      {
        new Action(() =>
        {
          // Drop the cache so the input patches stop treating a menu as open.
          checkedFrame = -1;
          Panel.SetOpen(wasOpen);
          onClosed?.Invoke();
        })
      });
      // The menu may count as open within this same frame, so the cached answer is dropped.
      checkedFrame = -1;
      Message = "";
      return true;
    }
    catch (Exception e)
    {
      // The panel was hidden before the call, so a failed open puts it back as it was.
      Panel.SetOpen(wasOpen);
      Message = (e.InnerException ?? e).Message;
      Plugin.Warning("Welvotra settings open: " + Message);
      return false;
    }
  }

  internal static Entry ReadProvider(Type api, string pluginId)
  {
    if (api == null)
    {
      return null;
    }
    MethodInfo info = api.GetMethod("GetMenuInfo", BindingFlags.Public | BindingFlags.Static);
    MethodInfo open = api.GetMethod("OpenSettings", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(Action) }, null);
    PropertyInfo isOpen = api.GetProperty("IsSettingsOpen", BindingFlags.Public | BindingFlags.Static);
    // A provider whose members differ in shape is ignored rather than invoked with the wrong
    // arguments.
    if (
      info == null
      || info.ReturnType != typeof(string)
      || info.GetParameters().Length != 0
      || open == null
      || open.ReturnType != typeof(void)
      || isOpen == null
      || isOpen.PropertyType != typeof(bool)
      || isOpen.GetGetMethod() == null
    )
    {
      return null;
    }
    string json = (string)info.Invoke(null, null);
    // Manifests over 8192 characters are rejected before parsing.
    if (json == null || json.Length > 8192)
    {
      return null;
    }
    Manifest manifest = JsonConvert.DeserializeObject<Manifest>(json);
    // The manifest Id must equal the hosting plugin's GUID, so one plugin cannot list itself under
    // another's name.
    if (manifest == null || manifest.Api != 1 || manifest.Publisher != "Welvotra" || manifest.Id != pluginId)
    {
      return null;
    }
    return new Entry
    {
      Id = manifest.Id,
      Name = string.IsNullOrEmpty(manifest.Name) ? pluginId : manifest.Name,
      Version = manifest.Version,
      Open = open,
      IsOpen = isOpen,
    };
  }

  internal static void Update()
  {
    if (Time.unscaledTime < next)
    {
      return;
    }
    // Uses unscaled time so the rescan keeps going while the game is paused. Entries are rebuilt
    // every three seconds, so the Entry objects change with each scan.
    next = Time.unscaledTime + 3f;
    checkedFrame = -1;
    Entries.Clear();
    foreach (PluginInfo plugin in Chainloader.PluginInfos.Values)
    {
      if (!plugin.Instance)
      {
        continue;
      }
      try
      {
        Entry entry = ReadProvider(plugin.Instance.GetType().Assembly.GetType("Welvotra.ModMenuApi"), plugin.Metadata.GUID);
        if (entry != null)
        {
          Entries.Add(entry);
        }
      }
      catch (Exception e)
      {
        Plugin.Warning("Welvotra settings discovery: " + (e.InnerException ?? e).Message);
      }
    }
    Entries.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
  }

  internal sealed class Entry
  {
    internal string Id;
    internal string Name;
    internal string Version;
    internal MethodInfo Open;
    internal PropertyInfo IsOpen;
  }

  private sealed class Manifest
  {
    public int Api;
    public string Publisher = "";
    public string Name = "";
    public string Id = "";
    public string Version = "";
  }
}

// Reports errors from patches at most once every ten seconds.
internal static class Guard
{
  private static float nextReport;

  internal static void Report(string where, Exception e)
  {
    // Errors inside the ten-second window are dropped, not queued. Time since startup keeps
    // running through pauses.
    if (Time.realtimeSinceStartup < nextReport)
    {
      return;
    }
    nextReport = Time.realtimeSinceStartup + 10f;
    Plugin.Error("error in " + where + ": " + e);
  }
}

// While the panel holds the keys, or another mod's settings menu is open,
// the console counts as visible so the game leaves the input alone.
[HarmonyPatch(typeof(Console), "IsVisible")]
internal static class PanelTakesInput
{
  // The console's own update must keep seeing the real state.
  internal static bool InConsoleUpdate;

  private static void Postfix(ref bool __result)
  {
    // The console's own update is excluded, otherwise it would act as if it were open whenever the
    // panel is.
    if (!InConsoleUpdate && ((Panel.Open && Panel.HoldsKeys) || WelvotraMenus.AnyOpen))
    {
      __result = true;
    }
  }
}

// An open panel counts among the inventories, as the console does.
[HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
internal static class PanelLikeInventory
{
  private static void Postfix(ref bool __result)
  {
    if (Panel.Open || WelvotraMenus.AnyOpen)
    {
      __result = true;
    }
  }
}

// Marks the console's own update.
[HarmonyPatch(typeof(Console), "Update")]
internal static class ConsoleSeesItself
{
  private static void Prefix()
  {
    PanelTakesInput.InConsoleUpdate = true;
  }

  /// <summary>
  /// A finalizer runs even when the console update throws, so the flag cannot stay set.
  /// </summary>
  private static void Finalizer()
  {
    PanelTakesInput.InConsoleUpdate = false;
  }
}

// A panel without the console underneath must still free the cursor.
[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
internal static class FreeCursorForPanel
{
  private static void Postfix()
  {
    if (Panel.Open || WelvotraMenus.AnyOpen)
    {
      ZCursor.LockState = CursorLockMode.None;
      ZCursor.Show();
    }
  }
}

// Copies what the console prints into the command log.
[HarmonyPatch(typeof(Terminal), "AddString", new Type[] { typeof(string) })]
internal static class MirrorConsole
{
  private static void Postfix(Terminal __instance, string text)
  {
    if (__instance is Console)
    {
      Commands.AddLog(text);
    }
  }
}

// Free fly's reference, moved once the local player's late update is done.
[HarmonyPatch(typeof(Player), "LateUpdate")]
internal static class ReferenceAfterPlayer
{
  private static void Postfix(Player __instance)
  {
    if (__instance != Player.m_localPlayer)
    {
      return;
    }
    // Errors are reported through Guard and swallowed so the player's update still finishes.
    try { FreeFlyLoader.MoveReference(); } catch (Exception e) { Guard.Report("free fly", e); }
  }
}

// And once more after the tracker's fixed step.
[HarmonyPatch(typeof(Tracker), "FixedUpdate")]
internal static class ReferenceAfterTracker
{
  private static void Postfix()
  {
    try { FreeFlyLoader.MoveReference(); } catch (Exception e) { Guard.Report("free fly", e); }
  }
}

// The character being driven in free fly must not be removed with the
// objects that go out of range.
[HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
internal static class KeepHeldCharacter
{
  private static void Prefix(List<ZDO> currentNearObjects)
  {
    try { FreeFlyLoader.KeepHeld(currentNearObjects); } catch (Exception e) { Guard.Report("free fly", e); }
  }
}

// With cheats switched on, an admin counts as allowed to use them.
[HarmonyPatch(typeof(Terminal), "IsCheatsEnabled")]
internal static class CheatsForAdmins
{
  private static void Postfix(ref bool __result)
  {
    // This only ever turns false into true. It never takes cheats away.
    if (!__result && Terminal.m_cheat && AdminRights.IsClientAdmin)
    {
      __result = true;
    }
  }
}

// The commands in AdminRights.OwnCharacterCommands are allowed for admins in
// the console; cheat commands among them still need cheats enabled.
[HarmonyPatch(typeof(Terminal.ConsoleCommand), "IsValid")]
internal static class OwnCharacterCommandsForAdmins
{
  private static void Postfix(Terminal.ConsoleCommand __instance, Terminal context, ref bool __result)
  {
    if (__result || !(context is Console) || !AdminRights.OwnCharacterCommands.Contains(__instance.Command))
    {
      return;
    }
    if (AdminRights.IsClientAdmin)
    {
      // An allowed command that is also a cheat still follows the cheat switch.
      __result = !__instance.IsCheat || context.IsCheatsEnabled();
    }
  }
}

// On the host, commands sent by others may not switch its cheats, and cheat
// commands need the host's own cheats enabled.
[HarmonyPatch(typeof(ZNet), "InternalCommand")]
internal static class HostKeepsOwnCheats
{
  private static bool Prefix(ZNet __instance, ZRpc rpc, string command)
  {
    // A null rpc is a local command. The checks also apply only on a host with a player and a
    // console.
    if (rpc == null || !Player.m_localPlayer || !Console.instance)
    {
      return true;
    }
    // Only the first word is compared, in lower case. For example, "DevCommands on" becomes
    // "devcommands".
    string name = command.Split(' ')[0].ToLowerInvariant();
    if (name == "devcommands" || name == "confirmcheats")
    {
      __instance.RemotePrint(rpc, L.Both("host.own_cheats"));
      return false;
    }
    if (Commands.IsCheat(name) && !Console.instance.IsCheatsEnabled())
    {
      __instance.RemotePrint(rpc, L.Both("host.cheats_off", name));
      return false;
    }
    return true;
  }
}

[HarmonyPatch(typeof(Player), "UseStamina")]
internal static class InfiniteStamina
{
  internal static bool Enabled;

  // Only while cheats are enabled.
  internal static bool Active => Enabled && Console.instance && Console.instance.IsCheatsEnabled();

  private static bool Prefix(Player __instance)
  {
    // Returning false skips the stamina cost, but only for the local player.
    return !Active || __instance != Player.m_localPlayer;
  }
}

[HarmonyPatch(typeof(Location), "IsInsideNoBuildLocation")]
internal static class BuildAnywhere
{
  internal static bool Enabled;

  // Only while cheats are enabled.
  internal static bool Active => Enabled && Console.instance && Console.instance.IsCheatsEnabled();

  private static bool Prefix(ref bool __result)
  {
    // No place forbids building, demolishing or digging while this is on.
    if (!Active) return true;
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(PrivateArea), "CheckAccess")]
internal static class IgnoreWards
{
  internal static bool Enabled;

  // Only while cheats are enabled.
  internal static bool Active => Enabled && Console.instance && Console.instance.IsCheatsEnabled();

  private static bool Prefix(ref bool __result)
  {
    // Every ward lets the local player through while this is on.
    if (!Active) return true;
    __result = true;
    return false;
  }
}

[HarmonyPatch(typeof(BaseAI), "UpdateAI")]
internal static class FreezeCreatures
{
  private static readonly AccessTools.FieldRef<BaseAI, ZNetView> View = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

  private static bool Prefix(BaseAI __instance, ref bool __result)
  {
    if (!WorldSettings.CreaturesFrozen)
    {
      return true;
    }
    ZNetView view = View(__instance);
    // Only the owner of the creature freezes it. Other peers run the normal update.
    if (!view || !view.IsValid() || !view.IsOwner())
    {
      return true;
    }
    __instance.StopMoving();
    // Reports to the caller that the AI update did not run.
    __result = false;
    return false;
  }
}

[HarmonyPatch(typeof(Player), "UseEitr")]
internal static class InfiniteEitr
{
  internal static bool Enabled;

  private static bool Prefix(Player __instance)
  {
    // The same rule as for stamina: the local player only, and only while cheats are enabled.
    return !Enabled || __instance != Player.m_localPlayer || !Console.instance || !Console.instance.IsCheatsEnabled();
  }
}

[HarmonyPatch(typeof(Player), "IsEncumbered")]
internal static class NoCarryLimit
{
  internal static bool Enabled;

  private static void Postfix(Player __instance, ref bool __result)
  {
    if (
      __result
      && Enabled
      && __instance == Player.m_localPlayer
      && Console.instance
      && Console.instance.IsCheatsEnabled()
    )
    {
      __result = false;
    }
  }
}

// The host accepts teleports only from itself.
[HarmonyPatch(typeof(Chat), "RPC_TeleportPlayer")]
internal static class HostCannotBeMoved
{
  private static bool Prefix(long sender)
  {
    // Applies only to a server with a local player. A server without one accepts every teleport.
    return (
      !ZNet.instance
      || !ZNet.instance.IsServer()
      || !Player.m_localPlayer
      || sender == ZNet.GetUID()
    );
  }
}

// The host's own account cannot be kicked or banned.
[HarmonyPatch(typeof(ZNet), "RPC_Kick")]
internal static class HostCannotBeKicked
{
  private static bool Prefix(ZNet __instance, ZRpc rpc, string user)
  {
    return HostProtection.Allow(__instance, rpc, user, "host.no_kick");
  }
}

[HarmonyPatch(typeof(ZNet), "RPC_Ban")]
internal static class HostCannotBeBanned
{
  private static bool Prefix(ZNet __instance, ZRpc rpc, string user)
  {
    return HostProtection.Allow(__instance, rpc, user, "host.no_ban");
  }
}

internal static class HostProtection
{
  internal static bool Allow(ZNet net, ZRpc rpc, string user, string messageKey)
  {
    try
    {
      if (!AdminRights.IsHost(user))
      {
        return true;
      }
      net.RemotePrint(rpc, L.Both(messageKey));
      return false;
    }
    catch (Exception e)
    {
      Guard.Report("host protection", e);
      return true;
    }
  }
}

// Clients never pause the game.
[HarmonyPatch(typeof(Game), "CanPause")]
internal static class ClientsNeverPause
{
  private static void Postfix(ref bool __result)
  {
    // Only turns a pause off for clients. The host keeps the game's own answer.
    if (__result && ZNet.instance && !ZNet.instance.IsServer())
    {
      __result = false;
    }
  }
}
