/*
 * Provides the admin panel's shared IMGUI controls (check rows, buttons, sliders, tooltips, number
 * formatting) and a modal window that edits one creature's drop rule. CreatureDrops queues
 * OpenDrops. OpenDrops calls LoadDrops, which copies the rule for the current scope into the
 * editable dropCells list. DrawDropWindow then draws that list each pass through DropMain,
 * DropSlots and DropSlotEditor. Almost every state change is queued on `later` rather than applied
 * mid-draw, so the controls stay the same for the rest of the pass. Save and Reset hand the copied
 * cells and the captured scope to DropRules.Set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace AdminMenu;

internal static partial class Panel
{
    // -----------------------------------------------------------------------------------------
    // building blocks
    // -----------------------------------------------------------------------------------------

    private static bool CheckRow(string label, bool on, string tag, string hint, bool enabled)
    {
        // The row is reserved through layout at a fixed scaled height, and the glyph and labels
        // are then placed at manual offsets inside it.
        Rect rect = GUILayoutUtility.GetRect(10, Skin.Px(28), GUILayout.ExpandWidth(true));
        FavoriteClick(rect, label);
        // Only the button itself is drawn with GUI.enabled switched. The glyph and labels are
        // dimmed through GUI.color instead, and both settings are restored before returning.
        bool wasEnabled = GUI.enabled;
        GUI.enabled = enabled;
        bool clicked = GUI.Button(rect, GUIContent.none, Skin.Row);
        GUI.enabled = wasEnabled;
        Color was = GUI.color;
        if (!enabled) GUI.color = Faded(was);
        // The check mark is the state; the button padding around it is not part of the glyph,
        // so it is drawn inset instead of stretched over the whole row.
        float box = Skin.Px(18f);
        // This centres the box vertically: with a 28 px row and an 18 px box, it sits 5 px below
        // the row's top.
        GUI.DrawTexture(new Rect(rect.x + Skin.Px(4f), rect.y + (rect.height - box) / 2f, box, box), on ? Skin.CheckOn : Skin.CheckOff);
        // The label starts 12 px past the box, and its width is cut by the box plus 16 px, so its
        // right edge ends 4 px inside the row.
        Rect labelRect = new Rect(rect.x + box + Skin.Px(12f), rect.y, rect.width - box - Skin.Px(16f), rect.height);
        GUI.Label(labelRect, label, Skin.RowLabel);
        // The tag shares the label's rect, and its style alone decides where it sits within it.
        if (tag != null) GUI.Label(labelRect, tag, Skin.RowTag);
        GUI.color = was;
        Hover(rect, FavoriteHint(label, hint));
        Mark(rect, label);
        return clicked && enabled;
    }

    /// <summary>
    /// Returns null when nothing blocks. When the host link is relayed, its blocker replaces the
    /// command's own check entirely.
    /// </summary>
    private static string ServerBlocker(string command)
    {
        if (HostLink.Relayed) return HostLink.Blocker();
        return Commands.Blocker(command);
    }

    /// <summary>Takes ownership of every networked object within the radius whose name contains the text.</summary>
    private static void ClaimAround(float radius, string name)
    {
        // Needs a local player; its position is read once before the scan.
        Vector3 center = Player.m_localPlayer.transform.position;
        foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
        {
            // Skips invalid views and anything under a Player, the local one included. The
            // distance test is strict, so an object exactly at the radius is left alone.
            if (!view.IsValid() || view.GetComponentInParent<Player>() || Vector3.Distance(view.transform.position, center) >= radius)
                continue;
            // An empty name matches every view; otherwise the match is a case-insensitive
            // substring, so "rock" matches "Rock_Large(Clone)".
            if (name.Length == 0 || view.gameObject.name.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                view.ClaimOwnership();
        }
    }

    /// <summary>
    /// A layout-sized toggle button with a check glyph. Unlike CheckRow, it keeps GUI.enabled off
    /// for the glyph and label too, and it has no favourite or mark hooks.
    /// </summary>
    private static bool CheckButton(string label, bool on, string hint, bool enabled, params GUILayoutOption[] options)
    {
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(label), Skin.Button, options);
        bool wasEnabled = GUI.enabled;
        Color was = GUI.color;
        GUI.enabled = enabled;
        if (!enabled) GUI.color = Faded(was);
        bool clicked = GUI.Button(rect, GUIContent.none, on ? Skin.ButtonOn : Skin.Button);
        float box = Skin.Px(16f);
        GUI.DrawTexture(new Rect(rect.x + Skin.Px(6f), rect.y + (rect.height - box) / 2f, box, box), on ? Skin.CheckOn : Skin.CheckOff);
        GUI.Label(new Rect(rect.x + box + Skin.Px(12f), rect.y, rect.width - box - Skin.Px(14f), rect.height), label, Skin.RowLabel);
        GUI.enabled = wasEnabled;
        GUI.color = was;
        Hover(rect, hint);
        return clicked && enabled;
    }

    /// <summary>A button for a command: blocked when the command is, and named in its tooltip.</summary>
    private static bool Button(string label, string command, string hint, params GUILayoutOption[] options)
        => Press(label, Skin.Button, Commands.Blocker(command), command + " — " + hint, options);

    /// <summary>
    /// A two-click guard. The first click arms this id for four seconds and returns false; a second
    /// click while armed returns true and disarms. Only one id can be armed at a time, so arming
    /// another button disarms this one.
    /// </summary>
    private static bool ConfirmButton(string id, string label, string armedLabel, string command, string hint,
        params GUILayoutOption[] options)
    {
        // Unscaled time lets the arming expire even when the game's time scale is zero. Example:
        // armed at 10 s, a click at 12 s confirms, while a click at 15 s shows the plain label and
        // simply re-arms.
        bool armed = armedId == id && Time.unscaledTime < armedUntil;
        if (!Press(armed ? armedLabel : label, armed ? Skin.Danger : Skin.Button, Commands.Blocker(command),
            command + " — " + hint, options)) return false;
        if (armed)
        {
            later.Add(() => { armedId = null; });
            return true;
        }
        // Both state changes are queued, so the armed label and style first appear on the next
        // pass.
        later.Add(() => { armedId = id; armedUntil = Time.unscaledTime + 4f; });
        return false;
    }

    // -----------------------------------------------------------------------------------------
    // controls — one set everywhere, so no panel invents its own interaction
    // -----------------------------------------------------------------------------------------

    private static bool Press(string label, GUIStyle style, string blocker, string hint,
        params GUILayoutOption[] options)
    {
        // A non-null blocker both disables the button and becomes its tooltip, telling the user
        // why it is off.
        bool enabled = blocker == null;
        bool was = GUI.enabled;
        Color tint = GUI.color;
        GUI.enabled = enabled;
        if (!enabled) GUI.color = Faded(tint);
        Rect rect = GUILayoutUtility.GetRect(new GUIContent(label), style, options);
        FavoriteClick(rect, label);
        bool clicked = GUI.Button(rect, label, style);
        GUI.enabled = was;
        GUI.color = tint;
        Hover(rect, blocker ?? FavoriteHint(label, hint));
        Mark(rect, label);
        return clicked && enabled;
    }

    /// <summary>Buttons in rows of equal width; returns the clicked index, or -1.</summary>
    private static int Grid(IList<string> labels, int selected, int columns)
    {
        int clicked = -1;
        // Equal column width is the content width minus one margin per gap, divided by the column
        // count and floored. Example: 400 wide, 4 px margin, 3 columns gives (400 - 16) / 3 = 128.
        float width = Mathf.Floor((contentWidth - Skin.Button.margin.left * (columns + 1)) / columns);
        for (int start = 0; start < labels.Count; start += columns)
        {
            GUILayout.BeginHorizontal();
            for (int i = start; i < Mathf.Min(start + columns, labels.Count); i++)
                if (GUILayout.Button(labels[i], i == selected ? Skin.ButtonOn : Skin.Button, GUILayout.Width(width))) clicked = i;
            GUILayout.EndHorizontal();
        }
        return clicked;
    }

    /// <summary>
    /// The shown text comes from the caller, so it reflects the value passed in, not the value the
    /// slider returns this pass.
    /// </summary>
    private static float SliderRow(string label, float value, float min, float max, string shown)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(label, Skin.RowLabel, GUILayout.Width(Skin.Px(120f)));
        value = GUILayout.HorizontalSlider(value, min, max, Skin.SliderTrack, Skin.SliderThumb);
        GUILayout.Label(shown, Skin.Value, GUILayout.Width(Skin.Px(64f)));
        GUILayout.EndHorizontal();
        return value;
    }

    /// <summary>
    /// While dragged, the slider shows its own stored value instead of `current`, and nothing is
    /// applied. The stored release callback commits that value once ReleaseSliders runs.
    /// </summary>
    private static float LiveSlider(string id, float current, float min, float max, Action<float> release)
    {
        float value = dragged.TryGetValue(id, out float shown) ? shown : current;
        float result = GUILayout.HorizontalSlider(value, min, max, Skin.SliderTrack, Skin.SliderThumb);
        // Only an actual move records an entry, so an untouched slider is never committed.
        if (result != value)
        {
            dragged[id] = result;
            onRelease[id] = release;
        }
        return result;
    }

    private static void ReleaseSliders()
    {
        // Every dragged id has a callback because both maps are written together above. A later
        // move of the same id overwrites its earlier value and callback.
        foreach (KeyValuePair<string, float> entry in dragged) onRelease[entry.Key](entry.Value);
        dragged.Clear();
        onRelease.Clear();
    }

    /// <summary>Records the tip under the pointer on repaint, for the window when one is being drawn.</summary>
    private static void Hover(Rect rect, string text)
    {
        // Tips are recorded only on repaint under the pointer. Inside the drop window they go to
        // windowHover, which DropWindowContents shows in its footer.
        if (Event.current.type != EventType.Repaint || !rect.Contains(Event.current.mousePosition)) return;
        if (inWindow)
        {
            windowHover = text;
            return;
        }
        hover = text;
    }

    /// <summary>
    /// Logs as a mutation does, which it is. Runs after the layout pass so the log window's rows
    /// match on every draw.
    /// </summary>
    private static void Say(string text)
        => later.Add(() => Commands.AddLog("<color=#e0a040>" + text + "</color>"));

    /// <summary>
    /// Only alpha changes, e.g. 1 becomes 0.45.
    /// </summary>
    private static Color Faded(Color color) => new Color(color.r, color.g, color.b, color.a * 0.45f);

    /// <summary>
    /// Up to two decimals without a group separator, e.g. 3.14159 becomes "3.14" and 2 becomes "2".
    /// </summary>
    private static string F(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    private static string Int(float value) => Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Null counts as empty and fails. Surrounding whitespace is trimmed, so " 42 " gives 42, while
    /// "4.2" fails.
    /// </summary>
    private static bool TryInt(string text, out int value) => int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Splits only at the first space, so "give wood 5" gives "give"; null gives "".
    /// </summary>
    private static string FirstWord(string text)
    {
        text = (text ?? "").Trim();
        int space = text.IndexOf(' ');
        return space >= 0 ? text.Substring(0, space) : text;
    }

    // -----------------------------------------------------------------------------------------
    // creatures — a per-creature drop rule
    // -----------------------------------------------------------------------------------------

    private static void CreatureDrops(Spawner.Entry creature)
    {
        // A creature without a drop list gets a disabled button whose tooltip carries the reason.
        string blocked = DropRules.HasDropList(creature.Object) ? null : L.T("drop.no_list");
        if (Press(L.T("drop.button"), Skin.Button, blocked, L.T("drop.button_hint")))
            later.Add(() => OpenDrops(creature));
    }

    private static void OpenDrops(Spawner.Entry creature)
    {
        // An open recipe editor is closed first. The picker is turned off and the cells are
        // reloaded, and clearing keyboard focus keeps a focused text field from holding text from
        // before.
        if (recipeOpen != null) CloseRecipe();
        dropFor = creature;
        dropPicking = false;
        LoadDrops(creature.Prefab);
        GUIUtility.keyboardControl = 0;
    }

    private static void DrawDropWindow()
    {
        // The window is 660 × 600 scaled, capped to the screen less 40 px, and recomputed on every
        // call so it stays centred.
        float width = Mathf.Min(Skin.Px(660f), Screen.width - 40f);
        float height = Mathf.Min(Skin.Px(600f), Screen.height - 40f);
        windowRect = new Rect((Screen.width - width) / 2f, (Screen.height - height) / 2f, width, height);
        GUI.ModalWindow(DropWindowId, windowRect, DropWindow, GUIContent.none, Skin.Window);
    }

    private static void DropWindow(int id)
    {
        // While the flag is set, Hover routes tips to the window. ExitGUIException is let through
        // because IMGUI uses it to abort a pass. The finally resets the flag even when an error is
        // reported.
        inWindow = true;
        try
        {
            DropWindowContents();
        }
        catch (Exception e) when (!(e is ExitGUIException))
        {
            Guard.Report("drop window", e);
        }
        finally
        {
            inWindow = false;
        }
    }

    private static void DropWindowContents()
    {
        Spawner.Entry creature = dropFor;
        if (creature == null) return;
        // If the scope was switched since the cells were loaded, they are reloaded for the new
        // scope after this pass.
        if (dropScope != ruleScope) later.Add(() => LoadDrops(creature.Prefab));

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("drop.title"), Skin.Title);
        GUILayout.FlexibleSpace();
        if (Press("×", Skin.Button, null, L.T("drop.close"), GUILayout.Width(Skin.Px(32f))))
            later.Add(() => { dropFor = null; });
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // CreatureIcons is preferred over the entry's own icon. Unity's bool test also treats a
        // destroyed sprite as missing.
        Sprite icon = CreatureIcons.Get(creature.Object) ?? creature.Icon;
        if (icon)
        {
            Rect frame = GUILayoutUtility.GetRect(Skin.Px(64f), Skin.Px(64f), GUILayout.Width(Skin.Px(64f)), GUILayout.Height(Skin.Px(64f)));
            Skin.Cell.Draw(frame, false, false, false, false);
            DrawIcon(new Rect(frame.x + Skin.Px(4f), frame.y + Skin.Px(4f), frame.width - Skin.Px(8f), frame.height - Skin.Px(8f)), icon);
        }
        GUILayout.BeginVertical();
        GUILayout.Label(creature.Name, Skin.Value);
        GUILayout.Label(creature.Prefab, Skin.Dim);
        string key = creature.Prefab.ToLowerInvariant();
        bool own = WorldRules.Layer(ruleScope).Drops.ContainsKey(key);
        // The rule is "own" only when the current scope's layer has it. Otherwise the status says
        // whether DropRules holds a rule from elsewhere, or whether the game's default applies.
        string status = own
            ? ruleScope == RuleScope.World ? "drop.status_world" : "drop.status_game"
            : DropRules.Rules.ContainsKey(key) ? "drop.status_other" : "drop.status_game_default";
        GUILayout.Label(L.T(status), own ? Skin.Warn : Skin.Dim);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();

        ScopeRow();
        // The item picker replaces the main body until an item is chosen or the picker is
        // cancelled.
        if (dropPicking) WindowItemPicker("drop.pick_item", ChooseDropItem, () => { dropPicking = false; });
        else DropMain(creature, own);

        GUILayout.FlexibleSpace();
        GUILayout.Label(windowHoverShown ?? L.T("drop.footer"), Skin.Hint, GUILayout.Height(Skin.Px(36f)));
        // The footer shows the tip recorded on the previous repaint. Clearing windowHover on each
        // repaint makes the tip vanish once the pointer leaves a control.
        if (Event.current.type == EventType.Repaint)
        {
            windowHoverShown = windowHover;
            windowHover = null;
        }
    }

    private static void DropMain(Spawner.Entry creature, bool own)
    {
        // The blocker and scope are captured now, so a queued save or reset writes to the scope
        // shown when it was clicked.
        string blocker = ScopeBlocker();
        RuleScope scope = ruleScope;
        GUILayout.Label(L.T("drop.note"), Skin.Dim);
        DropSlots();
        if (dropSlot >= 0 && dropSlot < dropCells.Count) DropSlotEditor();
        else if (dropCells.Count == 0) GUILayout.Label(L.T("drop.none_set"), Skin.Dim);
        GUILayout.Space(Skin.Px(8f));

        // The creature's prefab name is checked before any cell item, and the first invalid name
        // disables Save. A scope blocker takes precedence over a bad name.
        string badName = !RecipeRuleText.ValidName(creature.Prefab)
            ? creature.Prefab
            : dropCells.Select(cell => cell.Item).FirstOrDefault(item => !RecipeRuleText.ValidName(item));
        GUILayout.BeginHorizontal();
        if (Press(L.T("drop.save"), Skin.ButtonOn, blocker ?? (badName != null ? L.F("recipe.bad_name", badName) : null), L.T("drop.save_hint")))
        {
            // The cells are copied now, so edits made after the click cannot change what is saved.
            List<DropCellRule> cells = dropCells.Select(cell => new DropCellRule(cell.Item, cell.Min, cell.Max, cell.Chance)).ToList();
            string prefab = creature.Prefab;
            later.Add(() =>
            {
                DropRules.Set(prefab, cells, scope);
                dropMessage = L.T("drop.saved");
            });
        }
        // Reset is disabled unless this scope has its own rule. A null list clears that rule, and
        // the reload then shows the fallback in the window.
        if (Press(L.T("drop.reset"), Skin.Button, blocker ?? (own ? null : L.T("drop.no_rule")), L.T("drop.reset_hint")))
        {
            string prefab = creature.Prefab;
            later.Add(() =>
            {
                DropRules.Set(prefab, null, scope);
                LoadDrops(prefab);
                dropMessage = L.T("drop.reset_done");
            });
        }
        if (Press(L.T("common.close"), Skin.Button, null, L.T("drop.close")))
            later.Add(() => { dropFor = null; });
        GUILayout.EndHorizontal();

        // Shown only when LoadDrops found an entry for this creature in the unified list.
        if (dropUnified && Press(L.T("drop.move_from_unified"), Skin.Button, blocker, L.T("drop.move_from_unified_hint")))
        {
            string prefab = creature.Prefab;
            later.Add(() => MoveFromUnified(prefab, scope));
        }
        if (dropMessage.Length > 0) GUILayout.Label(dropMessage, Skin.Dim);
    }

    /// <summary>The cells as a wrapping grid, with an add cell after the last one while there is room.</summary>
    private static void DropSlots()
    {
        float size = Skin.Px(64f);
        float gap = Skin.Px(6f);
        // Example at scale 1: a 660 px window gives a 620 px width, and (620 + 6) / (64 + 6)
        // floors to 8 cells per row. The extra add cell exists only below DropRuleText.MaxCells.
        float width = windowRect.width - Skin.Px(40f);
        int perRow = Mathf.Max(1, Mathf.FloorToInt((width + gap) / (size + gap)));
        int count = dropCells.Count + (dropCells.Count < DropRuleText.MaxCells ? 1 : 0);
        for (int start = 0; start < count; start += perRow)
        {
            // Each row reserves the cell size plus a gap, which spaces the rows apart.
            Rect row = GUILayoutUtility.GetRect(width, size + gap, GUILayout.ExpandWidth(false));
            for (int i = start; i < Mathf.Min(start + perRow, count); i++)
            {
                Rect cellRect = new Rect(row.x + (i - start) * (size + gap), row.y, size, size);
                // `at` copies the loop index so each queued closure keeps its own cell.
                int at = i;
                if (i == dropCells.Count)
                {
                    if (GUI.Button(cellRect, "+", Skin.Cell))
                        later.Add(() =>
                        {
                            dropPicking = true;
                            dropSlot = -1;
                            recipeScroll = Vector2.zero;
                        });
                    Hover(cellRect, L.T("drop.add"));
                    continue;
                }
                DropCell cell = dropCells[i];
                // An item not found among the spawner entries is drawn as its raw prefab text.
                Spawner.Entry entry = EntryByPrefab(cell.Item);
                if (GUI.Button(cellRect, GUIContent.none, i == dropSlot ? Skin.CellOn : Skin.Cell))
                    later.Add(() => SelectDropSlot(at));
                if (entry != null && entry.Icon)
                    DrawIcon(new Rect(cellRect.x + Skin.Px(5f), cellRect.y + Skin.Px(3f), size - Skin.Px(10f), size - Skin.Px(16f)), entry.Icon);
                else
                    GUI.Label(new Rect(cellRect.x + 2f, cellRect.y + 2f, size - 4f, size - Skin.Px(18f)), entry?.Name ?? cell.Item, Skin.CellText);
                // Shows one number when min equals max, else a range such as "1–3".
                string amount = cell.Min == cell.Max ? cell.Min.ToString() : cell.Min + "–" + cell.Max;
                GUI.Label(new Rect(cellRect.x, cellRect.yMax - Skin.Px(30f), size - Skin.Px(4f), Skin.Px(16f)), amount, Skin.CellAmount);
                GUI.Label(new Rect(cellRect.x, cellRect.yMax - Skin.Px(16f), size - Skin.Px(4f), Skin.Px(16f)), Percent(cell.Chance), Skin.CellText);
                Hover(cellRect, (entry?.Name ?? cell.Item) + " ×" + amount + " · " + Percent(cell.Chance));
            }
        }
    }

    /// <summary>
    /// A stored fraction becomes a percentage, e.g. 0.5 gives "50%" and 0.333 gives "33.3%".
    /// </summary>
    private static string Percent(float chance)
        => (chance * 100f).ToString("0.##", CultureInfo.InvariantCulture) + "%";

    private static void SelectDropSlot(int at)
    {
        // Clicking the selected slot deselects it. Selecting a slot refills the shared chance text
        // from that cell.
        dropSlot = dropSlot == at ? -1 : at;
        if (dropSlot >= 0) dropChance = (dropCells[dropSlot].Chance * 100f).ToString("0.##", CultureInfo.InvariantCulture);
        GUIUtility.keyboardControl = 0; // slots share one chance field, so a held box cannot keep another slot's text
    }

    private static void DropSlotEditor()
    {
        // The slot index is captured for the queued delete, which rechecks the range because the
        // list may have shrunk in between.
        int slot = dropSlot;
        DropCell cell = dropCells[slot];
        Spawner.Entry entry = EntryByPrefab(cell.Item);
        GUILayout.Label(entry != null ? entry.Name + "  (" + entry.Prefab + ")" : cell.Item, Skin.Value);
        // The two steppers keep Min ≤ Max. Example: with min 2 and max 3, setting min to 5 raises
        // max to 5, and then setting max to 1 lowers min to 1.
        Stepper(L.T("drop.min"), L.T("drop.min_hint"), cell.Min, 0, DropRuleText.MaxAmount,
            value => { cell.Min = value; cell.Max = Mathf.Max(cell.Max, value); });
        Stepper(L.T("drop.max"), L.T("drop.max_hint"), cell.Max, 0, DropRuleText.MaxAmount,
            value => { cell.Max = value; cell.Min = Mathf.Min(cell.Min, value); });
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("drop.chance"), Skin.RowLabel, GUILayout.Width(Skin.Px(150f)));
        // The chance box takes at most 7 characters.
        string typed = GUILayout.TextField(dropChance, 7, Skin.Field, GUILayout.Width(Skin.Px(70f)));
        if (typed != dropChance)
        {
            dropChance = typed;
            // A comma is accepted as the decimal point, so "12,5" sets the chance to 0.125. Values
            // are clamped to 0–100 %. Unparsable text or NaN stays in the box but leaves the cell
            // unchanged.
            if (float.TryParse(typed.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out float percent)
                && !float.IsNaN(percent)) later.Add(() => cell.Chance = Mathf.Clamp(percent, 0f, 100f) / 100f);
        }
        foreach (int quick in new[] { 100, 50, 25, 10, 1 })
        {
            int value = quick;
            // A quick button sets the chance and the text together, and drops focus so the field
            // shows the new text.
            if (GUILayout.Button(quick + "%", Skin.Tab, GUILayout.Width(Skin.Px(48f))))
                later.Add(() => { cell.Chance = value / 100f; dropChance = value.ToString(CultureInfo.InvariantCulture); GUIUtility.keyboardControl = 0; });
        }
        GUILayout.EndHorizontal();
        // After EndHorizontal, the last rect is the whole chance row, so the tip covers all of it.
        Hover(GUILayoutUtility.GetLastRect(), L.T("drop.chance_hint"));
        if (Press(L.T("drop.delete_cell"), Skin.Danger, null, L.T("drop.delete_cell_hint")))
            later.Add(() => { if (slot < dropCells.Count) dropCells.RemoveAt(slot); dropSlot = -1; });
    }

    private static Spawner.Entry EntryByPrefab(string prefab)
        => Spawner.Items.FirstOrDefault(entry => string.Equals(entry.Prefab, prefab, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Records which scope was loaded, so DropWindowContents can spot a scope switch, and clears
    /// the selection and message.
    /// </summary>
    private static void LoadDrops(string prefab)
    {
        dropScope = ruleScope;
        dropSlot = -1;
        dropMessage = "";
        string key = prefab.ToLowerInvariant();
        GameObject asset = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
        // The scope's own drop rule wins, then any other saved rule, then the prefab's own drop list.
        List<DropCellRule> own;
        List<DropCellRule> fallback;
        // Each rule becomes a new DropCell, so editing the window never changes stored rules
        // before Save.
        dropCells = (WorldRules.Layer(dropScope).Drops.TryGetValue(key, out own) ? own : DropRules.Rules.TryGetValue(key, out fallback) ? fallback : DropRules.Original(asset)).Select(cell => new DropCell
        {
            Item = cell.Item,
            Min = cell.Min,
            Max = cell.Max,
            Chance = cell.Chance
        }).ToList();
        dropUnified = UnifiedDrops.Read(prefab, dropScope) != null;
    }

    /// <summary>Takes over a creature's drops from the unified list and resets them there.</summary>
    private static void MoveFromUnified(string prefab, RuleScope scope)
    {
        // With nothing in the unified list, only a message is set and no rule changes.
        List<DropCellRule> cells = UnifiedDrops.Read(prefab, scope);
        if (cells == null)
        {
            dropMessage = L.T("drop.unified_nothing");
            return;
        }
        // The rule is written before the unified entry is reset. If the reset throws, the new rule
        // stays, and the inner exception's message is shown as what was kept.
        DropRules.Set(prefab, cells, scope);
        string kept;
        try
        {
            kept = UnifiedDrops.Reset(prefab, scope);
        }
        catch (Exception e)
        {
            kept = (e.InnerException ?? e).Message;
        }
        LoadDrops(prefab);
        dropMessage = kept == null ? L.T("drop.moved") : L.F("drop.moved_kept", kept);
    }

    private static void ChooseDropItem(Spawner.Entry entry)
    {
        dropPicking = false;
        // An item already present selects its existing cell instead of adding a duplicate. A new
        // cell defaults to exactly 1 at 100 %. When the list is full and the item is absent,
        // nothing is selected.
        int at = dropCells.FindIndex(cell => string.Equals(cell.Item, entry.Prefab, StringComparison.OrdinalIgnoreCase));
        if (at < 0 && dropCells.Count < DropRuleText.MaxCells)
        {
            dropCells.Add(new DropCell { Item = entry.Prefab, Min = 1, Max = 1, Chance = 1f });
            at = dropCells.Count - 1;
        }
        if (at >= 0) SelectDropSlot(at);
    }

    private static void DevHammerRows()
    {
        // The dev hammer is gated on the spawn command's blocker, whose text replaces the hint
        // when it applies.
        string blocker = Commands.Blocker("spawn");
        if (CheckRow(L.T("dev.hammer"), DevHammer.On, "dev", blocker ?? L.T("dev.hammer_hint"), blocker == null))
            later.Add(() => DevHammer.Set(!DevHammer.On));
        if (!DevHammer.On) return;
        // When the build-menu integration is installed, only a note is shown in place of the group
        // tabs.
        if (DevHammer.BuildMenuInstalled)
        {
            GUILayout.Label(L.T("dev.buildmenu_note"), Skin.Dim);
            return;
        }
        GUILayout.Label(L.T("dev.group"), Skin.Dim);
        float x = 0f;
        float width = contentWidth - Skin.Px(10f);
        GUILayout.BeginHorizontal();
        foreach (string key in DevHammer.Groups())
        {
            string caption = DevHammer.GroupName(key) + " (" + DevHammer.Count(key) + ")";
            float tabWidth = Skin.Tab.CalcSize(new GUIContent(caption)).x + Skin.Px(12f);
            // Tabs wrap by hand: a new row starts when the next tab would pass the width, but
            // never on an empty row, so an over-wide tab still gets a row of its own.
            if (x > 0 && x + tabWidth > width)
            {
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                x = 0;
            }
            // Only the left margin is added per tab, so the running width is an estimate of the
            // row's real width.
            x += tabWidth + Skin.Tab.margin.left;
            string chosen = key;
            if (GUILayout.Button(caption, key == DevHammer.Group ? Skin.TabOn : Skin.Tab, GUILayout.Width(tabWidth)))
                later.Add(() => DevHammer.ChooseGroup(chosen));
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
}
