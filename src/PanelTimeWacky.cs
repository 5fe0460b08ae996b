using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace AdminMenu
{
    internal static partial class Panel
    {
        // ━━━━ day bar ━━━━━━━━━━━━━━━━━━━━━

        private static void DayBar(float hours, string blocker)
        {
            Rect r = GUILayoutUtility.GetRect(10f, Skin.Px(56f), GUILayout.ExpandWidth(true));
            float hourWidth = r.width / 24f;
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (blocker == null && e.button == 0 && r.Contains(e.mousePosition))
                    {
                        // Taking hotControl keeps MouseDrag and MouseUp coming to this control
                        // even after the pointer leaves the bar.
                        GUIUtility.hotControl = id;
                        dragStart = e.mousePosition.x;
                        dragHours = 0f;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        // The drag is kept in hours and clamped to one day either way. On a bar
                        // 480 px wide one hour is 20 px, so a 50 px drag to the right previews
                        // +2.5 hours.
                        dragHours = Mathf.Clamp((e.mousePosition.x - dragStart) / hourWidth, -24f, 24f);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        // The value is copied before dragHours is cleared, because the queued
                        // lambda runs later and must see this drag's shift, not zero.
                        float shift = dragHours;
                        dragHours = 0f;
                        // Anything under one minute is dropped, so a click with no movement passes
                        // no time.
                        if (Mathf.Abs(shift) >= 1f / 60f)
                            later.Add(() => SkipHours(shift));
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    float shown = hours + dragHours;
                    Rect strip = new Rect(r.x, r.y, r.width, r.height - Skin.Px(20f));
                    Color tint = GUI.color;
                    if (blocker != null)
                        GUI.color = Faded(tint);
                    GUI.DrawTextureWithTexCoords(strip, Skin.DayGradient,
                        new Rect((shown - 12f) / 24f, 0f, 1f, 1f));
                    // Floor and ceil cover the whole visible window including both partial ends.
                    // The hour may be negative or past 23 here, and Mod24 folds it back for the
                    // labels.
                    for (int h = Mathf.FloorToInt(shown - 12f); h <= Mathf.CeilToInt(shown + 12f); h++)
                    {
                        // ticks sit on the grid of WHOLE hours, as the real clock does —
                        // a half-hour tick at a fractional position would move as one drags.
                        float x = r.center.x + (h - shown) * hourWidth;
                        if (x < r.x || x > r.xMax)
                            continue;
                        // Every third hour gets a full-height tick and the rest get a 35% one.
                        // Only the six-hourly ticks carry a clock label.
                        bool major = Mod24(h) % 3 == 0;
                        GUI.DrawTexture(new Rect(x, strip.yMax - (major ? strip.height : strip.height * .35f),
                            1f, major ? strip.height : strip.height * .35f), Skin.Tick);
                        if (major && Mod24(h) % 6 == 0)
                            GUI.Label(
                                new Rect(x - Skin.Px(24f), strip.yMax, Skin.Px(48f), Skin.Px(20f)),
                                Mod24(h).ToString("00") + ":00", Skin.Hint);
                    }
                    // The fixed centre line marks the time that will be set on release.
                    GUI.DrawTexture(new Rect(r.center.x - 1f, r.y, 2f, strip.height), Skin.Mark);
                    // The tint is restored in every case, since a blocked bar faded GUI.color
                    // above.
                    GUI.color = tint;
                    break;
            }
            Hover(r, blocker ?? L.T("time.bar_hint"));
        }

        /// Passing time is not a command of its own — it goes through `skiptime`. A relayed
        /// client hands it to the host instead.
        private static void SkipHours(float hours)
        {
            EnvMan env = EnvMan.instance;
            if (!env || !ZNet.instance)
                return;
            // Hours become game seconds through the day length. With a 1800 s day, 2 hours gives
            // 150 s.
            double seconds = hours / 24.0 * env.m_dayLengthSec;
            // A backward skip is capped at the world's current time, so time can never be set
            // before zero.
            seconds = Math.Max(seconds, -ZNet.instance.GetTimeSeconds());
            if (HostLink.Relayed)
                HostLink.SkipTime(seconds);
            else
                Commands.Run("skiptime " + seconds.ToString("0.##", CultureInfo.InvariantCulture));
        }

        private static void WeatherSection(EnvMan env)
        {
            EnvSetup current = env.GetCurrentEnvironment();
            bool forced = !string.IsNullOrEmpty(env.m_debugEnv);
            GUILayout.Label(
                L.F("time.weather_now", WeatherName(current != null ? current.m_name : "—")) +
                (forced ? L.T("time.weather_manual") : ""), Skin.Dim);
            string blocker = Commands.Blocker("env");

            float gap = Skin.Button.margin.left;
            // Two buttons share a row. Three button margins are taken off before halving, and the
            // result is floored so the pair never overflows the content width.
            float width = Mathf.Floor((contentWidth - gap * 3f) / 2f);
            IReadOnlyList<EnvSetup> all = env.m_environments;
            for (int i = 0; i < all.Count; i += 2)
            {
                GUILayout.BeginHorizontal();
                for (int j = i; j < Mathf.Min(i + 2, all.Count); j++)
                {
                    // A null environment gets an empty name. Its button still sends "env " with
                    // nothing after it.
                    string name = all[j] != null ? all[j].m_name : "";
                    // A button is highlighted only while an environment is forced and its name
                    // matches.
                    bool on = forced && env.m_debugEnv == name;
                    if (Press(WeatherName(name), on ? Skin.ListItemOn : Skin.ListItem, blocker,
                        "env " + name + L.T("time.env_hint"), GUILayout.Width(width)))
                        Commands.Run("env " + name);
                }
                GUILayout.EndHorizontal();
            }
            if (Button(L.T("time.reset_weather"), "resetenv", L.T("time.reset_weather_hint")))
                Commands.Run("resetenv");
            GUILayout.Label(L.T("time.weather_note"), Skin.Dim);
        }

        private static string WeatherName(string name)
        {
            // A forced environment can be anything a mod registered, so a name without a
            // translation is shown as it is.
            return WeatherNames.TryGetValue(name, out string key) ? L.T(key) : name;
        }

        private static int Mod24(int hour)
        {
            // The % operator keeps the sign of the dividend, so -1 % 24 is -1. Adding 24 and
            // taking the remainder again turns it into 23.
            return ((hour % 24) + 24) % 24;
        }

        private static string Clock(float hours)
        {
            // Repeat wraps into [0, 24), so 25.5 shows as 01:30. Flooring keeps 23.999 at 23:59
            // instead of 24:00.
            int total = Mathf.FloorToInt(Mathf.Repeat(hours, 24f) * 60f);
            return (total / 60).ToString("00") + ":" + (total % 60).ToString("00");
        }

        private static string Shift(float hours)
        {
            // The shift is rounded to whole minutes. -0.25 h reads as a minus sign and 15 minutes,
            // and 1.5 h reads as 1 hour and 30 minutes.
            int minutes = Mathf.RoundToInt(Mathf.Abs(hours) * 60f);
            return (hours < 0f ? "−" : "+") +
                (minutes >= 60 ? L.F("unit.hours", minutes / 60) + " " : "") +
                L.F("unit.minutes", (minutes % 60).ToString("00"));
        }

        // ━━━━ Wacky's Database ━━━━━━━━━━━━━

        // Present when its console commands are registered.
        internal static bool WackyInstalled
        {
            get { return Commands.Exists("wackydb_reload"); }
        }

        private static string WackyVersion()
        {
            // The result is empty when no loaded plugin has this GUID.
            return Chainloader.PluginInfos.TryGetValue(WackyGuid, out PluginInfo info) ? info.Metadata.Version.ToString() : "";
        }

        /// One line that says Wacky's Database is present and opens its page. Absent,
        /// nothing is drawn.
        private static void WackyEntry()
        {
            if (!WackyInstalled)
                return;
            // WackysDatabase's title and version are its own English, as everything it
            // prints is; only the translated half joins them.
            if (Press("WackysDatabase  " + WackyVersion(), Skin.Button, null, L.T("wacky.entry_hint")))
                later.Add(() => { wackyPage = true; scroll = Vector2.zero; });
        }

        /// The page itself.
        private static void WackyPage()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("WackysDatabase  " + WackyVersion(), Skin.Section);
            GUILayout.FlexibleSpace();
            if (Press(L.T("recipe.back"), Skin.Button, null, L.T("wacky.back_hint"), GUILayout.Width(Skin.Px(110f))))
                later.Add(() => wackyPage = false);
            GUILayout.EndHorizontal();

            // The header and back button are drawn before this check, so the page can still be
            // left after the mod disappears.
            if (!WackyInstalled)
            {
                GUILayout.Label(L.T("wacky.missing"), Skin.Warn);
                return;
            }
            GUILayout.Label(L.T("wacky.note"), Skin.Dim);

            if (Section(L.T("wacky.reload"), "wacky:reload"))
            {
                GUILayout.BeginHorizontal();
                WackyButton(L.T("wacky.reload_slow"), "wackydb_reload", L.T("wacky.reload_slow_hint"));
                WackyButton(L.T("wacky.reload_fast"), "wackydb_reload_fast", L.T("wacky.reload_fast_hint"));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                WackyButton(L.T("wacky.snapshot"), "wackydb_snapshot", L.T("wacky.snapshot_hint"));
                WackyButton(L.T("wacky.clear_cache"), "wackydb_clearcache", L.T("wacky.clear_cache_hint"));
                GUILayout.EndHorizontal();
                if (Press(L.T("wacky.open_folder"), Skin.Button, null, WackyFolder()))
                    later.Add(OpenWackyFolder);
            }

            if (Section(L.T("wacky.object"), "wacky:object"))
            {
                GUILayout.Label(L.T("wacky.object_note"), Skin.Dim);
                GUILayout.BeginHorizontal();
                foreach (string kind in WackyKinds)
                {
                    string chosen = kind;
                    if (GUILayout.Button(L.T(WackyKindKey(kind)), kind == wackyKind ? Skin.TabOn : Skin.Tab))
                        later.Add(() => { wackyKind = chosen; wackyPick = ""; });
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("tab.search"), Skin.RowLabel, GUILayout.Width(Skin.Px(70f)));
                wackyFilter = GUILayout.TextField(wackyFilter, 40, Skin.Field);
                GUILayout.EndHorizontal();
                WackyObjectList();
                string pick = wackyPick;
                bool any = pick.Length > 0;
                GUILayout.Label(any ? L.F("wacky.picked", pick) : L.T("wacky.pick_first"), any ? Skin.Value : Skin.Dim);
                GUILayout.BeginHorizontal();
                WackyButton(L.T("wacky.save_yaml"), "wackydb_save_" + wackyKind, L.T("wacky.save_yaml_hint"), any ? pick : null);
                if (wackyKind == "item")
                    WackyButton(L.T("wacky.save_recipeitem"), "wackydb_save_recipeitem", L.T("wacky.save_recipeitem_hint"), any ? pick : null);
                if (wackyKind == "item")
                    WackyButton(L.T("wacky.describe"), "wackydb_describe", L.T("wacky.describe_hint"), any ? pick : null);
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("wacky.clone_name"), Skin.RowLabel, GUILayout.Width(Skin.Px(150f)));
                wackyCloneName = GUILayout.TextField(wackyCloneName, 60, Skin.Field);
                GUILayout.EndHorizontal();
                string newName = FirstWord(wackyCloneName);
                // The request stays null unless both a pick and a name exist, which keeps both
                // clone buttons disabled.
                string request = any && newName.Length > 0 ? pick + " " + newName : null;
                GUILayout.BeginHorizontal();
                // The generic clone takes the kind as its first word. The recipe-and-item clone
                // takes only the pick and the new name.
                WackyButton(L.T("wacky.clone"), "wackydb_clone", L.T("wacky.clone_hint"), request == null ? null : WackyCloneKind() + " " + request);
                if (wackyKind == "item")
                    WackyButton(L.T("wacky.clone_recipeitem"), "wackydb_clone_recipeitem", L.T("wacky.clone_recipeitem_hint"), request);
                GUILayout.EndHorizontal();
            }

            if (Section(L.T("wacky.bulk"), "wacky:bulk"))
            {
                GUILayout.Label(L.T("wacky.bulk_note"), Skin.Dim);
                // The columns are the label key, the command, and a fixed argument. Only the
                // pieces dump is given one.
                string[,] bulk =
                {
                    { "wacky.kind_item", "wackydb_all_items", "" },
                    { "wacky.kind_recipe", "wackydb_all_recipes", "" },
                    { "wacky.kind_piece", "wackydb_all_pieces", "Hammer" },
                    { "wacky.kind_creature", "wackydb_all_creatures", "" },
                    { "wacky.kind_pickable", "wackydb_all_pickables", "" },
                    { "wacky.kind_se", "wackydb_all_se", "" },
                    { "wacky.kind_projectile", "wackydb_all_projectiles", "" },
                    { "wacky.kind_aoe", "wackydb_all_aoes", "" },
                };
                for (int i = 0; i < bulk.GetLength(0); i += 2)
                {
                    GUILayout.BeginHorizontal();
                    for (int j = i; j < Mathf.Min(i + 2, bulk.GetLength(0)); j++)
                        WackyButton(L.T(bulk[j, 0]), bulk[j, 1], L.F("wacky.bulk_hint", bulk[j, 1]), bulk[j, 2]);
                    GUILayout.EndHorizontal();
                }
            }

            if (Section(L.T("wacky.lists"), "wacky:lists"))
            {
                GUILayout.BeginHorizontal();
                WackyButton("VFX", "wackydb_vfx", L.T("wacky.lists_hint"));
                WackyButton("SFX", "wackydb_sfx", L.T("wacky.lists_hint"));
                WackyButton("FX", "wackydb_fx", L.T("wacky.lists_hint"));
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                WackyButton(L.T("wacky.materials"), "wackydb_material", L.T("wacky.lists_hint"));
                WackyButton(L.T("wacky.hammers"), "wackydb_get_piecehammers", L.T("wacky.lists_hint"));
                WackyButton(L.T("wacky.help"), "wackydb_help", L.T("wacky.help_hint"));
                GUILayout.EndHorizontal();
            }
        }

        /// One of WackysDatabase's commands as a button: disabled while the command is
        /// missing, with that in the hint. A null args blocks it with the hint saying so.
        private static void WackyButton(string label, string command, string hint, string args = "")
        {
            // WackysDatabase's titles and command names are its own English; only the
            // AdminMenu text around them is translated.
            string gate = !Commands.Exists(command) ? L.F("block.no_command", command) : args == null ? L.T("wacky.need_object") : null;
            if (Press(label, Skin.Button, gate, command + (string.IsNullOrEmpty(args) ? "" : " " + args) + " — " + hint))
            {
                // Trim drops the trailing space left when args is empty.
                string line = (command + " " + args).Trim();
                later.Add(() => Commands.RunDirect(line));
            }
        }

        /// The one exception to naming what was picked: a pickable that is really a tree is
        /// to be edited as a Tree, and treebase is the kind that asks the same.
        private static string WackyCloneKind()
        {
            if (wackyKind != "pickable")
                return wackyKind;
            // Without a loaded scene no prefab can be checked, and the kind stays pickable.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(wackyPick) : null;
            return prefab && prefab.GetComponent<TreeBase>() ? "treebase" : "pickable";
        }

        private static string WackyKindKey(string kind)
        {
            switch (kind)
            {
                case "recipe": return "wacky.kind_recipe";
                case "piece": return "wacky.kind_piece";
                case "creature": return "wacky.kind_creature";
                case "pickable": return "wacky.kind_pickable";
                // Any kind not listed falls back to the item label.
                default: return "wacky.kind_item";
            }
        }

        /// Every object of a kind with its displayed name, filtered the way the spawn and
        /// effects lists are — on the name as well as the prefab, since that is what the
        /// player knows.
        private static void WackyObjectList()
        {
            List<KeyValuePair<string, string>> all = WackyObjects(wackyKind);
            string filter = wackyFilter.Trim();
            wackyScroll = GUILayout.BeginScrollView(wackyScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none, GUILayout.Height(Skin.Px(180f)));
            int shown = 0;
            foreach (KeyValuePair<string, string> entry in all)
            {
                if (!Found(entry.Value, entry.Key, filter))
                    continue;
                // The list stops at the 81st match, so shown > 80 afterwards means more matches
                // exist and the narrowing hint is shown.
                if (++shown > 80)
                    break;
                string prefab = entry.Key;
                if (GUILayout.Button(entry.Value + "  (" + prefab + ")", prefab == wackyPick ? Skin.ListItemOn : Skin.ListItem))
                    later.Add(() => { wackyPick = prefab; GUIUtility.keyboardControl = 0; });
            }
            // An empty catalogue means the world data is still loading or no world is loaded yet.
            if (all.Count == 0)
                GUILayout.Label(L.T(InWorld ? "common.loading" : "wacky.list_in_world"), Skin.Dim);
            else if (shown == 0)
                GUILayout.Label(L.T("spawn.nothing"), Skin.Dim);
            else if (shown > 80)
                GUILayout.Label(L.T("wacky.narrow"), Skin.Dim);
            GUILayout.EndScrollView();
        }

        private static List<KeyValuePair<string, string>> WackyObjects(string kind)
        {
            // The lists are kept until what they were built from changes.
            int source = (ObjectDB.instance ? ObjectDB.instance.m_items.Count + ObjectDB.instance.m_recipes.Count * 7919 : 0) +
                (ZNetScene.instance ? ZNetScene.instance.m_prefabs.Count * 104729 : 0);
            if (source != wackyListsFor)
            {
                wackyLists.Clear();
                wackyListsFor = source;
            }
            if (wackyLists.TryGetValue(kind, out List<KeyValuePair<string, string>> kept))
                return kept;

            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            // Entries are deduplicated by prefab, so the first name met for a prefab is the one
            // kept.
            HashSet<string> seen = new HashSet<string>();
            ObjectDB db = ObjectDB.instance;
            // Items and creatures come from the same catalogues the spawn lists read.
            void Add(string prefab, string name)
            {
                if (!string.IsNullOrEmpty(prefab) && seen.Add(prefab))
                    list.Add(new KeyValuePair<string, string>(prefab, string.IsNullOrEmpty(name) ? prefab : name));
            }
            if (kind == "item")
            {
                foreach (Spawner.Entry item in Spawner.Items)
                    Add(item.Prefab, item.Name);
            }
            else if (kind == "creature")
            {
                foreach (Spawner.Entry creature in Spawner.Monsters)
                    Add(creature.Prefab, creature.Name);
            }
            else if (kind == "recipe" && db)
            {
                foreach (Recipe recipe in db.m_recipes)
                {
                    if (recipe && recipe.m_item)
                        Add(recipe.name, Localize(recipe.m_item.m_itemData?.m_shared?.m_name) + " · " + recipe.m_item.gameObject.name);
                }
            }
            else if (kind == "piece" && db)
            {
                // A piece is reached through the build table of a tool, so the pieces
                // shown are the ones that can really be built.
                foreach (GameObject hammer in db.m_items)
                {
                    PieceTable table = hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
                    if (!table || table.m_pieces == null)
                        continue;
                    foreach (GameObject piece in table.m_pieces)
                        if (piece)
                            Add(piece.name, Localize(piece.GetComponent<Piece>()?.m_name));
                }
            }
            else if (kind == "pickable" && ZNetScene.instance)
            {
                // Tree bases are listed with the pickables so they can be cloned under the
                // treebase kind.
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    if (prefab && (prefab.GetComponent<Pickable>() || prefab.GetComponent<TreeBase>()))
                        Add(prefab.name, Localize(prefab.GetComponent<Pickable>()?.m_overrideName ?? prefab.GetComponent<Piece>()?.m_name));
            }
            // The list is sorted by the name shown, in the player's culture.
            list.Sort((a, b) => string.Compare(a.Value, b.Value, StringComparison.CurrentCulture));
            wackyLists[kind] = list;
            return list;
        }

        private static string Localize(string token)
        {
            if (string.IsNullOrEmpty(token) || Localization.instance == null)
                return token;
            string text = Localization.instance.Localize(token);
            // A result that starts with "[" is treated as untranslated, and the raw token is kept.
            return text.StartsWith("[") ? token : text;
        }

        private static string WackyFolder()
        {
            return Path.Combine(Paths.ConfigPath, "wackysDatabase");
        }

        private static void OpenWackyFolder()
        {
            string folder = WackyFolder();
            if (!Directory.Exists(folder))
            {
                Commands.AddLog("<color=#e0a040>" + L.F("wacky.no_folder", folder) + "</color>");
                return;
            }
            // The folder path is turned into a file URI so OpenURL hands it to the system.
            Application.OpenURL(new Uri(folder).AbsoluteUri);
        }

        static Panel()
        {
            Pages = new string[] { "tab.player", "tab.world", "tab.time", "tab.spawn", "tab.effects", "tab.search", "tab.server", "tab.rules" };
            ForcedPlayers = AccessTools.FieldRefAccess<Game, int>("m_forcePlayers");
            DefaultFolded = new string[] { "looks", "reset", "lock", "search:loc.other", "search:loc.prefabs" };
            folded = new HashSet<string>(DefaultFolded);
            TabOrder = new int[] { 0, 1, 3, 4, 5, 6, 7 };
            logSeen = -1;
            gotoX = "";
            gotoZ = "";
            skillAmount = "10";
            deleteFilter = "";
            unbanId = "";
            newAdminId = "";
            radiusText = "1000";
            searchInput = "";
            searchFilter = "";
            windAngle = -1f;
            windForce = 0.5f;
            deleteRadius = 5f;
            MenuPages = new int[] { 3, 7 };
            ruleScope = RuleScope.World;
            TabIconItems = new string[] { "HelmetBronze", "Stone", "", "Coins", "MeadHealthMinor", "Wishbone", "Lantern", "Hammer" };
            dropCells = new List<DropCell>();
            dropMessage = "";
            dropChance = "100";
            dropSlot = -1;
            effectDuration = "";
            effectInput = "";
            effectFilter = "";
            byLabelLanguage = -1;
            BannedList = AccessTools.FieldRefAccess<ZNet, SyncedList>("m_bannedList");
            targetName = "";
            rowsWanted = -2;
            recipeSlot = -1;
            recipeSearch = "";
            recipeCategory = AllCategories;
            recipeEntries = new Dictionary<string, Spawner.Entry>();
            pickerVersion = -1;
            pickerLanguage = -1;
            SpeedSteps = new float[] { 0.1f, 0.25f, 0.5f, 0.75f, 1f, 1.25f, 1.5f, 2f, 3f, 4f, 5f, 10f, 20f, 50f, 100f };
            rulesItemCount = -1;
            rulesReadCount = -1;
            repairRadius = -1f;
            repairNowRadius = 30f;
            chestInput = "";
            chestFilter = "";
            SearchModeKeys = new string[] { "find.mode_all", "find.mode_name", "find.mode_key", "find.mode_desc", "find.mode_prop", "find.mode_mod", "find.mode_lang", "find.mode_panel" };
            SearchModeSigns = new char[] { ' ', '!', '#', '?', '=', '@', '~', '/' };
            SearchGroupKeys = new string[] { "find.dom_all", "find.dom_panel", "find.dom_items", "find.dom_creatures", "find.dom_effects" };
            SearchPrefixes = new string[,]
            {
                { "player.", "0" }, { "head.", "0" }, { "dev.", "0" },
                { "world.", "1" }, { "time.", "1" }, { "weather.", "1" }, { "sets.", "1" },
                { "spawn.", "3" }, { "drop.", "3" }, { "recipe.", "3" },
                { "fx.", "4" },
                { "search.", "5" }, { "loc.", "5" },
                { "server.", "6" }, { "players.", "6" },
                { "rules.", "7" }, { "lock.", "7" },
                { "settings.", "9" },
                { "mods.", "8" }, { "wacky.", "8" },
                { "sets.keep", "0" }, { "players.settings", "7" }, { "players.rows", "7" },
                { "players.apply_all", "7" }, { "players.as_before", "7" },
            };
            searchText = "";
            searchShown = "";
            searchMode = SearchMode.All;
            searchIndexLanguage = -1;
            foundThings = new List<FoundThing>[] { new List<FoundThing>(), new List<FoundThing>(), new List<FoundThing>() };
            bookmarkName = "";
            itemSetKeep = true;
            savedState = "";
            spawnCategory = AllCategories;
            spawnAmount = "1";
            spawnCount = "1";
            spawnInput = "";
            spawnFilter = "";
            spawnQuality = 1;
            spawnLevel = 1;
            // Matches any tag other than an opening or closing color, b or i.
            UnsupportedTags = new Regex("<(?!/?(color|b|i)\\b)[^>]*>");
            shownVersion = -1;
            shownLanguage = -1;
            stackInput = "";
            // Private game methods are bound to delegates once, here, instead of being looked up
            // on every call.
            UpdateKnownRecipes = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateKnownRecipesList"));
            UpdateAvailablePieces = AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));
            UpdateCraftingPanel = AccessTools.MethodDelegate<Action<InventoryGui, bool>>(AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new Type[] { typeof(bool) }));
            UpdateRegisters = AccessTools.MethodDelegate<Action<ObjectDB>>(AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"));
            lockKeepMine = true;
            StepMinutes = new float[] { -300f, -60f, -30f, -5f, 5f, 30f, 60f, 300f };
            WeatherNames = new Dictionary<string, string>
            {
                { "Clear", "weather.clear" },
                { "Twilight_Clear", "weather.twilight_clear" },
                { "Misty", "weather.misty" },
                { "Rain", "weather.rain" },
                { "LightRain", "weather.light_rain" },
                { "ThunderStorm", "weather.thunderstorm" },
                { "Snow", "weather.snow" },
                { "SnowStorm", "weather.snowstorm" },
                { "Twilight_Snow", "weather.twilight_snow" },
                { "Twilight_SnowStorm", "weather.twilight_snowstorm" },
                { "SwampRain", "weather.swamp_rain" },
                { "Ashrain", "weather.ash_rain" },
                { "Mistlands_clear", "weather.mistlands_clear" },
                { "Mistlands_rain", "weather.mistlands_rain" },
                { "Mistlands_thunder", "weather.mistlands_thunder" },
                { "nofogts", "weather.no_fog" },
            };
            wackyKind = "item";
            wackyFilter = "";
            wackyPick = "";
            wackyCloneName = "";
            WackyKinds = new string[] { "item", "recipe", "piece", "creature", "pickable" };
            wackyLists = new Dictionary<string, List<KeyValuePair<string, string>>>();
            // -1 never equals a computed key, so the first request always builds the lists.
            wackyListsFor = -1;
        }

        private sealed class DropCell
        {
            public string Item = "";
            public int Min = 1;
            public int Max = 1;
            public float Chance = 1f;
        }
    }
}
