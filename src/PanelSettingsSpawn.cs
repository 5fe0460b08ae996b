/*
 * Draws several parts of an IMGUI admin panel: search result rows with their tooltips and +1
 * actions, chip lists that fill the search box, the scroll-and-glow mark for a setting reached
 * from search, bookmarks, item sets, the settings page and the spawn page. Most clicks do not
 * change state while drawing; they add an action to `later` instead, so state stays fixed while
 * the rest of the frame's passes are drawn. LoadState restores page, folded sections, log, rule
 * scope and spawn category once, and SaveStateWhenChanged writes them back at most once a second,
 * only when the joined StateText differs. The spawn list is cached by ShownEntries, and
 * CategoryTabs recounts its tabs whenever that rebuild empties categoryLabels.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu
{
    internal static partial class Panel
    {
        /// <summary>
        /// One search result row: an icon, the name as a button that opens the thing's own page, a
        /// detail column, and a +1 button for items and creatures.
        /// </summary>
        private static void ThingRow(FoundThing found)
        {
            var thing = found.Thing;
            GUILayout.BeginHorizontal();

            float size = Skin.Px(28f);
            var iconRect = GUILayoutUtility.GetRect(size, size, GUILayout.Width(size), GUILayout.Height(size));
            // For creatures the icon from CreatureIcons wins; the catalogue icon is used only when
            // that lookup gives null.
            var icon = thing.Kind == SearchCatalog.Kind.Creature
                ? CreatureIcons.Get(thing.Entry.Object) ?? thing.Icon
                : thing.Icon;
            DrawIcon(iconRect, icon);

            // The row stays visible either way, with the why.
            bool readable = PageAllowed(thing.Kind == SearchCatalog.Kind.Effect ? 4 : 3);

            // Effects are on page 4 and items and creatures on page 3, so the name button is
            // greyed out when that page is not allowed; GUI.enabled is set back to true right
            // after so the controls that follow are not disabled too.
            GUI.enabled = readable;
            if (GUILayout.Button(thing.Name, Skin.ListItem))
                later.Add(() => OpenThing(thing));
            GUI.enabled = true;
            // The rect of the name button just drawn; the hover test runs only on Repaint, when
            // layout rects are final.
            var rect = GUILayoutUtility.GetLastRect();
            // The tooltip says what the catalogue knows — name, real key, where
            // it comes from, other names — so a row can be read before it is
            // clicked.
            if (Event.current.type == EventType.Repaint && rect.Contains(Event.current.mousePosition))
                Hover(rect, ThingTip(thing) + (readable ? "\n\n" + L.T("find.open_hint")
                    : "\n\n" + L.T("head.page_needs_world")));

            // The detail column takes the smaller of 220 scaled pixels and 38% of contentWidth;
            // with contentWidth 400 and a scale of 1 that is 152.
            GUILayout.Label(found.Detail, Skin.RowDim, GUILayout.Width(Mathf.Min(Skin.Px(220f), contentWidth * 0.38f)));
            if (thing.Kind == SearchCatalog.Kind.Item)
            {
                // In the menu there is no world, so the page-needs-world text is the reason given;
                // in a world Commands.Blocker("spawn") supplies it, and that text is what Press
                // receives.
                string blocked = InMenu ? L.T("head.page_needs_world") : Commands.Blocker("spawn");
                // The quality given is spawnQuality clamped to 1..MaxQuality of the entry: with
                // spawnQuality 4 and an item whose MaxQuality is 1, one item of quality 1 is
                // given.
                if (Press("+1", Skin.Button, blocked, L.T("find.give_hint"), GUILayout.Width(Skin.Px(40f))))
                    later.Add(() => GiveTo(thing.Entry, 1, Mathf.Clamp(spawnQuality, 1, thing.Entry.MaxQuality), false));
            }
            else if (thing.Kind == SearchCatalog.Kind.Creature)
            {
                string blocked = InMenu ? L.T("head.page_needs_world") : Commands.Blocker("spawn");
                // One creature is spawned at the level set by the spawn page's level slider.
                if (Press("+1", Skin.Button, blocked, L.T("find.spawn_hint"), GUILayout.Width(Skin.Px(40f))))
                    later.Add(() => Spawner.SpawnCreatures(thing.Entry, 1, spawnLevel, false));
            }
            else
                // Effects have no give action; keep the columns lined up with
                // the other kinds of result.
                GUILayout.Space(Skin.Px(40f) + Skin.Button.margin.left);
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Builds the tooltip line by line: name, key with an optional token after it, source mod,
        /// other names joined with commas, the non-zero property values, and the description cut to
        /// MaxDescription characters with an ellipsis.
        /// </summary>
        private static string ThingTip(SearchCatalog.Thing thing)
        {
            var text = new System.Text.StringBuilder();
            text.Append(thing.Name).Append('\n').Append(L.F("find.tip_key", thing.Prefab));
            if (!string.IsNullOrEmpty(thing.Token)) text.Append("   ").Append(thing.Token);
            text.Append('\n').Append(L.F("find.tip_mod", thing.Mod));
            if (!string.IsNullOrEmpty(thing.Other))
                text.Append('\n').Append(L.F("find.tip_other", thing.Other.Replace("\n", ", ")));
            if (thing.Values != null)
            {
                var values = new System.Text.StringBuilder();
                // Values is indexed in step with SearchCatalog.Properties, so index i names the
                // property; NaN and zero are left out, and the comma goes only between values that
                // were kept.
                for (int i = 0; i < thing.Values.Length; i++)
                {
                    float v = thing.Values[i];
                    if (float.IsNaN(v) || v == 0f) continue;
                    if (values.Length > 0) values.Append(", ");
                    values.Append(L.T(SearchCatalog.Properties[i].Key)).Append(' ').Append(SearchCatalog.Number(v));
                }
                // The values line is added only if at least one value survived, so no empty line
                // appears.
                if (values.Length > 0) text.Append('\n').Append(values);
            }
            if (!string.IsNullOrEmpty(thing.Description))
                text.Append("\n\n").Append(thing.Description.Length > MaxDescription
                    ? thing.Description.Substring(0, MaxDescription) + "…" : thing.Description);
            return text.ToString();
        }

        /// <summary>
        /// Clears the search and scroll, then shows the thing where it is managed: items and
        /// creatures on page 3 with the matching list, effects on page 4.
        /// </summary>
        private static void OpenThing(SearchCatalog.Thing thing)
        {
            ClearSearch();
            scroll = Vector2.zero;
            switch (thing.Kind)
            {
                case SearchCatalog.Kind.Item:
                    page = 3;
                    // SwitchSpawn sets spawnPick to null and resets the category, so it has to run
                    // before the pick is made.
                    SwitchSpawn(false);
                    PickForSettings(thing.Entry);  // opens the settings, not just the tab
                    break;
                case SearchCatalog.Kind.Creature:
                    page = 3;
                    SwitchSpawn(true);
                    PickForSettings(thing.Entry);
                    break;
                default:                          // effect
                    page = 4;
                    // Both the effect input box and the filter get the effect's name, so page 4
                    // opens narrowed to it.
                    effectInput = effectFilter = thing.Effect.Name;
                    break;
            }
        }

        /// <summary>
        /// One chip per property; a chip puts "=" plus its lowercased localized name plus "&gt;"
        /// into the search, so a property whose name reads "Armor" gives "=armor&gt;".
        /// </summary>
        private static void PropertyHelp()
        {
            GUILayout.Label(L.T("find.prop_pick"), Skin.Dim);
            ChipList(SearchCatalog.Properties.Length,
                i => L.T(SearchCatalog.Properties[i].Key),
                i => "=" + L.T(SearchCatalog.Properties[i].Key).ToLowerInvariant() + ">");
        }

        private static void ModHelp()
        {
            // Counts catalogue entries per mod; the current-culture, case-ignoring comparer merges
            // mod names that differ only by case and keeps the chips in alphabetical order.
            var mods = new SortedDictionary<string, int>(StringComparer.CurrentCultureIgnoreCase);
            foreach (var thing in SearchCatalog.All)
            {
                // For a mod not yet seen, TryGetValue leaves count at 0, so its first entry stores
                // 1.
                mods.TryGetValue(thing.Mod, out int count);
                mods[thing.Mod] = count + 1;
            }
            var names = new List<string>(mods.Keys);
            GUILayout.Label(L.T("find.mod_pick"), Skin.Dim);
            // Each chip shows the mod with its count and puts "@" plus the mod name into the
            // search.
            ChipList(names.Count, i => names[i] + " (" + mods[names[i]] + ")", i => "@" + names[i]);
        }

        /// <summary>
        /// Wraps chip buttons into rows by hand, adding up measured widths; the label function
        /// gives what a chip shows and the text function what it puts into the search box.
        /// </summary>
        private static void ChipList(int count, Func<int, string> label, Func<int, string> text)
        {
            float used = 0f;
            float limit = contentWidth - Skin.Px(10f);
            GUILayout.BeginHorizontal();
            for (int i = 0; i < count; i++)
            {
                string chip = label(i);
                float width = Skin.Tab.CalcSize(new GUIContent(chip)).x + Skin.Px(12f);
                // A new row starts only when the row already holds a chip, so a chip wider than
                // the limit still sits alone on its own row. With a limit of 300, chips 120 wide
                // and a margin of 4, used is 248 after two chips and the third wraps.
                if (used > 0f && used + width > limit)
                {
                    GUILayout.FlexibleSpace();
                    GUILayout.EndHorizontal();
                    GUILayout.BeginHorizontal();
                    used = 0f;
                }
                used += width + Skin.Tab.margin.left;
                // The search text is taken now into a local, so the deferred action holds the
                // string rather than the loop variable i, which every iteration of a for loop
                // shares.
                var put = text(i);
                // A click sets both searchText and searchShown and clears keyboardControl, so no
                // field keeps keyboard focus.
                if (GUILayout.Button(chip, Skin.Tab, GUILayout.Width(width)))
                    later.Add(() => { searchText = searchShown = put; GUIUtility.keyboardControl = 0; });
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Opens the hit's page and arms the highlight for six repaints; Mark takes it when a label
        /// equal to the hit's text is drawn, and HighlightTick drops it if none is.
        /// </summary>
        private static void GoTo(SearchHit hit)
        {
            ClearSearch();
            page = hit.PageIndex;
            scroll = Vector2.zero;
            highlight = hit.Text; // the page opens the section holding it with it marked
            highlightFrames = 6;
        }

        // The section holding the setting the search opened a page to must
        // open whenever the page is drawn.
        private static bool ForcedOpen => highlight != null;

        // Marks whatever was opened to when it comes into view.
        private static void Mark(Rect rect, string label)
        {
            // Only Repaint counts, since rects are final there; a null label can never match or
            // glow.
            if (Event.current.type != EventType.Repaint || label == null) return;
            if (highlight != null && label == highlight)
            {
                // Scroll it into view, open its section and start a short glow
                // around it.
                scroll.y = Mathf.Max(0f, rect.y - Skin.Px(60f));
                // Unfolds the section being drawn, so the marked setting is not hidden inside a
                // folded one; the scroll above leaves 60 scaled pixels of room above it.
                if (currentSection != null) folded.Remove(currentSection);
                glowText = highlight;
                glowUntil = Time.unscaledTime + 2.5f;
                // Clearing highlight makes the scroll and unfold happen once; glowText then keeps
                // the outline for 2.5 seconds of unscaled time.
                highlight = null;
            }
            if (glowText == label && Time.unscaledTime < glowUntil)
            {
                var color = GUI.color;
                // PingPong of twice the time runs 0 to 1 to 0 once a second, so the alpha swings
                // between 0.5 and 1.
                GUI.color = new Color(1f, 1f, 1f, 0.5f + 0.5f * Mathf.PingPong(Time.unscaledTime * 2f, 1f));
                // Four 2-pixel strips along the edges make an outline without covering the
                // control.
                GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 2f), Skin.Mark);
                GUI.DrawTexture(new Rect(rect.x, rect.yMax - 2f, rect.width, 2f), Skin.Mark);
                GUI.DrawTexture(new Rect(rect.x, rect.y, 2f, rect.height), Skin.Mark);
                GUI.DrawTexture(new Rect(rect.xMax - 2f, rect.y, 2f, rect.height), Skin.Mark);
                // The saved color is put back so the controls drawn after this are not tinted.
                GUI.color = color;
            }
        }

        // Layout events run more than once a frame, so only paint events
        // count — otherwise the marking would last a fraction of a frame.
        private static void HighlightTick()
        {
            // highlightFrames starts at 6 in GoTo, so the highlight, and ForcedOpen with it, ends
            // on the sixth repaint if Mark has not taken it first.
            if (highlight == null || Event.current.type != EventType.Repaint) return;
            if (--highlightFrames <= 0) highlight = null;
        }

        // Where I am now, saved under a name, and a way back.
        private static void BookmarksSection(Vector3 pos)
        {
            // A name field and a remember button, then one row per bookmark with distance,
            // teleport and delete.
            GUILayout.BeginHorizontal();
            bookmarkName = GUILayout.TextField(bookmarkName, 40, Skin.Field);
            if (Press(L.T("sets.remember"), Skin.Button, null, L.T("sets.remember_hint"),
                GUILayout.Width(Skin.Px(160f))))
                later.Add(() =>
                {
                    // The action reads bookmarkName when it runs; an empty name falls back to a
                    // label built from Int of the position's x and z. The field and keyboard focus
                    // are cleared afterwards for the next entry.
                    Bookmarks.Add(bookmarkName.Length > 0 ? bookmarkName : "X " + Int(pos.x) + " Z " + Int(pos.z), pos);
                    bookmarkName = "";
                    GUIUtility.keyboardControl = 0;
                });
            GUILayout.EndHorizontal();

            // With no bookmarks there is only the empty-list note and no rows.
            var marks = Bookmarks.Here();
            if (marks.Count == 0)
            {
                GUILayout.Label(L.T("sets.no_bookmarks"), Skin.Dim);
                return;
            }
            // The goto blocker is asked once for all the rows; delete has no blocker.
            string blocked = Commands.Blocker("goto");
            foreach (var bookmark in marks)
            {
                var current = bookmark;
                GUILayout.BeginHorizontal();
                GUILayout.Label(bookmark.Name, Skin.RowLabel);
                GUILayout.Label(LocationFinder.Distance(Utils.DistanceXZ(pos, bookmark.Place)),
                    Skin.RowDim, GUILayout.Width(Skin.Px(70f)));
                // The teleport lands half a unit above the saved place and keeps the player's
                // rotation as it is when the action runs.
                if (Press(L.T("common.teleport"), Skin.Button, blocked, L.F("sets.teleport_hint", Int(bookmark.Place.x), Int(bookmark.Place.z)),
                    GUILayout.Width(Skin.Px(100f))))
                    later.Add(() => Teleports.Self(current.Place + Vector3.up * 0.5f, Player.m_localPlayer.transform.rotation));
                if (Press("×", Skin.Button, null, L.T("sets.delete_bookmark"), GUILayout.Width(Skin.Px(32f))))
                    later.Add(() => Bookmarks.Remove(current));
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Item set buttons, three to a row, each running an itemset command with an optional keep
        /// flag.
        /// </summary>
        private static void ItemSetsSection()
        {
            // The names are fetched lazily from ItemSets.instance, and fetched again on each draw
            // while the list is still null or empty.
            if (itemSetNames == null || itemSetNames.Count == 0)
                if (ItemSets.instance) itemSetNames = ItemSets.instance.GetSetNames();
            if (itemSetNames == null || itemSetNames.Count == 0)
            {
                GUILayout.Label(L.T("sets.no_sets"), Skin.Dim);
                return;
            }
            GUILayout.Label(L.T("sets.note"), Skin.Dim);
            if (CheckRow(L.T("sets.keep"), itemSetKeep, "keep", L.T("sets.keep_hint"), true))
                later.Add(() => itemSetKeep = !itemSetKeep);
            string blocked = Commands.Blocker("itemset");
            // Three buttons share the width after four margins; contentWidth 400 with a margin of
            // 4 gives floor(384 / 3) = 128 each.
            float each = Mathf.Floor((contentWidth - Skin.Button.margin.left * 4) / 3f);
            for (int i = 0; i < itemSetNames.Count; i += 3)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 3, itemSetNames.Count); j++)
                {
                    string set = itemSetNames[j];
                    // Unlike most buttons here, the itemset command is run right away rather than
                    // through later.
                    if (Press(set, Skin.Button, blocked, "itemset " + set + (itemSetKeep ? " keep" : "") + L.T("sets.give_hint"),
                        GUILayout.Width(each)))
                        Commands.Run("itemset " + set + (itemSetKeep ? " keep" : ""));
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// A mod tab is saved as "mod:" plus its id; any other page as its invariant-culture
        /// number, so page 3 is "3".
        /// </summary>
        private static string PageId()
        {
            return page == ModTabPage && modTabId != null ? "mod:" + modTabId : page.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A fingerprint of everything that is saved; SaveStateWhenChanged only compares it,
        /// nothing parses it.
        /// </summary>
        private static string StateText()
        {
            return PageId() + "|" + string.Join(";", folded) + "|"
                + logOpen + "|" + (ruleScope == RuleScope.Game) + "|" + spawnCategory;
        }

        // Read once; later calls do nothing.
        private static void LoadState()
        {
            if (stateLoaded) return;
            stateLoaded = true;
            // A "mod:" value restores the mod tab page and takes the id from the fourth character
            // on; a value that is neither that nor a number leaves page as it was.
            var saved = Plugin.StatePage.Value ?? "";
            if (saved.StartsWith("mod:"))
            {
                page = ModTabPage;
                modTabId = saved.Substring(4);
            }
            else if (int.TryParse(saved, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int savedPage))
                page = savedPage == 2 ? 1 : savedPage; // the settings page used to be second; it's last now
            string folds = Plugin.StateFolded.Value;
            // An empty saved value keeps the folded set as it is; SaveStateWhenChanged writes ";"
            // for an empty set, which splits into no names and so restores an empty set.
            if (!string.IsNullOrEmpty(folds))
            {
                folded.Clear();
                foreach (var name in folds.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)) folded.Add(name);
            }
            logOpen = Plugin.StateLogOpen.Value;
            ruleScope = Plugin.StateRulesForGame.Value ? RuleScope.Game : RuleScope.World;
            // Only an item category with a tab comes back; the creature list and the dev entries
            // are not shown at start.
            string category = Plugin.StateSpawnCategory.Value;
            // "cat.dev" or a category missing from Spawner.ItemCategories falls back to
            // AllCategories.
            spawnCategory = category != "cat.dev" && Array.IndexOf(Spawner.ItemCategories, category) >= 0
                ? category : AllCategories;
            // Recording the loaded state means the first check in SaveStateWhenChanged finds
            // nothing to write.
            savedState = StateText();
        }

        private static void SaveStateWhenChanged()
        {
            // Nothing is saved before LoadState has run, and the check runs at most once a second
            // of unscaled time.
            if (!stateLoaded || Time.unscaledTime < stateCheckAt) return;
            stateCheckAt = Time.unscaledTime + 1f;
            string now = StateText();
            if (now == savedState) return;
            savedState = now;
            Plugin.StatePage.Value = PageId();
            Plugin.StateFolded.Value = folded.Count == 0 ? ";" : string.Join(";", folded);
            Plugin.StateLogOpen.Value = logOpen;
            // Rule scope is written only while in a world; outside one the stored value is left
            // alone.
            if (InWorld) Plugin.StateRulesForGame.Value = ruleScope == RuleScope.Game;
            Plugin.StateSpawnCategory.Value = spawnCategory;
        }

        /// <summary>
        /// The settings page: language, panel placement and size, and fold controls, each in its
        /// own collapsible section.
        /// </summary>
        private static void SettingsPage()
        {
            GUILayout.Label(L.T("settings.title"), Skin.Section);

            if (Section(L.T("settings.language"), "settings:language"))
            {
                GUILayout.BeginHorizontal();
                foreach (var mode in new[] { LanguageMode.Auto, LanguageMode.English, LanguageMode.Russian })
                {
                    var chosen = mode;
                    // The English and Russian choices show fixed names; only the auto choice is
                    // localized.
                    string name = mode == LanguageMode.Auto ? L.T("settings.language_auto") : mode == LanguageMode.English ? "English" : RussianName;
                    if (GUILayout.Button(name, Plugin.Language.Value == mode ? Skin.ButtonOn : Skin.Button))
                        later.Add(() => Plugin.Language.Value = chosen);
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(L.T("settings.language_note"), Skin.Dim);
            }

            if (Section(L.T("settings.panel"), "settings:panel"))
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("settings.side"), Skin.RowLabel, GUILayout.Width(Skin.Px(150f)));
                if (GUILayout.Button(L.T("settings.left"), Plugin.Side.Value == PanelSide.Left ? Skin.ButtonOn : Skin.Button))
                    later.Add(() => Plugin.Side.Value = PanelSide.Left);
                if (GUILayout.Button(L.T("settings.right"), Plugin.Side.Value == PanelSide.Right ? Skin.ButtonOn : Skin.Button))
                    later.Add(() => Plugin.Side.Value = PanelSide.Right);
                GUILayout.EndHorizontal();

                // Scale runs from 0.6 to 2 and is snapped to steps of 0.05: a slider value of 1.23
                // becomes round(24.6) / 20 = 1.25, shown as "125%".
                SettingSlider("settings:scale", L.T("settings.scale"), Plugin.Scale.Value, 0.6f, 2f,
                    v => (v * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%",
                    v => Plugin.Scale.Value = Mathf.Round(v * 20f) / 20f);
                // Width runs from 360 to 1600 and is stored rounded to a whole number.
                SettingSlider("settings:width", L.T("settings.width"), Plugin.Width.Value, 360f, 1600f,
                    v => Int(v), v => Plugin.Width.Value = Mathf.Round(v));
                SettingSlider("settings:arrow", L.T("settings.arrow"), Plugin.TabPosition.Value, 0f, 1f,
                    v => (v * 100f).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%",
                    v => Plugin.TabPosition.Value = v);

                GUILayout.Label(L.F("settings.hotkey", Plugin.Hotkey.Value), Skin.Dim);
            }

            if (Section(L.T("settings.sections"), "settings:sections"))
            {
                GUILayout.BeginHorizontal();
                if (Press(L.T("settings.unfold_all"), Skin.Button, null, L.T("settings.unfold_all_hint")))
                    later.Add(() => { folded.Clear(); foldAll = false; });
                if (Press(L.T("settings.fold_tabs"), Skin.Button, null, L.T("settings.fold_tabs_hint")))
                    later.Add(FoldAllPages);
                GUILayout.EndHorizontal();
                // Forget restores DefaultFolded and resets the log and the spawn category; page,
                // language and sizes stay as they are.
                if (Press(L.T("settings.forget"), Skin.Button, null, L.T("settings.forget_hint")))
                    later.Add(() =>
                    {
                        folded.Clear();
                        foreach (var name in DefaultFolded) folded.Add(name);
                        foldAll = false;
                        logOpen = false;
                        spawnCategory = AllCategories;
                    });
            }
        }

        // A slider row that applies the same way the hand-tuned ones do.
        private static void SettingSlider(string id, string label, float value, float min, float max,
            Func<float, string> shown, Action<float> set)
        {
            // The value shown beside the slider is the one LiveSlider returns, so the text follows
            // the handle while it is dragged.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Skin.RowLabel, GUILayout.Width(Skin.Px(150f)));
            var current = LiveSlider(id, value, min, max, set);
            GUILayout.Label(shown(current), Skin.Value, GUILayout.Width(Skin.Px(64f)));
            GUILayout.EndHorizontal();
        }

        private static void FoldAllPages()
        {
            foldAll = true;     // the open sections close on the next draw, cached ones too
            // foldedByAll is emptied along with raising foldAll.
            foldedByAll.Clear();
        }

        private static void SpawnPage()
        {
            // spawnHover is reset at the start of each repaint.
            if (Event.current.type == EventType.Repaint) spawnHover = null;
            // In the menu the blocker is skipped, so the item list can be browsed; in a world a
            // blocker text replaces the whole page.
            string blocked = InMenu ? null : Commands.Blocker("spawn");
            if (blocked != null)
            {
                GUILayout.Label(blocked, Skin.Warn);
                return;
            }

            // Items and creatures are the same list with the same search box;
            // only what the list is, and what is spawned, differ.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(L.T("spawn.items"), spawnCreatures ? Skin.Button : Skin.ButtonOn))
                later.Add(() => SwitchSpawn(false));
            // The creatures button is hidden in the menu.
            if (!InMenu && GUILayout.Button(L.T("cat.creatures"), spawnCreatures ? Skin.ButtonOn : Skin.Button))
                later.Add(() => SwitchSpawn(true));
            GUILayout.EndHorizontal();

            if (WhomRow("spawn.target_self") && spawnCreatures)
                GUILayout.Label(L.T("spawn.creatures_near_you"), Skin.Dim);

            // With no entry picked, creatures get the quick level, tamed and freeze rows and items
            // get a quality slider limited to 1..4.
            if (spawnPick == null && spawnCreatures)
                CreatureQuickSettings();
            else if (spawnPick == null)
            {
                // Item spawns should not have a quality of "0"!
                spawnQuality = Mathf.RoundToInt(SliderRow(L.T("spawn.quality"), spawnQuality, 1f, 4f, spawnQuality.ToString()));
                Hover(GUILayoutUtility.GetLastRect(), L.T("spawn.quality_hint"));
            }

            // Turning the dev entries off while their tab is selected moves back to all
            // categories, since that tab would no longer be listed.
            if (!spawnCreatures && CheckRow(L.T("spawn.dev"), showDev, L.T("spawn.dev_tag"), L.T("spawn.dev_hint"), true))
                later.Add(() => { showDev = !showDev; if (!showDev && spawnCategory == "cat.dev") spawnCategory = AllCategories; });

            var all = spawnCreatures ? Spawner.Monsters : Spawner.Items;
            string[] categories = spawnCreatures ? Spawner.CreatureCategories : Spawner.ItemCategories;
            CategoryTabs(all, categories);

            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("tab.search"), Skin.RowLabel, GUILayout.Width(Skin.Px(60f)));
            var typed = GUILayout.TextField(spawnInput, 40, Skin.Field);
            GUILayout.EndHorizontal();
            Hover(GUILayoutUtility.GetLastRect(), L.T("spawn.search_hint"));
            // The text field shows each keystroke at once, while the trimmed filter that drives
            // the list is set through later.
            if (typed != spawnInput)
            {
                spawnInput = typed;
                later.Add(() => { spawnFilter = spawnInput.Trim(); });
            }
            GUILayout.Label(spawnCreatures ? L.T("spawn.keys_creatures") : L.T("spawn.keys_items"), Skin.Dim);

            var shown = ShownEntries(all);
            // An empty source list reads as loading and an empty result as nothing found; the grid
            // is drawn in either case.
            if (all.Count == 0)
                GUILayout.Label(L.T("common.loading"), Skin.Dim);
            else if (shown.Count == 0)
                GUILayout.Label(L.T("spawn.nothing"), Skin.Dim);
            SpawnGrid(shown);
        }

        // The list for the page now, rebuilt only when what could change it did.
        private static List<Spawner.Entry> ShownEntries(List<Spawner.Entry> all)
        {
            // The list is rebuilt only when the spawner data, the language, the list kind, dev
            // visibility, category or filter has changed since the last build; otherwise the
            // cached list is returned.
            if (shownVersion == Spawner.Version && shownLanguage == L.Generation
                && shownCreatures == spawnCreatures && shownDev == showDev
                && shownCategory == spawnCategory && shownFilter == spawnFilter)
                return spawnShown;
            shownVersion = Spawner.Version;
            shownLanguage = L.Generation;
            shownCreatures = spawnCreatures;
            shownDev = showDev;
            shownCategory = spawnCategory;
            shownFilter = spawnFilter;
            spawnShown.Clear();
            foreach (var entry in all)
            {
                if (!Listed(entry)) continue;
                // The category narrows the list only while the search is empty; a search covers
                // every category.
                if (spawnFilter.Length == 0 && spawnCategory != AllCategories && !entry.In(spawnCategory)) continue;
                // Search covers the displayed name and the prefab.
                if (Found(entry.Name, entry.Prefab, spawnFilter)) spawnShown.Add(entry);
            }

            // The category counts ride along with the cached list; what was
            // built a few frames ago must not survive a switch.
            categoryLabels.Clear();
            return spawnShown;
        }

        // The dev. entries stay out of the catalogue unless they are shown and
        // that category was asked for, or something was searched for.
        private static bool Listed(Spawner.Entry entry)
        {
            // Entries outside the dev category are always listed.
            if (entry.Category != "cat.dev") return true;
            // Dev entries need showDev, and then either the dev tab or a non-empty search.
            return showDev && (spawnCategory == "cat.dev" || spawnFilter.Length > 0);
        }

        /// <summary>
        /// Switches between the item and creature lists.
        /// </summary>
        private static void SwitchSpawn(bool creatures)
        {
            spawnCreatures = creatures;
            spawnPick = null;            // the pick belongs to the other list
            spawnCategory = AllCategories;
        }

        private static void CategoryTabs(List<Spawner.Entry> all, string[] categories)
        {
            // Calling ShownEntries first means a rebuild has already emptied categoryLabels, so
            // the counts below are redone in the same frame.
            ShownEntries(all); // makes sure the counts below are current
            var labels = categoryLabels;
            var names = categoryNames;
            // The labels are rebuilt only when empty, which happens after a list rebuild.
            if (labels.Count == 0)
            {
                names.Clear();
                int shown = 0;
                // The all-categories count leaves dev entries out even when they are shown.
                foreach (var entry in all) if (Listed(entry) && entry.Category != "cat.dev") shown++;
                labels.Add(L.T(AllCategories) + " (" + shown + ")");
                names.Add(AllCategories);
                foreach (string category in categories)
                {
                    int count = 0;
                    // Counts come from the whole list, not the filtered one, and an entry counts
                    // in every category it is in; empty categories get no tab.
                    foreach (var entry in all) if (entry.In(category)) count++;
                    if (count == 0) continue;
                    if (category == "cat.dev" && !showDev) continue;
                    labels.Add(L.T(category) + " (" + count + ")");
                    names.Add(category);
                }
            }
            // At least three tabs per row; contentWidth 500 at a scale of 1 gives floor(500 / 112)
            // = 4.
            int perRow = Mathf.Max(3, Mathf.FloorToInt(contentWidth / Skin.Px(112f)));
            // Exact width, rounded down, so a row never runs past the panel.
            float tab = Mathf.Floor((contentWidth - Skin.Tab.margin.left * (perRow + 1)) / perRow);
            for (int i = 0; i < labels.Count; i += perRow)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + perRow, labels.Count); j++)
                {
                    string name = names[j];
                    // A tab shows as selected only while no search is typed, since a search
                    // ignores the category.
                    if (GUILayout.Button(labels[j], name == spawnCategory && spawnFilter.Length == 0 ? Skin.TabOn : Skin.Tab, GUILayout.Width(tab)))
                        later.Add(() => spawnCategory = name);
                }
                GUILayout.EndHorizontal();
            }
        }

        private static void CreatureQuickSettings()
        {
            // Levels run 1..10 and level n shows n - 1 stars, so 3 reads "2 ★" and 1 reads the
            // no-stars text.
            spawnLevel = Mathf.RoundToInt(SliderRow(L.T("spawn.level"), spawnLevel, 1, 10, spawnLevel == 1 ? L.T("spawn.no_stars") : (spawnLevel - 1) + " ★"));
            if (CheckRow(L.T("spawn.tamed"), spawnTamed, null, L.T("spawn.tamed_hint"), true))
                later.Add(() => spawnTamed = !spawnTamed);
            FreezeRow();
        }

        private static void FreezeRow()
        {
            // The god blocker text replaces the hint, and the row is passed blocked == null as its
            // last argument.
            string blocked = Commands.Blocker("god");
            if (CheckRow(L.T("spawn.freeze"), WorldSettings.CreaturesFrozen, L.T("spawn.freeze_tag"),
                blocked ?? L.T("spawn.freeze_hint"), blocked == null))
            {
                // The new state is taken from the value at draw time, and the action sets that
                // value rather than flipping whatever is current when it runs.
                bool frozen = !WorldSettings.CreaturesFrozen;
                later.Add(() => WorldSettings.SetCreaturesFrozen(frozen));
            }
        }
    }
}
