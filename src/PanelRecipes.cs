/*
 * Draws parts of an IMGUI admin panel: rows for players who are known to the world but not online,
 * the world-wide inventory row setting, and a modal recipe editor. Nearly every button queues its
 * action into `later` instead of acting at once, so state changes between GUI passes and never
 * during the current layout and repaint pair. In the recipe editor, RecipeButton caches the
 * recipes for an item and queues OpenRecipe. OpenRecipe resets the shared recipe* fields and puts
 * a copy of the current rule in recipeEdit. DrawWindows keeps the modal up while recipeOpen is
 * set, RecipeMain edits the copy and saves it for the chosen scope, and CloseRecipe clears the
 * state and destroys any unsaved draft.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu
{
    internal static partial class Panel
    {
        /// <summary>
        /// Lists everyone in the world's player history whose plain id is not empty, is not the
        /// local user and is not in `online`, so `online` must hold plain ids. Each listed player
        /// gets a rights checkbox and, unless the id is the host's, ban or unban buttons.
        /// </summary>
        private static void AwayPlayers(ZNet net, HashSet<string> online)
        {
            World world = ZNet.World;
            // With no world or no history the section header is not drawn at all.
            if (world?.m_playerHistory == null)
            {
                return;
            }

            // Away = seen on this world before, not joined online right now.
            var away = new List<ZNet.CrossNetworkUserInfo>();
            // The local id is compared in its plain form, the same form used for the history
            // entries, so the admin never lists themselves.
            string me = AdminRights.Plain(UserInfo.GetLocalUser().UserId.ToString());
            foreach (ZNet.CrossNetworkUserInfo seen in world.m_playerHistory)
            {
                string id = AdminRights.Plain(seen.m_id.ToString());
                if (id.Length > 0 && id != me && !online.Contains(id))
                {
                    away.Add(seen);
                }
            }
            // The section title carries the count. When there are no away players nothing is
            // drawn, and when Section returns false the rows are skipped.
            if (away.Count == 0 || !Section(L.F("players.away", away.Count), "away"))
            {
                return;
            }

            // The same flag picks the checkbox hint and goes to CheckRow, so a user who can't edit
            // rights sees why.
            bool host = AdminRights.CanEdit;
            // The ban list is read only on the server; elsewhere `bans` stays null and the ban
            // state is unknown.
            SyncedList bans = net.IsServer() ? BannedList.Invoke(net) : null;

            foreach (ZNet.CrossNetworkUserInfo player in away)
            {
                string id = player.m_id.ToString();
                string name = string.IsNullOrEmpty(player.m_displayName) ? id : player.m_displayName;
                bool admin = AdminRights.Has(id);
                if (CheckRow(name + L.T("players.offline"), admin, id,
                        host ? L.T("players.offline_rights") : L.T("players.rights_by_host"), host))
                {
                    // `admin` is captured from this pass, so the queued call sets the opposite of
                    // what the row showed.
                    later.Add(() => AdminRights.Set(id, !admin));
                }

                if (!AdminRights.IsHost(id))
                {
                    // Both the raw and the plain id are looked up, because the ban list may hold
                    // either form.
                    bool banned = bans != null && (bans.Contains(id) || bans.Contains(AdminRights.Plain(id)));
                    GUILayout.BeginHorizontal();
                    GUILayout.Space(Skin.Px(30));
                    // With bans unknown (null), both Unban and Ban show. With a known list, a
                    // banned player gets only the unban button with the "banned" label, and anyone
                    // else gets only Ban.
                    if (bans == null || banned)
                    {
                        if (Press(banned ? L.T("players.banned_unban") : L.T("server.unban"),
                            Skin.Button, Commands.Blocker("unban"), L.T("players.unban_hint"),
                            GUILayout.Width(Skin.Px(200))))
                        {
                            Commands.Run("unban " + id);
                        }
                    }
                    // The confirmation key includes the id, so a pending "are you sure" belongs to
                    // one player's row.
                    if (!banned && ConfirmButton("ban " + id, L.T("server.ban"), L.T("common.sure"),
                        "ban", L.T("server.ban_hint"), GUILayout.Width(Skin.Px(90))))
                    {
                        Commands.Run("ban " + id);
                    }
                    GUILayout.EndHorizontal();
                }
            }
        }

        // --- World row settings ---

        private static void WorldSettingsSection()
        {
            if (!Section(L.T("players.settings"), null))
            {
                return;
            }

            int rows = WorldSettings.InventoryRows;
            // -2 means the slider hasn't been seeded yet. It takes the world's value once, and
            // from then on it keeps the admin's choice across passes.
            if (rowsWanted == -2)
            {
                rowsWanted = rows;
            }

            GUILayout.Label(L.T("players.settings_note"), Skin.Dim);
            // A value of 0 or less means the world sets no size and players keep their own
            // inventory.
            GUILayout.Label(rows > 0 ? L.F("players.rows_now", rows) : L.T("players.rows_own"), Skin.Value);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("players.rows"), Skin.RowLabel, GUILayout.Width(Skin.Px(120)));
            // A slider value of 0 or less (for example -1 after "as before") shows as 4. Because
            // the rounded result is written back, rowsWanted becomes 4 on the next pass and is
            // never -2 again.
            rowsWanted = Mathf.RoundToInt(GUILayout.HorizontalSlider(rowsWanted > 0 ? rowsWanted : 4, 1f, 9f,
                Skin.SliderTrack, Skin.SliderThumb));
            GUILayout.Label(rowsWanted + " × 8", Skin.Value, GUILayout.Width(Skin.Px(64)));
            GUILayout.EndHorizontal();

            string blocker = Commands.Blocker("god");
            GUILayout.BeginHorizontal();
            // The value is copied so the queued action applies what was on screen in this pass.
            int chosenRows = rowsWanted;
            if (Press(L.T("players.apply_all"), Skin.Button, blocker, L.T("players.apply_all_hint")))
            {
                later.Add(() => WorldSettings.SetInventoryRows(chosenRows));
            }
            // "As before" is blocked with its own reason when the world has no size set; otherwise
            // the same blocker as Apply governs it.
            if (Press(L.T("players.as_before"), Skin.Button, rows > 0 ? blocker : L.T("players.no_world_size"),
                L.T("players.as_before_hint")))
            {
                later.Add(() =>
                {
                    // -1 clears the world setting. Setting rowsWanted to -1 instead of -2 stops
                    // the slider from reseeding, so it drops back to 4.
                    WorldSettings.SetInventoryRows(-1);
                    rowsWanted = -1;
                });
            }
            GUILayout.EndHorizontal();
        }

        // --- Recipes: each item's crafting, set for this game or for the whole game ---

        private static void CloseWindows()
        {
            if (recipeOpen != null)
            {
                CloseRecipe();
            }
            dropFor = null;
            GUIUtility.keyboardControl = 0;
        }

        internal static bool WindowOpen => recipeOpen != null || dropFor != null;

        // One floating window at a time - a recipe being edited comes before the drop window.
        private static void DrawWindows()
        {
            if (recipeOpen != null)
            {
                DrawRecipeWindow();
                return;
            }
            if (dropFor != null)
            {
                DrawDropWindow();
            }
        }

        /// <summary>
        /// Draws either "create recipe" or "edit recipe" for one item. The item's recipes are
        /// cached in itemRecipes and rebuilt when the item, the ObjectDB instance or its recipe
        /// count changes.
        /// </summary>
        private static void RecipeButton(Spawner.Entry item)
        {
            ObjectDB db = ObjectDB.instance;
            if (!db)
            {
                return;
            }
            // Recipes come in from outside, so the page updates itself once the world is ready.
            if (recipesFor != item.Prefab || recipesDb != db || recipesCount != db.m_recipes.Count)
            {
                recipesFor = item.Prefab; recipesDb = db; recipesCount = db.m_recipes.Count;
                itemRecipes.Clear();
                itemRecipes.AddRange(RecipeRules.For(item.Prefab));
            }
            if (itemRecipes.Count == 0)
            {
                // Offering "create" needs an ItemDrop on the item's object and a name
                // RecipeRuleText accepts. Without an icon the button shows but is blocked, because
                // the third argument to Press is a block reason and null leaves the button usable.
                ItemDrop preview = item.Object ? item.Object.GetComponent<ItemDrop>() : null;
                if (!preview || !RecipeRuleText.ValidName(item.Prefab))
                {
                    return;
                }
                if (Press(L.T("recipe.create"), Skin.Button, item.Icon ? null : L.T("recipe.create_no_icon"),
                    L.T("recipe.create_hint")))
                {
                    Spawner.Entry picked = item;
                    // The draft is opened with an empty choice list, which is how OpenRecipe knows
                    // to treat it as a draft owned by the editor.
                    later.Add(() => OpenRecipe(picked, new List<Recipe>(), RecipeRules.Draft(preview)));
                }
                return;
            }
            // The edit button is highlighted when any of the item's recipes has a rule.
            bool changed = itemRecipes.Exists(RecipeRules.HasRule);
            if (Press(L.T(changed ? "recipe.edit_changed" : "recipe.edit"),
                changed ? Skin.ButtonOn : Skin.Button, null, L.T("recipe.edit_hint")))
            {
                Spawner.Entry picked = item;
                // The list is copied because itemRecipes is a shared cache that may be rebuilt
                // before the queued action runs. The first recipe is the one opened.
                var selected = new List<Recipe>(itemRecipes);
                later.Add(() => OpenRecipe(picked, selected, selected[0]));
            }
        }

        /// <summary>
        /// Resets all editor state for `recipe`. An empty `recipes` list marks `recipe` as a draft,
        /// which is destroyed on close or when another recipe replaces it. The previous draft is
        /// destroyed unless it is the same object being reopened.
        /// </summary>
        private static void OpenRecipe(Spawner.Entry item, List<Recipe> recipes, Recipe recipe)
        {
            if (recipeDraft && recipeDraft != recipe)
            {
                UnityEngine.Object.Destroy(recipeDraft);
            }
            recipeDraft = recipes.Count == 0 ? recipe : null;
            recipeItem = item;
            recipeChoices.Clear();
            recipeChoices.AddRange(recipes);
            recipeOpen = recipe;
            // The editor works on a copy, so nothing in RecipeRules changes until Save.
            recipeEdit = Copy(RecipeRules.Current(recipe));
            recipeSlot = -1;
            recipePickStation = recipePickUpgrade = recipePickItem = false;
            recipeScroll = Vector2.zero;
            recipeEntries = new Dictionary<string, Spawner.Entry>(StringComparer.Ordinal);
            foreach (Spawner.Entry entry in Spawner.Items)
            {
                // Items are looked up by lower-case prefab name; when two entries share a name,
                // the later one wins.
                recipeEntries[entry.Prefab.ToLowerInvariant()] = entry;
            }
            recipeStations.Clear();
            foreach (KeyValuePair<string, CraftingStation> station in RecipeRules.Stations(ObjectDB.instance))
            {
                recipeStations.Add(station);
            }
            // Stations are sorted by display name in the current culture for the picker.
            recipeStations.Sort((a, b) => string.Compare(StationName(a.Value), StationName(b.Value),
                StringComparison.CurrentCulture));
            var upgrades = new List<string>();
            foreach (CraftingStation station in RecipeRules.UpgradeStations(ObjectDB.instance))
            {
                upgrades.Add(StationName(station));
            }
            // A null value here hides the upgrade section unless some resource is already marked
            // as upgrade.
            recipeUpgradeStations = upgrades.Count > 0 ? string.Join(", ", upgrades.ToArray()) : null;
            GUIUtility.keyboardControl = 0;
        }

        private static void CloseRecipe()
        {
            recipeOpen = null;
            recipeEdit = null;
            recipeItem = null;
            if (recipeDraft)
            {
                UnityEngine.Object.Destroy(recipeDraft);
            }
            recipeDraft = null;
            GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Draws the editor as a centred modal window of at most 660×860 scaled pixels, keeping a
        /// 20 px margin on each side of small screens. windowRect is stored because ResourceSlots
        /// sizes its grid from it.
        /// </summary>
        private static void DrawRecipeWindow()
        {
            if (recipeOpen == null)
            {
                return;
            }
            // The reference is non-null but the Unity object is destroyed (Unity's null check on
            // the object), which differs from the reference check above.
            if (!recipeOpen)
            {
                later.Add(CloseRecipe); // the recipe got destroyed - close on the next OnGUI
                return;
            }
            float w = Mathf.Min(Skin.Px(660), Screen.width - 40f);
            float h = Mathf.Min(Skin.Px(860), Screen.height - 40f);
            windowRect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.ModalWindow(RecipeWindowId, windowRect, RecipeWindow, GUIContent.none, Skin.Window);
        }

        /// <summary>
        /// inWindow is true only while the window's contents run; the finally block resets it even
        /// after an error. ExitGUIException is let through because Unity uses it to end the current
        /// GUI pass.
        /// </summary>
        private static void RecipeWindow(int id)
        {
            inWindow = true;
            try
            {
                RecipeWindowContents();
            }
            catch (Exception e) when (e is not ExitGUIException)
            {
                // Anything in here runs inside GUI.ModalWindow - once it stops returning the
                // guard around it never gets control again, so say what happened.
                Guard.Report("recipe window", e);
            }
            finally
            {
                inWindow = false;
            }
        }

        private static void RecipeWindowContents()
        {
            Recipe recipe = recipeOpen;
            if (!recipe || recipeEdit == null)
            {
                return;
            }
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("recipe.title"), Skin.Title);
            GUILayout.FlexibleSpace();
            if (Press("×", Skin.Button, null, L.T("recipe.close"), GUILayout.Width(Skin.Px(32))))
            {
                later.Add(CloseRecipe);
            }
            GUILayout.EndHorizontal();
            RecipeHeader(recipe);
            // The item picker comes before the station picker, and either one replaces the main
            // editor while it is open.
            if (recipePickItem)
            {
                WindowItemPicker("recipe.pick_item", AddResource, () => recipePickItem = false);
            }
            else if (recipePickStation)
            {
                RecipeStationPicker();
            }
            else
            {
                RecipeMain(recipe);
            }
            GUILayout.FlexibleSpace();
            GUILayout.Label(windowHoverShown ?? L.T("recipe.footer"), Skin.Hint,
                GUILayout.Height(Skin.Px(36)));
            // Hover calls during this pass fill windowHover. The footer shows the previous pass's
            // text, swapped only on Repaint, so layout and repaint draw the same label.
            if (Event.current.type == EventType.Repaint)
            {
                windowHoverShown = windowHover;
                windowHover = null;
            }
        }

        /// <summary>
        /// Shows the item's icon and names, a status line, and, when the item has two or more
        /// recipes, one button per recipe.
        /// </summary>
        private static void RecipeHeader(Recipe recipe)
        {
            GUILayout.BeginHorizontal();
            if (recipeItem?.Icon)
            {
                Rect holder = GUILayoutUtility.GetRect(Skin.Px(64), Skin.Px(64),
                    GUILayout.Width(Skin.Px(64)), GUILayout.Height(Skin.Px(64)));
                Skin.Cell.Draw(holder, false, false, false, false);
                DrawIcon(new Rect(holder.x + Skin.Px(4), holder.y + Skin.Px(4), holder.width - Skin.Px(8), holder.height - Skin.Px(8)), recipeItem.Icon);
            }
            GUILayout.BeginVertical();
            GUILayout.Label(recipeItem != null ? recipeItem.Name : recipe.name, Skin.Value);
            GUILayout.Label((recipeItem != null ? recipeItem.Prefab + " · " : "") + recipe.name, Skin.Dim);
            bool changed = RecipeRules.HasRule(recipe);
            // Status takes the first match: a rule for this world, then one for the whole game,
            // then a new recipe, then the game's own recipe. Unsaved and disabled notes are
            // appended after it.
            string status = L.T(RecipeRules.HasRule(recipe, RuleScope.World) ? "recipe.status_world"
                : RecipeRules.HasRule(recipe, RuleScope.Game) ? "recipe.status_whole_game"
                : IsNew(recipe) ? "recipe.status_new" : "recipe.status_game");
            if (!recipeEdit.SameAs(RecipeRules.Current(recipe)))
            {
                status += " " + L.T("recipe.status_unsaved");
            }
            if (!recipe.m_enabled)
            {
                status += " " + L.T("recipe.disabled");
            }
            GUILayout.Label(status, changed ? Skin.Warn : Skin.Dim);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            if (recipeChoices.Count >= 2)
            {
                GUILayout.BeginHorizontal();
                for (int i = 0; i < recipeChoices.Count; i++)
                {
                    int at = i;
                    Recipe choice = recipeChoices[i];
                    // Destroyed choices are skipped, but the others keep their original numbers
                    // because the label uses the list index.
                    if (!choice)
                    {
                        continue;
                    }
                    RecipeRule current = RecipeRules.Current(choice);
                    string station = current.Station.Length > 0
                        ? StationName(StationByName(current.Station))
                        : L.T("recipe.no_station");
                    if (Press(L.F("recipe.choice", at + 1), choice == recipe ? Skin.ButtonOn : Skin.Button, null,
                        L.F("recipe.choice_hint", choice.name, station, current.Amount),
                        GUILayout.Width(Skin.Px(110))))
                    {
                        // Switching goes through OpenRecipe, which replaces recipeEdit, so unsaved
                        // edits to the shown recipe are lost.
                        later.Add(() => OpenRecipe(recipeItem, new List<Recipe>(recipeChoices), choice));
                    }
                }
                GUILayout.EndHorizontal();
            }
        }

        /// <summary>
        /// Edits the copy in recipeEdit: station and level, amount, normal and upgrade resources,
        /// then Save, Revert or Delete, and Close.
        /// </summary>
        private static void RecipeMain(Recipe recipe)
        {
            string blocked = ScopeBlocker();
            // Scope and the edited rule are captured before ScopeRow, so queued actions use these
            // values and a scope change made this pass takes effect on the next one.
            RuleScope scope = ruleScope;
            RecipeRule edit = recipeEdit;
            ScopeRow();

            // An empty station name means the recipe needs no station.
            CraftingStation station = edit.Station.Length == 0 ? null : StationByName(edit.Station);
            GUILayout.Space(Skin.Px(6));
            GUILayout.Label(L.T("recipe.condition"), Skin.Section);
            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("recipe.station"), Skin.RowLabel, GUILayout.Width(Skin.Px(150)));
            if (station && station.m_icon)
            {
                DrawIcon(GUILayoutUtility.GetRect(Skin.Px(28), Skin.Px(28), GUILayout.Width(Skin.Px(28)), GUILayout.Height(Skin.Px(28))), station.m_icon);
            }
            GUILayout.Label(edit.Station.Length == 0 ? L.T("recipe.no_station") : L.F("recipe.station_level", station ? StationName(station) : edit.Station, edit.Level), Skin.Value);
            GUILayout.FlexibleSpace();
            // The picker keeps the choice out of reach of a string the player has to get exactly right.
            if (Press(L.T("recipe.change_station"), Skin.Button, null, L.T("recipe.change_station_hint"),
                GUILayout.Width(Skin.Px(120))))
            {
                later.Add(() => { recipePickStation = true; recipeScroll = Vector2.zero; });
            }
            GUILayout.EndHorizontal();
            // The level stepper appears only when a station is set, and it runs from 1 to that
            // station's level count.
            if (edit.Station.Length > 0)
            {
                Stepper(L.T("recipe.level"), L.F("recipe.level_hint", StationLevels(station)), edit.Level,
                    1, StationLevels(station), value => edit.Level = value);
            }
            Stepper(L.T("recipe.amount"), L.T("recipe.amount_hint"), edit.Amount, 1, RecipeRuleText.MaxAmount,
                value => edit.Amount = value);

            GUILayout.Space(Skin.Px(8));
            GUILayout.Label(L.T("recipe.resources"), Skin.Section);
            GUILayout.Label(L.T("recipe.resources_note"), Skin.Dim);
            ResourceSlots(edit, false);
            // The slot editor sits under the group that holds the selected slot, which is why the
            // two index checks differ only in the Upgrade test.
            if (recipeSlot >= 0 && recipeSlot < edit.Resources.Count && !edit.Resources[recipeSlot].Upgrade)
            {
                SlotEditor(edit, recipe);
            }
            else if (edit.Resources.Count == 0)
            {
                GUILayout.Label(L.T("recipe.no_resources"), Skin.Warn);
            }

            if (edit.Resources.Exists(r => r.Upgrade) || recipeUpgradeStations != null)
            {
                GUILayout.Space(Skin.Px(8));
                GUILayout.Label(L.T("recipe.upgrade_section"), Skin.Section);
                GUILayout.Label(recipeUpgradeStations != null
                    ? L.F("recipe.upgrade_note", recipeUpgradeStations)
                    : L.T("recipe.upgrade_note_none"), Skin.Dim);
                ResourceSlots(edit, true);
                if (recipeSlot >= 0 && recipeSlot < edit.Resources.Count && edit.Resources[recipeSlot].Upgrade)
                {
                    SlotEditor(edit, recipe);
                }
            }

            GUILayout.Space(Skin.Px(8));
            string noSave = BadName(recipe, edit);
            // "Unchanged" compares against the rule stored for this scope under the lower-case
            // recipe name, or against the game's original rule when that scope has none.
            bool unchanged = edit.SameAs(WorldRules.Layer(scope).Recipes.TryGetValue(
                recipe.name.ToLowerInvariant(), out RecipeRule current) ? current : RecipeRules.OriginalRule(recipe));
            bool isNew = IsNew(recipe);
            // A new recipe can't be saved until it has at least one non-upgrade resource with an
            // amount above 0.
            if (isNew && !edit.Resources.Exists(r => !r.Upgrade && r.Amount > 0))
            {
                noSave ??= L.T("recipe.need_resource");
            }
            GUILayout.BeginHorizontal();
            if (Press(L.T("recipe.save"), Skin.ButtonOn,
                blocked ?? noSave ?? (unchanged ? L.T("recipe.nothing_to_save") : null),
                L.T("recipe.save_hint")))
            {
                // Saving stores a copy, so later edits in the window don't change the stored rule.
                RecipeRule rule = Copy(edit);
                later.Add(() =>
                {
                    RecipeRules.Set(recipe, rule, scope);
                    Commands.AddLog("<color=#8a857c>» " + L.F("recipe.log_saved", recipeItem != null ? recipeItem.Name : recipe.name) + "</color>");
                    // A saved draft is filed as a recipe object of its own: the window goes on with that one.
                    if (recipe != recipeDraft) return;
                    // After saving a draft, the filed recipe is found by name among the recipes
                    // for the item's prefab and reopened with a non-empty list. That destroys the
                    // draft. If no match is found, the window stays on the draft.
                    List<Recipe> filed = RecipeRules.For(recipe.m_item.gameObject.name);
                    Recipe saved = filed.Find(r => r.name == recipe.name);
                    if (saved) OpenRecipe(recipeItem, filed, saved);
                });
            }
            // Revert, or Delete for a new recipe, is only usable when this scope has a rule. It
            // then recopies the current rule into the editor.
            if (Press(L.T(isNew ? "recipe.delete" : "recipe.revert"), Skin.Button,
                blocked ?? (RecipeRules.HasRule(recipe, scope) ? null : L.T("recipe.no_rule")),
                L.T(isNew ? "recipe.delete_hint" : "recipe.revert_hint")))
            {
                later.Add(() =>
                {
                    RecipeRules.Set(recipe, null, scope);
                    recipeEdit = Copy(RecipeRules.Current(recipe));
                    recipeSlot = -1;
                    Commands.AddLog("<color=#8a857c>» " + L.F(isNew ? "recipe.log_deleted" : "recipe.log_reverted", recipeItem != null ? recipeItem.Name : recipe.name) + "</color>");
                });
            }
            if (Press(L.T("common.close"), Skin.Button, null, L.T("recipe.close")))
            {
                later.Add(CloseRecipe);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// A recipe counts as new when it is the open draft or when RecipeRules reports it as
        /// created.
        /// </summary>
        private static bool IsNew(Recipe recipe) => recipe == recipeDraft || RecipeRules.Created(recipe);

        // --- Resource slots ---

        private static void ResourceSlots(RecipeRule edit, bool upgrade)
        {
            float size = Skin.Px(64);
            float gap = Skin.Px(6);
            float width = windowRect.width - Skin.Px(40);
            // For example, if Px leaves values as they are, a 660 window gives width 620 and
            // (620+6)/(64+6) ≈ 8.9, so 8 columns. There is always at least one column.
            int columns = Mathf.Max(1, Mathf.FloorToInt((width + gap) / (size + gap)));
            var shown = new List<int>();
            for (int i = 0; i < edit.Resources.Count; i++)
            {
                if (edit.Resources[i].Upgrade == upgrade)
                {
                    shown.Add(i);
                }
            }
            // The extra "+" cell appears only while the total across both groups is below
            // MaxResources.
            int cells = shown.Count + (edit.Resources.Count < RecipeRuleText.MaxResources ? 1 : 0);
            for (int row = 0; row < cells;)
            {
                Rect line = GUILayoutUtility.GetRect(width, size + gap, GUILayout.ExpandWidth(false));
                for (int column = row; column < Mathf.Min(row + columns, cells); column++)
                {
                    Rect box = new Rect(line.x + (column - row) * (size + gap), line.y, size, size);
                    if (column == shown.Count)
                    {
                        // The add button sits after the last resource.
                        if (GUI.Button(box, "+", Skin.Cell))
                        {
                            later.Add(() => { recipePickItem = true; recipePickUpgrade = upgrade; recipeSlot = -1; recipeScroll = Vector2.zero; });
                        }
                        Hover(box, L.T(upgrade ? "recipe.add_upgrade" : "recipe.add"));
                        continue;
                    }
                    int i = shown[column];
                    int at = i;
                    RecipeResource slot = edit.Resources[i];
                    Spawner.Entry item = EntryOf(slot.Item);
                    bool selected = i == recipeSlot;
                    if (GUI.Button(box, GUIContent.none, selected ? Skin.CellOn : Skin.Cell))
                    {
                        // Clicking the selected slot again clears the selection.
                        later.Add(() => recipeSlot = recipeSlot == at ? -1 : at);
                    }
                    if (item?.Icon)
                    {
                        DrawIcon(new Rect(box.x + Skin.Px(5), box.y + Skin.Px(5), size - Skin.Px(10), size - Skin.Px(10)), item.Icon);
                    }
                    else
                    {
                        // Without an icon the cell shows the item's name, or the raw item string
                        // when the item is unknown.
                        GUI.Label(new Rect(box.x + 2, box.y + 2, size - 4, size - Skin.Px(18)), item?.Name ?? slot.Item, Skin.CellText);
                    }
                    GUI.Label(new Rect(box.x, box.yMax - Skin.Px(18), size - Skin.Px(4), Skin.Px(16)), slot.Amount.ToString(), Skin.CellAmount);
                    if (upgrade)
                    {
                        GUI.Label(new Rect(box.x + Skin.Px(4), box.y + Skin.Px(2), Skin.Px(20), Skin.Px(18)), "↑", Skin.CellText);
                    }
                    Hover(box, item != null ? L.F("recipe.slot_hint", item.Name, slot.Amount, slot.PerLevel) : L.F("recipe.unknown_item", slot.Item));
                }
                row += columns;
            }
        }

        /// <summary>
        /// Edits the selected resource. Callers check that recipeSlot is in range before calling.
        /// </summary>
        private static void SlotEditor(RecipeRule edit, Recipe recipe)
        {
            int slot = recipeSlot;
            RecipeResource resource = edit.Resources[slot];
            Spawner.Entry item = EntryOf(resource.Item);
            GUILayout.Label(item != null ? item.Name + "  (" + item.Prefab + ")" : L.F("recipe.unknown_item", resource.Item), Skin.Value);
            // Each setter builds a new RecipeResource from the list entry when it runs. That way
            // an amount change and a per-level change queued in the same pass don't overwrite each
            // other. Resource amounts may be 0, unlike the recipe amount.
            Stepper(L.T("recipe.craft_amount"), L.T("recipe.slot_amount_hint"),
                resource.Amount, 0, RecipeRuleText.MaxAmount, value => edit.Resources[slot] = new RecipeResource(resource.Item, value, edit.Resources[slot].PerLevel, edit.Resources[slot].Upgrade));
            Stepper(L.T("recipe.per_level"), L.T("recipe.per_level_hint"),
                resource.PerLevel, 0, RecipeRuleText.MaxAmount, value => edit.Resources[slot] = new RecipeResource(resource.Item, edit.Resources[slot].Amount, value, edit.Resources[slot].Upgrade));
            // The upgrade toggle is blocked only when the resource is already an upgrade and
            // GameUpgradeResource reports it for this recipe.
            bool fixedHere = resource.Upgrade && GameUpgradeResource(recipe, resource.Item);
            GUILayout.BeginHorizontal();
            if (Press((resource.Upgrade ? "☑ " : "☐ ") + L.T("recipe.upgrade_toggle"),
                resource.Upgrade ? Skin.ButtonOn : Skin.Button, fixedHere ? L.T("recipe.upgrade_fixed") : null,
                L.T("recipe.upgrade_toggle_hint")))
            {
                later.Add(() =>
                {
                    // The slot may have gone, for example if it was removed, before this queued
                    // action runs.
                    if (slot >= edit.Resources.Count)
                    {
                        return;
                    }
                    RecipeResource current = edit.Resources[slot];
                    edit.Resources[slot] = new RecipeResource(current.Item, current.Amount, current.PerLevel, !current.Upgrade);
                });
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            if (Press(L.T("recipe.remove"), Skin.Danger, null, L.T("recipe.remove_hint")))
            {
                later.Add(() =>
                {
                    if (slot < edit.Resources.Count)
                    {
                        edit.Resources.RemoveAt(slot);
                    }
                    recipeSlot = -1;
                });
            }
        }

        /// <summary>
        /// Draws a labelled row of minus, a text field and plus for an integer in [min, max]. Every
        /// change is queued through `set`.
        /// </summary>
        private static void Stepper(string label, string hint, int value, int min, int max, Action<int> set)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Skin.RowLabel, GUILayout.Width(Skin.Px(150)));
            if (GUILayout.Button("−", Skin.Button, GUILayout.Width(Skin.Px(32))) && value > min)
            {
                later.Add(() => set(value - 1));
            }
            // Typed text is kept per label and selected slot, so a partly typed value survives
            // between passes. It is reset to `value` when the stored text doesn't parse to it, so
            // button changes show. For example, typing "12" with value 3 queues set(12 clamped);
            // on the next pass "12" matches and is kept.
            string key = label + "#" + recipeSlot;
            if (!stepperText.TryGetValue(key, out string text) || !TryInt(text, out int shown) || shown != value)
            {
                text = value.ToString();
            }
            string typed = GUILayout.TextField(text, 5, Skin.Field, GUILayout.Width(Skin.Px(70)));
            stepperText[key] = typed;
            if (typed != text && TryInt(typed, out int number))
            {
                later.Add(() => set(Mathf.Clamp(number, min, max)));
            }
            if (GUILayout.Button("+", Skin.Button, GUILayout.Width(Skin.Px(32))) && value < max)
            {
                later.Add(() => set(value + 1));
            }
            GUILayout.EndHorizontal();
            // GetLastRect after EndHorizontal is the whole row, so the hint covers it all.
            Hover(GUILayoutUtility.GetLastRect(), hint);
        }
    }
}
