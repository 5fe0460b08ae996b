/*
 * Holds the mods page and the player-targeting helpers shared by the spawn, effects and player
 * pages. targetPlayer holds the picked player's UserID, or 0 for the local player, and targetName
 * caches their shown name. WhomRow draws the picker and reports whether a remote player is picked.
 * TargetCharacter finds that player's loaded Player, if any. PlayerActions jumps to another page
 * with a player picked. InventorySection shows the items PlayerLink fetched for one player and
 * queues take and delete requests.
 */
using System;
using UnityEngine;

namespace AdminMenu;

internal static partial class Panel
{
    private static void ModsPage()
    {
        GUILayout.Label(L.T("mods.title"), Skin.Section);
        GUILayout.Label(L.T("mods.note"), Skin.Dim);
        // While wackyPage is set, only the title, note and that sub-page are drawn.
        if (wackyPage)
        {
            WackyPage();
            return;
        }
        // The "none" line shows only with no WelvotraMenus entries and WackyInstalled false.
        if (WelvotraMenus.Entries.Count == 0 && !WackyInstalled)
            GUILayout.Label(L.T("mods.none"), Skin.Dim);
        WackyEntry();
        foreach (WelvotraMenus.Entry entry in WelvotraMenus.Entries)
        {
            WelvotraMenus.Entry chosen = entry;
            // Each entry is a button showing name and version; the open call is queued with a
            // per-row copy.
            if (GUILayout.Button(entry.Name + "  " + entry.Version, Skin.Button))
                later.Add(delegate { WelvotraMenus.TryOpen(chosen); });
        }
        // A non-empty WelvotraMenus.Message is shown under the list as a warning.
        if (WelvotraMenus.Message.Length > 0)
            GUILayout.Label(WelvotraMenus.Message, Skin.Warn);
    }

    // One of theirs, for the effects pages: the name while they are online.
    private static string TargetPlayerName()
    {
        // 0 means the local player, so no name is looked up.
        if (targetPlayer == 0 || !ZNet.instance)
            return null;
        // A match must have the picked UserID but a ZDOID other than the local player's; the name
        // found is also cached in targetName.
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            if (info.m_characterID.UserID == targetPlayer
                && info.m_characterID != Player.m_localPlayer.GetZDOID())
                return targetName = info.m_name;
        // A picked player no longer listed is cleared, so the selection falls back to self once
        // the queued reset runs.
        later.Add(delegate { targetPlayer = 0; });
        return null;
    }

    private static Player TargetCharacter()
    {
        // Only Player objects loaded here are searched, so a far-away player gives null even while
        // online.
        foreach (Player player in Player.GetAllPlayers())
            if (player && player != Player.m_localPlayer
                && player.GetZDOID().UserID == targetPlayer)
                return player;
        return null;
    }

    // The strip every effects page opens with: themselves or one of theirs.
    private static bool WhomRow(string what)
    {
        if (!ZNet.instance || !Player.m_localPlayer)
            return false;
        ZDOID me = Player.m_localPlayer.GetZDOID();
        System.Collections.Generic.List<ZNet.PlayerInfo> others
            = new System.Collections.Generic.List<ZNet.PlayerInfo>();
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            if (!info.m_characterID.Equals(me))
                others.Add(info);
        // With nobody else online the row is hidden and any old pick is reset.
        if (others.Count == 0)
        {
            if (targetPlayer != 0)
                later.Add(delegate { targetPlayer = 0; });
            return false;
        }
        // Read before the buttons, so a click this frame shows up only after its queued change
        // runs.
        string picked = TargetPlayerName();
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("players.whom"), Skin.RowLabel, GUILayout.Width(Skin.Px(60f)));
        if (Press(L.T("players.to_self"), targetPlayer == 0 ? Skin.TabOn : Skin.Tab, null,
            L.T(what), GUILayout.ExpandWidth(false)))
            later.Add(delegate { targetPlayer = 0; });
        foreach (ZNet.PlayerInfo info in others)
        {
            long session = info.m_characterID.UserID;
            string player = info.m_name;
            if (Press(player, targetPlayer == session ? Skin.TabOn : Skin.Tab, null,
                L.F("players.whom_hint", player), GUILayout.ExpandWidth(false)))
                later.Add(delegate
                {
                    targetPlayer = session;
                    targetName = player;
                    // Picking a player on page 4 also turns off effectOnTarget, matching
                    // ChooseTarget.
                    if (page == 4)
                        effectOnTarget = false;
                });
        }
        GUILayout.EndHorizontal();
        // True only when the picked player is still listed, which is what makes EffectsPage send
        // effects through PlayerLink.
        if (picked == null)
            return false;
        GUILayout.Label(L.F("players.remote_note", picked), Skin.Dim);
        return true;
    }

    // One of theirs, on the pages built around a target.
    private static void ChooseTarget(long session, string name, int toPage)
    {
        targetPlayer = session;
        targetName = name;
        page = toPage;
        // Scroll resets so the new page starts at its top.
        scroll = Vector2.zero;
        if (toPage == 4)
            effectOnTarget = false;
    }

    // Actions for one of the players in the player list.
    private static void PlayerActions(ZNet.PlayerInfo info)
    {
        long session = info.m_characterID.UserID;
        string name = info.m_name;
        GUILayout.BeginHorizontal();
        GUILayout.Space(Skin.Px(30f));
        if (Press(L.T("players.item"), Skin.Button, Commands.Blocker("spawn"),
            L.F("players.item_hint", L.T("tab.spawn"), name), GUILayout.Width(Skin.Px(110f))))
            later.Add(delegate { ChooseTarget(session, name, 3); spawnCreatures = false; });
        if (Press(L.T("players.effect"), Skin.Button, Commands.Blocker("addstatus"),
            L.F("players.effect_hint", L.T("tab.effects"), name),
            GUILayout.Width(Skin.Px(110f))))
            later.Add(delegate { ChooseTarget(session, name, 4); });
        // Whether this player's inventory is the one shown, read at draw time for both the
        // checkbox and the queued action.
        bool open = PlayerLink.ShownOf == session;
        // The hint is the spawn blocker when there is one; the button is enabled only when there
        // is none.
        if (CheckButton(L.T("players.inventory"), open, Commands.Blocker("spawn")
            ?? L.F("players.inventory_hint", name), Commands.Blocker("spawn") == null,
            GUILayout.Width(Skin.Px(130f))))
            later.Add(delegate
            {
                if (open)
                    PlayerLink.ShownOf = 0;
                else
                    PlayerLink.AskInventory(session, name);
            });
        GUILayout.EndHorizontal();
    }

    // What the opened player carries, below the list, fetched on request.
    private static void InventorySection()
    {
        long session = PlayerLink.ShownOf;
        if (session == 0)
            return;
        bool there = false;
        // A player who has left closes the section.
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            if (info.m_characterID.UserID == session)
                there = true;
        if (!there)
        {
            later.Add(delegate { PlayerLink.ShownOf = 0; });
            return;
        }
        if (!Section(L.F("players.inventory_of", PlayerLink.ShownName), "inventory"))
            return;
        GUILayout.BeginHorizontal();
        if (Press(L.T("common.refresh"), Skin.Button, null, L.T("players.refresh_hint"),
            GUILayout.Width(Skin.Px(110f))))
            later.Add(delegate { PlayerLink.AskInventory(session, PlayerLink.ShownName); });
        if (Press(L.T("common.close"), Skin.Button, null, L.T("players.close_hint"),
            GUILayout.Width(Skin.Px(110f))))
            later.Add(delegate { PlayerLink.ShownOf = 0; });
        GUILayout.EndHorizontal();
        // An empty list reads as still asking for 5 s after AskedAt, then as no answer.
        if (PlayerLink.Shown.Count == 0)
        {
            GUILayout.Label(Time.unscaledTime - PlayerLink.AskedAt < 5f
                ? L.T("players.asking") : L.T("players.no_answer"), Skin.Dim);
            return;
        }
        string blocker = Commands.Blocker("spawn");
        foreach (PlayerLink.Slot slot in PlayerLink.Shown)
        {
            PlayerLink.Slot chosen = slot;
            GUILayout.BeginHorizontal();
            // Slot coordinates are shown 1-based as row:column, so X = 0, Y = 2 shows "3:1".
            GUILayout.Label((slot.Y + 1) + ":" + (slot.X + 1), Skin.RowDim,
                GUILayout.Width(Skin.Px(40f)));
            // The stack count shows only above 1, and the quality text likewise.
            GUILayout.Label(slot.Name + (slot.Stack > 1 ? " ×" + slot.Stack : "")
                + (slot.Quality > 1 ? L.F("players.quality", slot.Quality) : ""), Skin.RowLabel);
            // A slot with an empty prefab cannot be taken; the spawn blocker takes priority over
            // that reason.
            string noPrefab = slot.Prefab.Length == 0 ? L.T("players.no_prefab") : null;
            if (Press(L.T("players.take"), Skin.Button, blocker ?? noPrefab,
                L.T("players.take_hint"), GUILayout.Width(Skin.Px(90f))))
                later.Add(delegate { PlayerLink.Take(session, chosen); });
            // The key names player and slot, so arming one delete button does not arm any other.
            string id = "delete " + session + " " + slot.X + " " + slot.Y;
            // Deleting takes two clicks: the first arms this key for 4 s and turns the button into
            // the danger style, and a second click within that time deletes.
            bool armed = armedId == id && Time.unscaledTime < armedUntil;
            if (Press(armed ? L.T("common.sure") : L.T("common.delete"),
                armed ? Skin.Danger : Skin.Button, blocker, L.T("players.delete_hint"),
                GUILayout.Width(Skin.Px(90f))))
                later.Add(delegate
                {
                    // armed was read at draw time, so the click acts on what the button showed.
                    if (armed)
                    {
                        armedId = null;
                        PlayerLink.Delete(session, chosen);
                    }
                    else
                    {
                        armedId = id;
                        armedUntil = Time.unscaledTime + 4f;
                    }
                });
            GUILayout.EndHorizontal();
        }
    }
}
