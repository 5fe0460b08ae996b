using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu;

internal static partial class Panel
{
    /// <summary>The item or creature grid: a cell per entry, up to
    /// ShownInGrid of them. A left click picks the entry for the card below;
    /// a right click (in a world) gives or spawns it straight away, Shift for
    /// a stack or ten, Alt for the ground or the other tamed setting.</summary>
    private static void SpawnGrid(List<Spawner.Entry> entries)
    {
        float cell = Skin.Px(50f);
        float gap = Skin.Px(3f);
        // The extra gap on the width covers the last cell, which has no gap after it. Example:
        // cell 50, gap 3, width 262 gives 265 / 53 = 5 cells. The Max keeps at least one cell on a
        // very narrow panel.
        int perRow = Mathf.Max(1, Mathf.FloorToInt((contentWidth + gap) / (cell + gap)));
        int shown = Mathf.Min(entries.Count, ShownInGrid);
        Event e = Event.current;
        // Cells scrolled out of view still get rects, so hover also needs the pointer in the
        // visible scroll area, compared in screen coordinates.
        bool pointerInside = scrollScreen.Contains(GUIUtility.GUIToScreenPoint(e.mousePosition));

        for (int first = 0; first < shown; first += perRow)
        {
            Rect row = GUILayoutUtility.GetRect(contentWidth, cell + gap, GUILayout.ExpandWidth(false));
            for (int i = first; i < Mathf.Min(first + perRow, shown); i++)
            {
                Spawner.Entry entry = entries[i];
                Rect box = new(row.x + (i - first) * (cell + gap), row.y, cell, cell);
                bool hovered = pointerInside && box.Contains(e.mousePosition);

                if (e.type == EventType.Repaint)
                {
                    // A creature with no icon of its own falls back to the entry's icon.
                    Sprite icon = spawnCreatures ? CreatureIcons.Get(entry.Object) ?? entry.Icon : entry.Icon;
                    (hovered || ReferenceEquals(entry, spawnPick) ? Skin.CellOn : Skin.Cell)
                        .Draw(box, false, false, false, false);
                    if (icon)
                        DrawIcon(new Rect(box.x + Skin.Px(3f), box.y + Skin.Px(3f),
                            cell - Skin.Px(6f), cell - Skin.Px(6f)), icon);
                    else
                        GUI.Label(new Rect(box.x + 2f, box.y + 2f, cell - 4f, cell - 4f), entry.Name, Skin.CellText);
                    // Hover is only recorded on repaint; the tooltip is drawn from it afterwards.
                    if (hovered) spawnHover = entry;
                }
                else if (hovered && e.type == EventType.MouseDown)
                {
                    bool quick = e.button == 1 && !InMenu;
                    bool shift = e.shift;
                    bool alt = e.alt;
                    // Shift and Alt are read before the event is used, because the deferred action
                    // runs after Event.current has moved on. Using the event also keeps other
                    // controls from taking the same click.
                    e.Use();
                    // State changes wait in later so this pass keeps the same controls as its
                    // layout pass. A right click in the menu picks the entry instead of acting.
                    if (!quick) later.Add(() => PickForSettings(entry));
                    else if (spawnCreatures) later.Add(() => QuickCreatures(entry, shift, alt));
                    else later.Add(() => QuickItems(entry, shift, alt));
                }
            }
        }

        // Only the first ShownInGrid entries are drawn; this says how many were left out.
        if (entries.Count > shown)
            GUILayout.Label(L.F("spawn.shown_first", shown, entries.Count), Skin.Dim);
    }

    /// <summary>The picked entry's options, in a box of their own.</summary>
    private static void SpawnCard()
    {
        // && binds first, so this returns when nothing is picked, or when a world is open and
        // spawning is blocked.
        if (spawnPick == null || !InMenu && Commands.Blocker("spawn") != null) return;

        GUILayout.BeginVertical(Skin.LogBox);
        if (spawnCreatures) CreatureOptions(spawnPick);
        else ItemOptions(spawnPick);
        if (Press(L.T("spawn.close_pick"), Skin.Button, null, L.T("spawn.close_pick_hint")))
            later.Add(() => spawnPick = null);
        GUILayout.EndVertical();
    }

    private static void PickForSettings(Spawner.Entry entry)
    {
        spawnPick = entry;
        scroll = Vector2.zero;
        // Dropping focus lets a focused text field show the new values instead of its own edited
        // text.
        GUIUtility.keyboardControl = 0;
    }

    private static void QuickItems(Spawner.Entry item, bool shift, bool alt)
    {
        // Shift gives one full stack. Quality is clamped to the item's range from 1 to MaxQuality.
        GiveTo(item, shift ? item.MaxStack : 1, Mathf.Clamp(spawnQuality, 1, item.MaxQuality), alt);
    }

    private static void QuickCreatures(Spawner.Entry creature, bool shift, bool alt)
    {
        int count = shift ? 10 : 1;
        bool tameable = creature.Object && creature.Object.GetComponent<Tameable>();
        // Alt flips the tamed setting for this spawn. With spawnTamed on, Alt spawns untamed. A
        // creature with no Tameable is never spawned tamed.
        Spawner.SpawnCreatures(creature, count, spawnLevel, tameable && spawnTamed != alt);
    }

    internal static void DrawSpawnTooltip()
    {
        // Only the spawn page, which is page 3, shows this tooltip.
        if (!Open || page != 3 || spawnHover == null || searchShown.Length > 0) return;

        // One width for measuring and for drawing: the style's own NORMAL
        // backdrop behind the wrapped text was clipped off the right by five
        // pixels, which read as a missing border on that edge.
        string text = Tooltip(spawnHover);
        float width = Skin.Px(320f);
        float height = Skin.Tooltip.CalcHeight(new GUIContent(text), width);
        Vector2 m = Event.current.mousePosition;
        // Placed on the side away from the panel, 18 scaled pixels off the cursor.
        float fromSide = Plugin.Side.Value == PanelSide.Right ? m.x - width - Skin.Px(18f) : m.x + Skin.Px(18f);
        float x = Mathf.Clamp(fromSide, 0f, Screen.width - width);
        // The Max keeps Clamp's upper bound from dropping below zero when the tooltip is taller
        // than the screen; the tooltip then sticks to the top.
        float y = Mathf.Clamp(m.y - Skin.Px(10f), 0f, Mathf.Max(0f, Screen.height - height));
        GUI.Label(new Rect(x, y, width, height), text, Skin.Tooltip);
    }

    private static string Tooltip(Spawner.Entry entry)
    {
        int quality = Mathf.Clamp(spawnQuality, 1, entry.MaxQuality);
        // Item tooltips change with quality, so quality is part of the key. Prefab X at quality 2
        // is stored as "X#2". Creatures share a single "#c" entry.
        // The language generation ends every key, so a language switch builds them anew.
        string key = entry.Prefab + (spawnCreatures ? "#c" : "#" + quality) + "@" + L.Generation;
        if (tooltips.TryGetValue(key, out string cached)) return cached;

        System.Text.StringBuilder sb = new();
        sb.Append("<b><color=#f2d68a>").Append(entry.Name).Append("</color></b>");

        if (spawnCreatures) CreatureTip(entry, sb);
        else ItemTip(entry, quality, sb);

        if (entry.Category == "cat.dev") sb.Append(L.T("spawn.tip_dev"));
        sb.Append("\n\n<color=#8a857c>").Append(entry.Prefab).Append("</color>");
        sb.Append(spawnCreatures
            ? L.T("spawn.tip_creature_keys")
            : "\n<color=#8a857c>" + L.F("spawn.tip_item_keys", entry.MaxStack) + "</color>");

        cached = sb.ToString();
        tooltips[key] = cached;
        return cached;
    }

    /// <summary>Name, type, attacks and weight - exactly what the opened
    /// inventory's own tooltip shows for it, at the spawn quality.</summary>
    private static void ItemTip(Spawner.Entry entry, int quality, System.Text.StringBuilder sb)
    {
        ItemDrop item = entry.Object ? entry.Object.GetComponent<ItemDrop>() : null;
        // Entries without an ItemDrop add nothing but their name and the lines after.
        if (!item) return;
        string tip;
        try
        {
            tip = ItemDrop.ItemData.GetTooltip(item.m_itemData, quality, true,
                Game.m_worldLevel);
        }
        catch
        {
            // A mod item whose own tooltip code throws must not kill the page.
            tip = item.m_itemData.m_shared.m_description;
        }

        // Turns the game's $ tokens into the current language.
        if (Localization.instance != null) tip = Localization.instance.Localize(tip);
        // A null tooltip becomes empty, and tags the label cannot show are stripped.
        sb.Append("\n").Append(UnsupportedTags.Replace(tip ?? "", "").Trim());
    }

    /// <summary>The same plate the creature list shows in size.</summary>
    private static void CreatureTip(Spawner.Entry entry, System.Text.StringBuilder sb)
    {
        Character c = entry.Object ? entry.Object.GetComponent<Character>() : null;
        if (!c) return;
        if (c.m_boss) sb.Append(L.T("spawn.tip_boss"));
        sb.Append(L.T("spawn.tip_health")).Append(Mathf.RoundToInt(c.m_health))
            .Append(L.T("spawn.tip_no_stars"));
        sb.Append(L.T("spawn.tip_faction")).Append(c.m_faction);
        if (entry.Object.GetComponent<Tameable>()) sb.Append(L.T("spawn.tip_tameable"));
        if (c.m_flying) sb.Append(L.T("spawn.tip_flying"));
    }

    private static void ItemOptions(Spawner.Entry item)
    {
        PickHeader(item,
            item.Prefab
            + L.F("spawn.stack_of", item.MaxStack)
            + (item.MaxQuality > 1 ? L.F("spawn.quality_up_to", item.MaxQuality) : ""));
        if (InMenu)
        {
            // No character, no inventory: only the rules that do not need one.
            ScopeNote();
            StackRuleRow(item);
            RecipeButton(item);
            return;
        }

        if (item.MaxQuality > 1)
        {
            spawnQuality = Mathf.RoundToInt(SliderRow(L.T("spawn.quality"),
                Mathf.Clamp(spawnQuality, 1, item.MaxQuality), 1f, item.MaxQuality,
                Mathf.Clamp(spawnQuality, 1, item.MaxQuality).ToString()));
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("spawn.amount"), Skin.RowLabel, GUILayout.Width(Skin.Px(100f)));
        spawnAmount = GUILayout.TextField(spawnAmount, 6, Skin.Field, GUILayout.Width(Skin.Px(64f)));
        // Pieces or stacks: which one a number means is said and flipped here.
        if (GUILayout.Button(L.T("spawn.pieces"), countInStacks ? Skin.Tab : Skin.TabOn, GUILayout.Width(Skin.Px(44f))))
            later.Add(() => countInStacks = false);
        if (GUILayout.Button(L.T("spawn.stacks"), countInStacks ? Skin.TabOn : Skin.Tab, GUILayout.Width(Skin.Px(64f))))
            later.Add(() => countInStacks = true);
        // Worked out on every draw. A problem is handed to Press in the same place the scope and
        // number checks use, and it blanks the hint beside the field.
        int pieces = Pieces(item, out int stacks, out string amountProblem);
        GUILayout.Label(amountProblem == null
            ? countInStacks
                ? L.F("spawn.eq_pieces", pieces)
                : L.F("spawn.eq_stacks", stacks, Stacks(stacks), item.MaxStack)
            : "", Skin.RowDim);
        GUILayout.EndHorizontal();
        // Hovering the field explains, on top, what its buttons do, instead of
        // cramming it in a row's width.
        Hover(GUILayoutUtility.GetLastRect(), L.T("spawn.amount_hint"));

        GUILayout.BeginHorizontal();
        if (GUILayout.Button(L.T("spawn.one_piece"), Skin.Tab))
            later.Add(() => { spawnAmount = "1"; countInStacks = false; GUIUtility.keyboardControl = 0; });
        if (GUILayout.Button(L.T("spawn.one_stack"), Skin.Tab))
            later.Add(() => { spawnAmount = "1"; countInStacks = true; GUIUtility.keyboardControl = 0; });
        if (GUILayout.Button(L.T("spawn.five_stacks"), Skin.Tab))
            later.Add(() => { spawnAmount = "5"; countInStacks = true; GUIUtility.keyboardControl = 0; });
        if (GUILayout.Button(L.T("spawn.to_inventory"), spawnToGround ? Skin.Tab : Skin.TabOn))
            later.Add(() => spawnToGround = false);
        if (GUILayout.Button(L.T("spawn.to_ground"), spawnToGround ? Skin.TabOn : Skin.Tab))
            later.Add(() => spawnToGround = true);
        GUILayout.EndHorizontal();
        ScopeNote();
        StackRuleRow(item);
        RecipeButton(item);

        // Taken now, so the deferred give uses the values shown when the button was drawn.
        int quality = Mathf.Clamp(spawnQuality, 1, item.MaxQuality);
        bool ground = spawnToGround;
        string receiver = targetPlayer != 0 ? targetName : null;
        string whom = receiver == null ? L.T("spawn.before_you") : L.F("spawn.before_whom", receiver);
        if (Press(receiver == null
            ? L.T("spawn.give")
            : L.F("spawn.give_to", receiver),
            Skin.ButtonOn, amountProblem, L.F(ground ? "spawn.give_ground_hint" : "spawn.give_inventory_hint", whom) + L.T("spawn.cheat_marked")))
            later.Add(() => GiveTo(item, pieces, quality, ground));
    }

    /// <summary>Where a given item goes: into your own inventory, or onto that
    /// player's character (who has to be online).</summary>
    private static void GiveTo(Spawner.Entry item, int pieces, int quality, bool ground)
    {
        // When the chosen player is not found, the item goes to your own inventory instead.
        if (targetPlayer != 0 && TargetPlayerName() != null)
        {
            PlayerLink.Give(targetPlayer, item.Prefab, pieces, quality, ground);
            Commands.AddLog("<color=#8a857c>» " + targetName + ": " + item.Name + " ×" + pieces + "</color>");
            return;
        }

        Spawner.GiveItem(item, pieces, quality, ground);
    }

    /// <summary>
    ///     Item page one box lower: what one stack of this allows, for
    ///     everyone. Shares Scope; built only where the game's own sizes are
    ///     known.
    /// </summary>
    private static void StackRuleRow(Spawner.Entry item)
    {
        ItemDrop drop = item.Object ? item.Object.GetComponent<ItemDrop>() : null;
        // Items that stack to one at most in the game get no stack row.
        if (!drop || StackSizes.Original(drop.m_itemData.m_shared) <= 1) return;

        // The field is refilled only when another item is picked, so typing survives redraws.
        if (!ReferenceEquals(stackFor, item))
        {
            stackFor = item;
            stackInput = item.MaxStack.ToString();
        }

        string blocker = ScopeBlocker();
        // Stack rules are looked up by the lower-case invariant prefab.
        bool custom = WorldRules.Layer(ruleScope).Stacks
            .ContainsKey(item.Prefab.ToLowerInvariant());

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("spawn.stack_for_all"), Skin.RowLabel, GUILayout.Width(Skin.Px(120f)));
        stackInput = GUILayout.TextField(stackInput, 7, Skin.Field, GUILayout.Width(Skin.Px(80f)));
        string prefab = item.Prefab;
        // Only whole numbers of 1 or more are accepted; the field takes at most seven characters.
        bool numberOk = TryInt(stackInput, out int stack) && stack >= 1;
        if (Press(L.T("spawn.set"), Skin.Button, blocker ?? (numberOk ? null : L.T("spawn.need_number")),
            L.F("spawn.stack_rule_hint", StackSizes.Original(drop.m_itemData.m_shared)),
            GUILayout.Width(Skin.Px(90f))))
        {
            RuleScope scope = ruleScope;
            later.Add(() =>
            {
                WorldRules.SetStack(scope, prefab, stack);
                GUIUtility.keyboardControl = 0;
            });
        }

        if (Press(L.T("rules.as_in_game"), Skin.Button, blocker ?? (custom ? null : L.T("spawn.no_own_stack")), L.T("spawn.remove_own_stack"),
            GUILayout.Width(Skin.Px(110f))))
            later.Add(() =>
            {
                // Zero is what the "as in game" button sends for this prefab.
                WorldRules.SetStack(ruleScope, prefab, 0);
                // Cleared so the next draw refills the field from the item's stack.
                stackFor = null;
                GUIUtility.keyboardControl = 0;
            });

        GUILayout.EndHorizontal();
    }

    private static int Pieces(Spawner.Entry item, out int stacks, out string problem)
    {
        problem = null;
        stacks = 0;
        if (!TryInt(spawnAmount, out int typed) || typed < 1)
        {
            problem = L.T("spawn.need_count");
            return 0;
        }

        // Counted in long because six typed digits times a large stack size can pass int's range:
        // 999999 stacks of 5000 would be about five billion pieces.
        long wanted = countInStacks ? (long)typed * item.MaxStack : typed;
        // Rounds up to whole stacks, and assumes MaxStack is at least 1. Example: 250 pieces at a
        // stack of 100 gives (250 + 99) / 100 = 3.
        stacks = (int)((wanted + item.MaxStack - 1) / item.MaxStack);
        if (stacks > MaxStacks)
            problem = L.F("spawn.max_stacks", MaxStacks);

        // Caps the piece count at int's largest value, so the cast back cannot wrap.
        return (int)Math.Min(wanted, int.MaxValue);
    }

    private static string Stacks(int count) => L.N("n.stacks", count);

    private static void CreatureOptions(Spawner.Entry creature)
    {
        PickHeader(creature, creature.Prefab
            + (creature.Category == "cat.bosses" ? L.T("spawn.boss_suffix") : ""));

        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("spawn.how_many"), Skin.RowLabel, GUILayout.Width(Skin.Px(100f)));
        spawnCount = GUILayout.TextField(spawnCount, 4, Skin.Field, GUILayout.Width(Skin.Px(64f)));
        foreach (int quick in new[] { 1, 5, 10, 50 })
        {
            if (GUILayout.Button(quick.ToString(), Skin.Tab, GUILayout.Width(Skin.Px(44f))))
                later.Add(() => { spawnCount = quick.ToString(); GUIUtility.keyboardControl = 0; });
        }

        GUILayout.EndHorizontal();

        // How many of them, and the level in vanilla's own stars (1-10).
        spawnLevel = Mathf.RoundToInt(SliderRow(L.T("spawn.level"), spawnLevel, 1f, 10f,
            spawnLevel == 1 ? L.T("spawn.no_stars") : (spawnLevel - 1) + " ★"));

        // Only the ones with a Tameable component offer this.
        bool tameable = creature.Object && creature.Object.GetComponent<Tameable>();
        if (tameable && CheckRow(L.T("spawn.tamed"), spawnTamed, null,
                L.T("spawn.tamed_creature_hint"), true))
            later.Add(() => spawnTamed = !spawnTamed);

        // Counts above MaxCreatures are refused with their own message.
        string problem = TryInt(spawnCount, out int count) && count >= 1
            ? count > MaxCreatures
                ? L.F("spawn.max_creatures", MaxCreatures)
                : null
            : L.T("spawn.need_count");

        // Captured now, not at click time: the box can be typed into after
        // the menu was drawn.
        int level = spawnLevel;
        // Tamed only counts for creatures that can be tamed, even if the setting was left on.
        bool tamed = tameable && spawnTamed;
        if (Press(L.T("spawn.create"), Skin.ButtonOn, problem, L.T("spawn.create_hint")))
            later.Add(() => Spawner.SpawnCreatures(creature, count, level, tamed));

        FreezeRow();

        // What the spawned creature leaves when killed.
        CreatureDrops(creature);
    }

    private static void PickHeader(Spawner.Entry entry, string details)
    {
        GUILayout.BeginHorizontal();
        // Creatures try their own icon first and fall back to the entry's.
        Sprite icon = (spawnCreatures ? CreatureIcons.Get(entry.Object) : null) ?? entry.Icon;
        if (icon)
            DrawIcon(GUILayoutUtility.GetRect(Skin.Px(40f), Skin.Px(40f),
                GUILayout.Width(Skin.Px(40f)), GUILayout.Height(Skin.Px(40f))), icon);

        GUILayout.BeginVertical();
        GUILayout.Label(entry.Name, Skin.Value);
        GUILayout.Label(details, Skin.Dim);
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Display names compare by culture and prefabs ordinally. An empty filter matches everything.
    /// </summary>
    private static bool Found(string name, string prefab, string filter) =>
        filter.Length == 0 ||
        name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0 ||
        prefab.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

    private static void DrawIcon(Rect rect, Sprite icon)
    {
        // Only on repaint, and only the sprite's own part of its atlas.
        if (!icon || !icon.texture || Event.current.type != EventType.Repaint) return;
        // Rect.zero is cached too, so an unreadable sprite is not tried again on every repaint. It
        // is then never drawn, and the grid shows its name instead.
        if (!iconParts.TryGetValue(icon, out Rect part))
        {
            part = IconPart(icon);
            iconParts[icon] = part;
        }

        if (part.width > 0f)
            GUI.DrawTextureWithTexCoords(rect, icon.texture, part);
    }

    /// <summary>The sprite's place on its atlas, read from its own rectangle,
    /// or from its uv's when that rectangle cannot be read.</summary>
    private static Rect IconPart(Sprite icon)
    {
        Texture atlas = icon.texture;
        try
        {
            Rect r = icon.textureRect;
            // Pixels become 0-1 texture coordinates. A 64x64 sprite at (128, 0) on a 1024 atlas
            // gives (0.125, 0, 0.0625, 0.0625).
            return new Rect(r.x / atlas.width, r.y / atlas.height,
                r.width / atlas.width, r.height / atlas.height);
        }
        catch (Exception)
        {
            // Some sprites have no readable rectangle; try their uv's.
        }

        try
        {
            Vector2[] u = icon.uv;
            if (u == null || u.Length == 0) return Rect.zero;
            // The uv's bounding box starts from the first point, so an empty array has already
            // returned.
            Vector2 min = u[0], max = u[0];
            foreach (Vector2 v in u)
            {
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }

            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
        catch (Exception)
        {
            return Rect.zero; // not every sprite can be read; the grid draws its name instead
        }
    }

    /// <summary>
    /// Only scopes other than Game ask for the god command's rights.
    /// </summary>
    private static string ScopeBlocker() => ruleScope != RuleScope.Game ? Commands.Blocker("god") : null;

    /// <summary>The Scope picker shared by the per-item rule boxes.</summary>
    private static void ScopeRow()
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(L.T("scope.save_to"), Skin.RowLabel, GUILayout.Width(Skin.Px(110f)));
        if (Press(L.T("scope.world"), ruleScope == RuleScope.World ? Skin.ButtonOn : Skin.Button,
                InWorld ? null : L.T("scope.world_needs_world"), L.T("scope.world_hint")))
            later.Add(() => ruleScope = RuleScope.World);
        if (Press(L.T("scope.game"), ruleScope == RuleScope.Game ? Skin.ButtonOn : Skin.Button,
                null, L.T("scope.game_hint")))
            later.Add(() => ruleScope = RuleScope.Game);
        GUILayout.EndHorizontal();

        if (ruleScope == RuleScope.World)
        {
            GUILayout.Label(L.T("rules.note"), Skin.Dim);
            return;
        }

        if (WorldRules.OnOthersServer)
            GUILayout.Label(L.T("scope.game_on_client"), Skin.Warn);
        else
            GUILayout.Label(L.T("scope.game_note"), Skin.Dim);
    }

    /// <summary>Lock Panel: the first press arms, the second locks.</summary>
    private static void LockSection()
    {
        GUILayout.Label(L.T("lock.note"), Skin.Dim);

        string mine = AdminRights.LocalId();
        if (CheckRow(L.T("lock.keep_mine"), lockKeepMine, mine,
                L.T("lock.keep_mine_hint"), !string.IsNullOrEmpty(mine)))
            later.Add(() => lockKeepMine = !lockKeepMine);

        // Keeping your own rights needs a local id; without one the box is ignored.
        bool keep = lockKeepMine && !string.IsNullOrEmpty(mine);
        // Arming lasts four seconds of unscaled time, so it still runs out while the game is
        // paused.
        bool armed = armedId == "lockpanel" && Time.unscaledTime < armedUntil;
        if (Press(L.T(armed ? "lock.armed" : "lock.button"), armed ? Skin.Danger : Skin.Button,
            null, L.T("lock.hint")))
            later.Add(() =>
            {
                if (!armed) { armedId = "lockpanel"; armedUntil = Time.unscaledTime + 4f; return; }

                armedId = null;
                AdminRights.LockPanel(keep);
                Commands.AddLog("<color=#e0a040>" + L.T(keep ? "lock.done_kept" : "lock.done") + "</color>");
            });
    }

    private static void ScopeNote()
    {
        if (ruleScope == RuleScope.World) GUILayout.Label(L.T("scope.note_world"), Skin.RowDim);
        else if (WorldRules.OnOthersServer) GUILayout.Label(L.T("scope.game_on_client"), Skin.Warn);
        else GUILayout.Label(L.T("scope.note_game"), Skin.RowDim);
    }

    /// <summary>
    ///     Re-reads every rule file, forgets every cached list, and rebuilds
    ///     the recipe lists and an open crafting panel.
    /// </summary>
    private static void ReloadSystems()
    {
        ObjectDB objects = ObjectDB.instance;
        if (objects) UpdateRegisters(objects);

        WorldRules.Reload();
        HostLink.AskAgain();
        // Every cache is forgotten before any is refreshed, so no refresh reads another's old
        // list.
        Spawner.Forget();
        Effects.Forget();
        LocationFinder.Forget();
        SearchCatalog.Forget();
        Spawner.Refresh();
        Effects.Refresh();
        skillTypes = null; // the set itself can grow (mods), same as the others
        beards = null;
        hairs = null;
        tooltips.Clear();
        iconParts.Clear();
        stations = null;
        chests = null;
        rulesReadFrom = null;
        recipesFor = null; // rebuild what is shown the next time it is drawn
        stackFor = null;

        // The recipe lists and the crafting panel are built when the menus
        // open; without this the edit does not show until you log out.
        Player me = Player.m_localPlayer;
        if (me)
        {
            UpdateKnownRecipes(me);
            UpdateAvailablePieces(me);
            if (InventoryGui.instance && InventoryGui.IsVisible())
                UpdateCraftingPanel(InventoryGui.instance, false);
        }

        Commands.AddLog("<color=#8a857c>» " + L.F("reload.done",
            Spawner.Items.Count, objects ? objects.m_recipes.Count : 0,
            RecipeRules.Rules.Count, WorldRules.Layer(RuleScope.Game).Count) + "</color>");
    }

    private static void TimePage()
    {
        EnvMan env = EnvMan.instance;
        ZNet net = ZNet.instance;
        if (!env || !net)
        {
            GUILayout.Label(L.T("common.world_not_loaded"), Skin.Dim);
            return;
        }

        if (Section(L.T("tab.time"), null))
        {
            // The floor of 1 keeps a zero day length from dividing by zero. Example: day 1800 s,
            // time 4050 s gives 450 / 1800 × 24 = 6.0 hours.
            double length = Math.Max(1L, env.m_dayLengthSec);
            double total = net.GetTimeSeconds();
            float hours = (float)(total % length / length * 24.0);

            string blocker = ServerBlocker("skiptime");

            GUILayout.Label(L.F("time.day", env.GetDay(total), Clock(hours))
                + (dragHours != 0f ? "   →   " + Clock(hours + dragHours) + " (" + Shift(dragHours) + ")" : ""),
                Skin.Value);
            DayBar(hours, blocker);

            GUILayout.BeginHorizontal();
            foreach (float step in StepMinutes)
            {
                string label = (step > 0 ? "+" : "−")
                    + (Mathf.Abs(step) >= 60f ? L.F("unit.hours", Mathf.Abs(step) / 60f) : L.F("unit.minutes", Mathf.Abs(step)));
                // Substring(1) drops the single sign character, which is "+" or the minus sign.
                if (Press(label, Skin.Tab, blocker,
                    "skiptime — " + L.F(step > 0 ? "time.skip_forward" : "time.skip_back", label.Substring(1))))
                    later.Add(() => SkipHours(step / 60f));
            }

            GUILayout.EndHorizontal();
            GUILayout.Label(L.T("time.note"), Skin.Dim);
        }

        if (Section(L.T("time.weather"), null)) WeatherSection(env);
    }
}
