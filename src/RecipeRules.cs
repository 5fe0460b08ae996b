using System;
using System.Collections.Generic;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>
    /// One recipe's overrides, as they are configured: a station by prefab name (empty = handcraft),
    /// the level it is reached at, how many it makes, and the ingredients by prefab name.
    /// Written as "prefab=station,level,amount,res*amount*pertl/res*amount*pertl" lines.
    /// </summary>
    internal sealed class RecipeRule
    {
        /// <summary>Station prefab name; empty hands the recipe back to handcraft.</summary>
        internal string Station = "";
        /// <summary>
        /// New rules start at level 1 making one item, the lowest values Encode and Decode allow.
        /// </summary>
        internal int Level = 1;
        internal int Amount = 1;
        internal readonly List<RecipeResource> Resources = new List<RecipeResource>();

        /// <summary>
        /// Whether both ask for the same, item for item.
        /// </summary>
        internal bool SameAs(RecipeRule other)
        {
            // Resources are compared position by position, so the same ingredients in another
            // order count as different.
            if (other == null || other.Station != Station || other.Level != Level ||
                other.Amount != Amount || other.Resources.Count != Resources.Count)
                return false;

            for (int i = 0; i < Resources.Count; i++)
                if (!Resources[i].Equals(other.Resources[i])) return false;

            return true;
        }
    }

    internal struct RecipeResource : IEquatable<RecipeResource>
    {
        /// <summary>Prefab name, lower-cased.</summary>
        internal string Item;
        /// <summary>Count needed to craft.</summary>
        internal int Amount;
        /// <summary>Extra per upgrade level.</summary>
        internal int PerLevel;
        /// <summary>Marks the ingredient as an upgrade resource.</summary>
        internal bool Upgrade;

        internal RecipeResource(string item, int amount, int perLevel, bool upgrade = false)
        {
            // Lower-cased so equality and item lookups, keyed by lower-cased prefab names, match
            // however the name was typed; null becomes an empty name.
            Item = item == null ? "" : item.ToLowerInvariant();
            Amount = amount;
            PerLevel = perLevel;
            Upgrade = upgrade;
        }

        public bool Equals(RecipeResource other)
        {
            return Item == other.Item && Amount == other.Amount && PerLevel == other.PerLevel &&
                   Upgrade == other.Upgrade;
        }

        public override bool Equals(object other)
        {
            return other is RecipeResource && Equals((RecipeResource)other);
        }

        /// <summary>
        /// Built from the same four fields as Equals, so equal resources hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return (Item == null ? "" : Item).GetHashCode() ^
                   (Amount * 31) ^ (PerLevel * 977) ^ (Upgrade ? 7 : 0);
        }
    }

    internal static class RecipeRuleText
    {
        /// <summary>
        /// Encode and Decode both clamp to these limits and drop ingredients past the tenth.
        /// </summary>
        internal const int MaxResources = 10;
        internal const int MaxAmount = 9999;
        internal const int MaxLevel = 10;

        /// <summary>
        /// Recipes this mod made up are its own, named "am_" so they cannot collide with anything
        /// the game or another mod shipped. Lower-cased, like every name in the rules.
        /// </summary>
        internal const string NewPrefix = "am_";

        internal static string NewName(string prefab)
        {
            return NewPrefix + (prefab == null ? "" : prefab.ToLowerInvariant());
        }

        /// <summary>Whether the name can be written out in the rule format.</summary>
        internal static bool ValidName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.IndexOfAny(Forbidden) < 0;
        }

        /// <summary>
        /// Example: station "Forge", level 12, amount 3, iron 20 with 5 per level and upgrade wood
        /// 10 with 0 gives "forge,10,3,iron*20*5/^wood*10*0"; handcraft writes "-" as the station.
        /// </summary>
        internal static string Encode(RecipeRule rule)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(rule.Station.Length == 0 ? "-" : rule.Station.ToLowerInvariant())
              .Append(',').Append(Clamp(rule.Level, 1, MaxLevel))
              .Append(',').Append(Clamp(rule.Amount, 1, MaxAmount)).Append(',');

            for (int i = 0; i < rule.Resources.Count && i < MaxResources; i++)
            {
                RecipeResource res = rule.Resources[i];
                if (i > 0) sb.Append('/');
                if (res.Upgrade) sb.Append('^');
                sb.Append(res.Item.ToLowerInvariant()).Append('*')
                  .Append(Clamp(res.Amount, 0, MaxAmount)).Append('*')
                  .Append(Clamp(res.PerLevel, 0, MaxAmount));
            }
            return sb.ToString();
        }

        internal static RecipeRule Decode(string text)
        {
            if (string.IsNullOrEmpty(text)) return null;

            string[] fields = text.Split(',');
            int level, amount;
            // Exactly four comma fields, so a station name holding a comma makes the line
            // unreadable; null means the line is skipped.
            if (fields.Length != 4 || !Int(fields[1], out level) || !Int(fields[2], out amount))
                return null;

            string station = fields[0].Trim().ToLowerInvariant();
            var rule = new RecipeRule
            {
                Station = station == "-" ? "" : station,
                Level = Clamp(level, 1, MaxLevel),
                Amount = Clamp(amount, 1, MaxAmount),
            };

            // Ingredients are separated by '/', name written before count — "*"
            if (fields[3].Length > 0)
                foreach (string part in fields[3].Split('/'))
                {
                    string[] bits = part.Split('*');
                    string item = bits[0].Trim();
                    // A leading '^' marks an upgrade ingredient, as Encode writes it.
                    bool upgrade = item.StartsWith("^", StringComparison.Ordinal);
                    if (upgrade) item = item.Substring(1).Trim();

                    int count, perLevel;
                    // One malformed ingredient rejects the whole rule, not just that ingredient.
                    if (bits.Length != 3 || item.Length == 0 || !Int(bits[1], out count) || !Int(bits[2], out perLevel))
                        return null;

                    // Ingredients past the tenth are still checked but not kept.
                    if (rule.Resources.Count < MaxResources)
                        rule.Resources.Add(new RecipeResource(item,
                            Clamp(count, 0, MaxAmount),
                            Clamp(perLevel, 0, MaxAmount), upgrade));
                }
            return rule;
        }

        internal static Dictionary<string, RecipeRule> ParseTable(string raw)
        {
            var rules = new Dictionary<string, RecipeRule>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(raw)) return rules;

            // ';' separates recipes; the name is everything before the first '='.
            foreach (string entry in raw.Split(';'))
            {
                int eq = entry.IndexOf('=');
                // Skips entries with no '=' (-1) or nothing before it (0).
                if (eq <= 0) continue;
                RecipeRule rule = Decode(entry.Substring(eq + 1).Trim());
                // A name given twice keeps the later rule; a rule that fails to decode leaves no
                // entry.
                if (rule != null) rules[entry.Substring(0, eq).Trim().ToLowerInvariant()] = rule;
            }
            return rules;
        }

        internal static string FormatTable(IDictionary<string, RecipeRule> rules)
        {
            // An empty table gives null, not an empty string.
            if (rules.Count == 0) return null;
            // Ordinal sorting makes the same rules always produce the same text; keys differing
            // only in case collapse into one.
            var sorted = new SortedDictionary<string, RecipeRule>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, RecipeRule> kv in rules) sorted[kv.Key.ToLowerInvariant()] = kv.Value;
            var sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, RecipeRule> kv in sorted)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(Encode(kv.Value));
            }
            return sb.ToString();
        }

        static bool Int(string text, out int value)
        {
            // Invariant culture with integer style: an optional sign and surrounding whitespace,
            // no group separators; a value outside int range fails and rejects the rule.
            return int.TryParse(text.Trim(), System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        // The delimiters of the wire format, plus whitespace: a name that held any of them could
        // not be written back out unchanged.
        static readonly char[] Forbidden = new char[] { ';', '=', ',', '*', '/', ' ', '\t', '\r', '\n' };
    }

    /// <summary>
    /// Re-recipes: change which station a recipe needs, the level it is reached at, how many it
    /// makes and the ingredients. The original values are remembered the first time a change is
    /// applied, so rules can be re-applied safely, loosened, or removed again.
    /// </summary>
    internal static class RecipeRules
    {
        sealed class Original
        {
            internal CraftingStation Station;
            internal int Level;
            internal int Amount;
            internal Piece.Requirement[] Resources;
        }

        /// <summary>
        /// Keyed by recipe object and filled only on a recipe's first change, so later passes never
        /// record already-changed values as original.
        /// </summary>
        static readonly Dictionary<Recipe, Original> originals = new Dictionary<Recipe, Original>();
        /// <summary>
        /// Recipes changed by the last pass; Apply restores exactly these before applying again.
        /// </summary>
        static readonly HashSet<Recipe> changed = new HashSet<Recipe>();
        /// <summary>
        /// Messages already logged; each missing station or item is warned about once.
        /// </summary>
        static readonly HashSet<string> reported = new HashSet<string>();

        // Recipes this mod filed itself, keyed by the rule's name for them.
        static readonly Dictionary<string, Recipe> created = new Dictionary<string, Recipe>(StringComparer.Ordinal);

        /// <summary>The rules currently applied, by recipe prefab name, values stored lower-cased.</summary>
        internal static Dictionary<string, RecipeRule> Rules = new Dictionary<string, RecipeRule>();

        // The ODB's recipe count when Apply last left it settled. A different count later means
        // recipes were added since. -1 = never settled.
        static int appliedCount = -1;

        /// <summary>True while recipes have been added since the last pass.</summary>
        internal static bool Stale
        {
            // False with no rules, so a growing recipe list with nothing to apply never calls for
            // a pass.
            get { return Rules.Count > 0 && ObjectDB.instance && ObjectDB.instance.m_recipes.Count != appliedCount; }
        }

        internal static void Apply()
        {
            // Put the previous pass back first, so removing a recipe from the rules restores it.
            foreach (Recipe r in changed)
            {
                // Unity's bool check is false for a destroyed recipe, which is then skipped.
                if (!r) continue;
                Original original;
                if (originals.TryGetValue(r, out original)) Restore(r, original);
            }
            changed.Clear();

            ObjectDB db = ObjectDB.instance;

            // The rules say what the recipe makes, so each one also files and maintains its own
            // recipe: a new rule files it, a removed rule retracts it.
            var items = db && Rules.Count > 0 ? Items(db) : null;
            // Runs before appliedCount is read, so the mod's own additions and removals never make
            // Stale true, and before the loop, so freshly filed recipes get their rule this same
            // pass.
            SyncCreated(db, items);

            appliedCount = db ? db.m_recipes.Count : -1;
            // With no rules the restore above is the whole job.
            if (!db || Rules.Count == 0) return;

            // Stations by prefab name.
            var stations = Stations(db);

            foreach (Recipe recipe in db.m_recipes)
            {
                if (!recipe) continue;
                RecipeRule rule;
                // Rule keys are lower-cased, so recipe names match whatever their case.
                if (!Rules.TryGetValue(recipe.name.ToLowerInvariant(), out rule)) continue;
                ApplyTo(recipe, rule, items, stations);
            }
        }

        /// <summary>
        /// Applies only the recipes not changed yet.
        /// </summary>
        internal static void ApplyNew()
        {
            ObjectDB db = ObjectDB.instance;
            if (!db) return;

            // Read before the loop; ApplyTo never adds recipes, so the count still holds
            // afterwards.
            appliedCount = db.m_recipes.Count;

            Dictionary<string, ItemDrop> items = null;
            Dictionary<string, CraftingStation> stations = null;

            foreach (Recipe recipe in db.m_recipes)
            {
                // Unlike Apply, nothing is restored and filed recipes are not synced; only recipes
                // untouched since the last pass get their rule.
                if (!recipe || changed.Contains(recipe)) continue;
                RecipeRule rule;
                if (!Rules.TryGetValue(recipe.name.ToLowerInvariant(), out rule)) continue;
                // Lookup tables are built only once some recipe actually has a rule.
                if (items == null) { items = Items(db); stations = Stations(db); }
                ApplyTo(recipe, rule, items, stations);
            }
        }

        static void ApplyTo(Recipe recipe, RecipeRule rule,
                            Dictionary<string, ItemDrop> items, Dictionary<string, CraftingStation> stations)
        {
            // Must come before any field is written, or the rule's values would be remembered as
            // the original.
            Original original = Remember(recipe);

            if (rule.Station.Length == 0) recipe.m_craftingStation = null;
            else
            {
                CraftingStation station;
                // A station prefab that renamed or never existed keeps the original one,
                // with one warning, rather than wiping the recipe off its station.
                if (stations.TryGetValue(rule.Station, out station)) recipe.m_craftingStation = station;
                else { recipe.m_craftingStation = original.Station; Report("station " + rule.Station + " of " + recipe.name); }
            }
            // Written as the rule holds them; Decode and Describe already clamp both.
            recipe.m_minStationLevel = rule.Level;
            recipe.m_amount = rule.Amount;

            var resources = new List<Piece.Requirement>();
            foreach (RecipeResource r in rule.Resources)
            {
                ItemDrop drop;
                // A missing ingredient item is left out and the rest of the recipe still applies.
                if (!items.TryGetValue(r.Item, out drop)) { Report("item " + r.Item + " of " + recipe.name); continue; }

                // Recover and single-only-extra are not part of the line format; keep whatever the
                // original ingredient had.
                Piece.Requirement old = Array.Find(original.Resources, delegate(Piece.Requirement q) { return q != null && q.m_resItem == drop; });
                // An ingredient counts as an upgrade resource if either the rule or the original
                // ingredient marks it.
                resources.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = r.Amount,
                    m_amountPerLevel = r.PerLevel,
                    m_recover = old != null ? old.m_recover : true,
                    m_extraAmountOnlyOneIngredient = old != null ? old.m_extraAmountOnlyOneIngredient : 0,
                    m_upgraderResource = r.Upgrade || (old != null && old.m_upgraderResource),
                });
            }
            // A new array replaces the old one instead of editing it, so the array kept in
            // originals stays intact for Restore.
            recipe.m_resources = resources.ToArray();

            // Recorded so the next Apply restores this recipe first.
            changed.Add(recipe);
        }

        /// <summary>
        /// `am_` recipes the rules ask for that do not exist are filed, and the ones that are no
        /// longer in the rules come back out, so removing a rule really does remove the recipe. A
        /// recipe another mod filed under the same prefix is somebody else's and is left alone.
        /// </summary>
        static void SyncCreated(ObjectDB db, Dictionary<string, ItemDrop> items)
        {
            // A copy of the keys, since entries are removed from created inside the loop.
            foreach (string name in new List<string>(created.Keys))
            {
                Recipe recipe = created[name];
                // A filed recipe stays only while it exists, a database is loaded, its rule
                // remains and the database still lists it.
                if (recipe && db && Rules.ContainsKey(name) && db.m_recipes.Contains(recipe)) continue;

                if (recipe)
                {
                    if (db) db.m_recipes.Remove(recipe);
                    // Its original is forgotten too, so the destroyed object does not stay behind
                    // as a key.
                    originals.Remove(recipe);
                    UnityEngine.Object.Destroy(recipe);
                }
                created.Remove(name);
            }

            if (!db || items == null) return;

            // Names already taken, by anyone, so the same one is never filed twice.
            var taken = new HashSet<string>(StringComparer.Ordinal);
            // Every existing name counts, this mod's kept recipes included, so a rule already
            // filed, or one naming another mod's "am_" recipe, files nothing new.
            foreach (Recipe r in db.m_recipes)
                if (r) taken.Add(r.name.ToLowerInvariant());

            foreach (string name in Rules.Keys)
            {
                if (!name.StartsWith(RecipeRuleText.NewPrefix, StringComparison.Ordinal) || taken.Contains(name))
                    continue;

                ItemDrop item;
                // The part after the prefix is the item's prefab name: "am_sword" looks up item
                // "sword".
                if (!items.TryGetValue(name.Substring(RecipeRuleText.NewPrefix.Length), out item))
                    { Report("item " + name.Substring(RecipeRuleText.NewPrefix.Length) + " for a new recipe"); continue; }

                // The draft holds only name and item; station, level, amount and ingredients come
                // from ApplyTo later in the same Apply pass.
                Recipe fresh = Draft(item);
                db.m_recipes.Add(fresh);
                created[name] = fresh;
            }
        }

        /// <summary>
        /// A new recipe for the item, named after it with the mod's prefix.
        /// </summary>
        internal static Recipe Draft(ItemDrop item)
        {
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            // NewName lower-cases, so the draft's name equals the rule key that filed it.
            recipe.name = RecipeRuleText.NewName(item.gameObject.name);
            recipe.m_item = item;
            return recipe;
        }

        internal static bool Created(Recipe recipe)
        {
            // A linear search over the filed recipes.
            return recipe && created.ContainsValue(recipe);
        }

        internal static RecipeRule OriginalRule(Recipe recipe)
        {
            Original o;
            // A recipe never changed still holds its original values, so its current state is the
            // original.
            if (!originals.TryGetValue(recipe, out o)) return Current(recipe);
            return Describe(o.Station, o.Level, o.Amount, o.Resources);
        }

        internal static RecipeRule Current(Recipe recipe)
        {
            return Describe(recipe.m_craftingStation, recipe.m_minStationLevel, recipe.m_amount, recipe.m_resources);
        }

        internal static bool HasRule(Recipe recipe)
        {
            return recipe && Rules.ContainsKey(recipe.name.ToLowerInvariant());
        }

        internal static bool HasRule(Recipe recipe, RuleScope scope)
        {
            return recipe && WorldRules.Layer(scope).Recipes.ContainsKey(recipe.name.ToLowerInvariant());
        }

        internal static void Set(Recipe recipe, RecipeRule rule, RuleScope scope)
        {
            // Works on a copy, so the layer's table changes only through SetRecipes.
            Dictionary<string, RecipeRule> rules = new Dictionary<string, RecipeRule>(WorldRules.Layer(scope).Recipes);
            string name = recipe.name.ToLowerInvariant();
            // A rule identical to the original is stored as no rule at all; the comparison is
            // order-sensitive.
            if (rule == null || rule.SameAs(OriginalRule(recipe))) rules.Remove(name);
            else rules[name] = rule;
            WorldRules.SetRecipes(scope, RecipeRuleText.FormatTable(rules));
        }

        internal static List<Recipe> For(string prefab)
        {
            var result = new List<Recipe>();
            ObjectDB db = ObjectDB.instance;
            if (!db || string.IsNullOrEmpty(prefab)) return result;

            foreach (Recipe recipe in db.m_recipes)
                if (recipe && recipe.m_item && recipe.m_item.gameObject.name == prefab) result.Add(recipe);
            return result;
        }

        /// <summary>
        /// Every station that can upgrade items.
        /// </summary>
        internal static List<CraftingStation> UpgradeStations(ObjectDB db)
        {
            var result = new List<CraftingStation>();
            foreach (CraftingStation station in Stations(db).Values)
                if (station.m_upgrader) result.Add(station);
            return result;
        }

        internal static Dictionary<string, CraftingStation> Stations(ObjectDB db)
        {
            var stations = new Dictionary<string, CraftingStation>(StringComparer.Ordinal);
            // The prefab itself, not only whatever a recipe happens to point at: a station can be a
            // rule's target before any recipe uses it as one.
            if (ZNetScene.instance)
                foreach (GameObject go in ZNetScene.instance.m_prefabs)
                {
                    CraftingStation station = go ? go.GetComponent<CraftingStation>() : null;
                    // Keys are lower-cased prefab names, like the station names in rules. A prefab
                    // station wins over a recipe's station of the same name, since those are only
                    // added when the name is free.
                    if (station) stations[go.name.ToLowerInvariant()] = station;
                }

            // Then any station a recipe points at that is not among the prefabs.
            if (db)
                foreach (Recipe recipe in db.m_recipes)
                    if (recipe && recipe.m_craftingStation &&
                        !stations.ContainsKey(recipe.m_craftingStation.name.ToLowerInvariant()))
                        stations[recipe.m_craftingStation.name.ToLowerInvariant()] = recipe.m_craftingStation;
            return stations;
        }

        static Dictionary<string, ItemDrop> Items(ObjectDB db)
        {
            var items = new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
            foreach (GameObject go in db.m_items)
            {
                ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
                // A later item with the same lower-cased name replaces an earlier one.
                if (drop) items[go.name.ToLowerInvariant()] = drop;
            }
            return items;
        }

        static RecipeRule Describe(CraftingStation station, int level, int amount, Piece.Requirement[] resources)
        {
            // Clamped to the ranges Decode uses, so a described recipe compares like a parsed
            // rule.
            var rule = new RecipeRule
            {
                Station = station ? station.name.ToLowerInvariant() : "",
                Level = Mathf.Clamp(level, 1, RecipeRuleText.MaxLevel),
                Amount = Mathf.Clamp(amount, 1, RecipeRuleText.MaxAmount),
            };
            // Entries without an item are dropped.
            if (resources != null)
                foreach (Piece.Requirement r in resources)
                    if (r != null && r.m_resItem)
                        rule.Resources.Add(new RecipeResource(r.m_resItem.gameObject.name,
                            r.m_amount, r.m_amountPerLevel, r.m_upgraderResource));
            return rule;
        }

        static Original Remember(Recipe recipe)
        {
            Original original;
            // A recipe with no resources is remembered with an empty array, so Array.Find in
            // ApplyTo always has an array to search.
            if (!originals.TryGetValue(recipe, out original))
                originals[recipe] = original = new Original
                {
                    Station = recipe.m_craftingStation,
                    Level = recipe.m_minStationLevel,
                    Amount = recipe.m_amount,
                    Resources = recipe.m_resources ?? new Piece.Requirement[0],
                };
            return original;
        }

        static void Restore(Recipe recipe, Original original)
        {
            recipe.m_craftingStation = original.Station;
            recipe.m_minStationLevel = original.Level;
            recipe.m_amount = original.Amount;
            recipe.m_resources = original.Resources;
        }

        static void Report(string what)
        {
            // HashSet.Add returns false for a message already seen.
            if (!reported.Add(what)) return;
            Plugin.Warning("recipe rule: no " + what + " in this game; left as it was");
        }
    }
}
