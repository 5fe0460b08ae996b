/*
 * Draws parts of an admin panel with Unity's immediate-mode GUI: an item picker grid, a crafting
 * station picker for the recipe being edited, and the rules page with its repair, stack, chest,
 * station and growth sections. Button clicks are not applied while drawing; each is queued into
 * later as a closure that captures the scope or value shown that frame. Several lists live in
 * static fields and are rebuilt only when their inputs change. PickerEntries caches the filtered
 * items, StationLevels counts extensions once per scene, and ReadRuleLists fills the stations and
 * chests that RulesPage's sections read afterwards.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using static AdminMenu.Skin;

namespace AdminMenu;

internal static partial class Panel
{
    /// <summary>
    /// Item picker with a search, category tabs and an icon grid. <paramref name="pick"/> gets the
    /// chosen row itself.
    /// </summary>
    private static void WindowItemPicker(string titleKey, System.Action<Spawner.Entry> pick, System.Action back)
    {
        // Title row with the back button pushed to the right by the flexible space; back is queued
        // rather than run during layout.
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T(titleKey), Skin.Section);
        GUILayout.FlexibleSpace();
        if (Press(L.T("recipe.back"), Skin.Button, null, L.T("recipe.back_hint"), GUILayout.Width(Px(110f))))
            later.Add(back);
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("tab.search"), RowLabel, GUILayout.Width(Px(70f)));
        // The search text persists in recipeSearch across frames, capped at 40 characters, and
        // also switches off the tab highlight below while it is non-empty.
        recipeSearch = GUILayout.TextField(recipeSearch, 40, Field);
        GUILayout.EndHorizontal();
        // GetLastRect returns the rect of the horizontal group just closed, so the hint covers
        // both the label and the field.
        Hover(GUILayoutUtility.GetLastRect(), L.T("spawn.search_hint"));

        string filter = recipeSearch.Trim();
        float width = windowRect.width - Px(40f);
        // The all-categories entry comes first so it is the first tab, followed by Spawner's
        // categories in their order.
        List<string> categories = [AllCategories, .. Spawner.ItemCategories];
        // Tabs per row is the number of 112-pixel slots that fit, but at least three; at scale 1 a
        // width of 400 gives floor(400/112)=3 and 700 gives 6.
        int perRow = Mathf.Max(3, Mathf.FloorToInt(width / Px(112f)));
        // The row width minus one left margin per gap (perRow+1 of them) is shared and floored so
        // a row cannot overflow; width 700, margin 4 and 6 tabs give floor(672/6)=112.
        float tabWidth = Mathf.Floor((width - Tab.margin.left * (perRow + 1)) / perRow);
        for (int first = 0; first < categories.Count; first += perRow)
        {
            GUILayout.BeginHorizontal();
            for (int i = first; i < Mathf.Min(first + perRow, categories.Count); i++)
            {
                string category = categories[i];
                // A tab is lit only when it is the current category and no search is active,
                // because a search ignores the category in PickerEntries.
                if (GUILayout.Button(L.T(category), category == recipeCategory && filter.Length == 0 ? TabOn : Tab, GUILayout.Width(tabWidth)))
                    later.Add(() => recipeCategory = category);
            }
            GUILayout.EndHorizontal();
        }

        // This is the cached list shared with PickerEntries, so it is only read here.
        List<Spawner.Entry> found = PickerEntries(filter);
        float cell = Px(50f);
        float gap = Px(3f);
        // Columns of 50-pixel cells plus 3-pixel gaps fit into the width minus 20 for the
        // scrollbar; one gap is added back because the last cell needs none. At scale 1 a width of
        // 380 gives floor(363/53)=6 columns.
        int columns = Mathf.Max(1, Mathf.FloorToInt((width - Px(20f) + gap) / (cell + gap)));
        // Only the first ShownInGrid entries are drawn each frame; the note after the grid reports
        // how many matched in total.
        int shown = Mathf.Min(found.Count, ShownInGrid);
        // The scroll position is kept in recipeScroll, which the station picker uses too; the
        // horizontal bar and the background are hidden.
        recipeScroll = GUILayout.BeginScrollView(recipeScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
        for (int first = 0; first < shown; first += columns)
        {
            // One layout rect is reserved per row, and the cells are placed inside it with
            // absolute GUI calls, so layout sees each row as a single block of cell plus gap
            // height.
            Rect row = GUILayoutUtility.GetRect(width - Px(20f), cell + gap, GUILayout.ExpandWidth(false));
            for (int i = first; i < Mathf.Min(first + columns, shown); i++)
            {
                Spawner.Entry entry = found[i];
                // Each column steps right by cell plus gap; at scale 1 the third cell of a row
                // starts 106 pixels from the row's left edge.
                Rect rect = new(row.x + (i - first) * (cell + gap), row.y, cell, cell);
                // The button is drawn before the icon so the icon paints over the button
                // background.
                if (GUI.Button(rect, GUIContent.none, Cell))
                    later.Add(() => pick(entry));
                // Without an icon the entry's name is written into the cell instead.
                if (entry.Icon)
                    DrawIcon(new Rect(rect.x + Px(3f), rect.y + Px(3f), cell - Px(6f), cell - Px(6f)), entry.Icon);
                else
                    GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, cell - 4f, cell - 4f), entry.Name, CellText);
                Hover(rect, entry.Name + "  (" + entry.Prefab + ")");
            }
        }
        // The two notes exclude each other: with nothing found, shown is 0, so the first test
        // fails and the empty note appears.
        if (found.Count > shown) GUILayout.Label(L.F("spawn.shown_first", shown, found.Count), Dim);
        else if (found.Count == 0) GUILayout.Label(L.T("spawn.nothing"), Dim);
        GUILayout.EndScrollView();
    }

    /// <summary>
    /// <see cref="Spawner.Items"/> with a search and a category; the search limits every list. Rebuilt
    /// only when the list, the language, the search or the category changed.
    /// </summary>
    private static List<Spawner.Entry> PickerEntries(string filter)
    {
        // The cached list is reused only when the spawner version, language generation, search
        // text and category all match the last build.
        if (pickerVersion == Spawner.Version && pickerLanguage == L.Generation
            && pickerFilter == filter && pickerCategory == recipeCategory)
            return pickerShown;
        pickerVersion = Spawner.Version;
        pickerLanguage = L.Generation;
        pickerFilter = filter;
        pickerCategory = recipeCategory;
        pickerShown.Clear();
        // A non-empty search ignores the category and scans every item; with no search, the all
        // tab takes every item and any other tab keeps entries in that category; Found is checked
        // against the name and prefab in each case.
        foreach (Spawner.Entry entry in Spawner.Items)
            if ((filter.Length > 0 || recipeCategory == AllCategories || entry.In(recipeCategory))
                && Found(entry.Name, entry.Prefab, filter))
                pickerShown.Add(entry);
        return pickerShown;
    }

    /// <summary>
    /// Callback of the item picker for recipe resources: it closes the picker, then either selects
    /// the item if the edited rule already has it or appends it as a new resource.
    /// </summary>
    private static void AddResource(Spawner.Entry entry)
    {
        // The picker is closed first so every return path below leaves it closed.
        recipePickItem = false;
        RecipeRule edit = recipeEdit;
        if (edit == null) return;
        // Resources are matched and stored by the lower-cased prefab name.
        string prefab = entry.Prefab.ToLowerInvariant();
        int existing = edit.Resources.FindIndex(r => r.Item == prefab);
        // A duplicate is not added; the slot already holding it is selected instead.
        if (existing >= 0) { recipeSlot = existing; return; }
        // With the rule already at its maximum, a warning goes to the log and the rule stays as it
        // was.
        if (edit.Resources.Count >= RecipeRuleText.MaxResources)
        {
            Commands.AddLog("<color=#e0a040>" + L.F("recipe.full", RecipeRuleText.MaxResources) + "</color>");
            return;
        }
        // Items with quality levels also cost one piece per level.
        edit.Resources.Add(new RecipeResource(prefab, 1, recipeItem != null && recipeItem.MaxQuality > 1 ? 1 : 0, recipePickUpgrade));
        // The appended resource is always last, and it becomes the selected slot.
        recipeSlot = edit.Resources.Count - 1;
    }

    /// <summary>Crafting station picker.</summary>
    private static void RecipeStationPicker()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("recipe.pick_station"), Skin.Section);
        GUILayout.FlexibleSpace();
        if (Press(L.T("recipe.back"), Skin.Button, null, L.T("recipe.back_hint"), GUILayout.Width(Px(110f))))
            later.Add(() => recipePickStation = false);
        GUILayout.EndHorizontal();

        recipeScroll = GUILayout.BeginScrollView(recipeScroll, false, false, GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.ExpandHeight(true));
        // This page requires recipeEdit to be set; an empty Station means no station and lights
        // the first button.
        if (GUILayout.Button(L.T("recipe.no_station"), recipeEdit.Station.Length == 0 ? ListItemOn : ListItem))
            later.Add(() => { recipeEdit.Station = ""; recipePickStation = false; });
        // Keys of recipeStations are the names stored in the rule's Station, and they are compared
        // for the lit state.
        foreach (KeyValuePair<string, CraftingStation> pair in recipeStations)
        {
            string name = pair.Key;
            CraftingStation station = pair.Value;
            string label = L.F("recipe.station_choice", StationName(station), station.name, StationLevels(station))
                + (station.m_upgrader ? L.T("recipe.upgrader_mark") : "");
            if (GUILayout.Button(label, recipeEdit.Station == name ? IconItemOn : IconItem))
                later.Add(() => { recipeEdit.Station = name; recipeEdit.Level = Mathf.Clamp(recipeEdit.Level, 1, StationLevels(station)); recipePickStation = false; });
            Rect row = GUILayoutUtility.GetLastRect();
            // The icon is drawn over the left end of the button, a square whose side is the row
            // height minus 6 scaled pixels.
            if (pair.Value.m_icon) DrawIcon(new Rect(row.x + Px(4f), row.y + Px(3f), row.height - Px(6f), row.height - Px(6f)), pair.Value.m_icon);
        }
        GUILayout.EndScrollView();
    }

    /// <summary>Message for the first name that a rule may not hold, or null when all are valid.</summary>
    private static string BadName(Recipe recipe, RecipeRule edit)
    {
        // Checks run in order: recipe name, then the station only when one is set, then each
        // resource, so the message names the first failure.
        if (!RecipeRuleText.ValidName(recipe.name))
            return L.F("recipe.bad_name", recipe.name);
        if (edit.Station.Length > 0 && !RecipeRuleText.ValidName(edit.Station))
            return L.F("recipe.bad_name", edit.Station);
        foreach (RecipeResource r in edit.Resources)
            if (!RecipeRuleText.ValidName(r.Item))
                return L.F("recipe.bad_name", r.Item);
        return null;
    }

    /// <summary>True when the game's own recipe uses this item as an upgrade resource.</summary>
    private static bool GameUpgradeResource(Recipe recipe, string item)
    {
        // A missing recipe, or one that has no original rule, yields false.
        RecipeRule original = recipe ? RecipeRules.OriginalRule(recipe) : null;
        return original != null && original.Resources.Exists(r => r.Item == item && r.Upgrade);
    }

    /// <summary>
    /// Returns null when recipeEntries holds no entry for the prefab.
    /// </summary>
    private static Spawner.Entry EntryOf(string prefab) => recipeEntries.TryGetValue(prefab, out var entry) ? entry : null;

    /// <summary>
    /// Linear search for an exact key match; null when no station has that name.
    /// </summary>
    private static CraftingStation StationByName(string name)
    {
        foreach (KeyValuePair<string, CraftingStation> pair in recipeStations)
            if (pair.Key == name) return pair.Value;
        return null;
    }

    /// <summary>
    /// Levels this crafting station can reach: one plus the number of its extensions among the scene's
    /// prefabs, at most 10. The count is kept per scene.
    /// </summary>
    private static int StationLevels(CraftingStation station)
    {
        ZNetScene scene = ZNetScene.instance;
        // Without a station or a scene the maximum level is returned.
        if (!station || !scene) return RecipeRuleText.MaxLevel;
        // Counts are rebuilt only when the scene instance differs from the one last counted;
        // within the same scene they are reused.
        if (!ReferenceEquals(scene, stationLevelsFrom))
        {
            stationLevelsFrom = scene;
            stationLevels.Clear();
            foreach (GameObject prefab in scene.m_prefabs)
            {
                StationExtension extension = prefab ? prefab.GetComponent<StationExtension>() : null;
                if (extension && extension.m_craftingStation)
                    stationLevels[extension.m_craftingStation.m_name] = (stationLevels.TryGetValue(extension.m_craftingStation.m_name, out int n) ? n : 0) + 1;
            }
        }
        // A station with 4 extensions gives 5 levels; the clamp keeps the result within 1 to
        // MaxLevel.
        return Mathf.Clamp(1 + (stationLevels.TryGetValue(station.m_name, out int count) ? count : 0), 1, RecipeRuleText.MaxLevel);
    }

    private static string StationName(CraftingStation station)
    {
        // A dash is shown for a missing station.
        if (!station) return "—";
        // The name token is localized when localization is available; if that yields an empty
        // string, the object's own name is used.
        string token = Localization.instance != null ? Localization.instance.Localize(station.m_name) : station.m_name;
        return string.IsNullOrEmpty(token) ? station.name : token;
    }

    /// <summary>
    /// The copy gets its own resource list holding the same elements, so adding or removing
    /// resources on it leaves the source rule's list unchanged.
    /// </summary>
    private static RecipeRule Copy(RecipeRule rule)
    {
        RecipeRule copy = new() { Station = rule.Station, Level = rule.Level, Amount = rule.Amount };
        copy.Resources.AddRange(rule.Resources);
        return copy;
    }

    // <section name="rules">
    /// <summary>Rule list of the selected layer: numbers, lists and the things the mod does further.</summary>
    private static void RulesPage()
    {
        // The lists are refreshed first so the chest and station sections below read the current
        // scene.
        ReadRuleLists();
        // The blocker text, null when the selected scope can be changed, is passed to every
        // section below.
        string blocker = ScopeBlocker();
        ScopeNote();
        if (ruleScope == RuleScope.World) GUILayout.Label(L.T("rules.note"), Dim);
        else if (!WorldRules.OnOthersServer) GUILayout.Label(L.T("scope.game_note"), Dim);
        RulesSummary(blocker);
        if (Section(L.T("lock.title"), "lock")) LockSection();
        if (blocker != null) GUILayout.Label(blocker, Warn);
        // The warning style is used when the rules need the mod on every client.
        GUILayout.Label(WorldRules.NeedModEverywhere ? L.F("rules.on_note", ServerCharacters.ModVersion) : L.T("rules.off_note"),
            WorldRules.NeedModEverywhere ? Warn : Dim);
        // World-only sections appear only for the world scope and only while a world is loaded.
        if (ruleScope == RuleScope.World && InWorld) WorldSettingsSection();
        if (ruleScope == RuleScope.World && InWorld && Section(L.T("rules.server_characters"), null))
        {
            bool on = ServerCharacters.Enabled;
            // The blocker replaces the hint when set; the queued toggle flips the value read this
            // frame, not the value at run time.
            if (CheckRow(L.T("rules.store_characters"), on, "servercharacters", blocker ?? L.T("rules.store_characters_hint"), blocker == null))
                later.Add(() => ServerCharacters.SetEnabled(!on));
            GUILayout.Label(on ? L.T("rules.characters_on") : L.T("rules.characters_off"), Dim);
            GUILayout.Label(ServerCharacters.Status, Dim);
            GUILayout.Label(L.T("rules.characters_releasing"), Dim);
        }
        if (ruleScope == RuleScope.World && InWorld && Section(L.T("cat.creatures"), null)) FreezeRow();
        if (Section(L.T("rules.repair"), null)) RepairSection(blocker);
        if (Section(L.T("rules.stacks"), null)) StacksSection(blocker);
        if (Section(L.T("rules.chests"), null)) ChestsSection(blocker);
        if (Section(L.T("rules.stations"), null)) StationsSection(blocker);
        if (Section(L.T("rules.growth"), null))
        {
            // The four growth rows differ only in label, key and hint.
            SpeedRow(L.T("rules.plants"), "plant", null, blocker, L.T("rules.plants_hint"));
            SpeedRow(L.T("rules.pickables"), "pick", null, blocker, L.T("rules.pickables_hint"));
            SpeedRow(L.T("rules.pregnancy"), "preg", null, blocker, L.T("rules.pregnancy_hint"));
            SpeedRow(L.T("rules.growing"), "grow", null, blocker, L.T("rules.growing_hint"));
        }
    }

    /// <summary>Refills what the page reads from the game.</summary>
    private static void ReadRuleLists()
    {
        ZNetScene scene = ZNetScene.instance;
        ObjectDB db = ObjectDB.instance;
        int itemCount = db ? db.m_items.Count : 0;
        // The lists are rebuilt only when the scene instance, its prefab count or the item count
        // changed, or when no lists exist yet; with no scene the old lists stay.
        if (!scene || (ReferenceEquals(scene, rulesReadFrom) && scene.m_prefabs.Count == rulesReadCount
            && itemCount == rulesItemCount && stations != null)) return;
        rulesReadFrom = scene;
        rulesReadCount = scene.m_prefabs.Count;
        rulesItemCount = itemCount;
        // New lists replace the old ones rather than being cleared.
        stations = [];
        chests = [];

        // Pieces that some item can build; other chests are listed only on request.
        HashSet<string> buildable = [];
        if (db)
            foreach (GameObject item in db.m_items)
            {
                // The null-conditional chain gives null for an item with no ItemDrop or no build
                // table.
                PieceTable table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                if (table && table.m_pieces != null)
                    foreach (GameObject piece in table.m_pieces)
                        if (piece) buildable.Add(piece.name);
            }

        // Extensions are counted per station token as in StationLevels, but recomputed here and
        // not clamped.
        Dictionary<string, int> upgradesOf = [];
        foreach (GameObject prefab in scene.m_prefabs)
        {
            StationExtension extension = prefab ? prefab.GetComponent<StationExtension>() : null;
            if (extension && extension.m_craftingStation)
                upgradesOf[extension.m_craftingStation.m_name] = (upgradesOf.TryGetValue(extension.m_craftingStation.m_name, out int n) ? n : 0) + 1;
        }

        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (!prefab) continue;
            CraftingStation craft = prefab.GetComponent<CraftingStation>();
            // Crafting stations get a maximum level of one plus their extensions; other production
            // pieces are listed without it, and a prefab with a CraftingStation is listed only
            // once.
            if (craft)
                stations.Add(new Station { Prefab = prefab.name, Name = PieceName(prefab, craft.m_name), Crafting = true,
                    MaxLevel = 1 + (upgradesOf.TryGetValue(craft.m_name, out int cap) ? cap : 0) });
            else if (prefab.GetComponent<Smelter>() || prefab.GetComponent<Fermenter>() || prefab.GetComponent<Beehive>() || prefab.GetComponent<SapCollector>() || prefab.GetComponent<CookingStation>())
                stations.Add(new Station { Prefab = prefab.name, Name = PieceName(prefab, null) });

            // The search includes inactive children; prefabs with a Character are skipped, and a
            // prefab can be listed both as a station and as a chest.
            Container container = prefab.GetComponentInChildren<Container>(true);
            if (container && ContainerSizes.Resizable(container) && !prefab.GetComponent<Character>())
                chests.Add(new Chest { Prefab = prefab.name, Name = PieceName(prefab, container.m_name),
                    Width = container.m_width, Height = container.m_height, Buildable = buildable.Contains(prefab.name) });
        }
        // Crafting stations sort before the rest, then by display name in the current culture.
        stations.Sort((a, b) => a.Crafting == b.Crafting ? string.Compare(a.Name, b.Name, System.StringComparison.CurrentCulture) : a.Crafting ? -1 : 1);
        chests.Sort((a, b) => string.Compare(a.Name, b.Name, System.StringComparison.CurrentCulture));
    }

    private static string PieceName(GameObject prefab, string fallbackToken)
    {
        Piece piece = prefab.GetComponent<Piece>();
        // The piece's own name token is preferred, and the given fallback token is used only when
        // the piece has none.
        string token = piece && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : fallbackToken;
        string text = string.IsNullOrEmpty(token) || Localization.instance == null ? "" : Localization.instance.Localize(token);
        // Empty text, or text beginning with '[', falls back to the prefab name.
        return !string.IsNullOrEmpty(text) && !text.StartsWith("[") ? text : prefab.name;
    }

    private static void RepairSection(string blocker)
    {
        RuleSet layer = WorldRules.Layer(ruleScope);
        // When only changed rules are shown and this layer sets no radius, the section shows a
        // note and stops.
        if (rulesChangedOnly && !layer.RepairRadius.HasValue) { GUILayout.Label(L.T("rules.nothing_changed"), RowDim); return; }
        // The slider is reloaded from the layer when unset (negative) or when the scope changed;
        // otherwise an unapplied value survives between frames, and 0 means the game's own radius.
        if (repairRadius < 0f || repairScope != ruleScope) { repairRadius = layer.RepairRadius ?? 0f; repairScope = ruleScope; }
        GUILayout.Label(L.T("rules.repair_note"), Dim);
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("rules.repair_radius"), RowLabel, GUILayout.Width(Px(140f)));
        // The radius is rounded to whole meters within 0 to 50.
        repairRadius = Mathf.Round(GUILayout.HorizontalSlider(repairRadius, 0f, 50f, SliderTrack, SliderThumb));
        GUILayout.Label(repairRadius <= 0f ? L.T("rules.as_in_game") : L.F("unit.meters", Int(repairRadius)), Value, GUILayout.Width(Px(86f)));
        // The value and scope are copied so the queued apply uses what was on screen at the click.
        float value = repairRadius;
        if (Press(L.T("common.apply"), Skin.Button, blocker, L.F("rules.now", layer.RepairRadius.GetValueOrDefault() > 0f ? L.F("unit.meters", Int(layer.RepairRadius.GetValueOrDefault())) : L.T("rules.as_in_game")), GUILayout.Width(Px(110f))))
        {
            RuleScope scope = ruleScope;
            later.Add(() => WorldRules.SetRepairRadius(scope, value));
        }
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("rules.repair_now"), RowLabel, GUILayout.Width(Px(140f)));
        // The radius for an immediate repair, 5 to 200 meters, is kept only in this field and not
        // in the rules.
        repairNowRadius = Mathf.Round(GUILayout.HorizontalSlider(repairNowRadius, 5f, 200f, SliderTrack, SliderThumb));
        GUILayout.Label(L.F("unit.meters", Int(repairNowRadius)), Value, GUILayout.Width(Px(86f)));
        float now = repairNowRadius;
        // Without a local player the button is blocked with a not-loaded message; otherwise
        // Commands.Blocker decides.
        if (Press(L.T("rules.repair_button"), Skin.Button, Player.m_localPlayer ? Commands.Blocker("god") : L.T("common.world_not_loaded"), L.T("rules.repair_button_hint"), GUILayout.Width(Px(110f))))
            later.Add(() =>
            {
                // The player's position is read when the queued action runs, and the count
                // returned is logged.
                int repaired = RepairAround.Around(Player.m_localPlayer.transform.position, now, false);
                Commands.AddLog("<color=#8a857c>» " + L.F("log.repaired", repaired) + "</color>");
            });
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Stack size multiplier of the selected layer, and the layer's own per-item stack sizes, each with
    /// a button that removes it.
    /// </summary>
    private static void StacksSection(string blocker)
    {
        GUILayout.Label(L.T("rules.stacks_note"), Dim);
        RuleSet layer = WorldRules.Layer(ruleScope);
        // A layer without a multiplier is shown as 1.
        float applied = layer.StackMultiplier ?? 1f;
        RuleScope stackScope = ruleScope;
        StepRow(L.T("rules.stack_multiplier"), applied, 1f, blocker, L.T("rules.stack_multiplier_hint"),
            value => WorldRules.SetStackMultiplier(stackScope, value));
        // With no per-item sizes the section ends after the multiplier row.
        if (layer.Stacks.Count == 0) return;
        GUILayout.Label(L.T("rules.own_stacks"), Label);
        // Removal is queued, so the dictionary is not changed while it is being enumerated.
        foreach (KeyValuePair<string, int> rule in layer.Stacks)
        {
            string prefab = rule.Key;
            GUILayout.BeginHorizontal();
            GUILayout.Label(ItemName(prefab), RowLabel);
            GUILayout.Label(rule.Value.ToString(), Value, GUILayout.Width(Px(70f)));
            if (Press("×", Skin.Button, blocker, L.T("rules.own_stack_remove"), GUILayout.Width(Px(32f))))
            {
                RuleScope scope = ruleScope;
                later.Add(() => WorldRules.SetStack(scope, prefab, 0));
            }
            GUILayout.EndHorizontal();
        }
    }

    /// <summary>Display name of a prefab, for the own-stacks rows; the prefab itself when unknown.</summary>
    private static string ItemName(string prefab)
    {
        // Case-insensitive linear search over every item; the first match supplies the name.
        foreach (Spawner.Entry entry in Spawner.Items)
            if (string.Equals(entry.Prefab, prefab, System.StringComparison.OrdinalIgnoreCase)) return entry.Name;
        return prefab;
    }

    private static void ChestsSection(string blocker)
    {
        GUILayout.Label(L.F("rules.chests_note", ContainerSizes.MaxColumns), Dim);
        if (CheckRow(L.T("rules.show_world_chests"), showWorldChests, null, L.T("rules.show_world_chests_hint"), true))
            later.Add(() => showWorldChests = !showWorldChests);
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("common.filter"), RowLabel, GUILayout.Width(Px(70f)));
        // The typed text is stored at once so the field keeps it, while the trimmed filter is
        // queued and applies on a later frame.
        string text = GUILayout.TextField(chestInput, 40, Field);
        GUILayout.EndHorizontal();
        if (text != chestInput)
        {
            chestInput = text;
            later.Add(() => chestFilter = chestInput.Trim());
        }
        // An empty list shows a loading note inside a world and a note that lists need a world
        // outside one.
        if (chests == null || chests.Count == 0) { GUILayout.Label(L.T(InWorld ? "common.loading" : "rules.lists_in_world"), Dim); return; }
        foreach (Chest chest in chests)
        {
            // Size set by this layer, if any; otherwise the prefab's own size is shown.
            bool changed = WorldRules.Layer(ruleScope).Chests.TryGetValue(chest.Prefab.ToLowerInvariant(), out Vector2Int rule);
            if (!Found(chest.Name, chest.Prefab, chestFilter)) continue;
            // Chests that no item can build appear only when world chests are shown or when this
            // layer already sizes them.
            if (!chest.Buildable && !showWorldChests && !changed) continue;
            if (rulesChangedOnly && !changed) continue;
            // Buttons step from the size on screen, so a chest without its own size starts from
            // the prefab's size; shown 5 × 4, the first minus queues 4 × 4.
            int width = changed ? rule.x : chest.Width;
            int height = changed ? rule.y : chest.Height;

            Chest c = chest;
            GUILayout.BeginHorizontal();
            GUILayout.Label(chest.Name, RowLabel);
            GUILayout.Label(width + " × " + height + (changed ? "" : L.T("rules.as_in_game_paren")), changed ? Value : RowDim, GUILayout.Width(Px(130f)));
            // At one column an empty string is passed in place of a reason, whereas the plus
            // button names its limit.
            if (Press("−", Skin.Button, blocker ?? (width <= 1 ? "" : null), L.T("rules.fewer_columns"), GUILayout.Width(Px(28f))))
                later.Add(() => SetChest(c, width - 1, height));
            if (Press("+", Skin.Button, blocker ?? (width >= ContainerSizes.MaxColumns ? L.T("rules.too_wide") : null), L.T("rules.more_columns"), GUILayout.Width(Px(28f))))
                later.Add(() => SetChest(c, width + 1, height));
            GUILayout.Label(L.T("rules.columns_short"), RowDim, GUILayout.Width(Px(30f)));
            if (Press("−", Skin.Button, blocker ?? (height <= 1 ? "" : null), L.T("rules.fewer_rows"), GUILayout.Width(Px(28f))))
                later.Add(() => SetChest(c, width, height - 1));
            if (Press("+", Skin.Button, blocker ?? (height >= ContainerSizes.MaxRows ? L.F("rules.max_rows", ContainerSizes.MaxRows) : null), L.T("rules.more_rows"), GUILayout.Width(Px(28f))))
                later.Add(() => SetChest(c, width, height + 1));
            GUILayout.Label(L.T("rules.rows_short"), RowDim, GUILayout.Width(Px(30f)));
            // Reset queues a size of 0 × 0 and is given the default-size reason when the layer has
            // no size for this chest.
            if (Press("×", Skin.Button, blocker ?? (changed ? null : L.T("rules.size_default")), L.T("rules.size_reset"), GUILayout.Width(Px(28f))))
                later.Add(() => SetChest(c, 0, 0));
            GUILayout.EndHorizontal();
            Hover(GUILayoutUtility.GetLastRect(), L.F("rules.chest_hint", chest.Name, chest.Prefab, chest.Width, chest.Height));
        }
    }
    // </section>
}
