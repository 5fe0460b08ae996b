/*
 * Draws the rules page rows (chest sizes, station speed multipliers, other × multipliers, a
 * summary with reset) and the search panel. Every button queues its effect into later instead of
 * changing state inline. Search text flows from SearchBox into searchText, a queued delegate
 * copies it trimmed into searchShown, and SearchResults derives the mode and query from
 * searchShown. RunSearch refills the shared foundPanel and foundThings lists only when its cache
 * key changes. PanelHits and ThingHits then draw capped slices of those lists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu
{
  internal static partial class Panel
  {
    /// <summary>
    /// Stores a size override for one chest in the current scope's table. A width of zero or less,
    /// or the chest's own width and height, removes the entry. Any other size is clamped, so w=999
    /// becomes ContainerSizes.MaxColumns and h=0 becomes 1.
    /// </summary>
    static void SetChest(Chest chest, int w, int h)
    {
      // Works on a copy, and SetChests receives the whole new table for ruleScope.
      Dictionary<string, Vector2Int> now = new Dictionary<string, Vector2Int>(WorldRules.Layer(ruleScope).Chests);
      // Keys are the lower-cased prefab, so prefabs that differ only in case share one entry.
      string key = chest.Prefab.ToLowerInvariant();
      if (w <= 0 || (w == chest.Width && h == chest.Height)) now.Remove(key);
      else now[key] = new Vector2Int(Mathf.Clamp(w, 1, ContainerSizes.MaxColumns), Mathf.Clamp(h, 1, ContainerSizes.MaxRows));
      WorldRules.SetChests(ruleScope, now);
    }

    // One row per station type plus a general one at the top (and a level line under upgradable ones).
    static void StationsSection(string blocker)
    {
      // Speed keys "craft", "hand" and "prod" are general rules. "hand" falls back to "craft", so
      // a general craft speed shows on the hand row until it has its own.
      GUILayout.Label(L.T("rules.speed_note"), Skin.Dim);
      // Fixed general rows first: crafting at any bench, and production by anything that makes resources.
      SpeedRow(L.T("rules.craft_all"), "craft", null, blocker, L.T("rules.craft_all_hint"));
      SpeedRow(L.T("rules.craft_hand"), "hand", "craft", blocker, L.T("rules.craft_hand_hint"));
      SpeedRow(L.T("rules.production_all"), "prod", null, blocker, L.T("rules.production_all_hint"));
      // Without a station list only the general rows appear, plus a note when outside a world.
      if (stations == null) { if (!InWorld) GUILayout.Label(L.T("rules.lists_in_world"), Skin.Dim); return; }
      foreach (Station s in stations)
      {
        // Each station row falls back to the general "craft" or "prod" speed, depending on whether
        // the station crafts.
        SpeedRow(s.Name, s.Prefab, s.Crafting ? "craft" : "prod", blocker,
          s.Name + " (" + s.Prefab + ")" + L.T(s.Crafting ? "rules.craft_speed" : "rules.production_speed"));
        if (s.Crafting && s.MaxLevel > 1)
        {
          string prefab = s.Prefab;
          // Changed-only mode forces the level rows open and hides the toggle. Level rows without
          // their own rule are then skipped by SpeedRow anyway.
          bool open = openStations.Contains(prefab) || rulesChangedOnly;
          if (!rulesChangedOnly)
          {
            GUILayout.BeginHorizontal();
            GUILayout.Space(Skin.Px(30));
            if (GUILayout.Button((open ? "▾ " : "▸ ") + L.F("rules.by_level", s.MaxLevel), Skin.Tab, GUILayout.Width(Skin.Px(170)))) later.Add(delegate
            {
              // Remove returns false when the prefab was absent, so this line toggles membership.
              if (!openStations.Remove(prefab)) openStations.Add(prefab);
            });
            GUILayout.EndHorizontal();
          }
          // Level rows use the key "prefab@level" and fall back only to the station's own key.
          // SpeedRow looks up one fallback, so a level with no rule under a station with no rule
          // shows ×1 "as in game", even when a general craft speed is set.
          if (open) for (int level = 1; level <= s.MaxLevel; level++)
            SpeedRow("      " + L.F("rules.level", level), s.Prefab + "@" + level, s.Prefab, blocker,
              L.F("rules.level_hint", s.Name, level));
        }
      }
    }

    /// <summary>
    /// The shown value is the row's own speed, else the fallback key's speed, else 1.
    /// </summary>
    static void SpeedRow(string label, string key, string fallback, string blocker, string hint)
    {
      RuleSet ruleset = WorldRules.Layer(ruleScope);
      // Captured so queued delegates write to the scope this row was drawn for, even if ruleScope
      // changes before they run.
      RuleScope scope = ruleScope;
      float? own = ruleset.Speed(key);
      // Changed-only mode lists only keys that have their own rule.
      if (rulesChangedOnly && own == null) return;
      float shown;
      if (own == null) { float? general = fallback == null ? null : ruleset.Speed(fallback); shown = general ?? 1f; }
      else shown = own.GetValueOrDefault();
      GUILayout.BeginHorizontal();
      GUILayout.Label(label, Skin.RowLabel);
      // The suffix is empty for an own rule, names the general rule when the fallback has a value,
      // and otherwise marks the value as the game's own.
      GUILayout.Label("×" + WorldRules.F(shown) + (own != null ? "" : fallback != null && ruleset.Speed(fallback) != null ? L.T("rules.general_paren") : L.T("rules.as_in_game_paren")), own == null ? Skin.RowDim : Skin.Value, GUILayout.Width(Skin.Px(150)));
      // Stepping starts from the shown value. Pressing − on an inherited ×1.5 therefore creates an
      // own rule one step below 1.5.
      if (Press("−", Skin.Button, blocker ?? (shown <= SpeedSteps[0] ? "" : null), L.T("rules.slower"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { WorldRules.SetSpeed(scope, key, Step(shown, -1)); });
      if (Press("+", Skin.Button, blocker ?? (shown >= SpeedSteps[SpeedSteps.Length - 1] ? "" : null), L.T("rules.faster"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { WorldRules.SetSpeed(scope, key, Step(shown, +1)); });
      // "×" removes the rule here
      if (Press("×", Skin.Button, blocker ?? (own == null ? L.T("rules.no_own_speed") : null), L.T("rules.remove_own_speed"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { WorldRules.SetSpeed(scope, key, 0); });
      GUILayout.EndHorizontal();
      Hover(GUILayoutUtility.GetLastRect(), hint);
    }

    // One × row: step buttons applied through set(newValue); "×" resets to the game's own value.
    static void StepRow(string label, float value, float neutral, string blocker, string hint, Action<float> set)
    {
      // Works like SpeedRow, but the caller owns the value and applies changes through set. A
      // value within float tolerance of neutral counts as unchanged and is hidden in changed-only
      // mode.
      if (rulesChangedOnly && Mathf.Approximately(value, neutral)) return;
      GUILayout.BeginHorizontal();
      GUILayout.Label(label, Skin.RowLabel);
      GUILayout.Label("×" + WorldRules.F(value) + (Mathf.Approximately(value, neutral) ? L.T("rules.as_in_game_paren") : ""), Skin.Value, GUILayout.Width(Skin.Px(150)));
      if (Press("−", Skin.Button, blocker ?? (value <= SpeedSteps[0] ? "" : null), L.T("rules.less"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { set(Step(value, -1)); });
      if (Press("+", Skin.Button, blocker ?? (value >= SpeedSteps[SpeedSteps.Length - 1] ? "" : null), L.T("rules.more"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { set(Step(value, +1)); });
      // Reset passes neutral, not zero. What neutral means is up to the caller.
      if (Press("×", Skin.Button, blocker, L.T("rules.as_in_game_button"), GUILayout.Width(Skin.Px(28)))) later.Add(delegate { set(neutral); });
      GUILayout.EndHorizontal();
      Hover(GUILayoutUtility.GetLastRect(), hint);
    }

    /// <summary>What the mod changes beyond the normal settings.</summary>
    static void RulesSummary(string blocker)
    {
      // Captured for the queued delegates, for the same reason as in SpeedRow.
      RuleScope scope = ruleScope;
      RuleSet ruleset = WorldRules.Layer(ruleScope);
      // Shows the rule counts of both layers, whichever scope is being edited.
      GUILayout.Label(L.F("rules.summary", WorldRules.Layer(RuleScope.World).Count, WorldRules.Layer(RuleScope.Game).Count), Skin.Value);
      GUILayout.BeginHorizontal();
      if (Chip(L.T("rules.changed_only"), rulesChangedOnly, L.T("rules.changed_only_hint"), true)) later.Add(delegate { rulesChangedOnly = !rulesChangedOnly; });
      GUILayout.FlexibleSpace();
      // Two-step reset. The first press arms "rulesreset" for 4 seconds of unscaled time. A second
      // press inside that window clears the current scope and logs it. A press after the window
      // only re-arms.
      bool armed = armedId == "rulesreset" && Time.unscaledTime < armedUntil;
      if (Press(L.T(armed ? "rules.reset_armed" : "rules.reset_all"), armed ? Skin.Danger : Skin.Button, blocker ?? (ruleset.Count == 0 ? L.T("rules.nothing_here") : null), L.T(scope == RuleScope.World ? "rules.reset_all_world_hint" : "rules.reset_all_game_hint")))
        later.Add(delegate { if (!armed) { armedId = "rulesreset"; armedUntil = Time.unscaledTime + 4f; } else { armedId = null; WorldRules.ResetAll(scope); Commands.AddLog("<color=#8a857c>» " + L.T("rules.reset_done") + "</color>"); } });
      GUILayout.EndHorizontal();
      // Individual changed recipes and drops: the count alone says something is off somewhere, but the list says which row and how to undo it.
      if (ruleset.Recipes.Count + ruleset.Drops.Count == 0 || !Section(L.F("rules.changed_lists", ruleset.Recipes.Count, ruleset.Drops.Count), "rules:changed")) return;
      foreach (KeyValuePair<string, RecipeRule> recipe in ruleset.Recipes)
      {
        string prefab = recipe.Key;
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.F("rules.changed_recipe", prefab), Skin.RowLabel);
        if (Press("×", Skin.Button, blocker, L.T("recipe.revert_hint"), GUILayout.Width(Skin.Px(32))))
          later.Add(delegate
          {
            // Removes one recipe by rebuilding the scope's table without it. The table is written
            // back as text through FormatTable.
            Dictionary<string, RecipeRule> now = new Dictionary<string, RecipeRule>(WorldRules.Layer(scope).Recipes);
            now.Remove(prefab);
            WorldRules.SetRecipes(scope, RecipeRuleText.FormatTable(now));
          });
        GUILayout.EndHorizontal();
      }
      foreach (KeyValuePair<string, List<DropCellRule>> drop in ruleset.Drops)
      {
        string prefab = drop.Key;
        // Looks up the display name case-insensitively among spawnable monsters. The raw prefab is
        // shown when none matches.
        Spawner.Entry monster = Spawner.Monsters.Find(delegate (Spawner.Entry m) { return String.Equals(m.Prefab, prefab, StringComparison.OrdinalIgnoreCase); });
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.F("rules.changed_drop", monster != null ? monster.Name : prefab), Skin.RowLabel);
        // Passing null to DropRules.Set for this prefab and scope is the undo action.
        if (Press("×", Skin.Button, blocker, L.T("drop.reset_hint"), GUILayout.Width(Skin.Px(32))))
          later.Add(delegate { DropRules.Set(prefab, null, scope); });
        GUILayout.EndHorizontal();
      }
    }

    /// <summary>Next allowed step strictly above (direction > 0) or below (< 0) the value.</summary>
    static float Step(float value, int direction)
    {
      // With SpeedSteps in ascending order, returns the first step more than 0.001 above the
      // value, or the last one more than 0.001 below it. Off-grid values snap to the neighbouring
      // step. The tolerance keeps a float that is a step up to rounding from returning itself.
      // Past either end the extreme step is returned, so + at the top changes nothing.
      if (direction > 0)
      {
        for (int k = 0; k < SpeedSteps.Length; k++) if (SpeedSteps[k] > value + 0.001f) return SpeedSteps[k];
        return SpeedSteps[SpeedSteps.Length - 1];
      }
      for (int k = SpeedSteps.Length - 1; k >= 0; k--) if (SpeedSteps[k] < value - 0.001f) return SpeedSteps[k];
      return SpeedSteps[0];
    }

    static List<SearchHit> SearchIndex()
    {
      // The index is rebuilt only when L.Generation differs from the generation it was built for.
      if (searchIndex != null && searchIndexLanguage == L.Generation) return searchIndex;
      searchIndexLanguage = L.Generation;
      searchIndex = new List<SearchHit>();
      HashSet<string> seen = new HashSet<string>();
      foreach (string key in L.Keys)
      {
        // Hints, notes, log lines and armed-button texts are left out of the index.
        if (key.EndsWith("_hint") || key.Contains("note") || key.Contains("log_") || key.EndsWith("_armed")) continue;
        int pageIndex = -1;
        // Every prefix is tested, so when several match, the last matching row of SearchPrefixes
        // decides the page.
        for (int i = 0; i < SearchPrefixes.GetLength(0); i++)
          if (key.StartsWith(SearchPrefixes[i, 0], StringComparison.Ordinal)) pageIndex = Int32.Parse(SearchPrefixes[i, 1]);
        if (pageIndex < 0) continue;
        string text = L.T(key);
        // Keeps short labels only: 3 to 48 characters, no format placeholders, and no trailing
        // period.
        if (text.Length < 3 || text.Length > 48 || text.Contains("{") || text.EndsWith(".")) continue;
        // The same text on the same page is indexed once. The same text on different pages stays
        // separate.
        if (!seen.Add(pageIndex + "|" + text)) continue;
        searchIndex.Add(new SearchHit { Text = text, PageIndex = pageIndex, Page = PageTitle(pageIndex) });
      }
      return searchIndex;
    }

    /// <summary>A page's title as shown in the menu.</summary>
    static string PageTitle(int index)
    {
      if (index == SettingsPageIndex) return L.T("head.settings");
      if (index == ModsPageIndex) return L.T("head.mods");
      if (index < 0 || index >= Pages.Length) return "";
      // Index 2 uses the title of Pages[1].
      return L.T(Pages[index == 2 ? 1 : index]);
    }

    /// <summary>What to search for, with a leading sign overriding the chosen mode.</summary>
    static SearchMode EffectiveMode(string text, out string query)
    {
      // A first character equal to one of SearchModeSigns[1..] selects that mode, and the sign
      // plus surrounding spaces are stripped. Index 0 (All) has no sign. Otherwise the text is
      // returned as given with the saved searchMode.
      query = text;
      if (text.Length > 0)
        for (int i = 1; i < SearchModeSigns.Length; i++)
          if (text[0] == SearchModeSigns[i]) { query = text.Substring(1).Trim(); return (SearchMode)i; }
      return searchMode;
    }

    static void SearchBox()
    {
      SearchMode mode = EffectiveMode(searchText.Trim(), out _);
      // True when a typed sign overrides the chosen mode. The mode button is then highlighted even
      // if the saved mode is All.
      bool signOn = mode != searchMode;
      GUILayout.BeginHorizontal();
      if (GUILayout.Button(L.T(SearchModeKeys[(int)mode]) + " ▾", signOn || mode != SearchMode.All ? Skin.TabOn : Skin.Tab, GUILayout.Width(Skin.Px(124)))) later.Add(delegate { searchModesOpen = !searchModesOpen; });
      Hover(GUILayoutUtility.GetLastRect(), L.T("find.mode_hint"));
      string before = searchText;
      string edited = GUILayout.TextField(searchText, 60, Skin.Field);
      Rect fieldRect = GUILayoutUtility.GetLastRect();
      // The placeholder is only painted over an empty field while no control has keyboard focus.
      if (edited.Length == 0 && Event.current.type == EventType.Repaint && GUIUtility.keyboardControl == 0) GUI.Label(new Rect(fieldRect.x + Skin.Px(8), fieldRect.y, fieldRect.width, fieldRect.height), L.T("find.placeholder"), Skin.RowDim);
      if (edited != before)
      {
        searchText = edited;
        // Results read searchShown, which the queued delegate sets later to the trimmed text.
        later.Add(delegate { searchShown = searchText.Trim(); });
      }
      // Decided on the text the layout pass saw, so a typed key never adds a control mid-event.
      if (before.Length > 0 && GUILayout.Button("×", Skin.Tab, GUILayout.Width(Skin.Px(28)))) later.Add(ClearSearch);
      GUILayout.EndHorizontal();
      Hover(fieldRect, L.T("find.hint"));
      if (searchModesOpen) SearchModes();
    }

    static void SearchModes()
    {
      // At least two buttons per row, about Px(150) each. With contentWidth 600, Px(150) 150 and a
      // margin of 5, per is 4 and w is floor((600 − 25) / 4) = 143.
      int per = Mathf.Max(2, Mathf.FloorToInt(contentWidth / Skin.Px(150)));
      float w = Mathf.Floor((contentWidth - Skin.Tab.margin.left * (per + 1)) / per);
      for (int start = 0; start < SearchModeKeys.Length; start += per)
      {
        GUILayout.BeginHorizontal();
        for (int i = start; i < Mathf.Min(start + per, SearchModeKeys.Length); i++)
        {
          SearchMode m = (SearchMode)i;
          // Each mode button except All shows its sign after the label.
          if (GUILayout.Button(L.T(SearchModeKeys[i]) + (i > 0 ? "   " + SearchModeSigns[i] : ""), m == searchMode ? Skin.TabOn : Skin.Tab, GUILayout.Width(w)))
            later.Add(delegate
            {
              searchMode = m;
              searchModesOpen = false;
              // a sign already typed is an explicit choice: let it go when the button is picked instead
              string q = searchText.Trim();
              string rest;
              // Strips a typed sign from both text fields, so the picked button's mode is not
              // overridden by it.
              if (EffectiveMode(q, out rest) != SearchMode.All && q.Length > 0 && Array.IndexOf(SearchModeSigns, q[0]) > 0) searchText = searchShown = rest;
            });
        }
        GUILayout.EndHorizontal();
      }
      GUILayout.Label(L.T("find.modes_help"), Skin.Dim);
    }

    static void ClearSearch()
    {
      searchText = searchShown = "";
      // Also drops keyboard focus, so the text field does not keep editing the old text.
      GUIUtility.keyboardControl = 0;
    }

    /// <summary>Searching the catalogue is costly, so do it only when the text or the game's data changes.</summary>
    static void RunSearch(SearchMode mode, string query)
    {
      // Panel mode searches only the label index, never the catalogue.
      List<SearchCatalog.Thing> all = mode == SearchMode.Panel ? null : SearchCatalog.All;
      // Any change in mode, query, language, catalogue version, menu state or dev visibility
      // reruns the search. Otherwise the previous results stand.
      string key = (int)mode + "|" + query + "|" + L.Generation + "|" + SearchCatalog.Version + "|" + InMenu + "|" + showDev;
      if (key == foundFor) return;
      foundFor = key;
      foundPanel.Clear();
      foreach (List<FoundThing> list in foundThings) list.Clear();
      searchProblem = null;
      // An empty query leaves every result list cleared.
      if (query.Length == 0) return;
      // Has compares ordinally, so this lower-cased query matches only lower-case catalogue
      // fields.
      string low = query.ToLowerInvariant();
      // Panel labels are matched with the original query under culture-aware, case-insensitive
      // comparison, and are limited to pages PageAllowed accepts.
      if (mode == SearchMode.All || mode == SearchMode.Name || mode == SearchMode.Panel)
        foreach (SearchHit hit in SearchIndex())
          if (hit.Text.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0 && PageAllowed(hit.PageIndex)) foundPanel.Add(hit);
      if (all == null) return;
      List<SearchCatalog.Condition> conditions = null;
      if (mode == SearchMode.Property)
      {
        string bad;
        conditions = SearchCatalog.ParseConditions(query, out bad);
        // An unparsable condition stops the search with a message naming the bad part.
        // SearchResults shows it along with the property help.
        if (conditions == null) { searchProblem = L.F("find.prop_unknown", bad); return; }
      }
      List<int> which = new List<int>();
      foreach (SearchCatalog.Thing thing in all)
      {
        // Items in the dev category are skipped unless showDev is on.
        if (thing.Kind == SearchCatalog.Kind.Item && !showDev && thing.Entry.Category == "cat.dev") continue;
        string tell;
        switch (mode)
        {
          case SearchMode.Name:
            if (!Has(thing.NameLow, low)) continue;
            tell = KeyAndMod(thing);
            break;

          case SearchMode.Key:
            if (!Has(thing.KeyLow, low)) continue;
            tell = KeyAndMod(thing);
            break;

          case SearchMode.Description:
            if (!Has(thing.DescriptionLow, low)) continue;
            tell = Snippet(thing.DescriptionAll, low);
            break;

          case SearchMode.Mod:
            if (!Has(thing.ModLow, low)) continue;
            tell = KeyAndMod(thing);
            break;

          case SearchMode.Language:
            if (!Has(thing.OtherLow, low)) continue;
            tell = OtherLine(thing.Other, low);
            break;

          case SearchMode.Property:
            // The list is reused across things. Matches fills it with the indices of the matched
            // properties.
            which.Clear();
            if (!SearchCatalog.Matches(thing, conditions, which)) continue;
            tell = PropertyText(thing, which);
            break;

          default:
            // The All mode tries name or key first, then other-language text. The detail line
            // differs by which one matched.
            if (Has(thing.NameLow, low) || Has(thing.KeyLow, low))
            {
              tell = KeyAndMod(thing);
            }
            else if (Has(thing.OtherLow, low))
            {
              tell = OtherLine(thing.Other, low);
            }
            else continue;
            break;
        }
        // Results go into a bucket by Kind. SearchResults reads buckets 0 to 2 as groups 2 to 4.
        foundThings[(int)thing.Kind].Add(new FoundThing { Thing = thing, Detail = tell });
      }
    }

    static bool Has(string text, string low)
    {
      return text != null && text.IndexOf(low, StringComparison.Ordinal) >= 0;
    }

    static string KeyAndMod(SearchCatalog.Thing thing)
    {
      return thing.Prefab + " · " + thing.Mod;
    }

    static string Snippet(string text, string low)
    {
      if (String.IsNullOrEmpty(text)) return "";
      text = text.Replace('\n', ' ');
      // The window starts 20 characters before the match and takes up to 70. For a 200-character
      // text with the match at 50, it covers 30 to 99 with an ellipsis on both sides. A missing
      // match gives −1 − 20, which is clamped to 0.
      int at = Mathf.Max(0, text.ToLowerInvariant().IndexOf(low, StringComparison.Ordinal) - 20);
      string piece = text.Substring(at, Mathf.Min(70, text.Length - at));
      return (at > 0 ? "…" : "") + piece + (at + piece.Length < text.Length ? "…" : "");
    }

    static string OtherLine(string other, string low)
    {
      if (String.IsNullOrEmpty(other)) return "";
      // Returns the first line containing the query, else the first line.
      foreach (string line in other.Split('\n'))
        if (line.ToLowerInvariant().Contains(low)) return line;
      return other.Split('\n')[0];
    }

    static string PropertyText(SearchCatalog.Thing thing, List<int> which)
    {
      System.Text.StringBuilder text = new System.Text.StringBuilder();
      foreach (int i in which)
      {
        if (text.Length > 0) text.Append(" · ");
        // Each matched property is shown by its localized name and formatted value, joined by " ·
        // ".
        text.Append(L.T(SearchCatalog.Properties[i].Key)).Append(' ').Append(SearchCatalog.Number(thing.Values[i]));
      }
      return text.ToString();
    }

    static void SearchResults()
    {
      // Uses searchShown, the text as of the last queued update, not the live field.
      SearchMode mode = EffectiveMode(searchShown, out string query);
      RunSearch(mode, query);
      if (query.Length == 0)
      {
        // An empty property or mod query shows that mode's help in place of results.
        if (mode == SearchMode.Property) PropertyHelp();
        else if (mode == SearchMode.Mod) ModHelp();
        else GUILayout.Label(L.T("find.empty_query"), Skin.Dim);
        return;
      }
      if (searchProblem != null) { GUILayout.Label(searchProblem, Skin.Warn); PropertyHelp(); return; }
      if (SearchCatalog.Building && mode != SearchMode.Panel) GUILayout.Label(L.T("common.loading"), Skin.Dim);
      // Slot 0 holds the total, slot 1 the panel hits, and slots 2 to 4 the catalogue buckets by
      // Kind.
      int[] counts = { 0, foundPanel.Count, foundThings[0].Count, foundThings[1].Count, foundThings[2].Count };
      counts[0] = counts[1] + counts[2] + counts[3] + counts[4];
      if (counts[0] == 0) { if (!SearchCatalog.Building || mode == SearchMode.Panel) GUILayout.Label(L.T("find.nothing"), Skin.Dim); return; }
      // A saved group falls back to 0 (everything) when it is out of range or has no hits now.
      int group = searchGroup < counts.Length && counts[searchGroup] > 0 ? searchGroup : 0;
      int shown = 0;
      for (int i = 1; i < counts.Length; i++) if (counts[i] > 0) shown++;
      // Group chips and section titles appear only when more than one group has hits. Chip 0 is
      // always included then.
      if (shown > 1)
      {
        GUILayout.BeginHorizontal();
        for (int i = 0; i < counts.Length; i++)
          if (i == 0 || counts[i] > 0) { int at = i; if (Chip(L.F(SearchGroupKeys[i], counts[i]), group == i, L.T("find.dom_hint"), true)) later.Add(delegate { searchGroup = at; }); }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
      }
      // The combined view shows FewPerGroup per group; a single group shows up to ManyPerGroup.
      int limit = group == 0 && shown > 1 ? FewPerGroup : ManyPerGroup;
      // Group 1 is panel labels. Catalogue bucket kind belongs to group kind + 2.
      if (group == 0 || group == 1) PanelHits(limit, shown > 1);
      for (int kind = 0; kind < foundThings.Length; kind++) { if (group != 0 && group != kind + 2) continue; ThingHits(kind, limit, shown > 1); }
    }

    static void PanelHits(int limit, bool titled)
    {
      if (foundPanel.Count == 0) return;
      if (titled) GUILayout.Label(L.F(SearchGroupKeys[1], foundPanel.Count), Skin.Section);
      for (int i = 0; i < foundPanel.Count && i < limit; i++)
      {
        SearchHit hit = foundPanel[i];
        GUILayout.BeginHorizontal();
        if (GUILayout.Button(hit.Text, Skin.ListItem))
          later.Add(delegate { GoTo(hit); });
        GUILayout.Label("" + hit.Page, Skin.RowDim, GUILayout.Width(Skin.Px(110)));
        // A label that names a quick action gets run and favourite buttons. Actions with State
        // show ✓ or ○, and actions without State show ▶.
        QuickAction quick = ActionByLabel(hit.Text);
        if (quick != null)
        {
          // Blocker is optional. With no Blocker the run button gets no blocker text.
          string blocked = quick.Blocker == null ? null : quick.Blocker();
          bool on = quick.State != null && quick.State();
          if (Press(quick.State != null ? on ? "✓" : "○" : "▶", on ? Skin.ButtonOn : Skin.Button, blocked,
            L.T("find.run_hint"), GUILayout.Width(Skin.Px(34)))) later.Add(quick.Run);
          bool starred = favorites.Contains(quick.Id);
          if (Press(starred ? "★" : "☆", starred ? Skin.ButtonOn : Skin.Button, null, L.T(starred ? "fav.remove_hint" : "fav.add_hint"), GUILayout.Width(Skin.Px(34)))) later.Add(delegate { ToggleFavorite(quick.Id); });
        }
        GUILayout.EndHorizontal();
      }
      MoreRow(foundPanel.Count, limit, 1);
    }

    static void ThingHits(int kind, int limit, bool titled)
    {
      List<FoundThing> list = foundThings[kind];
      if (list.Count == 0) return;
      if (titled) GUILayout.Label(L.F(SearchGroupKeys[kind + 2], list.Count), Skin.Section);
      // Only the first limit entries are drawn. MoreRow reports the rest.
      for (int i = 0; i < list.Count && i < limit; i++) ThingRow(list[i]);
      MoreRow(list.Count, limit, kind + 2);
    }

    static void MoreRow(int count, int limit, int group)
    {
      // Draws nothing unless the group was cut short.
      if (count <= limit) return;
      if (limit == FewPerGroup)
      {
        // In the combined view the button switches to that group alone. A single group that is
        // still truncated only shows a note.
        if (GUILayout.Button(L.F("find.show_all", count), Skin.Tab, GUILayout.ExpandWidth(false))) later.Add(delegate { searchGroup = group; });
      }
      else GUILayout.Label(L.T("find.more"), Skin.Dim);
    }
  }
}
