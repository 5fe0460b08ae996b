/*
 * Draws the status-effect page: pick who receives effects, list that target's active effects with
 * remove buttons, and offer a filtered, per-category grid of every known effect to apply.
 * EffectsPage decides the target, reads the typed duration and hands both to EffectGrid for each
 * category. When WhomRow reports a picked player, clicks go through PlayerLink with that player's
 * id. Otherwise they call Effects.Apply on a local Character. Every state change or effect action
 * from a click is queued on later rather than done inside the draw code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminMenu;

internal static partial class Panel
{
    private static void EffectsPage()
    {
        // The whole page is replaced by the reason when the addstatus command is blocked.
        string blocker = Commands.Blocker("addstatus");
        if (blocker != null)
        {
            GUILayout.Label(blocker, Skin.Warn);
            return;
        }

        Player self = Player.m_localPlayer;
        // True only when another online player is picked, and WhomRow has then already drawn its
        // note.
        bool toPickedPlayer = WhomRow("fx.target_self");
        // The checkbox is drawn only when acting on oneself; the flip of effectOnTarget is queued,
        // so this frame keeps the old target.
        if (!toPickedPlayer && CheckRow(L.T("fx.on_target"), effectOnTarget,
                null, L.T("fx.on_target_hint"), true))
            later.Add(delegate { effectOnTarget = !effectOnTarget; });
        // When toPickedPlayer is true, this is the picked player's character, or null if it is not
        // loaded here. Otherwise it is the hovered creature (possibly null) or the local player.
        Character target = toPickedPlayer ? TargetCharacter()
            : effectOnTarget ? self.GetHoverCreature() : self;
        // The picked-player path gets no blocker here, since its clicks go to PlayerLink instead
        // of touching a Character.
        string targetBlocker = toPickedPlayer ? null : TargetBlocker(target);
        // Where owned is false, the remove buttons below get a reason instead of being clickable.
        bool owned = Effects.Owned(target);
        if (!toPickedPlayer)
            GUILayout.Label(L.F("common.target", Effects.Name(target)), Skin.Value);

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("fx.duration"), Skin.RowLabel, GUILayout.Width(Skin.Px(140f)));
        effectDuration = GUILayout.TextField(effectDuration, 6, Skin.Field,
            GUILayout.Width(Skin.Px(80f)));
        // The extra label shows only for an empty or all-space duration field.
        GUILayout.Label(effectDuration.Trim().Length == 0 ? L.T("fx.duration_empty") : "", Skin.RowDim);
        GUILayout.EndHorizontal();
        Hover(GUILayoutUtility.GetLastRect(), L.T("fx.duration_hint"));
        if (target != null && !owned && !toPickedPlayer)
            GUILayout.Label(L.T("fx.remote_note"), Skin.Dim);

        // A comma is read as a decimal point, so "2,5" gives 2.5; "-3", "0", "abc" and an empty
        // field all give 0.
        float duration = float.TryParse(effectDuration.Trim().Replace(',', '.'),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float typed)
            && typed > 0f ? typed : 0f;

        if (Section(L.T("fx.active"), null))
        {
            // With no target there is no list; a picked player who is not loaded here gets the
            // fx.far line instead of "none".
            List<StatusEffect> active = target != null ? target.GetSEMan().GetStatusEffects() : null;
            if (toPickedPlayer && target == null)
                GUILayout.Label(L.T("fx.far"), Skin.Dim);
            else if (active == null || active.Count == 0)
                GUILayout.Label(L.T("fx.none"), Skin.Dim);
            else
                foreach (StatusEffect effect in active)
                {
                    // Entries whose Unity object is destroyed are skipped.
                    if (!effect)
                        continue;
                    GUILayout.BeginHorizontal();
                    // The seconds part is shown only when m_ttl is positive, rounded up: 3.2 s
                    // left shows as 4.
                    GUILayout.Label(EffectName(effect)
                        + (effect.m_ttl > 0f ? " · " + L.F("unit.seconds",
                            Mathf.CeilToInt(effect.GetRemaningTime())) : ""), Skin.RowLabel);
                    // Per-row copies for the queued delegate, taken at draw time.
                    StatusEffect killed = effect;
                    Character from = target;
                    // When the target is not owned here, the fx.remove_foreign text goes in the
                    // slot EffectGrid fills with its blocker.
                    if (Press(L.T("fx.remove"), Skin.Button, owned ? null : L.T("fx.remove_foreign"),
                        L.T("fx.remove_hint"), GUILayout.Width(Skin.Px(90f))))
                        later.Add(delegate { Effects.Remove(killed, from); });
                    GUILayout.EndHorizontal();
                }
            if (Button(L.T("fx.clear"), "clearstatus", L.T("fx.clear_hint")))
                Commands.Run("clearstatus");
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("common.filter"), Skin.RowLabel, GUILayout.Width(Skin.Px(70f)));
        string filter = GUILayout.TextField(effectInput, 40, Skin.Field);
        GUILayout.EndHorizontal();
        // effectInput follows every keystroke; the trimmed effectFilter used for matching changes
        // only when the queued delegate runs.
        if (filter != effectInput)
        {
            effectInput = filter;
            later.Add(delegate { effectFilter = effectInput.Trim(); });
        }
        if (Effects.All.Count == 0)
            GUILayout.Label(L.T("common.loading"), Skin.Dim);

        // A category with no match to the filter is skipped, header included.
        foreach (string category in Effects.Categories)
        {
            List<Effects.Entry> entries = new List<Effects.Entry>();
            foreach (Effects.Entry entry in Effects.All)
                if (entry.Category == category && Found(entry.Name, entry.Asset, effectFilter))
                    entries.Add(entry);
            if (entries.Count == 0)
                continue;
            // While a filter is typed, matching categories draw their grid even if their section
            // reports closed.
            if (!Section(L.T(category) + " (" + entries.Count + ")", "effects:" + category)
                && effectFilter.Length == 0)
                continue;
            // For a picked player the Character is dropped and the player id goes in; otherwise
            // the id is 0 and the local target is used.
            EffectGrid(entries, toPickedPlayer ? null : target, duration, targetBlocker,
                toPickedPlayer ? targetPlayer : 0);
        }
    }

    // Why a click cannot do anything on the chosen target, or null.
    private static string TargetBlocker(Character target)
    {
        // No hovered creature, or no target at all, blocks every click.
        if (target == null)
            return L.T("fx.no_target");
        // Only another player is checked, and only while HostLink.Client is true.
        if (HostLink.Client && target is Player && target != Player.m_localPlayer)
        {
            ZNetPeer host = ZNet.instance.GetServerPeer();
            ZNetView view = target.GetComponent<ZNetView>();
            // That player is blocked when the server peer owns their ZDO.
            if (host != null && view && view.IsValid() && view.GetZDO().GetOwner() == host.m_uid)
                return L.T("fx.not_host");
        }
        return null;
    }

    // Two columns; an icon per item that has one.
    private static void EffectGrid(List<Effects.Entry> entries, Character target, float duration,
        string blocker, long remote)
    {
        string whom = targetName;
        float margin = Skin.Button.margin.left;
        // Two equal columns share three margins: contentWidth 400 and margin 4 give (400 - 12) / 2
        // = 194.
        float width = Mathf.Floor((contentWidth - margin * 3f) / 2f);
        // At most ShownPerSection buttons are drawn; the rest are only counted below.
        int total = Mathf.Min(entries.Count, ShownPerSection);
        // Rows take two entries; 5 entries draw (0,1), (2,3) and then 4 alone.
        for (int i = 0; i < total; i += 2)
        {
            GUILayout.BeginHorizontal();
            for (int j = i; j < Mathf.Min(i + 2, total); j++)
            {
                Effects.Entry entry = entries[j];
                // Built from the entry's name and asset, then either its rounded usual duration or
                // the no-duration text.
                string hint = entry.Name + " (" + entry.Asset + ")"
                    + (entry.Duration > 0f ? L.F("fx.usual_duration", Mathf.RoundToInt(entry.Duration))
                        : L.T("fx.no_duration")) + L.T("fx.click_to_apply");
                if (Press(entry.Name, entry.Icon ? Skin.IconItem : Skin.ListItem, blocker, hint,
                    GUILayout.Width(width)))
                {
                    // A non-zero id means a picked player: the effect goes by hash through
                    // PlayerLink, and a log line names them.
                    if (remote != 0)
                        later.Add(delegate
                        {
                            PlayerLink.Effect(remote, entry.Hash, duration);
                            // whom is the targetName captured when the grid was drawn.
                            Commands.AddLog("<color=#8a857c>» " + L.F("log.effect", entry.Name, whom)
                                + "</color>");
                        });
                    else
                        later.Add(delegate { Effects.Apply(entry, target, duration); });
                }
                // The icon is drawn over the button just laid out, as a square of side cell.height
                // - 6 Px, inset 4 Px left and 3 Px down.
                Rect cell = GUILayoutUtility.GetLastRect();
                if (entry.Icon)
                    DrawIcon(new Rect(cell.x + Skin.Px(4f), cell.y + Skin.Px(3f),
                        cell.height - Skin.Px(6f), cell.height - Skin.Px(6f)), entry.Icon);
            }
            GUILayout.EndHorizontal();
        }
        // Matches past ShownPerSection only show up in this count.
        if (entries.Count > total)
            GUILayout.Label(L.F("fx.more", entries.Count - total), Skin.Dim);
    }

    private static string EffectName(StatusEffect effect)
    {
        // m_name goes through Localization.instance when it is set and the instance exists;
        // otherwise name is empty.
        string name = string.IsNullOrEmpty(effect.m_name) || Localization.instance == null
            ? "" : Localization.instance.Localize(effect.m_name);
        // An empty result, or one starting with "[", falls back to the Unity object name.
        return !string.IsNullOrEmpty(name) && !name.StartsWith("[") ? name : effect.name;
    }
}
