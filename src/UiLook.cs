/*
 * Turns rules kept as text into changes to the running game. Rules live in three raw text layers
 * (world global keys, the local game rules file, game rules sent by a host); Parse merges them,
 * world entries winning, and Apply pushes the result into stack sizes, container sizes, production
 * speeds, recipe and drop rules. WorldRules.Update polls the keys about once a second and reparses
 * on a change of text, game-layer version or ObjectDB, while Write stores an edit and applies it
 * at once. Harmony patches reach objects made later; WorldSettings, CraftSpeed and RepairAround
 * add inventory rows, frozen creatures, crafting time and area repairs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace AdminMenu
{
    public static class UiLook
    {
        public static Func<string, Texture2D> Texture;
        public static Func<string, Sprite> Sprite;
        public static Func<string, Color> Color;
        public static Action<Image, string> Style;
        public static Func<string, RectOffset> Border;
        public static Func<string, RectOffset> Overflow;

        public static Font Font;
        public static Font BoldFont;

        public static event Action<RectTransform> WindowCreated;
        /// <summary>
        /// Copies the event to a local before the null check, so the list checked is the list
        /// invoked even if a handler unsubscribes in between; with no subscribers nothing happens.
        /// </summary>
        internal static void Created(RectTransform root)
        {
            Action<RectTransform> created = WindowCreated;
            if (created != null) created(root);
        }

        public static int Version;
    }

    // ---- Свои правила мира --------------------------------------------
    // Кладутся глобальными ключами ZoneSystem (переживают перезаход; снять –
    // убрать ключ).
    internal sealed class RuleSet
    {
        /// <summary>
        /// Parsed contents of one raw layer: max stack per item prefab, container size as columns
        /// (x) by rows (y) per container prefab, and speed per prefab or per WorldRules speed kind.
        /// </summary>
        internal readonly Dictionary<string, int> Stacks = new Dictionary<string, int>();
        internal readonly Dictionary<string, Vector2Int> Chests = new Dictionary<string, Vector2Int>();
        internal readonly Dictionary<string, float> Speeds = new Dictionary<string, float>();
        /// <summary>
        /// Null means the layer says nothing, so another layer or the default decides.
        /// </summary>
        internal float? RepairRadius;
        internal float? StackMultiplier;
        internal Dictionary<string, RecipeRule> Recipes = new Dictionary<string, RecipeRule>();
        internal Dictionary<string, List<DropCellRule>> Drops = new Dictionary<string, List<DropCellRule>>();

        /// <summary>
        /// One for each scalar that is set plus every table entry, with each recipe key and drop
        /// key counting once; a repair radius and two stack entries give 3.
        /// </summary>
        internal int Count { get { return (RepairRadius.HasValue ? 1 : 0) + (StackMultiplier.HasValue ? 1 : 0) + Stacks.Count + Chests.Count + Speeds.Count + Recipes.Count + Drops.Count; } }

        /// <summary>
        /// Lower-cases the name before the lookup, so only lower-case keys can match; a missing
        /// entry or a null name gives null.
        /// </summary>
        internal float? Speed(string name)
        {
            float value;
            return name != null && Speeds.TryGetValue(name.ToLowerInvariant(), out value) ? value : (float?)null;
        }
    }

    internal static class WorldRules
    {
        private const string RepairKey = "adminmenu_repair";
        private const string StackMulKey = "adminmenu_stackmul";
        private const string StacksKey = "adminmenu_stacks";
        private const string ChestsKey = "adminmenu_chests";
        private const string SpeedKey = "adminmenu_speed";
        private const string RecipesKey = "adminmenu_recipes";
        private const string DropsKey = "adminmenu_drops";
        /// <summary>
        /// Every rule key this code reads or writes; every layer is built with exactly these keys,
        /// and their order sets the line order of the saved rules file.
        /// </summary>
        private static readonly string[] Keys = { RepairKey, StackMulKey, StacksKey, ChestsKey, SpeedKey, RecipesKey, DropsKey };

        /// <summary>
        /// Speed kinds that sit in the same speed table as prefab names: general crafting and
        /// production, plants, pickables, pregnancy, growing, and crafting without a station.
        /// </summary>
        internal const string Craft = "craft";
        internal const string Production = "prod";
        internal const string Plants = "plant";
        internal const string Pickables = "pick";
        internal const string Pregnancy = "preg";
        internal const string Growing = "grow";
        internal const string Hand = "hand";

        /// <summary>
        /// Raw text per key: world mirrors the global keys, localGame the rules file, hostGame the
        /// rules last received from the host; an empty string means no rule.
        /// </summary>
        private static readonly Dictionary<string, string> world = NewLayer();
        private static readonly Dictionary<string, string> localGame = NewLayer();
        private static Dictionary<string, string> hostGame = NewLayer();
        /// <summary>
        /// Bumped on every change to a game layer; when it differs from appliedGameVersion the next
        /// Read parses again, and starting the applied value at -1 makes the first Read parse.
        /// </summary>
        private static int gameVersion;
        private static int appliedGameVersion = -1;
        private static float nextRead;
        /// <summary>
        /// The ObjectDB the merged rules were last applied to; a different instance forces a full
        /// parse and apply even when no text changed.
        /// </summary>
        private static ObjectDB appliedTo;

        /// <summary>
        /// Parsed world and local game layers, kept for editing through Layer; the host's layer is
        /// parsed only inside Parse and not kept.
        /// </summary>
        private static RuleSet worldSet = new RuleSet();
        private static RuleSet gameSet = new RuleSet();

        /// <summary>
        /// Merged values read by the rest of the game; Parse clears and refills the dictionaries in
        /// place, so references to them stay valid.
        /// </summary>
        internal static float RepairRadius { get; private set; }
        internal static float StackMultiplier { get; private set; } = 1f;
        internal static readonly Dictionary<string, int> Stacks = new Dictionary<string, int>();
        internal static readonly Dictionary<string, Vector2Int> Chests = new Dictionary<string, Vector2Int>();
        internal static readonly Dictionary<string, float> Speeds = new Dictionary<string, float>();

        /// <summary>
        /// True when a ZNet exists and this instance is not the server, which makes Parse take game
        /// rules from the host layer instead of the local file.
        /// </summary>
        internal static bool OnOthersServer { get { return ZNet.instance && !ZNet.instance.IsServer(); } }

        /// <summary>
        /// Set by ResetHostRules when it is told rules are expected, cleared once SetHostRules
        /// receives them.
        /// </summary>
        internal static bool HostRulesPending { get; private set; }

        /// <summary>
        /// Rules file in the BepInEx config folder; each line holds a key, a space and its value.
        /// </summary>
        private static string GameFile { get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "AdminMenu.game-rules.txt"); } }

        /// <summary>
        /// Every layer starts with all keys present and empty, so indexing by a known key never
        /// throws and ContainsKey doubles as the list of accepted keys.
        /// </summary>
        private static Dictionary<string, string> NewLayer()
        {
            Dictionary<string, string> layer = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in Keys) layer[key] = "";
            return layer;
        }

        /// <summary>
        /// Edits read from this parsed layer; the game scope means the local file, even when a
        /// host's rules are in effect.
        /// </summary>
        internal static RuleSet Layer(RuleScope scope) { return scope == RuleScope.World ? worldSet : gameSet; }

        internal static void Update()
        {
            try
            {
                // Polls the global keys at most once a second of unscaled time, so slowed or
                // paused game time does not hold it back; the other two ticks run on every call,
                // and any exception goes to Guard.Report.
                if (Time.unscaledTime >= nextRead)
                {
                    nextRead = Time.unscaledTime + 1f;
                    Read();
                }
                WorldSettings.Update();
                CraftSpeed.Tick();
            }
            catch (Exception e) { Guard.Report("world rules", e); }
        }

        private static void Read()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // A game layer change since the last parse already counts as a change.
            bool changed = appliedGameVersion != gameVersion;

            foreach (string key in Keys)
            {
                string value;
                string text = "";
                // A missing key or ZoneSystem reads as empty, so a removed key clears the cached
                // text.
                if (zones && zones.GetGlobalKey(key, out value)) text = value ?? "";
                if (world[key] != text)
                {
                    world[key] = text;
                    changed = true;
                }
            }

            // With nothing new and the same ObjectDB, only recipe and drop rules that report
            // themselves stale are applied again and the full pass is skipped.
            if (!changed && appliedTo == ObjectDB.instance)
            {
                if (RecipeRules.Stale) RecipeRules.ApplyNew();
                if (DropRules.Stale) DropRules.Apply();
                return;
            }

            // Reaching here means the text, the game version or the ObjectDB changed, so
            // everything is parsed and applied in full.
            Parse();
            Apply();
        }

        private static void Parse() 
        {
            appliedGameVersion = gameVersion;
            worldSet = ParseLayer(world);
            gameSet = ParseLayer(localGame);
            // On another player's server the host's game rules replace the local ones in the
            // merge, while gameSet still holds the local file for editing.
            RuleSet game = OnOthersServer ? ParseLayer(hostGame) : gameSet;

            // A world value wins, then the game value, then the default: no repair radius and a
            // stack multiplier of 1.
            RepairRadius = worldSet.RepairRadius ?? game.RepairRadius ?? 0f;
            StackMultiplier = worldSet.StackMultiplier ?? game.StackMultiplier ?? 1f;

            // Game entries go in first and world entries overwrite them; game wood=100 and world
            // wood=200 leave 200, and a name found in one layer only is kept.
            Merge(Stacks, game.Stacks, worldSet.Stacks);
            Merge(Chests, game.Chests, worldSet.Chests);
            Merge(Speeds, game.Speeds, worldSet.Speeds);

            // Recipes and drops follow the same per-key rule, but into new dictionaries that
            // replace the rule tables whole.
            Dictionary<string, RecipeRule> recipes = new Dictionary<string, RecipeRule>(game.Recipes);
            foreach (KeyValuePair<string, RecipeRule> one in worldSet.Recipes) recipes[one.Key] = one.Value;
            RecipeRules.Rules = recipes;

            Dictionary<string, List<DropCellRule>> drops = new Dictionary<string, List<DropCellRule>>(game.Drops);
            foreach (KeyValuePair<string, List<DropCellRule>> one in worldSet.Drops) drops[one.Key] = one.Value;
            DropRules.Rules = drops;
        }

        /// <summary>
        /// Empties the target first, so entries gone from both layers disappear.
        /// </summary>
        private static void Merge<T>(Dictionary<string, T> into, Dictionary<string, T> game, Dictionary<string, T> world)
        {
            into.Clear();
            foreach (KeyValuePair<string, T> one in game) into[one.Key] = one.Value;
            foreach (KeyValuePair<string, T> one in world) into[one.Key] = one.Value;
        }

        private static RuleSet ParseLayer(Dictionary<string, string> raw)
        {
            RuleSet set = new RuleSet();

            // An unreadable radius falls back to 0 and any value is held to 0..50; an empty key
            // leaves the field null.
            if (raw[RepairKey].Length > 0)
                set.RepairRadius = Mathf.Clamp(Number(raw[RepairKey], 0f), 0f, 50f);

            // The multiplier is held to 0.1..100, so 250 becomes 100; unreadable text gives 1.
            if (raw[StackMulKey].Length > 0)
                set.StackMultiplier = Mathf.Clamp(Number(raw[StackMulKey], 1f), 0.1f, 100f);

            foreach (KeyValuePair<string, string> one in Table(raw[StacksKey]))
            {
                int stack;
                // Only whole numbers above zero count; text such as 0, -5 or 1.5 is skipped.
                if (int.TryParse(one.Value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out stack) && stack > 0)
                    set.Stacks[one.Key] = stack;
            }

            foreach (KeyValuePair<string, string> one in Table(raw[ChestsKey]))
            {
                // Sizes are written as columns, an x and rows: 5x3 gives 5 columns and 3 rows; any
                // other shape or a side below 1 is skipped.
                string[] parts = one.Value.Split('x');
                int w, h;
                if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && w > 0 && h > 0)
                    set.Chests[one.Key] = new Vector2Int(w, h);
            }

            foreach (KeyValuePair<string, string> one in Table(raw[SpeedKey]))
            {
                // Unreadable or non-positive speeds are skipped, which keeps the divisions by a
                // speed in CraftSpeed and ProductionSpeed away from zero.
                float speed = Number(one.Value, 0f);
                if (speed > 0f) set.Speeds[one.Key] = speed;
            }

            set.Recipes = RecipeRuleText.ParseTable(raw[RecipesKey]);
            set.Drops = DropRuleText.ParseTable(raw[DropsKey]);
            return set;
        }

        private static void Apply()
        {
            // Recorded first, so Read can tell later whether the ObjectDB is still the one these
            // rules went into; the appliers then run with the merged values from Parse.
            appliedTo = ObjectDB.instance;
            StackSizes.Apply();
            ContainerSizes.ApplyAll();
            ProductionSpeed.ApplyAll();
            RecipeRules.Apply();
            DropRules.Apply();
        }

        /// <summary>
        /// Parses with the invariant culture, so a dot is always the decimal mark; text that does
        /// not parse gives the fallback.
        /// </summary>
        private static float Number(string text, float fallback)
        {
            float value;
            return float.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        /// <summary>
        /// Splits semicolon-separated pairs at their first equals sign and trims both sides; pieces
        /// without a key are skipped, so 'a=1; b = 2;c;=3' yields a/1 and b/2, and empty text
        /// yields nothing.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> Table(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (string part in text.Split(';'))
            {
                int split = part.IndexOf('=');
                if (split > 0) yield return new KeyValuePair<string, string>(part.Substring(0, split).Trim(), part.Substring(split + 1).Trim());
            }
        }

        /// <summary>
        /// True when any world setting or rule differs from its default, or
        /// ServerCharacters.Enabled is set.
        /// </summary>
        internal static bool NeedModEverywhere
        {
            get
            {
                return WorldSettings.InventoryRows > 0 || WorldSettings.CreaturesFrozen || RepairRadius > 0f || !Mathf.Approximately(StackMultiplier, 1f)
                    || Stacks.Count > 0 || Chests.Count > 0 || Speeds.Count > 0 || RecipeRules.Rules.Count > 0 || DropRules.Rules.Count > 0 || ServerCharacters.Enabled;
            }
        }

        /// <summary>
        /// Looks up the merged speeds, lower-casing the name first; null when no rule exists, so
        /// callers can chain fallbacks with ??.
        /// </summary>
        internal static float? Speed(string name)
        {
            float value;
            return name != null && Speeds.TryGetValue(name.ToLowerInvariant(), out value) ? value : (float?)null;
        }

        // ---- Локальные правила и правила хоста ----

        internal static void LoadGameRules()
        {
            // The key is the text before the first space, lower-cased; unknown keys are ignored, a
            // key with no value clears it, and a later line for the same key wins. Keys absent
            // from the file keep their current text, and file errors go to Guard.Report.
            try
            {
                if (!System.IO.File.Exists(GameFile)) return;
                foreach (string line in System.IO.File.ReadAllLines(GameFile))
                {
                    int split = line.IndexOf(' ');
                    string key = (split < 0 ? line : line.Substring(0, split)).Trim().ToLowerInvariant();
                    if (!localGame.ContainsKey(key)) continue;
                    localGame[key] = split < 0 ? "" : line.Substring(split + 1).Trim().ToLowerInvariant();
                }
                // The bump makes the next Read parse again; a missing file returns before it.
                ++gameVersion;
            }
            catch (Exception e) { Guard.Report("game rules file", e); }
        }

        internal static void Reload()
        {
            // Clears the local layer first, so keys deleted from the file no longer apply.
            foreach (string key in Keys) localGame[key] = "";
            LoadGameRules();
            // Forgetting the applied ObjectDB makes the Read below run the full parse and apply.
            appliedTo = null;
            ++gameVersion;
            // On the server the reloaded game rules are passed to HostLink.SendGameRules before
            // they are applied here.
            if (ZNet.instance && ZNet.instance.IsServer()) HostLink.SendGameRules(0L);
            Read();
        }

        private static void SaveGameRules()
        {
            List<string> lines = new List<string>();
            // Only keys with text are written, one 'key value' line each, in Keys order.
            foreach (string key in Keys) if (localGame[key].Length > 0) lines.Add(key + " " + localGame[key]);
            // Writes a .new file, then swaps it in with File.Replace keeping the previous file as
            // .old, or moves it into place when no file exists yet, so the rules file itself is
            // not written line by line.
            string path = GameFile, fresh = path + ".new";
            System.IO.File.WriteAllLines(fresh, lines.ToArray());
            if (System.IO.File.Exists(path)) System.IO.File.Replace(fresh, path, path + ".old");
            else System.IO.File.Move(fresh, path);
        }

        /// <summary>
        /// A copy of the local layer's non-empty keys; later edits to the layer do not change it.
        /// </summary>
        internal static Dictionary<string, string> GameRulesToSend()
        {
            Dictionary<string, string> copy = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in Keys) if (localGame[key].Length > 0) copy[key] = localGame[key];
            return copy;
        }

        /// <summary>
        /// Takes only known keys into a fresh layer, lower-casing values and turning null into
        /// empty; the version bump makes the next Read parse again with these rules.
        /// </summary>
        internal static void SetHostRules(Dictionary<string, string> rules)
        {
            Dictionary<string, string> fresh = NewLayer();
            foreach (KeyValuePair<string, string> one in rules)
                if (fresh.ContainsKey(one.Key)) fresh[one.Key] = (one.Value ?? "").ToLowerInvariant();
            hostGame = fresh;
            HostRulesPending = false;
            ++gameVersion;
        }

        internal static void ResetHostRules(bool pending)
        {
            // Drops the host's rules; pending tells whether new ones are still expected.
            hostGame = NewLayer();
            HostRulesPending = pending;
            ++gameVersion;
        }

        /// <summary>
        /// Counts the rules a received key table would produce by parsing it as a layer, so unknown
        /// keys and invalid entries are not counted: stacks 'a=5;b=0' count 1.
        /// </summary>
        internal static int CountOf(Dictionary<string, string> rules)
        {
            Dictionary<string, string> layer = NewLayer();
            foreach (KeyValuePair<string, string> one in rules) if (layer.ContainsKey(one.Key)) layer[one.Key] = one.Value ?? "";
            return ParseLayer(layer).Count;
        }

        // ---- Запись ------------------------------------------------------

        internal static void SetRepairRadius(RuleScope scope, float radius) { Write(scope, RepairKey, radius > 0f ? F(Mathf.Clamp(radius, 0f, 50f)) : null); }

        /// <summary>
        /// A multiplier of about 1 removes the key, since 1 is the default.
        /// </summary>
        internal static void SetStackMultiplier(RuleScope scope, float multiplier) { Write(scope, StackMulKey, Mathf.Approximately(multiplier, 1f) ? null : F(multiplier)); }

        /// <summary>
        /// Rebuilds the whole stack table from the scope's parsed layer, changes one entry and
        /// writes it back; a stack of 0 or less removes the entry, and an empty table removes the
        /// key.
        /// </summary>
        internal static void SetStack(RuleScope scope, string prefab, int stack)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, int> one in Layer(scope).Stacks) table[one.Key] = one.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            Put(table, prefab, stack > 0 ? stack.ToString(System.Globalization.CultureInfo.InvariantCulture) : null);
            Write(scope, StacksKey, Join(table));
        }

        /// <summary>
        /// Replaces the scope's whole container table with the given sizes, keys lower-cased and
        /// written as columns x rows; an empty dictionary removes the key.
        /// </summary>
        internal static void SetChests(RuleScope scope, Dictionary<string, Vector2Int> sizes)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, Vector2Int> one in sizes) table[one.Key.ToLowerInvariant()] = one.Value.x + "x" + one.Value.y;
            Write(scope, ChestsKey, Join(table));
        }

        internal static void SetSpeed(RuleScope scope, string name, float speed)
        {
            Dictionary<string, string> table = new Dictionary<string, string>();
            foreach (KeyValuePair<string, float> one in Layer(scope).Speeds) table[one.Key] = F(one.Value);
            // A speed of 0 or less, or about 1, removes the entry, since 1 means the game's own
            // speed.
            Put(table, name, speed > 0f && !Mathf.Approximately(speed, 1f) ? F(speed) : null);
            Write(scope, SpeedKey, Join(table));
        }

        internal static void SetRecipes(RuleScope scope, string table) { Write(scope, RecipesKey, table); }

        /// <summary>
        /// Removes every rule of one scope. For the world only keys that currently hold text are
        /// removed; for the game the file is saved empty and, on the server, the rules go to
        /// HostLink.SendGameRules. Both end with a parse and apply so the change shows at once.
        /// </summary>
        internal static void ResetAll(RuleScope scope)
        {
            if (scope == RuleScope.World)
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (!zones) return;
                foreach (string key in Keys)
                {
                    if (world[key].Length > 0) { zones.RemoveGlobalKey(key); world[key] = ""; }
                }
                // Holds off the next poll for two seconds, as Write does.
                nextRead = Time.unscaledTime + 2f;
            }
            else
            {
                foreach (string key in Keys) localGame[key] = "";
                ++gameVersion;
                try { SaveGameRules(); }
                catch (Exception e) { Guard.Report("game rules file", e); }
                if (ZNet.instance && ZNet.instance.IsServer()) HostLink.SendGameRules(0L);
            }
            Parse();
            Apply();
        }

        internal static void SetDrops(RuleScope scope, string table) { Write(scope, DropsKey, table); }

        /// <summary>
        /// Names are lower-cased so lookups, which lower-case their names too, can find them; a
        /// null value deletes the entry.
        /// </summary>
        private static void Put(Dictionary<string, string> table, string name, string value)
        {
            name = name.ToLowerInvariant();
            if (value == null) table.Remove(name);
            else table[name] = value;
        }

        private static string Join(Dictionary<string, string> table)
        {
            // An empty table gives null, which Write turns into removing the key; otherwise the
            // text reads like 'a=1;b=2'.
            if (table.Count == 0) return null;
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, string> one in table)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(one.Key).Append('=').Append(one.Value);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A world edit sets or removes the global key, stores the cached text at once and holds
        /// off polling for two seconds, so Read does not compare against the keys before then;
        /// without a ZoneSystem nothing changes. A game edit updates the local layer, saves the
        /// file and, on the server, passes the rules to HostLink.SendGameRules; a failed save is
        /// reported but the edit still applies.
        /// </summary>
        private static void Write(RuleScope scope, string key, string value)
        {
            if (scope == RuleScope.World)
            {
                ZoneSystem zones = ZoneSystem.instance;
                if (!zones) return;
                // A global key is stored as one text: the key, a space and the value.
                if (value == null) zones.RemoveGlobalKey(key);
                else zones.SetGlobalKey(key + " " + value);
                world[key] = (value ?? "").ToLowerInvariant();
                nextRead = Time.unscaledTime + 2f;
            }
            else
            {
                localGame[key] = (value ?? "").ToLowerInvariant();
                ++gameVersion;
                try { SaveGameRules(); }
                catch (Exception e) { Guard.Report("game rules file", e); }
                if (ZNet.instance && ZNet.instance.IsServer()) HostLink.SendGameRules(0L);
            }
            // Parsing and applying right away makes the edit take effect without waiting for the
            // poll.
            Parse();
            Apply();
        }

        /// <summary>
        /// At most two decimals in the invariant culture: 2 gives '2', 1.5 gives '1.5', 0.333 gives
        /// '0.33'.
        /// </summary>
        internal static string F(float value) { return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture); }
    }

    /// <summary>
    /// Changes the max stack of item prefabs from the merged stack rules and carries the new size
    /// into items already in the world and in inventories.
    /// </summary>
    internal static class StackSizes
    {
        /// <summary>
        /// Each shared item data's max stack as first seen, so a multiplier always scales the
        /// game's value and not one already changed.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> original = new Dictionary<ItemDrop.ItemData.SharedData, int>();

        /// <summary>
        /// Gives the recorded size, or the current one for an item not seen yet.
        /// </summary>
        internal static int Original(ItemDrop.ItemData.SharedData shared)
        {
            int value;
            return original.TryGetValue(shared, out value) ? value : shared.m_maxStackSize;
        }

        internal static void Apply()
        {
            ObjectDB objects = ObjectDB.instance;
            if (!objects) return;

            bool changed = false;
            foreach (GameObject item in objects.m_items)
            {
                ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop ? drop.m_itemData?.m_shared : null;
                if (shared == null) continue;

                int real;
                if (!original.TryGetValue(shared, out real)) original[shared] = real = shared.m_maxStackSize;
                if (real <= 1) continue;   // Оружие/броню не трогаем.
                int stack;
                // An explicit stack rule for the lower-cased prefab name wins; otherwise the
                // original is multiplied, rounded and kept at least 1, so 50 at 2.5 gives 125 and
                // 20 at 0.1 gives 2. Either result is then held to 1..1000000.
                int size = WorldRules.Stacks.TryGetValue(item.name.ToLowerInvariant(), out stack)
                    ? stack
                    : Mathf.Max(1, Mathf.RoundToInt(real * WorldRules.StackMultiplier));
                // Compared before the assignment, so changed is true only if some size really
                // moves.
                changed |= shared.m_maxStackSize != Mathf.Clamp(size, 1, 1000000);
                shared.m_maxStackSize = Mathf.Clamp(size, 1, 1000000);
            }
            // The search catalog read the old sizes; it is built again.
            if (changed) SearchCatalog.Forget();

            // Existing items are then brought to the new sizes: items lying in the world, every
            // player's inventory and every container.
            foreach (ItemDrop drop in UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                Sync(drop.m_itemData);

            foreach (Player player in Player.GetAllPlayers())
                if (player) SyncAll(player.GetInventory());

            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None)) SyncAll(container.GetInventory());
        }

        private static void SyncAll(Inventory inventory)
        {
            if (inventory == null) return;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems()) Sync(item);
        }

        /// <summary>
        /// Copies the prefab's max stack into an item whose shared data is a separate object with
        /// the same name; an item sharing the prefab's data already changed with it, and items
        /// without a drop prefab are left alone.
        /// </summary>
        internal static void Sync(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || !item.m_dropPrefab) return;
            ItemDrop drop = item.m_dropPrefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData prefab = drop ? drop.m_itemData?.m_shared : null;
            if (prefab == null || prefab == item.m_shared || item.m_shared.m_name != prefab.m_name) return;
            item.m_shared.m_maxStackSize = prefab.m_maxStackSize;
        }

        // ---- Создание предмета в мире ----

        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        private static class OnDrop
        {
            /// <summary>
            /// Runs after an ItemDrop wakes, so items made later take the prefab's current size; an
            /// error is reported and not thrown back into the game.
            /// </summary>
            private static void Postfix(ItemDrop __instance)
            {
                try { Sync(__instance.m_itemData); }
                catch (Exception e) { Guard.Report("stack size", e); }
            }
        }
    }

    // ---- Размер контейнеров ------------------------------------------
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class ContainerSizes
    {
        /// <summary>
        /// Upper limits for rule sizes: a rule of 12x30 becomes 8 columns by 20 rows.
        /// </summary>
        internal const int MaxColumns = 8;
        internal const int MaxRows = 20;

        /// <summary>
        /// Reflection handles to the inventory's private size fields, the container's ZNetView and
        /// two private Inventory methods, resolved once in the static initializer.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> Width = AccessTools.FieldRefAccess<Inventory, int>("m_width");
        private static readonly AccessTools.FieldRef<Inventory, int> Height = AccessTools.FieldRefAccess<Inventory, int>("m_height");
        private static readonly AccessTools.FieldRef<Container, ZNetView> View = AccessTools.FieldRefAccess<Container, ZNetView>("m_nview");
        private static readonly Func<Inventory, bool, Vector2i> FindEmptySlot =
            AccessTools.MethodDelegate<Func<Inventory, bool, Vector2i>>(AccessTools.Method(typeof(Inventory), "FindEmptySlot", new[] { typeof(bool) }));
        private static readonly Action<Inventory, bool, bool> Changed =
            AccessTools.MethodDelegate<Action<Inventory, bool, bool>>(AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) }));

        // Какой это контейнер: имя префаба корня, а не m_name.
        internal static string PrefabOf(Container container)
        {
            // A root override stands for the whole container object; the nearest ZNetView above it
            // names the networked prefab, falling back to the object itself.
            Transform root = container.m_rootObjectOverride ? container.m_rootObjectOverride.transform : container.transform;
            ZNetView view = root.GetComponentInParent<ZNetView>();
            return Utils.GetPrefabName(view ? view.gameObject : root.gameObject);
        }

        internal static bool Resizable(Container container)
        {
            return !container.GetComponentInParent<TombStone>();
        }

        /// <summary>
        /// Containers this code has resized; only these are set back when their rule goes away, so
        /// untouched containers keep their size. Destroyed ones are pruned in ApplyAll.
        /// </summary>
        private static readonly HashSet<Container> resized = new HashSet<Container>();

        // false – сетку не меняем.
        private static bool Wanted(Container container, out int w, out int h)
        {
            // With a rule the container is marked as resized and the clamped size is wanted;
            // without one, a marked container is unmarked and wants its prefab's size back, and an
            // unmarked one is left alone.
            w = h = 0;
            if (!Resizable(container)) return false;
            string prefab = PrefabOf(container).ToLowerInvariant();

            Vector2Int size;
            if (WorldRules.Chests.TryGetValue(prefab, out size))
            {
                w = Mathf.Clamp(size.x, 1, MaxColumns);
                h = Mathf.Clamp(size.y, 1, MaxRows);
                resized.Add(container);
                return true;
            }
            if (!resized.Remove(container)) return false;

            // Исходный размер – по префабу.
            GameObject prefabObject = ZNetScene.instance ? ZNetScene.instance.GetPrefab(PrefabOf(container)) : null;
            // The prefab's own Container, searched among inactive children too, gives the original
            // columns and rows.
            Container source = prefabObject ? prefabObject.GetComponentInChildren<Container>(true) : null;
            if (!source) return false;
            w = source.m_width;
            h = source.m_height;
            return true;
        }

        /// <summary>
        /// Runs before Container.Awake, so the wanted size sits on the container fields before
        /// Awake continues; on an error the game's size stays.
        /// </summary>
        private static void Prefix(Container __instance)
        {
            try
            {
                int w, h;
                if (Wanted(__instance, out w, out h)) { __instance.m_width = w; __instance.m_height = h; }
            }
            catch (Exception e) { Guard.Report("container size", e); }
        }

        internal static void ApplyAll()
        {
            // Destroyed containers compare as false in Unity and are dropped from the resized set
            // first.
            resized.RemoveWhere(container => !container);
            foreach (Container container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
            {
                Inventory inventory = container.GetInventory();
                if (inventory == null) continue;
                int w, h;
                if (!Wanted(container, out w, out h)) continue;
                container.m_width = w;
                container.m_height = h;
                // The container fields are always set; the inventory's private size is written and
                // the items refitted only when it differs.
                if (inventory.GetWidth() == w && inventory.GetHeight() == h) continue;
                Width(inventory) = w;
                Height(inventory) = h;
                Fit(container);
            }
        }

        // Вещи за пределами новой сетки – в свободные клетки или на землю.
        private static void Fit(Container container)
        {
            try
            {
                ZNetView view = View(container);
                Inventory inventory = container.GetInventory();
                // Only the owner of a valid ZNetView moves items; elsewhere nothing moves.
                if (!view || !view.IsValid() || !view.IsOwner() || inventory == null) return;
                int w = inventory.GetWidth(), h = inventory.GetHeight();
                bool moved = false;
                // Loops over a copy, since items may be removed from the inventory inside the
                // loop.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
                {
                    if (item.m_gridPos.x < w && item.m_gridPos.y < h) continue;
                    // A free cell found by the inventory takes the item; a negative x means none
                    // is left, and the item is dropped just above the container with a small
                    // random offset.
                    Vector2i empty = FindEmptySlot(inventory, false);
                    if (empty.x >= 0) item.m_gridPos = empty;
                    else
                    {
                        inventory.RemoveItem(item);
                        ItemDrop.DropItem(item, 0, container.transform.position + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.3f, Quaternion.identity);
                    }
                    moved = true;
                }
                // Changed is called once after all moves rather than per item.
                if (moved) Changed(inventory, false, false);
            }
            catch (Exception e) { Guard.Report("container fit", e); }
        }

        [HarmonyPatch(typeof(Container), "Load")]
        private static class AfterLoad
        {
            /// <summary>
            /// Items loaded from saved data may sit beyond a smaller grid, so after a successful
            /// Load they are moved or dropped by Fit.
            /// </summary>
            private static void Postfix(Container __instance, bool __result)
            {
                if (__result) Fit(__instance);
            }
        }
    }

    /// <summary>
    /// Where a rule edit goes: the world (its global keys) or the whole game (the rules file).
    /// </summary>
    internal enum RuleScope
    {
        World,
        Game,
    }

    /// <summary>
    /// Settings for every player in the world, kept as global keys like the world rules, so they
    /// come back with the world and reach every player with AdminMenu.
    /// </summary>
    internal static class WorldSettings
    {
        /// <summary>
        /// The rows key carries its value after a space; the freeze key means frozen just by
        /// existing.
        /// </summary>
        private const string RowsKey = "adminmenu_rows";
        private const string FreezeKey = "adminmenu_freeze";
        private static readonly AccessTools.FieldRef<Inventory, int> Height = AccessTools.FieldRefAccess<Inventory, int>("m_height");

        /// <summary>Rows the world gives every player; 0 when each keeps their own.</summary>
        internal static int InventoryRows { get; private set; }
        /// <summary>Cached, since every owned creature asks each AI update.</summary>
        internal static bool CreaturesFrozen { get; private set; }

        private static float nextRead;
        /// <summary>A new world is read at once, so the last world's values never linger.</summary>
        private static ZoneSystem readFrom;
        /// <summary>
        /// The inventory given the world's rows, and its own rows before, so "As before" can give
        /// them back.
        /// </summary>
        private static Inventory sized;
        private static int ownRows;

        /// <summary>Reads the keys once a second and sizes the local player's inventory.</summary>
        internal static void Update()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Returns early within a second of the last read, unless ZoneSystem is a different
            // instance, which forces an immediate read.
            if (Time.unscaledTime < nextRead && zones == readFrom) return;
            nextRead = Time.unscaledTime + 1f;
            readFrom = zones;
            string value;
            int rows;
            // Anything but 1..9 reads as no setting.
            InventoryRows = zones && zones.GetGlobalKey(RowsKey, out value) && int.TryParse(value, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out rows) && rows >= 1 && rows <= 9 ? rows : 0;
            // Only the presence of the key matters; its value is not read.
            CreaturesFrozen = zones && zones.GetGlobalKey(FreezeKey, out value);
            ApplyRows();
        }

        /// <summary>1..9 rows for everyone; 0 or less removes the setting.</summary>
        internal static void SetInventoryRows(int rows)
        {
            // Clamps to 1..9, so 12 becomes 9; without a ZoneSystem nothing changes and nothing is
            // logged.
            if (!Write(rows > 0 ? RowsKey + " " + Mathf.Clamp(rows, 1, 9) : null, RowsKey)) return;
            // The value is set here directly rather than waiting for the next poll.
            InventoryRows = rows > 0 ? Mathf.Clamp(rows, 1, 9) : 0;
            ApplyRows();
            Commands.AddLog("<color=#8a857c>» " + (InventoryRows > 0 ? L.F("log.rows_all", InventoryRows) : L.T("log.rows_own")) + "</color>");
        }

        internal static void SetCreaturesFrozen(bool frozen)
        {
            if (!Write(frozen ? FreezeKey : null, FreezeKey)) return;
            CreaturesFrozen = frozen;
            Commands.AddLog("<color=#8a857c>» " + L.T(frozen ? "log.ai_off" : "log.ai_on") + "</color>");
        }

        /// <summary>A null key text removes the key. Polling waits two seconds for the key to arrive.</summary>
        private static bool Write(string text, string key)
        {
            ZoneSystem zones = ZoneSystem.instance;
            if (!zones) return false;
            if (text == null) zones.RemoveGlobalKey(key);
            else zones.SetGlobalKey(text);
            nextRead = Time.unscaledTime + 2f;
            return true;
        }

        private static void ApplyRows()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player ? player.GetInventory() : null;
            if (inventory == null) return;
            // A new player (or a new life) starts from its own size.
            if (inventory != sized)
            {
                // A new inventory is recorded, with its height at that moment as its own rows,
                // only when the world sets rows.
                if (InventoryRows <= 0) return;
                sized = inventory;
                ownRows = inventory.GetHeight();
            }
            // With the setting removed, the recorded own rows come back and the record is cleared;
            // own 4 rows under a world setting of 6 grow to 6, and removing the setting shrinks
            // them back to 4.
            int rows = InventoryRows > 0 ? InventoryRows : ownRows;
            if (InventoryRows <= 0) sized = null;
            if (inventory.GetHeight() == rows) return;
            // Writes the inventory's private height directly.
            Height(inventory) = rows;
            // Items in the removed rows drop at the player's feet.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                // The loop walks a copy, since items are removed from the inventory during it.
                if (item.m_gridPos.y < rows) continue;
                inventory.RemoveItem(item);
                ItemDrop.DropItem(item, 0, player.transform.position + Vector3.up, Quaternion.identity);
            }
        }
    }

    /// <summary>
    /// Crafting speed rules: the crafting window's duration follows the station the local player
    /// crafts at, every frame.
    /// </summary>
    internal static class CraftSpeed
    {
        /// <summary>The window whose own duration is recorded; a new window records again.</summary>
        private static InventoryGui recordedFor;
        /// <summary>
        /// The window's own craft duration, the base every speed divides.
        /// </summary>
        private static float gameDuration;

        internal static void Tick()
        {
            InventoryGui gui = InventoryGui.instance;
            if (!gui) return;
            // A new InventoryGui instance records its duration before it is changed, so speeds
            // never compound.
            if (gui != recordedFor)
            {
                recordedFor = gui;
                gameDuration = gui.m_craftDuration;
            }
            Player player = Player.m_localPlayer;
            CraftingStation station = player ? player.GetCurrentCraftingStation() : null;
            // Divides the recorded duration every tick: 2 seconds at speed 4 gives 0.5 seconds,
            // and with no rule the speed is 1 and the original comes back.
            gui.m_craftDuration = gameDuration / (station ? For(Utils.GetPrefabName(station.gameObject), station.GetLevel()) : For(null, 0));
        }

        /// <summary>
        /// The speed at a station's level, else the station's, else the general crafting speed;
        /// without a station (null) the hand speed, else the general one; else 1.
        /// </summary>
        private static float For(string station, int level)
        {
            if (string.IsNullOrEmpty(station)) return WorldRules.Speed(WorldRules.Hand) ?? WorldRules.Speed(WorldRules.Craft) ?? 1f;
            // A station at level 3 first looks up its prefab name followed by '@3', then the plain
            // prefab name, then the general crafting speed.
            return WorldRules.Speed(station + "@" + level) ?? WorldRules.Speed(station) ?? WorldRules.Speed(WorldRules.Craft) ?? 1f;
        }
    }

    /// <summary>
    /// Production and growth speed rules: the time each producing or growing object takes is its
    /// own time divided by the speed. Objects made later get it when they wake.
    /// </summary>
    [HarmonyPatch]
    internal static class ProductionSpeed
    {
        /// <summary>
        /// The game's own time of each object (a cooking station's per conversion), recorded the
        /// first time it is seen, so speeds always scale from it.
        /// </summary>
        private static readonly Dictionary<object, float> original = new Dictionary<object, float>();

        /// <summary>
        /// Patches Awake of nine producing and growing component types with the postfix below.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            foreach (Type type in new[] { typeof(Smelter), typeof(Fermenter), typeof(CookingStation), typeof(Beehive), typeof(SapCollector),
                typeof(Plant), typeof(Pickable), typeof(Procreation), typeof(Growup) })
                yield return AccessTools.Method(type, "Awake");
        }

        /// <summary>
        /// Scales each new object as it wakes; errors are reported and do not reach the game.
        /// </summary>
        private static void Postfix(MonoBehaviour __instance)
        {
            try { Apply(__instance); }
            catch (Exception e) { Guard.Report("production speed", e); }
        }

        internal static void ApplyAll()
        {
            // Drops destroyed objects, which Unity reports as false.
            foreach (object gone in new List<object>(original.Keys))
                if (gone is UnityEngine.Object o && !o) original.Remove(gone);
            // Then every live object of each type is scaled again from its recorded time with the
            // current speeds.
            foreach (MonoBehaviour one in All<Smelter>()) Apply(one);
            foreach (MonoBehaviour one in All<Fermenter>()) Apply(one);
            foreach (MonoBehaviour one in All<CookingStation>()) Apply(one);
            foreach (MonoBehaviour one in All<Beehive>()) Apply(one);
            foreach (MonoBehaviour one in All<SapCollector>()) Apply(one);
            foreach (MonoBehaviour one in All<Plant>()) Apply(one);
            foreach (MonoBehaviour one in All<Pickable>()) Apply(one);
            foreach (MonoBehaviour one in All<Procreation>()) Apply(one);
            foreach (MonoBehaviour one in All<Growup>()) Apply(one);
        }

        private static T[] All<T>() where T : UnityEngine.Object { return UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None); }

        /// <summary>A station's own speed wins over the general production speed.</summary>
        private static float For(string prefab, string general)
        {
            // A null prefab looks up nothing, so only the general kind and then 1 apply.
            return WorldRules.Speed(prefab) ?? WorldRules.Speed(general) ?? 1f;
        }

        private static void Apply(MonoBehaviour one)
        {
            string prefab = Utils.GetPrefabName(one.gameObject);
            // Smelters, fermenters, cooking stations, beehives and sap collectors use their
            // prefab's speed, else the general production speed; plants, pickables, pregnancy and
            // growing use only their kind's speed.
            float production = For(prefab, WorldRules.Production);
            if (one is Smelter smelter) smelter.m_secPerProduct = Scaled(smelter, smelter.m_secPerProduct, production);
            else if (one is Fermenter fermenter) fermenter.m_fermentationDuration = Scaled(fermenter, fermenter.m_fermentationDuration, production);
            else if (one is CookingStation cooking)
            {
                // Each cooking conversion is recorded and scaled separately, keyed by the
                // conversion object.
                foreach (CookingStation.ItemConversion conversion in cooking.m_conversion)
                    if (conversion != null) conversion.m_cookTime = Scaled(conversion, conversion.m_cookTime, production);
            }
            else if (one is Beehive hive) hive.m_secPerUnit = Scaled(hive, hive.m_secPerUnit, production);
            else if (one is SapCollector sap) sap.m_secPerUnit = Scaled(sap, sap.m_secPerUnit, production);
            else if (one is Plant plant) plant.m_growTime = Scaled(plant, plant.m_growTime, For(null, WorldRules.Plants));
            else if (one is Pickable pickable) pickable.m_respawnTimeMinutes = Scaled(pickable, pickable.m_respawnTimeMinutes, For(null, WorldRules.Pickables));
            else if (one is Procreation procreation) procreation.m_pregnancyDuration = Scaled(procreation, procreation.m_pregnancyDuration, For(null, WorldRules.Pregnancy));
            else if (one is Growup growup) growup.m_growTime = Scaled(growup, growup.m_growTime, For(null, WorldRules.Growing));
        }

        private static float Scaled(object key, float now, float speed)
        {
            float real;
            // The first value seen is kept as the original, so applying again never divides an
            // already divided time.
            if (!original.TryGetValue(key, out real)) original[key] = real = now;
            // For example, 30 s at ×2 takes 15 s, and ×1 gives the game's 30 s back.
            return real / speed;
        }
    }

    /// <summary>
    /// Repairs the pieces around a point: the "Repair now" button, and with a repair radius rule
    /// every hammer repair of a piece.
    /// </summary>
    internal static class RepairAround
    {
        /// <summary>Set while pieces are repaired here, so those repairs do not spread again.</summary>
        private static bool busy;

        /// <summary>
        /// Repairs every damaged piece within the radius and returns how many; with respectAccess
        /// only where the local player has access (no other player's ward).
        /// </summary>
        internal static int Around(Vector3 center, float radius, bool respectAccess)
        {
            int repaired = 0;
            // Set before the loop and cleared in finally, so even an exception leaves later hammer
            // repairs able to spread.
            busy = true;
            try
            {
                foreach (WearNTear piece in UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None))
                {
                    // Skips pieces at full health or farther than the radius from the center.
                    if (piece.GetHealthPercentage() >= 1f || Vector3.Distance(piece.transform.position, center) > radius) continue;
                    if (respectAccess && !PrivateArea.CheckAccess(piece.transform.position, 0f, false, false)) continue;
                    // Only repairs that report success are counted; each of them also runs the
                    // Repair postfix, which returns early while busy is set.
                    if (piece.Repair()) repaired++;
                }
            }
            finally { busy = false; }
            return repaired;
        }

        [HarmonyPatch(typeof(WearNTear), "Repair")]
        private static class OnRepair
        {
            private static void Postfix(WearNTear __instance, bool __result)
            {
                // Spreads only after a successful repair, not while Around is itself repairing,
                // and only with a positive repair radius rule.
                if (!__result || busy || WorldRules.RepairRadius <= 0f) return;
                try
                {
                    // Repairs around the repaired piece within the rule's radius, respecting
                    // access; when some were repaired and a local player exists, the count is
                    // shown at the top left.
                    int count = Around(__instance.transform.position, WorldRules.RepairRadius, true);
                    if (count > 0 && Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, L.F("rules.repaired_around", count));
                }
                catch (Exception e) { Guard.Report("repair around", e); }
            }
        }
    }
}
