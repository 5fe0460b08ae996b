/*
 * Builds the level tab. It has fixed buttons to advance a checkpoint and, behind a confirmation,
 * to complete the level, plus a teleport list that the returned refresh delegate rebuilds from
 * GameActions.TeleportPoints each time it runs.
 */
using UnityEngine.UIElements;

namespace AdminMenu
{
    internal static class LevelTab
    {
        public static VisualElement Build(AdminMenuPanel panel, out System.Action refresh)
        {
            var root = new VisualElement();

            var actions = Ui.Row();
            actions.Add(Ui.ActionButton(panel, "Next checkpoint", GameActions.NextCheckpoint, null));
            actions.Add(Ui.ConfirmButton(panel, "Complete level", GameActions.CompleteLevel));
            root.Add(actions);

            root.Add(Ui.Heading("Teleport points"));
            root.Add(Ui.Muted("Moves every player and the cart."));
            var points = new ScrollView();
            points.style.flexGrow = 1;
            root.Add(points);

            refresh = () =>
            {
                // Clearing first keeps repeated refreshes from stacking duplicate rows. When there
                // are no names, only the muted notice is shown.
                points.Clear();
                var names = GameActions.TeleportPoints();
                if (names.Count == 0)
                {
                    points.Add(Ui.Muted("No teleport points in this level."));
                    return;
                }
                // Every teleport button goes into this one row, each targeting the name it
                // captured.
                var row = Ui.Row();
                foreach (var name in names)
                {
                    var target = name;
                    var b = Ui.ActionButton(panel, target, () => GameActions.TeleportTo(target), null);
                    b.style.marginBottom = 6;
                    row.Add(b);
                }
                Theme.StyleControls(row);
                points.Add(row);
            };
            return root;
        }
    }
}
