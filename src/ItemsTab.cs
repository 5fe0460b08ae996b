/*
 * Builds the items tab from two parts. A money row adds fixed or typed amounts to team money and
 * shows the balance. A searchable list shows catalog items with spawn buttons. The returned
 * refresh delegate rereads the money, reloads the whole catalog into the shared list and
 * re-renders. Typing in the search box only re-filters that same list, so before the first refresh
 * every search shows the empty-catalog message.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace AdminMenu
{
    internal static class ItemsTab
    {
        /// <summary>
        /// Caps how many rows Render builds. With 250 matches, 200 rows are added, then one hint
        /// line.
        /// </summary>
        private const int MaxResults = 200;

        public static VisualElement Build(AdminMenuPanel panel, out System.Action refresh)
        {
            // Shared by the search callback and refresh, and only refresh fills it. This way the
            // catalog is read once per refresh rather than on every keystroke.
            var all = new List<ItemEntry>();

            var root = new VisualElement();
            root.Add(Ui.Heading("Money"));
            var moneyRow = Ui.Row();
            var money = new Label();
            money.style.color = Theme.Text;
            money.style.width = 200;
            moneyRow.Add(money);
            foreach (var amount in new[] { 10f, 100f, 1000f })
            {
                var add = amount;
                // N0 formats the amount with group separators and no decimals, so the last button
                // reads +$1,000. RefreshMoney is passed along exactly as the custom Add button
                // passes it.
                moneyRow.Add(Ui.ActionButton(panel, $"+${add:N0}", () => GameActions.AddMoney(add), RefreshMoney));
            }
            var custom = new TextField { value = string.Empty };
            custom.style.width = 120;
            custom.style.marginLeft = 12;
            moneyRow.Add(custom);
            moneyRow.Add(Ui.ActionButton(panel, "Add", () =>
            {
                // If the text doesn't parse, the action throws with a message naming the accepted
                // range, and AddMoney is never called.
                if (!Amounts.TryParseMoney(custom.value, out var amount))
                    throw new System.InvalidOperationException($"enter an amount between 1 and {Amounts.MaxMoney:N0}");
                return GameActions.AddMoney(amount);
            }, RefreshMoney));
            root.Add(moneyRow);

            root.Add(Ui.Heading("Items"));
            var searchRow = new VisualElement();
            searchRow.style.marginBottom = 12;
            var search = new TextField { value = string.Empty };
            searchRow.Add(search);
            // Placeholder label overlaid on the field.
            var placeholder = new Label("Search items…");
            placeholder.style.color = Theme.Muted;
            placeholder.style.position = Position.Absolute;
            placeholder.style.left = 8;
            placeholder.style.top = 0;
            placeholder.style.bottom = 0;
            placeholder.style.unityTextAlign = TextAnchor.MiddleLeft;
            // Ignoring picking lets clicks on the overlaid text fall through to the text field
            // underneath.
            placeholder.pickingMode = PickingMode.Ignore;
            searchRow.Add(placeholder);
            root.Add(searchRow);

            var results = new ScrollView();
            results.style.flexGrow = 1;
            root.Add(results);

            search.RegisterValueChangedCallback(evt =>
            {
                // The placeholder shows only while the field is empty, and each change filters the
                // cached list with the new query.
                placeholder.style.display = string.IsNullOrEmpty(evt.newValue) ? DisplayStyle.Flex : DisplayStyle.None;
                Render(panel, all, results, search.value);
            });

            refresh = () =>
            {
                RefreshMoney();
                all.Clear();
                all.AddRange(ItemCatalog.All());
                Render(panel, all, results, search.value);
            };
            return root;

            // Local function used by the money buttons and by refresh. A money value without
            // HasValue shows n/a instead of a number.
            void RefreshMoney()
            {
                var m = GameActions.Money();
                money.text = m.HasValue ? $"Team money: ${m.Value:N0}" : "Team money: n/a";
            }
        }

        /// <summary>
        /// Clears and rebuilds every row on each call. When nothing matches, an empty catalog gets
        /// a different message from a query with no hits.
        /// </summary>
        private static void Render(AdminMenuPanel panel, List<ItemEntry> all, ScrollView results, string query)
        {
            results.Clear();
            var matches = ItemSearch.Filter(all, query);
            if (matches.Count == 0)
            {
                results.Add(Ui.Muted(all.Count == 0 ? "No items found in this session." : "No items match."));
                return;
            }
            int shown = 0;
            foreach (var item in matches)
            {
                // The post-increment compares the count before this item. Items 1 to 200 get rows,
                // and the 201st adds the hint and ends the loop.
                if (shown++ >= MaxResults)
                {
                    results.Add(Ui.Muted("… more results; refine the search"));
                    break;
                }
                var row = BuildRow(panel, item);
                Theme.StyleControls(row);
                results.Add(row);
            }
        }

        private static VisualElement BuildRow(AdminMenuPanel panel, ItemEntry item)
        {
            var row = Ui.Row();
            row.style.paddingBottom = 8;
            row.style.borderBottomWidth = 1f;
            row.style.borderBottomColor = Theme.Line;

            var name = new Label(item.Name);
            name.style.color = Theme.Text;
            name.style.unityFontStyleAndWeight = FontStyle.Bold;
            name.style.flexGrow = 1;
            name.style.width = 220;
            row.Add(name);

            var rarity = new Label(item.Rarity);
            rarity.style.color = Theme.Muted;
            rarity.style.width = 100;
            row.Add(rarity);

            foreach (var count in new[] { 1, 5, 10 })
            {
                var c = count;
                // Each button captures its own item and count, and no follow-up callback is given.
                row.Add(Ui.ActionButton(panel, $"Spawn {c}", () => ItemCatalog.Spawn(item, c), null));
            }
            return row;
        }
    }
}
