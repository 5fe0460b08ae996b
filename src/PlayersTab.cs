/*
 * Builds the players tab: a global invincibility toggle tied to the InvinciblePlayers entry, and
 * one row of actions per player. A scheduled one-second tick re-reads the players while the panel
 * is open. It rebuilds the list only when a fingerprint of ids, names, body and death state
 * changes. Refresh, and the revive, heal and kill buttons, force a rebuild through the same local
 * Render, whose closure holds the last fingerprint.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace AdminMenu
{
    internal static class PlayersTab
    {
        public static VisualElement Build(AdminMenuPanel panel, out System.Action refresh)
        {
            var root = new VisualElement();

            Toggle invincible = Ui.InvincibleToggle(
                panel, "Invincible (everyone)", Plugin.InvinciblePlayers,
                "Players are invincible", "Players take damage again");
            root.Add(invincible);

            var list = new ScrollView();
            list.style.flexGrow = 1;
            root.Add(list);

            string shown = null; // last rendered fingerprint, to avoid rebuilding buttons every tick
            void Render(bool force)
            {
                var players = GameActions.Players();
                // For example, players 1 and 2 give "1:Host:True:False|2:Guest:True:True". A
                // change in any of those four fields changes the key.
                var key = string.Join("|", players.Select(p => $"{p.ClientId}:{p.Name}:{p.HasBody}:{p.IsDead}"));
                if (!force && key == shown)
                    return;
                // A forced render skips the comparison but still stores the key, so the next tick
                // doesn't rebuild the same list again.
                shown = key;
                list.Clear();
                if (players.Count == 0)
                {
                    list.Add(Ui.Muted("No players."));
                    return;
                }
                // Passed to revive, heal and kill so their changes redraw at once instead of
                // waiting up to a second for the tick.
                System.Action rerender = () => Render(true);
                foreach (var p in players)
                {
                    var row = BuildRow(panel, p, rerender);
                    Theme.StyleControls(row);
                    list.Add(row);
                }
            }

            // Live-ish player list while the tab is open.
            root.schedule.Execute(() =>
            {
                // The scheduled item keeps running while the panel is closed and just returns
                // early. Render exceptions are caught and logged as warnings instead of escaping
                // the scheduler callback.
                if (!panel.IsOpen)
                    return;
                try { Render(false); }
                catch (System.Exception e) { Plugin.Log.LogWarning($"Players tab refresh failed: {e.Message}"); }
            }).Every(1000);

            refresh = () =>
            {
                // Syncs the toggle with the config value, which can also change through the
                // config, without firing its change handler.
                invincible.SetValueWithoutNotify(Plugin.InvinciblePlayers.Value);
                Render(force: true);
            };
            return root;
        }

        private static VisualElement BuildRow(AdminMenuPanel panel, PlayerInfo player, System.Action rerender)
        {
            var row = Ui.Row();
            row.style.paddingBottom = 10;
            row.style.borderBottomWidth = 1f;
            row.style.borderBottomColor = Theme.Line;

            var name = new Label(player.IsLocal ? $"{player.Name} (you)" : player.Name);
            name.style.color = Theme.Text;
            name.style.unityFontStyleAndWeight = FontStyle.Bold;
            name.style.width = 200;
            row.Add(name);

            var state = new Label(!player.HasBody ? "No character" : player.IsDead ? "Dead" : "Alive");
            state.style.color = player.IsDead ? Ui.Error : Theme.Muted;
            state.style.width = 110;
            row.Add(state);

            var id = player.ClientId;
            var revive = Ui.ActionButton(panel, "Revive", () => GameActions.Revive(id), rerender);
            // Enabling follows state: revive only for a dead body, heal and kill only for a living
            // one, bring and go-to only for other players who have a body.
            revive.SetEnabled(player.HasBody && player.IsDead);
            row.Add(revive);

            var heal = Ui.ActionButton(panel, "Heal", () => GameActions.Heal(id), rerender);
            heal.SetEnabled(player.HasBody && !player.IsDead);
            row.Add(heal);

            var kill = Ui.ActionButton(panel, "Kill", () => GameActions.Kill(id), rerender);
            kill.SetEnabled(player.HasBody && !player.IsDead);
            row.Add(kill);

            // Bring and go-to leave the list to the next tick, since position is not part of the
            // fingerprint.
            var bring = Ui.ActionButton(panel, "Bring to me", () => GameActions.BringToMe(id), null);
            bring.SetEnabled(player.HasBody && !player.IsLocal);
            row.Add(bring);

            var goTo = Ui.ActionButton(panel, "Go to", () => GameActions.GoTo(id), null);
            goTo.SetEnabled(player.HasBody && !player.IsLocal);
            row.Add(goTo);

            return row;
        }
    }
}
