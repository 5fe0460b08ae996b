/*
 * Draws part of an IMGUI admin window: the collapsible command log at the bottom, the delayed
 * hover tooltip, and the Player and World pages, plus thin entry points that let other panels
 * reuse the window's styles, folding sections, hints and deferred actions. Every method runs on
 * each GUI event and reads live game state to decide what each toggle, label and button shows.
 * Clicks act in one of two ways: by sending a console command string through Commands.Run, or by
 * queuing a delegate on the shared later list so state is not changed in the middle of drawing.
 * Scroll positions, text field contents, picked indices and list caches live in static fields
 * shared across the partial class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>
    /// The window itself. Everything here borrows Skin's textures; nothing is
    /// drawn with a colour of its own, so the whole look lives in one file.
    /// </summary>
    internal static partial class Panel
    {
        // Entry points for AdminMenu.Api, which bridge panels call to match the
        // look and build the menu's own widgets. Thin on purpose: they reuse the
        // later-queue and folding the menu has for itself.
        internal static GUIStyle ApiStyle(string name)
        {
            // GUIStyle has no indexer, so this is the lookup table. Unknown names
            // fall back to the ordinary label rather than returning null.
            switch (name)
            {
                case "Button":   return Skin.Button;
                case "ButtonOn": return Skin.ButtonOn;
                case "Danger":   return Skin.Danger;
                case "Tab":      return Skin.Tab;
                case "TabOn":    return Skin.TabOn;
                case "Label":    return Skin.Label;
                case "RowLabel": return Skin.RowLabel;
                case "Value":    return Skin.Value;
                case "Dim":      return Skin.Dim;
                case "Warn":     return Skin.Warn;
                case "Section":  return Skin.Section;
                case "Title":    return Skin.Title;
                case "Field":    return Skin.Field;
                case "ListItem": return Skin.ListItem;
                case "ListItemOn": return Skin.ListItemOn;
                case "Cell":     return Skin.Cell;
                case "CellOn":   return Skin.CellOn;
                case "SliderTrack": return Skin.SliderTrack;
                case "SliderThumb": return Skin.SliderThumb;
            }
            // The ?? covers a Skin.Label that is still null, in which case Unity's default label
            // style is returned, so a caller is not handed null from Skin.
            return Skin.Label ?? GUI.skin.label;
        }

        /// <summary>
        /// Returns whatever Section returns for the prefixed key, which the pages here treat as
        /// "draw the body"; for example, a bridge key of stats is stored as mod:stats.
        /// </summary>
        internal static bool ApiSection(string title, string key)
        {
            // Give bridges their own folding namespace so a mod section can never
            // collide with, or be mistaken for, one of the menu's own.
            return Section(title, "mod:" + key);
        }

        internal static void ApiHint(Rect rect, string text)
        {
            // Goes through the same Hover call the menu's own rows use, so a bridge's hint gets
            // the same delayed tooltip.
            Hover(rect, text);
        }

        internal static void ApiLater(Action action)
        {
            // A null action is ignored rather than queued.
            if (action != null)
            {
                later.Add(action);
            }
        }

        /// <summary>
        /// Draws the log strip: a full-width clickable bar with an arrow and caption, the newest
        /// log line beside the caption while shut, and a fixed-height scroll list of every entry
        /// while open.
        /// </summary>
        private static void Footer()
        {
            GUILayout.Space(Skin.Px(4f));
            // The 10 px minimum width is overridden by ExpandWidth, so the bar spans the window;
            // only the height scales with Skin.Px.
            Rect bar = GUILayoutUtility.GetRect(10f, Skin.Px(24f), GUILayout.ExpandWidth(true));
            // The whole bar is a single button with empty content. The arrow and text are painted
            // over it afterwards, so a click anywhere on the bar toggles the log.
            if (GUI.Button(bar, GUIContent.none, Skin.Row))
            {
                // Deferred through later so that logOpen, which decides whether the scroll view
                // below is laid out at all, does not flip partway through drawing.
                later.Add(delegate { logOpen = !logOpen; });
            }

            // A triangle for whether it's open; the message itself when it's shut.
            float arrow = Skin.Px(12f);
            GUI.DrawTexture(new Rect(bar.x + Skin.Px(2f), bar.y + (bar.height - arrow) / 2f, arrow, arrow),
                logOpen ? Skin.ArrowDown : Skin.ArrowRight);
            string log = L.T("footer.log");
            // The caption is measured so the last-message preview can start just after it.
            float labelWidth = Skin.Section.CalcSize(new GUIContent(log)).x;
            GUI.Label(new Rect(bar.x + arrow + Skin.Px(6f), bar.y, labelWidth, bar.height), log, Skin.Section);
            if (!logOpen && Commands.Log.Count > 0)
            {
                // The preview width subtracts the arrow, the caption and 16 scaled px so it stays
                // inside the bar; for example, a bar 300 wide with a 12 px arrow and a 40 px
                // caption at scale 1 leaves 232.
                GUI.Label(new Rect(bar.x + arrow + labelWidth + Skin.Px(14f), bar.y,
                    bar.width - arrow - labelWidth - Skin.Px(16f), bar.height),
                    Commands.Log[Commands.Log.Count - 1], Skin.LogLine);
            }
            // The hint text follows the state, telling the user whether a click will open or close
            // the log.
            Hover(bar, L.T(logOpen ? "footer.log_close" : "footer.log_open"));

            if (!logOpen)
            {
                // While shut, nothing more is laid out, so the closed log takes no space beyond
                // the bar.
                return;
            }
            // LogVersion differing from logSeen means an entry arrived since the last
            // scroll-to-bottom; logSeen records the version that was followed.
            if (logSeen != Commands.LogVersion)
            {
                // A new entry: follow it down. Scrolling back up stays until the next one.
                logSeen = Commands.LogVersion;
                // float.MaxValue is clamped by the scroll view to the bottom of its content.
                logScroll.y = float.MaxValue;
            }
            // GUIStyle.none behind the scrollbar keeps the boxed track the menu's
            // outer scroll uses; the light skin version is what showed as white.
            logScroll = GUILayout.BeginScrollView(logScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, Skin.LogBox,
                GUILayout.Height(Skin.Px(130f)));
            if (Commands.Log.Count == 0)
            {
                // Shown instead of a blank box; the loop below then draws nothing.
                GUILayout.Label(L.T("footer.log_empty"), Skin.Dim);
            }
            foreach (string line in Commands.Log)
            {
                // Every entry is laid out on each event, in the list's own order.
                GUILayout.Label(line, Skin.Log);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Shows the current hover text near the cursor once it has stayed the same for 0.35 s of
        /// unscaled time, so a paused or slowed game clock does not hold the tip back.
        /// </summary>
        private static void DrawHoverTip()
        {
            // Only drawn on Repaint. Rows register their tips during Layout, before
            // the new hover is known, so the check waits for the next pass.
            if (Event.current.type != EventType.Repaint)
            {
                return;
            }
            string tip = hoverShown;
            if (tip != hoverLast)
            {
                // Any change of text, including a change to empty, restarts the delay clock.
                hoverLast = tip;
                hoverSince = Time.unscaledTime;
            }
            // The spawner's tooltip is the thumbnail; whichever of the two is
            // showing owns the cursor.
            if (string.IsNullOrEmpty(tip) || spawnHover != null || Time.unscaledTime - hoverSince < 0.35f)
            {
                return;
            }

            GUIContent content = new GUIContent(tip);
            // Width is the text's natural width plus 1, capped at 340 scaled px; longer text
            // wraps, and CalcHeight gives the taller box for that width.
            float width = Mathf.Min(Skin.Px(340f), Skin.Tooltip.CalcSize(content).x + 1f);
            float height = Skin.Tooltip.CalcHeight(content, width);
            Vector2 m = Event.current.mousePosition;
            // The tip sits 16 px to the left of the cursor when Plugin.Side is Right, and 16 px to
            // the right otherwise.
            float x = Plugin.Side.Value == PanelSide.Right ? m.x - width - Skin.Px(16f) : m.x + Skin.Px(16f);
            // Keeps the box on screen vertically; the Max(0, …) keeps the clamp range valid when
            // the tip is taller than the screen.
            float y = Mathf.Clamp(m.y + Skin.Px(14f), 0f, Mathf.Max(0f, Screen.height - height));
            // x is clamped the same way; for example, on a 1920 px screen with a 340 px tip, an x
            // of 1700 becomes 1580.
            GUI.Label(new Rect(Mathf.Clamp(x, 0f, Screen.width - width), y, width, height), content, Skin.Tooltip);
        }

        private static void PlayerPage()
        {
            // The page reads the local player's members directly, so it expects a local player to
            // exist whenever it is drawn.
            Player player = Player.m_localPlayer;
            if (Section(L.T("player.modes"), null))
            {
                // Toggle shows the state read here. On a click the command is chosen from the
                // state read again, so when god is on, the command sent is "god off".
                if (Toggle(L.T("player.god"), player.InGodMode(), "god", L.T("player.god_hint")))
                {
                    Commands.Run(player.InGodMode() ? "god off" : "god on");
                }
                if (Toggle(L.T("player.ghost"), player.InGhostMode(), "ghost", L.T("player.ghost_hint")))
                {
                    Commands.Run(player.InGhostMode() ? "ghost off" : "ghost on");
                }
                if (Toggle(L.T("player.fly"), player.IsDebugFlying(), "fly", L.T("player.fly_hint")))
                {
                    // fly takes no argument, so the same command switches it both ways.
                    Commands.Run("fly");
                }
                // One blocker gates the menu's own cheats in this section. When it is non-null it
                // replaces the hint as the shown reason and, through the last argument, marks the
                // row unusable.
                string blocker = Commands.Blocker("god");
                if (CheckRow(L.T("player.stamina"), InfiniteStamina.Enabled, null, blocker ?? L.T("player.stamina_hint"), blocker == null))
                {
                    // The delegate reads Player.m_localPlayer again when it runs instead of using
                    // the player captured above.
                    later.Add(delegate
                    {
                        InfiniteStamina.Enabled = !InfiniteStamina.Enabled;
                        if (InfiniteStamina.Enabled)
                        {
                            // Turning infinite stamina on also fills stamina to its maximum right
                            // away.
                            Player.m_localPlayer.AddStamina(Player.m_localPlayer.GetMaxStamina());
                        }
                    });
                }
                if (Toggle(L.T("player.nocost"), player.NoCostCheat(), "nocost", L.T("player.nocost_hint")))
                {
                    Commands.Run(player.NoCostCheat() ? "nocost off" : "nocost on");
                }
                if (CheckRow(L.T("player.build_anywhere"), BuildAnywhere.Enabled, null, blocker ?? L.T("player.build_anywhere_hint"), blocker == null))
                {
                    // Each flag flips inside the queued delegate, so a second click in the same
                    // pass would queue a second flip.
                    later.Add(delegate { BuildAnywhere.Enabled = !BuildAnywhere.Enabled; });
                }
                if (CheckRow(L.T("player.ignore_wards"), IgnoreWards.Enabled, null, blocker ?? L.T("player.ignore_wards_hint"), blocker == null))
                {
                    later.Add(delegate { IgnoreWards.Enabled = !IgnoreWards.Enabled; });
                }
                DevHammerRows();
                if (Toggle(L.T("player.debugmode"), Player.m_debugMode, "debugmode", L.T("player.debugmode_hint")))
                {
                    Commands.Run("debugmode");
                }
                if (Toggle(L.T("player.dps"), Character.IsDPSDebugEnabled(), "dpsdebug", L.T("player.dps_hint")))
                {
                    Commands.Run("dpsdebug");
                }
            }

            if (Section(L.T("player.freefly"), null))
            {
                // Read once so that the toggle, the note and the camera-jump button all agree
                // within this pass.
                bool freeFlying = GameCamera.InFreeFly();
                if (Toggle(L.T("player.freefly"), freeFlying, "freefly", L.T("player.freefly_hint")))
                {
                    Commands.Run("freefly");
                }
                // What isn't available is disabled with the reason shown.
                string flyBlocker = FreeFlyLoader.Unavailable();
                if (CheckRow(L.T("player.freefly_load"), Plugin.FreeFlyLoadsWorld.Value, null,
                    flyBlocker ?? L.T("player.freefly_load_hint"), flyBlocker == null))
                {
                    // Flips the config entry itself, so the choice is kept wherever Plugin stores
                    // that setting.
                    later.Add(delegate { Plugin.FreeFlyLoadsWorld.Value = !Plugin.FreeFlyLoadsWorld.Value; });
                }
                if (freeFlying && FreeFlyLoader.Note != null)
                {
                    // The loader's note is shown only while free-flying and only when it has one.
                    GUILayout.Label(FreeFlyLoader.Note, Skin.Dim);
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("player.smoothness"), Skin.RowLabel, GUILayout.Width(Skin.Px(120f)));
                // LiveSlider starts from the camera's current smoothness, and its callback sends
                // each new value as an ffsmooth command. The returned value is shown with two
                // decimals in invariant culture, so 0.5 appears as 0.50.
                GUILayout.Label(LiveSlider("ffsmooth", GameCamera.instance.GetFreeFlySmoothness(), 0f, 1f,
                    value => Commands.Run("ffsmooth " + F(value))).ToString("0.00", CultureInfo.InvariantCulture), Skin.Value,
                    GUILayout.Width(Skin.Px(52f)));
                GUILayout.EndHorizontal();
                // GetLastRect here is the whole horizontal row, so the hint covers both the label
                // and the slider.
                Hover(GUILayoutUtility.GetLastRect(), L.T("player.smoothness_hint"));

                // Outside free-fly the button is blocked with the to_camera_blocked text; while
                // free-flying, the goto blocker decides.
                if (Press(L.T("player.to_camera"), Skin.Button, freeFlying ? Commands.Blocker("goto") : L.T("player.to_camera_blocked"),
                    L.T("player.to_camera_hint")))
                {
                    // Only the camera's X and Z are used, passed through Int, because goto is
                    // given two coordinates and the height is dropped.
                    Vector3 at = GameCamera.instance.transform.position;
                    Commands.Run("goto " + Int(at.x) + " " + Int(at.z));
                }
            }

            if (Section(L.T("player.character"), null))
            {
                GUILayout.BeginHorizontal();
                if (Button(L.T("player.heal"), "heal", L.T("player.heal_hint")))
                {
                    Commands.Run("heal");
                }
                if (Button(L.T("player.puke"), "puke", L.T("player.puke_hint")))
                {
                    Commands.Run("puke");
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                if (Button(L.T("player.repair"), "repairall", L.T("player.repair_hint")))
                {
                    Commands.Run("repairall");
                }
                // The same god blocker also gates the power cooldown reset and the eitr and weight
                // rows below.
                string blocker = Commands.Blocker("god");
                if (Press(L.T("player.power_cooldown"), Skin.Button, blocker, L.T("player.power_cooldown_hint")))
                {
                    // Zeroes the guardian power cooldown field directly instead of running a
                    // console command.
                    later.Add(delegate { Player.m_localPlayer.m_guardianPowerCooldown = 0f; });
                }
                GUILayout.EndHorizontal();
                if (CheckRow(L.T("player.eitr"), InfiniteEitr.Enabled, null, blocker ?? L.T("player.eitr_hint"), blocker == null))
                {
                    later.Add(delegate
                    {
                        InfiniteEitr.Enabled = !InfiniteEitr.Enabled;
                        if (InfiniteEitr.Enabled)
                        {
                            // Like stamina, turning infinite eitr on fills eitr to its maximum at
                            // once.
                            Player.m_localPlayer.AddEitr(Player.m_localPlayer.GetMaxEitr());
                        }
                    });
                }
                if (CheckRow(L.T("player.no_weight"), NoCarryLimit.Enabled, null, blocker ?? L.T("player.no_weight_hint"), blocker == null))
                {
                    later.Add(delegate { NoCarryLimit.Enabled = !NoCarryLimit.Enabled; });
                }
            }

            if (Section(L.T("player.skills"), null))
            {
                SkillsSection(player);
            }
            if (Section(L.T("player.item_sets"), null))
            {
                ItemSetsSection();
            }

            if (Section(L.T("player.looks"), "looks"))
            {
                string blocker = Commands.Blocker("model");
                // Model 0 is labelled male and 1 female, and the active one is drawn with
                // ButtonOn; both buttons share the model blocker.
                int model = player.GetPlayerModel();
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("player.body"), Skin.RowLabel, GUILayout.Width(Skin.Px(90f)));
                if (Press(L.T("player.male"), model == 0 ? Skin.ButtonOn : Skin.Button, blocker, L.T("player.male_hint")))
                {
                    Commands.Run("model 0");
                }
                if (Press(L.T("player.female"), model == 1 ? Skin.ButtonOn : Skin.Button, blocker, L.T("player.female_hint")))
                {
                    Commands.Run("model 1");
                }
                GUILayout.EndHorizontal();
                // hairs and beards are passed by ref so Styles can fill these caches on first use
                // and keep them.
                StylePicker(L.T("player.hair"), "hair", Styles(ref hairs, "Hair"));
                StylePicker(L.T("player.beard"), "beard", Styles(ref beards, "Beard"));
            }

            if (Section(L.T("player.reset"), "reset"))
            {
                GUILayout.Label(L.T("player.reset_note"), Skin.Dim);
                // resetcharacter is run only when ConfirmButton returns true; the note above and
                // the no-undo hint state its effect.
                if (ConfirmButton("resetcharacter", L.T("player.reset_button"), L.T("player.reset_armed"), "resetcharacter", L.T("common.no_undo")))
                {
                    Commands.Run("resetcharacter");
                }
            }
        }

        /// <summary>
        /// Draws a two-column grid of skills with their current levels, then a row that raises or
        /// resets the picked skill by the number typed in.
        /// </summary>
        private static void SkillsSection(Player player)
        {
            // Rebuilt on a language switch, so the buttons track the picker
            // without a restart.
            if (skillTypes == null || skillLanguage != L.Generation)
            {
                BuildSkillList();
            }
            Skills skills = player.GetSkills();
            string[] names = new string[skillTypes.Length];
            for (int i = 0; i < names.Length; i++)
            {
                // All has no single level, so it shows only its name. Other skills append their
                // level cast to int, which truncates: 23.7 shows as "  23" after the name.
                names[i] = skillTypes[i] == Skills.SkillType.All
                    ? skillNames[i]
                    : skillNames[i] + "  " + ((int)skills.GetSkillLevel(skillTypes[i]));
            }
            // Grid returns the clicked index, or a negative value when nothing was clicked; the
            // new pick is applied through later.
            int picked = Grid(names, skillIndex, 2);
            if (picked >= 0)
            {
                later.Add(delegate { skillIndex = picked; });
            }
            // The clamp keeps skillIndex inside the array. The enum name, not the localised label,
            // goes into the commands.
            string name = skillTypes[Mathf.Clamp(skillIndex, 0, skillTypes.Length - 1)].ToString();

            GUILayout.BeginHorizontal();
            GUILayout.Label(L.T("player.levels"), Skin.RowLabel, GUILayout.Width(Skin.Px(80f)));
            // The field accepts at most 4 characters.
            skillAmount = GUILayout.TextField(skillAmount, 4, Skin.Field, GUILayout.Width(Skin.Px(56f)));
            if (Button(L.T("player.raise"), "raiseskill", L.T("player.raise_hint")))
            {
                int amount;
                // Input that TryInt rejects sends nothing and reports raise_bad through Say
                // instead.
                if (TryInt(skillAmount, out amount))
                {
                    Commands.Run("raiseskill " + name + " " + amount.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    Say(L.T("player.raise_bad"));
                }
            }
            if (Button(L.T("player.reset_skill"), "resetskill", L.T("player.reset_skill_hint")))
            {
                Commands.Run("resetskill " + name);
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Caches the skill enum values with All first and None dropped, together with their
        /// display names for the current language generation.
        /// </summary>
        private static void BuildSkillList()
        {
            List<Skills.SkillType> types = new List<Skills.SkillType>();
            // All leads the list rather than trailing it, where it used to sit
            // visibly out of order among the rest
            types.Add(Skills.SkillType.All);
            // Enum.GetValues yields values sorted by their underlying number, so every skill after
            // All follows the enum's numeric order.
            foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
            {
                if (t != Skills.SkillType.None && t != Skills.SkillType.All)
                {
                    types.Add(t);
                }
            }
            skillTypes = types.ToArray();
            // Recording the generation lets SkillsSection notice a language switch and rebuild.
            skillLanguage = L.Generation;
            skillNames = new string[skillTypes.Length];
            for (int i = 0; i < skillTypes.Length; i++)
            {
                skillNames[i] = SkillName(skillTypes[i]);
            }
        }

        // Tokens are the skill's own localisation key ("$skill_run"), with the
        // enum name kept as a last resort.
        private static string SkillName(Skills.SkillType type)
        {
            if (type == Skills.SkillType.All)
            {
                // All has no skill token of its own, so the menu's own text is used.
                return L.T("player.all_skills");
            }
            string key = "$skill_" + type.ToString().ToLower();
            string shown = Localization.instance != null ? Localization.instance.Localize(key) : key;
            // A result that is empty, or that still starts with [ or $, is taken as untranslated,
            // and the enum name is shown instead.
            return !string.IsNullOrEmpty(shown) && !shown.StartsWith("[") && !shown.StartsWith("$")
                ? shown
                : type.ToString();
        }

        // Hair and beard styles are customization items, told apart by their
        // shared name prefix.
        private static List<KeyValuePair<string, string>> Styles(ref List<KeyValuePair<string, string>> cache, string prefix)
        {
            // Only a non-empty list counts as cached, so a list left empty because the item
            // database was missing is rebuilt on a later call.
            if (cache != null && cache.Count > 0)
            {
                return cache;
            }
            cache = new List<KeyValuePair<string, string>>();
            // Unity's bool conversion treats a missing or destroyed ObjectDB as false; the empty
            // cache is returned and will be retried.
            if (!ObjectDB.instance)
            {
                return cache;
            }
            foreach (ItemDrop item in ObjectDB.instance.GetAllItems(ItemDrop.ItemData.ItemType.Customization, prefix))
            {
                // Each entry pairs the item's object name, which the command needs, with its
                // localised display name, which the grid shows.
                cache.Add(new KeyValuePair<string, string>(item.gameObject.name, Localization.instance.Localize(item.m_itemData.m_shared.m_name)));
            }
            // Sorted by shown name in the current culture, so the grid reads alphabetically in the
            // player's language.
            cache.Sort(delegate (KeyValuePair<string, string> a, KeyValuePair<string, string> b)
            {
                return string.Compare(a.Value, b.Value, StringComparison.CurrentCulture);
            });
            return cache;
        }

        /// <summary>
        /// Lists the styles in a three-column grid. A click sends the command followed by the
        /// chosen item's object name, and it runs immediately rather than through later.
        /// </summary>
        private static void StylePicker(string title, string command, List<KeyValuePair<string, string>> styles)
        {
            GUILayout.Label(title, Skin.Label);
            if (styles.Count == 0)
            {
                GUILayout.Label(L.T("common.list_not_loaded"), Skin.Dim);
                return;
            }
            string[] names = new string[styles.Count];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = styles[i].Value;
            }
            // The grid is passed -1 as its selection, since the current style is not tracked here.
            int picked = Grid(names, -1, 3);
            if (picked >= 0)
            {
                Commands.Run(command + " " + styles[picked].Key);
            }
        }

        private static void WorldPage()
        {
            Player player = Player.m_localPlayer;
            // pos is read once and reused by the position, bookmarks, deletion and difficulty
            // sections, and by the delegate that copies it into the fields.
            Vector3 pos = player.transform.position;

            if (Section(L.T("world.position"), null))
            {
                GUILayout.Label("X " + Int(pos.x) + "    Y " + Int(pos.y) + "    Z " + Int(pos.z), Skin.Value);
                // The second figure is the horizontal distance from the world origin, ignoring
                // height.
                GUILayout.Label(L.F("world.zone", ZoneSystem.GetZone(pos), Int(Utils.DistanceXZ(Vector3.zero, pos))), Skin.Dim);
                GUILayout.BeginHorizontal();
                GUILayout.Label("X", Skin.RowLabel, GUILayout.Width(Skin.Px(16f)));
                // Each coordinate field holds at most 7 characters.
                gotoX = GUILayout.TextField(gotoX, 7, Skin.Field, GUILayout.Width(Skin.Px(76f)));
                GUILayout.Label("Z", Skin.RowLabel, GUILayout.Width(Skin.Px(16f)));
                gotoZ = GUILayout.TextField(gotoZ, 7, Skin.Field, GUILayout.Width(Skin.Px(76f)));
                if (Button(L.T("common.teleport"), "goto", L.T("world.goto_hint")))
                {
                    Teleport();
                }
                if (Press(L.T("world.mine"), Skin.Button, null, L.T("world.mine_hint")))
                {
                    later.Add(delegate
                    {
                        // Clearing keyboardControl first drops focus from the text fields. A
                        // focused IMGUI text field keeps showing its own edit buffer, which would
                        // hide the copied values.
                        GUIUtility.keyboardControl = 0;
                        gotoX = Int(pos.x);
                        gotoZ = Int(pos.z);
                    });
                }
                GUILayout.EndHorizontal();
                GUILayout.Label(L.T("world.map_teleport_note"), Skin.Dim);
                // The target picker lives with its own page rather than two more
                // listboxes in this one.
                GUILayout.BeginHorizontal();
                if (Press(L.T("world.to_players"), Skin.Tab, null, L.T("world.to_players_hint")))
                {
                    later.Add(delegate
                    {
                        // Besides switching page and resetting the scroll, removing the players
                        // section's title from folded makes sure it is not left folded on arrival.
                        page = 6;
                        scroll = Vector2.zero;
                        folded.Remove(L.T("server.players"));
                    });
                }
                if (Press(L.T("world.to_locations"), Skin.Tab, null, L.T("world.to_locations_hint")))
                {
                    later.Add(delegate { page = 5; scroll = Vector2.zero; });
                }
                GUILayout.EndHorizontal();
            }

            // TimePage adds its own sections between position and bookmarks.
            TimePage();

            if (Section(L.T("world.bookmarks"), null))
            {
                BookmarksSection(pos);
            }

            if (Section(L.T("world.map"), null))
            {
                GUILayout.BeginHorizontal();
                if (Button(L.T("world.explore"), "exploremap", L.T("world.explore_hint")))
                {
                    Commands.Run("exploremap");
                }
                if (ConfirmButton("resetmap", L.T("world.reset_map"), L.T("common.sure_again"), "resetmap", L.T("world.reset_map_hint")))
                {
                    Commands.Run("resetmap");
                }
                GUILayout.EndHorizontal();
            }

            if (Section(L.T("cat.creatures"), null))
            {
                GUILayout.BeginHorizontal();
                if (Button(L.T("world.kill_enemies"), "killenemies", L.T("world.kill_enemies_hint")))
                {
                    Commands.Run("killenemies");
                }
                if (ConfirmButton("killall", L.T("world.kill_all"), L.T("common.sure_again"), "killall", L.T("world.kill_all_hint")))
                {
                    Commands.Run("killall");
                }
                GUILayout.EndHorizontal();
                if (Button(L.T("world.tame"), "tame", L.T("world.tame_hint")))
                {
                    Commands.Run("tame");
                }
                if (Toggle(L.T("world.nospawn"), SpawnSystem.m_nospawn, "nospawn", L.T("world.nospawn_hint")))
                {
                    Commands.Run(SpawnSystem.m_nospawn ? "nospawn off" : "nospawn on");
                }
                FreezeRow();
                if (Button(L.T("world.stopfire"), "stopfire", L.T("world.stopfire_hint")))
                {
                    Commands.Run("stopfire");
                }
            }

            if (Section(L.T("world.objects"), null))
            {
                if (Button(L.T("world.removedrops"), "removedrops", L.T("world.removedrops_hint")))
                {
                    Commands.Run("removedrops");
                }
                GUILayout.Label(L.T("world.delete_note"), Skin.Dim);
                // Radius runs from 1 to 150, with the label showing the rounded metres.
                deleteRadius = SliderRow(L.T("common.radius"), deleteRadius, 1f, 150f, L.F("unit.meters", Int(deleteRadius)));
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("world.delete_filter"), Skin.RowLabel, GUILayout.Width(Skin.Px(160f)));
                // The filter field holds at most 40 characters.
                deleteFilter = GUILayout.TextField(deleteFilter, 40, Skin.Field);
                GUILayout.EndHorizontal();
                Hover(GUILayoutUtility.GetLastRect(), L.T("world.delete_filter_hint"));
                if (ConfirmButton("forcedelete", L.T("world.delete"), L.T("world.delete_armed"), "forcedelete", L.T("world.delete_hint")))
                {
                    // Copied into locals so the deferred ClaimAround uses the values from this
                    // click.
                    float radius = deleteRadius;
                    string name = FirstWord(deleteFilter);
                    // When HostLink.Client is set, ClaimAround is queued with the same radius and
                    // name the command uses.
                    if (HostLink.Client)
                    {
                        later.Add(delegate { ClaimAround(radius, name); });
                    }
                    // Trim drops the trailing space when name is empty, so a radius of 20 with no
                    // filter sends "forcedelete 20".
                    Commands.Run(("forcedelete " + Int(radius) + " " + name).Trim());
                }
            }

            if (Section(L.T("world.events"), null))
            {
                EventsSection();
            }

            if (Section(L.T("world.wind"), null))
            {
                WindSection();
            }

            if (Section(L.T("world.difficulty"), null))
            {
                Game game = Game.instance;
                // With no Game instance, forced is 0 and scaled is 1, so the automatic difficulty
                // text is shown.
                int forced = game ? ForcedPlayers(game) : 0;
                int scaled = game ? game.GetPlayerDifficulty(pos) : 1;
                GUILayout.Label(forced > 0 ? L.F("world.difficulty_forced", forced) : L.F("world.difficulty_auto", scaled), Skin.Dim);
                GUILayout.BeginHorizontal();
                GUILayout.Label(L.T("world.players"), Skin.RowLabel, GUILayout.Width(Skin.Px(120f)));
                // The slider is rounded to whole numbers from 0 to 10, and 0 is labelled auto.
                difficulty = Mathf.RoundToInt(GUILayout.HorizontalSlider(difficulty, 0f, 10f, Skin.SliderTrack, Skin.SliderThumb));
                GUILayout.Label(difficulty == 0 ? L.T("world.auto") : difficulty.ToString(CultureInfo.InvariantCulture), Skin.Value, GUILayout.Width(Skin.Px(52f)));
                if (Press(L.T("common.apply"), Skin.Button, ServerBlocker("players"), L.T("world.players_hint"), GUILayout.Width(Skin.Px(110f))))
                {
                    // Copied so the queued delegate sends the value chosen at click time.
                    int players = difficulty;
                    // A relayed session goes through HostLink instead of the local console; either
                    // way the same ServerBlocker gate applies.
                    if (HostLink.Relayed)
                    {
                        later.Add(delegate { HostLink.Players(players); });
                    }
                    else
                    {
                        Commands.Run("players " + players.ToString(CultureInfo.InvariantCulture));
                    }
                }
                GUILayout.EndHorizontal();
            }

            if (Section(L.T("world.saving"), null))
            {
                if (Button(L.T("world.save"), "save", L.T("world.save_hint")))
                {
                    Commands.Run("save");
                }
            }
        }

        /// <summary>
        /// Both fields must parse; otherwise nothing is sent and goto_bad is reported through Say.
        /// </summary>
        private static void Teleport()
        {
            int x, z;
            if (TryInt(gotoX, out x) && TryInt(gotoZ, out z))
            {
                Commands.Run("goto " + x.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                Say(L.T("world.goto_bad"));
            }
        }

        /// <summary>
        /// Shows the running event and a two-column grid of every registered event name, then
        /// buttons to start the picked event, start a random one, or stop the current one, either
        /// through HostLink when relayed or through console commands.
        /// </summary>
        private static void EventsSection()
        {
            RandEventSystem events = RandEventSystem.instance;
            if (!events)
            {
                GUILayout.Label(L.T("world.events_not_loaded"), Skin.Dim);
                return;
            }
            RandomEvent current = events.GetCurrentRandomEvent();
            // The running event's m_time and m_duration go through Int, so the shown values are
            // whole numbers.
            GUILayout.Label(current != null ? L.F("world.event_now", current.m_name, Int(current.m_time), Int(current.m_duration)) : L.T("world.no_event"), Skin.Dim);
            // Rebuilt from the registry on every draw so events other mods add
            // appear too.
            List<string> names = new List<string>();
            foreach (RandomEvent one in events.m_events)
            {
                // Null entries and nameless events are skipped, so grid indices count only named
                // events.
                if (one != null && !string.IsNullOrEmpty(one.m_name))
                {
                    names.Add(one.m_name);
                }
            }
            int picked = Grid(names, eventIndex, 2);
            if (picked >= 0)
            {
                later.Add(delegate { eventIndex = picked; });
            }
            // An eventIndex past the end of the list yields null, which blocks the start button
            // with the pick_event reason.
            string chosen = eventIndex < names.Count ? names[eventIndex] : null;
            GUILayout.BeginHorizontal();
            // Read once so that all three buttons route the same way within this pass.
            bool relayed = HostLink.Relayed;
            if (Press(L.T("world.start_event"), Skin.Button, chosen == null ? L.T("world.pick_event") : ServerBlocker("event"), L.T("world.start_event_hint")))
            {
                if (relayed)
                {
                    later.Add(delegate { HostLink.StartEvent(chosen); });
                }
                else
                {
                    Commands.Run("event " + chosen);
                }
            }
            if (Press(L.T("world.random_event"), Skin.Button, ServerBlocker("randomevent"), L.T("world.random_event_hint")))
            {
                if (relayed)
                {
                    // The HostLink method is queued directly as the action, since it takes no
                    // arguments.
                    later.Add(HostLink.RandomEvent);
                }
                else
                {
                    Commands.Run("randomevent");
                }
            }
            if (Press(L.T("world.stop_event"), Skin.Button, ServerBlocker("stopevent"), L.T("world.stop_event_hint")))
            {
                if (relayed)
                {
                    later.Add(HostLink.StopEvent);
                }
                else
                {
                    Commands.Run("stopevent");
                }
            }
            GUILayout.EndHorizontal();
        }
    }
}
