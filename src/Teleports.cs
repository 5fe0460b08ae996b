/*
 * Moves the local player or another player to a point and finds where a listed player stands,
 * logging each move with the point's x and z rounded to whole numbers.
 */
using UnityEngine;

namespace AdminMenu;

internal static class Teleports
{
    internal static void Self(Vector3 place, Quaternion rotation)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;

        if (player.TeleportTo(place, rotation, true))
            Commands.AddLog("<color=#8a857c>» " + L.F("log.teleport", Mathf.RoundToInt(place.x), Mathf.RoundToInt(place.z)) + "</color>");
        else
            Commands.AddLog("<color=#e0a040>" + L.T("log.teleport_failed") + "</color>");
    }

    // Та же точка входа, что у консольной команды игры: RPC_TeleportPlayer.
    internal static void Other(long session, string name, Vector3 place, Quaternion rotation)
    {
        if (ZRoutedRpc.instance == null) return;
        // The routed call returns nothing about success, so the log line follows whether or not
        // the move happens.
        ZRoutedRpc.instance.InvokeRoutedRPC(session, "RPC_TeleportPlayer", place, rotation, true);
        Commands.AddLog("<color=#8a857c>» " + L.F("log.moved", name, Mathf.RoundToInt(place.x), Mathf.RoundToInt(place.z)) + "</color>");
    }

    internal static bool Where(ZNet.PlayerInfo info, out Vector3 place, out Quaternion rotation)
    {
        ZDO zdo = ZDOMan.instance != null && !info.m_characterID.IsNone() ? ZDOMan.instance.GetZDO(info.m_characterID) : null;
        if (zdo != null)
        {
            place = zdo.GetPosition();
            rotation = zdo.GetRotation();
            return true;
        }
        // Without a known character object, the player list's position is used with an identity
        // rotation, and the result is that entry's public-position flag.
        place = info.m_position;
        rotation = Quaternion.identity;
        return info.m_publicPosition;
    }
}
