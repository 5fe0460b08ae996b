/*
 * Builds the quick commands shown in the favorites bar and matched by right-click elsewhere, and
 * keeps the favorites list in Plugin.StateFavorites. Each QuickAction bundles an id, a label key,
 * an optional state read, an optional blocker and a run delegate. Actions is built once on first
 * use. ActionByLabel maps shown text back to an action, so any button whose label matches can be
 * right-clicked to favorite it. FavoritesBar loads the saved ids on first call, then draws the
 * saved ids as wrapping tab buttons. Clicks and favorite changes are queued on later.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu;

internal static partial class Panel
{
    /// <summary>
    /// Built lazily on first read and then reused; ids in it are what favorites store.
    /// </summary>
    private static List<QuickAction> Actions { get { return actions ?? (actions = BuildActions()); } }

    private static QuickAction ToggleAction(string id, string labelKey, string command,
        Func<bool> state, string on, string off)
    {
        // With on null the bare command is sent every time; otherwise the state picks it, so god
        // while active runs "god off".
        return new QuickAction { Id = id, LabelKey = labelKey, State = state,
            Blocker = () => Commands.Blocker(command),
            Run = () => Commands.Run(on == null ? command
                : (state() ? off : on)) };
    }

    private static QuickAction CommandAction(string id, string labelKey, string command)
    {
        // The blocker is looked up for the first word only, so "heal" with arguments would still
        // check "heal".
        return new QuickAction { Id = id, LabelKey = labelKey,
            Blocker = () => Commands.Blocker(command.Split(' ')[0]),
            Run = () => Commands.Run(command) };
    }

    private static QuickAction OwnAction(string id, string labelKey, Func<bool> state, Action flip)
    {
        // No console command of its own: blocked like god mode.
        return new QuickAction { Id = id, LabelKey = labelKey, State = state,
            Blocker = () => Commands.Blocker("god"), Run = flip };
    }

    /// <summary>
    /// Ids must stay unique and stable: saved favorites are matched against them, and unknown ids
    /// are dropped on load.
    /// </summary>
    private static List<QuickAction> BuildActions()
    {
        List<QuickAction> list = new List<QuickAction>();
        list.Add(ToggleAction("god", "player.god", "god", delegate { return Player.m_localPlayer && Player.m_localPlayer.InGodMode(); }, "god on", "god off"));
        list.Add(ToggleAction("ghost", "player.ghost", "ghost", delegate { return Player.m_localPlayer && Player.m_localPlayer.InGhostMode(); }, "ghost on", "ghost off"));
        list.Add(ToggleAction("fly", "player.fly", "fly", delegate { return Player.m_localPlayer && Player.m_localPlayer.IsDebugFlying(); }, null, null));
        list.Add(ToggleAction("nocost", "player.nocost", "nocost", delegate { return Player.m_localPlayer && Player.m_localPlayer.NoCostCheat(); }, "nocost on", "nocost off"));
        list.Add(ToggleAction("debugmode", "player.debugmode", "debugmode", delegate { return Player.m_debugMode; }, null, null));
        list.Add(ToggleAction("freefly", "player.freefly", "freefly", delegate { return GameCamera.InFreeFly(); }, null, null));
        list.Add(ToggleAction("nospawn", "world.nospawn", "nospawn", delegate { return SpawnSystem.m_nospawn; }, "nospawn on", "nospawn off"));
        list.Add(OwnAction("stamina", "player.stamina", delegate { return InfiniteStamina.Enabled; }, delegate { InfiniteStamina.Enabled = !InfiniteStamina.Enabled; }));
        list.Add(OwnAction("eitr", "player.eitr", delegate { return InfiniteEitr.Enabled; }, delegate { InfiniteEitr.Enabled = !InfiniteEitr.Enabled; }));
        list.Add(OwnAction("noweight", "player.no_weight", delegate { return NoCarryLimit.Enabled; }, delegate { NoCarryLimit.Enabled = !NoCarryLimit.Enabled; }));
        list.Add(OwnAction("buildanywhere", "player.build_anywhere", delegate { return BuildAnywhere.Enabled; }, delegate { BuildAnywhere.Enabled = !BuildAnywhere.Enabled; }));
        list.Add(OwnAction("ignorewards", "player.ignore_wards", delegate { return IgnoreWards.Enabled; }, delegate { IgnoreWards.Enabled = !IgnoreWards.Enabled; }));
        list.Add(OwnAction("freeze", "spawn.freeze", delegate { return WorldSettings.CreaturesFrozen; }, delegate { WorldSettings.SetCreaturesFrozen(!WorldSettings.CreaturesFrozen); }));
        list.Add(CommandAction("heal", "player.heal", "heal"));
        list.Add(CommandAction("puke", "player.puke", "puke"));
        list.Add(CommandAction("repairall", "player.repair", "repairall"));
        list.Add(CommandAction("exploremap", "world.explore", "exploremap"));
        list.Add(CommandAction("killenemies", "world.kill_enemies", "killenemies"));
        list.Add(CommandAction("tame", "world.tame", "tame"));
        list.Add(CommandAction("stopfire", "world.stopfire", "stopfire"));
        list.Add(CommandAction("removedrops", "world.removedrops", "removedrops"));
        list.Add(CommandAction("save", "world.save", "save"));
        list.Add(CommandAction("resetwind", "world.reset_wind", "resetwind"));
        list.Add(CommandAction("resetenv", "time.reset_weather", "resetenv"));
        list.Add(CommandAction("clearstatus", "fx.clear", "clearstatus"));
        // Reload has no State and no Blocker, so the bar always draws it enabled and never
        // highlighted.
        list.Add(new QuickAction { Id = "reload", LabelKey = "head.reload", Run = ReloadSystems });
        return list;
    }

    // Favorites and the right-click menu find a command by its shown text.
    private static QuickAction ActionByLabel(string label)
    {
        if (string.IsNullOrEmpty(label))
            return null;
        // The label map is rebuilt whenever L.Generation differs from the value stored with it.
        if (byLabel == null || byLabelLanguage != L.Generation)
        {
            byLabelLanguage = L.Generation;
            // If two actions produce the same text, the one added later to Actions wins.
            byLabel = new Dictionary<string, QuickAction>();
            foreach (QuickAction action in Actions)
                byLabel[L.T(action.LabelKey)] = action;
        }
        return byLabel.TryGetValue(label, out QuickAction found) ? found : null;
    }

    private static void LoadFavorites()
    {
        // Runs once; after that the in-memory list is the source and is written back on each
        // toggle.
        if (favoritesLoaded)
            return;
        favoritesLoaded = true;
        // "god;;fly;god;xyz" loads as god, fly: empty parts, repeats and ids not in Actions are
        // dropped.
        foreach (string id in (Plugin.StateFavorites.Value ?? "")
            .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            if (Actions.Exists(action => action.Id == id) && !favorites.Contains(id))
                favorites.Add(id);
    }

    private static void ToggleFavorite(string id)
    {
        // Remove when present, else append at the end, so the bar keeps the order favorites were
        // added in.
        if (!favorites.Remove(id))
            favorites.Add(id);
        // Each toggle rewrites the whole setting as a semicolon-joined list.
        Plugin.StateFavorites.Value = string.Join(";", favorites.ToArray());
    }

    // Right-click adds or removes — wherever the command is shown.
    private static void FavoriteClick(Rect rect, string label)
    {
        Event ev = Event.current;
        // Only a right-button press inside the given rect counts; every other event passes through
        // untouched.
        if (ev.type != EventType.MouseDown || ev.button != 1 || !rect.Contains(ev.mousePosition))
            return;
        QuickAction action = ActionByLabel(label);
        if (action == null)
            return;
        // The event is consumed so other controls in this frame do not also react to it.
        ev.Use();
        // Favoriting redraws the bar above this very row.
        later.Add(delegate { ToggleFavorite(action.Id); });
    }

    /// <summary>
    /// Adds a second line to the hint for labels that match an action, saying whether a right-click
    /// adds or removes it.
    /// </summary>
    private static string FavoriteHint(string label, string hint)
    {
        if (ActionByLabel(label) == null)
            return hint;
        return hint + "\n" + L.T(favorites.Contains(ActionByLabel(label).Id)
            ? "fav.right_click_remove" : "fav.right_click_add");
    }

    // A strip over every page: one command, one click, from anywhere.
    private static void FavoritesBar()
    {
        LoadFavorites();
        // Nothing is drawn with no favorites or when InGame is false.
        if (favorites.Count == 0 || !InGame)
            return;
        // Buttons wrap when the next one would pass contentWidth + 22.
        float used = 0f, limit = contentWidth + 22f;
        GUILayout.BeginHorizontal();
        foreach (string id in favorites)
        {
            QuickAction action = Actions.Find(a => a.Id == id);
            // An id with no matching action is skipped, though it stays in the saved list.
            if (action == null)
                continue;
            string label = L.T(action.LabelKey);
            bool on = action.State != null && action.State();
            // Width is the label's size in the Tab style plus 10 Px.
            float width = Skin.Tab.CalcSize(new GUIContent(label)).x + Skin.Px(10f);
            // The first button of a row is always placed, even if it alone is wider than the
            // limit.
            if (used > 0f && used + width > limit)
            {
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                used = 0f;
            }
            // The running width counts each button plus its horizontal margin.
            used += width + Skin.Tab.margin.horizontal;
            string blocked = action.Blocker?.Invoke();
            bool was = GUI.enabled;
            // A blocked action is drawn disabled; GUI.enabled is restored right after so later
            // controls are not affected.
            GUI.enabled = blocked == null;
            if (GUILayout.Button(label, on ? Skin.TabOn : Skin.Tab, GUILayout.Width(width)))
                later.Add(action.Run);
            GUI.enabled = was;
            Rect last = GUILayoutUtility.GetLastRect();
            // The blocker's reason, when present, replaces the usual hint.
            Hover(last, blocked ?? L.T("fav.bar_hint"));
            // The right mouse button undoes what it did to make the button.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 1
                && last.Contains(Event.current.mousePosition))
            {
                Event.current.Use();
                // A local copy of the id for the queued delegate.
                string remove = id;
                later.Add(delegate { ToggleFavorite(remove); });
            }
        }
        GUILayout.EndHorizontal();
    }
}
