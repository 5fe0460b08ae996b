/*
 * Builds a searchable catalog of the items, creatures and status effects listed by Spawner and
 * Effects. Each entry records numeric property values, localized and English descriptions,
 * alternative names taken from the translation tables, and the mod or bundle it came from. Tick
 * steps the Build iterator within a small time budget per call, and only publishes the new list
 * and bumps Version once the build completes. Token tables are read into caches keyed by the token
 * sets they were read for, so a rebuild rereads them only when those sets change. ParseConditions
 * turns a typed query into Conditions, Matches tests a Thing against them, and Number formats a
 * matched value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>
    /// What the game knows about everything the tabs can put into the world,
    /// built once per catalog generation: display name, icon, prefab name, which
    /// file or mod the thing came from, its token, and a value for every property
    /// a search condition can filter on. Building it touches hundreds of prefabs
    /// and as many status effects, so the build is spread over frames — the panel
    /// shows a progress bar until it is ready — and a world change keeps the old
    /// catalog on screen while the new one is built, instead of showing nothing.
    /// </summary>
    internal static class SearchCatalog
    {
        /// <summary>
        /// Stamp of the last build that finished or failed; Tick starts no new build while Stamp()
        /// still equals it, and Forget clears it to force one.
        /// </summary>
        static string builtFor;
        /// <summary>
        /// Stamp taken when the running build started, copied to builtFor only on completion, so
        /// anything that changes the stamp mid-build triggers another build afterwards.
        /// </summary>
        static string buildingFor;
        /// <summary>
        /// The running Build iterator; null when no build is under way.
        /// </summary>
        static IEnumerator building;

        /// <summary>
        /// Incremented each time a finished catalog is published, so readers of All can tell a new
        /// list from the old one.
        /// </summary>
        internal static int Version;
        /// <summary>
        /// Milliseconds of build work per Tick call; it is checked only between iterator steps, so
        /// one step can overrun it.
        /// </summary>
        const double BudgetMs = 4;
        /// <summary>
        /// Prefix put on values in the mod map that are bundle names rather than mod ids, so the
        /// final pass can tell the two apart and strip it for display.
        /// </summary>
        const string BundleMark = "\u0001";

        // What the token tables are read for, remembered so the read is redone
        // when a mod adds a token afterwards rather than served stale.
        static HashSet<string> namesFor;
        static HashSet<string> descriptionsFor;
        static HashSet<string> vanillaFor;
        /// <summary>
        /// Bare token mapped to every distinct translated text found for it in any language column;
        /// englishCache maps a bare description token to its English text, and vanillaFor holds
        /// tokens found in the game's own tables.
        /// </summary>
        static Dictionary<string, List<string>> namesCache;
        static Dictionary<string, string> englishCache;

        /// <summary>
        /// Wraps a typed reader as an object reader; the cast would throw on the wrong type, which
        /// is why Values calls only readers whose Kind matches.
        /// </summary>
        static Property Item(string key, Func<ItemDrop.ItemData.SharedData, float> read)
        {
            return new Property { Key = key, Kind = Kind.Item, Read = o => read((ItemDrop.ItemData.SharedData)o) };
        }

        static Property Creature(string key, Func<Character, float> read)
        {
            return new Property { Key = key, Kind = Kind.Creature, Read = o => read((Character)o) };
        }

        /// <summary>
        /// Sums the nine listed damage types; chop and pickaxe are left out of the total and
        /// exposed as their own properties.
        /// </summary>
        static float Total(HitData.DamageTypes d)
        {
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce
                + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        /// <summary>
        /// During a build this still returns the previous list, because fresh replaces it only at
        /// the end of Build.
        /// </summary>
        internal static List<Thing> All { get { return things; } }
        internal static bool Building { get { return building != null; } }

        /// <summary>
        /// Built once per generation (and redone on a scene change, because what
        /// exists is world-bound). The roster generation covers mods added or
        /// removed; a new world rebuilds the lot.
        /// </summary>
        static string Stamp()
        {
            // Joins the localization generation, the three roster counts and the ObjectDB instance
            // id, giving something like "3|250|80|120|-1234"; a change in any part gives a
            // different string and so a rebuild. With no ObjectDB the last part is 0.
            return L.Generation + "|" + Spawner.Items.Count + "|" + Spawner.Monsters.Count
                + "|" + Effects.All.Count + "|" + (ObjectDB.instance ? ObjectDB.instance.GetInstanceID() : 0);
        }

        /// <summary>Bounded work per frame; finishing publishes the catalog.</summary>
        internal static void Tick(bool wanted)
        {
            // A new build starts only when none is running and one is wanted; a build already
            // running keeps stepping even when wanted is false.
            if (building == null)
            {
                if (!wanted) return;
                var stamp = Stamp();
                if (stamp == builtFor) return;
                buildingFor = stamp;
                building = Build();
            }
            // Each MoveNext runs Build up to its next yield, so the loop keeps taking steps until
            // the budget runs out or the iterator ends.
            var clock = Stopwatch.StartNew();
            try
            {
                while (clock.Elapsed.TotalMilliseconds < BudgetMs)
                {
                    if (!building.MoveNext())
                    {
                        building = null;
                        builtFor = buildingFor;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // A failure drops the build but still records its stamp, so it is not retried
                // every frame until something changes; the previously published list stays in
                // place.
                Plugin.Warning("search catalog: " + e.Message);
                building = null;
                builtFor = buildingFor;
            }
        }

        /// <summary>New world: the prefab indexes are gone, rebuild against them.</summary>
        internal static void Forget()
        {
            // Clearing namesFor makes the next build reread the token tables, and dropping
            // building abandons a half-done build without publishing anything from it.
            builtFor = null;
            namesFor = null;
            building = null;
        }

        static IEnumerator Build()
        {
            // Collected apart from things so the old catalog stays visible until the single
            // assignment at the end.
            var fresh = new List<Thing>();
            foreach (var p in Properties)
            {
                // The criterion can be typed in either language no matter which
                // one the game is set to.
                p.Ru = L.Ru(p.Key).ToLowerInvariant();
                p.En = L.En(p.Key).ToLowerInvariant();
            }
            // The Jotunn lookup runs in one go, then the first yield hands the rest of the frame
            // back.
            var mods = ModsByPrefab();
            yield return null;

            int step = 0;
            // Iterates a snapshot taken by ToArray, since the build pauses between frames while
            // the source list may be modified.
            foreach (var entry in Spawner.Items.ToArray())
            {
                var item = entry.Object ? entry.Object.GetComponent<ItemDrop>() : null;
                var shared = item ? item.m_itemData?.m_shared : null;
                var thing = new Thing
                {
                    Kind = Kind.Item, Entry = entry,
                    Name = entry.Name, Prefab = entry.Prefab, Icon = entry.Icon,
                };
                // Without ItemDrop shared data the item keeps null Values, so Matches rejects it
                // for every condition.
                if (shared != null)
                {
                    thing.Token = shared.m_name;
                    thing.DescriptionToken = shared.m_description;
                    thing.Description = Localize(shared.m_description);
                    thing.Values = Values(Kind.Item, shared);
                }
                fresh.Add(thing);
                // One step counter runs across the item and creature loops, yielding once per
                // hundred things.
                if (++step % 100 == 0) yield return null;
            }

            foreach (var entry in Spawner.Monsters.ToArray())
            {
                var monster = entry.Object ? entry.Object.GetComponent<Character>() : null;
                fresh.Add(new Thing
                {
                    Kind = Kind.Creature, Entry = entry,
                    Name = entry.Name, Prefab = entry.Prefab, Icon = entry.Icon,
                    Token = monster ? monster.m_name : null,
                    Values = monster ? Values(Kind.Creature, monster) : null,
                });
                if (++step % 100 == 0) yield return null;
            }

            var db = ObjectDB.instance;
            // Effects are added without intermediate yields.
            foreach (var entry in Effects.All.ToArray())
            {
                // Only an entry that has an effect answers a status-effect condition.
                var status = db ? db.GetStatusEffect(entry.Hash) : null;
                fresh.Add(new Thing
                {
                    Kind = Kind.Effect, Effect = entry,
                    Name = entry.Name, Prefab = entry.Asset, Icon = entry.Icon,
                    Token = status ? status.m_name : null,
                    DescriptionToken = status ? status.m_tooltip : null,
                    Description = status ? Localize(status.m_tooltip) : null,
                    Values = status ? Values(Kind.Effect, status) : null,
                });
            }

            // Bare tokens of everything just collected; the table read below is redone only when
            // these sets differ from the ones the caches were built for.
            var tokens = new HashSet<string>(StringComparer.Ordinal);
            var descriptions = new HashSet<string>(StringComparer.Ordinal);
            foreach (var thing in fresh)
            {
                if (!string.IsNullOrEmpty(thing.Token)) tokens.Add(Bare(thing.Token));
                if (!string.IsNullOrEmpty(thing.DescriptionToken)) descriptions.Add(Bare(thing.DescriptionToken));
            }
            if (namesFor == null || !namesFor.SetEquals(tokens) || !descriptionsFor.SetEquals(descriptions))
            {
                // Marking the cache stale first means an abandoned or failing read leaves it
                // stale, so the next build reads again instead of trusting half-filled tables.
                namesFor = null;
                var freshNames = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                var freshVanilla = new HashSet<string>(StringComparer.Ordinal);
                var freshEnglish = new Dictionary<string, string>(StringComparer.Ordinal);
                // Game tables are read first, so their English descriptions take precedence over
                // the ones ModNames fills in afterwards.
                var read = ReadNames(tokens, descriptions, freshNames, freshVanilla, freshEnglish);
                while (read.MoveNext()) yield return null;
                ModNames(tokens, descriptions, freshNames, freshEnglish);
                namesCache = freshNames;
                vanillaFor = freshVanilla;
                englishCache = freshEnglish;
                descriptionsFor = descriptions;
                namesFor = tokens;
            }

            // Local copies of the caches, used for the rest of this build.
            var names = namesCache;
            var vanilla = vanillaFor;
            var english = englishCache;

            // Taken before ModsByBundle adds bundle entries to the same map, so the log can split
            // the count between Jotunn and bundles.
            int fromJotunn = mods.Count;
            var bundles = ModsByBundle(fresh, mods, vanilla);
            while (bundles.MoveNext()) yield return null;

            var unknown = L.T("find.mod_unknown");
            foreach (var thing in fresh)
            {
                var bare = string.IsNullOrEmpty(thing.Token) ? null : Bare(thing.Token);
                if (bare != null && names.TryGetValue(bare, out var ids))
                {
                    // Collects the token's other translations, minus the thing's own name, one per
                    // line; a text already present in what has been built so far is skipped.
                    var other = new System.Text.StringBuilder();
                    foreach (var id in ids)
                        if (id != thing.Name && other.ToString().IndexOf(id, StringComparison.Ordinal) < 0)
                            other.Append(id).Append('\n');
                    thing.Other = other.ToString().TrimEnd('\n');
                }

                // A mod answers for the thing it adds; otherwise a token the
                // game was shipped with is the game's own; otherwise the bundle
                // it was loaded from, named as a file and nothing further.
                string asset;
                // Order of preference: a real mod id; otherwise "Valheim" when the token is in the
                // game's tables; otherwise the bundle name with BundleMark stripped; otherwise the
                // unknown label. For example, a map value of BundleMark plus "foo" with a token
                // absent from the game tables gives the find.mod_bundle text for "foo".
                mods.TryGetValue(thing.Prefab, out asset);
                thing.Mod = asset != null && !asset.StartsWith(BundleMark, StringComparison.Ordinal)
                    ? asset
                    : (bare != null && vanilla.Contains(bare)
                        ? "Valheim"
                        : (asset != null ? L.F("find.mod_bundle", asset.Substring(BundleMark.Length)) : unknown));

                var doc = string.IsNullOrEmpty(thing.DescriptionToken) ? null : Bare(thing.DescriptionToken);
                // The English reference is appended when it differs from the localized
                // description, so an English search term also finds text that is shown in another
                // language.
                thing.DescriptionAll = thing.Description;
                if (doc != null && english.TryGetValue(doc, out var reference) && reference != thing.Description)
                    thing.DescriptionAll = string.IsNullOrEmpty(thing.Description) ? reference : thing.Description + "\n" + reference;

                // Lowercased copies for case-insensitive substring search; KeyLow joins prefab and
                // token so a single lookup covers both.
                thing.NameLow = (thing.Name ?? "").ToLowerInvariant();
                thing.KeyLow = (thing.Prefab + "\n" + thing.Token).ToLowerInvariant();
                thing.DescriptionLow = (thing.DescriptionAll ?? "").ToLowerInvariant();
                thing.ModLow = thing.Mod.ToLowerInvariant();
                thing.OtherLow = (thing.Other ?? "").ToLowerInvariant();
                if (++step % 200 == 0) yield return null;
            }

            // The only place the new catalog is published; Version changes together with it.
            things = fresh;
            Version++;
            Plugin.Log.LogInfo($"search catalog: {fresh.Count} things; mod names from Jotunn {fromJotunn}, from asset bundles {mods.Count - fromJotunn}; "
                + $"game text tokens {vanilla.Count}; unknown source {fresh.FindAll(t => t.Mod == unknown).Count}; English descriptions {english.Count}");
        }

        /// <summary>
        /// The mod of anything Jotunn says nothing about: a bundle — game or
        /// mod — loaded into the process, read prefab by prefab. Skipped are
        /// the prefabs the game registered itself and the ones Jotunn does, and
        /// the scene bundles, which read as page after page of rocks.
        /// </summary>
        static IEnumerator ModsByBundle(List<Thing> list, Dictionary<string, string> mods, HashSet<string> vanilla)
        {
            // Only things with no Jotunn mod and no game-table token are looked up, keyed by
            // lowercased prefab name; if two prefabs share a lowercased name, the later one wins.
            var open = new Dictionary<string, Thing>(StringComparer.Ordinal);
            foreach (var thing in list)
                if (!mods.ContainsKey(thing.Prefab)
                    && (thing.Token == null || !vanilla.Contains(Bare(thing.Token))))
                    open[thing.Prefab.ToLowerInvariant()] = thing;
            if (open.Count == 0) yield break;

            AssetBundle[] bundles;
            // If the bundles cannot be listed, the catalog is finished without bundle names.
            try { bundles = new List<AssetBundle>(AssetBundle.GetAllLoadedAssetBundles()).ToArray(); }
            catch (Exception e) { Plugin.Warning("search: asset bundles could not be read: " + e.Message); yield break; }

            foreach (var bundle in bundles)
            {
                // Destroyed bundles and scene bundles are skipped, and so is any bundle whose
                // asset names cannot be read.
                if (!bundle || bundle.isStreamedSceneAssetBundle) continue;
                string[] names;
                try { names = bundle.GetAllAssetNames(); }
                catch { continue; }
                foreach (var asset in names)
                {
                    if (!asset.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase)) continue;
                    var name = Path.GetFileNameWithoutExtension(asset).ToLowerInvariant();
                    // Matches by file name without extension, lowercased; the first bundle that
                    // contains a prefab keeps it. Each bundle is followed by one yield.
                    if (open.TryGetValue(name, out var thing) && !mods.ContainsKey(thing.Prefab))
                        mods[thing.Prefab] = BundleMark + bundle.name;
                }
                yield return null;
            }
        }

        static float[] Values(Kind kind, object source)
        {
            // One slot per entry in Properties, indexed the same way; NaN marks a property of
            // another kind or a read that threw, and Matches skips NaN.
            var values = new float[Properties.Length];
            for (int i = 0; i < Properties.Length; i++)
            {
                values[i] = float.NaN;
                if (Properties[i].Kind != kind) continue;
                try { values[i] = Properties[i].Read(source); }
                catch { }
            }
            return values;
        }

        static string Localize(string token)
        {
            // Returns null for a missing token, when no localization is available, or when the
            // result starts with "[", which is treated here as an unresolved token.
            if (string.IsNullOrEmpty(token) || Localization.instance == null) return null;
            var text = Localization.instance.Localize(token);
            return !string.IsNullOrEmpty(text) && !text.StartsWith("[") ? text : null;
        }

        static string Bare(string token)
        {
            // For example, " $Item_Sword " becomes "item_sword", the form every token set and
            // cache here is keyed by.
            return token.Trim().TrimStart('$').ToLowerInvariant();
        }

        /// <summary>
        /// Which mod registered each prefab, as Jotunn's item, creature and
        /// prefab managers record it.
        /// </summary>
        static Dictionary<string, string> ModsByPrefab()
        {
            var mods = new Dictionary<string, string>(StringComparer.Ordinal);
            // Reads each manager's Instance property by reflection; if Jotunn is not loaded the
            // types are not found and the map stays empty.
            foreach (var manager in new[] { "Jotunn.Managers.ItemManager",
                "Jotunn.Managers.CreatureManager", "Jotunn.Managers.PrefabManager" })
            {
                var type = AccessTools.TypeByName(manager);
                var instance = type == null ? null : AccessTools.Property(type, "Instance")?.GetValue(null, null);
                if (instance == null) continue;
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    object value;
                    try { value = field.GetValue(instance); }
                    catch { continue; }
                    // Every instance field holding a dictionary contributes its values and any
                    // other enumerable its items; strings are excluded even though they are
                    // enumerable.
                    var entries = value is IDictionary dict
                        ? (IEnumerable)dict.Values
                        : value as IEnumerable;
                    if (entries == null || value is string) continue;
                    foreach (var entry in entries) AddMod(entry, mods);
                }
            }
            return mods;
        }

        static void AddMod(object entry, Dictionary<string, string> mods)
        {
            if (entry == null) return;
            var type = entry.GetType();
            // An entry counts only when it has a SourceMod with a non-empty Name; that name
            // becomes the id.
            var source = AccessTools.Property(type, "SourceMod")?.GetValue(entry, null);
            var id = source == null ? null : AccessTools.Property(source.GetType(), "Name")?.GetValue(source, null) as string;
            if (string.IsNullOrEmpty(id)) return;
            // Every public, non-indexed property holding a Unity object is mapped to the id; for a
            // component the GameObject's name is used. The first mod recorded for a name keeps it.
            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!typeof(UnityEngine.Object).IsAssignableFrom(property.PropertyType)
                    || property.GetIndexParameters().Length != 0) continue;
                UnityEngine.Object asset;
                try { asset = property.GetValue(entry, null) as UnityEngine.Object; }
                catch { continue; }
                if (!asset) continue;
                string name = asset is Component component ? component.gameObject.name : asset.name;
                if (!mods.ContainsKey(name)) mods[name] = id;
            }
        }

        static void AddName(Dictionary<string, List<string>> names, string token, string text)
        {
            // Empty texts and texts starting with "[" are ignored; the rest are trimmed and stored
            // once per token.
            if (string.IsNullOrEmpty(text) || text.StartsWith("[")) return;
            if (!names.TryGetValue(token, out var list)) names[token] = list = new List<string>();
            text = text.Trim();
            if (!list.Contains(text)) list.Add(text);
        }

        /// <summary>The game's own translation tables.</summary>
        static List<TextAsset> GameTables()
        {
            try
            {
                // Reads a private static field of Localization by reflection; any failure yields
                // an empty list, and the catalog is built without game names.
                var settings = AccessTools.Field(typeof(Localization), "m_localizationSettings")?.GetValue(null) as LocalizationSettings;
                return settings?.Localizations != null
                    ? new List<TextAsset>(settings.Localizations)
                    : new List<TextAsset>();
            }
            catch (Exception e)
            {
                Plugin.Warning("search: the game's text tables could not be read: " + e.Message);
                return new List<TextAsset>();
            }
        }

        static IEnumerator ReadNames(HashSet<string> wanted, HashSet<string> descriptions,
            Dictionary<string, List<string>> names, HashSet<string> vanilla, Dictionary<string, string> english)
        {
            foreach (var table in GameTables())
            {
                // englishColumn is found per table from its first row, which is consumed as the
                // header.
                if (!table) continue;
                int englishColumn = -1;
                // The budget is the catalog's, so the reading yields every few
                // hundred rows.
                int rows = 0;
                foreach (var row in Csv(table.text))
                {
                    // The yield comes before the row is handled, so no row is lost when the read
                    // pauses.
                    if (++rows % 300 == 0) yield return null;
                    if (englishColumn < 0)
                    {
                        // FindIndex returns -1 when there is no English header, and Math.Max turns
                        // that into column 1. For "key,English,Russian" the index is 1 as well.
                        englishColumn = Math.Max(1, row.FindIndex(h => h.Trim().Equals("English", StringComparison.OrdinalIgnoreCase)));
                        continue;
                    }
                    if (row.Count < 2) continue;
                    // Row keys are trimmed and lowercased but not stripped of '$', and are
                    // compared with the Bare forms collected in Build.
                    var token = row[0].Trim().ToLowerInvariant();
                    if (descriptions.Contains(token) && englishColumn < row.Count && row[englishColumn].Trim().Length > 0)
                        english[token] = row[englishColumn].Trim();
                    if (!wanted.Contains(token)) continue;
                    vanilla.Add(token);
                    // Every language column from 1 onward, English included, becomes one of the
                    // token's names.
                    for (int col = 1; col < row.Count; col++) AddName(names, token, row[col]);
                }
            }
        }

        static void ModNames(HashSet<string> wanted, HashSet<string> descriptions,
            Dictionary<string, List<string>> names, Dictionary<string, string> english)
        {
            // The names mods add through Jotunn, in every language they give;
            // an English text also stands in for a description not yet known.
            try
            {
                // Jotunn's LocalizationManager holds a dictionary of tables, each with a Map from
                // language to a dictionary of token and text; all of it is reached by reflection,
                // and any failure only logs a warning.
                var type = AccessTools.TypeByName("Jotunn.Managers.LocalizationManager");
                var instance = type == null ? null : AccessTools.Property(type, "Instance")?.GetValue(null, null);
                if (instance == null) return;
                var tables = AccessTools.Field(type, "Localizations")?.GetValue(instance) as IDictionary;
                if (tables == null) return;
                foreach (var table in tables.Values)
                {
                    if (table == null) continue;
                    var map = AccessTools.Property(table.GetType(), "Map")?.GetValue(table, null) as IDictionary;
                    if (map == null) continue;
                    foreach (DictionaryEntry language in map)
                    {
                        var strings = language.Value as IDictionary;
                        if (strings == null) continue;
                        foreach (DictionaryEntry text in strings)
                        {
                            var token = Bare(text.Key as string ?? "");
                            if (wanted.Contains(token)) AddName(names, token, text.Value as string);
                            // English mod text fills a description only where the game tables gave
                            // none.
                            if (descriptions.Contains(token) && !english.ContainsKey(token)
                                && text.Value is string value && value.Length > 0 && string.Equals(language.Key as string, "English", StringComparison.OrdinalIgnoreCase))
                                english[token] = value;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Warning("search: Jotunn's translations could not be read: " + e.Message);
            }
        }

        /// <summary>Comma-separated with quotes — the tables' own format.</summary>
        internal static IEnumerable<List<string>> Csv(string text)
        {
            // Character-by-character state machine: inside quotes, a doubled quote is a literal
            // quote and commas and line breaks are kept as text. For example, a,"b,""c""" yields
            // the fields a and b,"c".
            var row = new List<string>();
            var field = new System.Text.StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; } else quoted = false; }
                    else field.Append(c);
                    continue;
                }
                if (c == '"') { quoted = true; continue; }
                if (c == ',') { row.Add(field.ToString()); field.Length = 0; continue; }
                if (c == '\n' || c == '\r')
                {
                    // CRLF counts as a single break; an empty line yields a row with one empty
                    // field.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    row.Add(field.ToString()); field.Length = 0;
                    yield return row; row = new List<string>();
                    continue;
                }
                field.Append(c);
            }
            // The last row is yielded even without a trailing line break.
            if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); yield return row; }
        }

        /// <summary>
        /// The order here fixes the indexes used by Thing.Values, Condition.Properties and the
        /// matched list. Movement is stored as a percentage: a modifier of -0.05 reads as -5.
        /// Boolean properties read as 1 or 0.
        /// </summary>
        internal static readonly Property[] Properties =
        {
            Item("prop.damage", s => Total(s.m_damages)),
            Item("prop.slash", s => s.m_damages.m_slash),
            Item("prop.pierce", s => s.m_damages.m_pierce),
            Item("prop.blunt", s => s.m_damages.m_blunt),
            Item("prop.fire", s => s.m_damages.m_fire),
            Item("prop.frost", s => s.m_damages.m_frost),
            Item("prop.lightning", s => s.m_damages.m_lightning),
            Item("prop.poison", s => s.m_damages.m_poison),
            Item("prop.spirit", s => s.m_damages.m_spirit),
            Item("prop.chop", s => s.m_damages.m_chop),
            Item("prop.pickaxe", s => s.m_damages.m_pickaxe),
            Item("prop.armor", s => s.m_armor),
            Item("prop.block", s => s.m_blockPower),
            Item("prop.weight", s => s.m_weight),
            Item("prop.stack", s => s.m_maxStackSize),
            Item("prop.durability", s => s.m_maxDurability),
            Item("prop.quality", s => s.m_maxQuality),
            Item("prop.value", s => s.m_value),
            Item("prop.health_food", s => s.m_food),
            Item("prop.stamina_food", s => s.m_foodStamina),
            Item("prop.eitr_food", s => s.m_foodEitr),
            Item("prop.food_time", s => s.m_foodBurnTime),
            Item("prop.tool_tier", s => s.m_toolTier),
            Item("prop.movement", s => Mathf.Round(s.m_movementModifier * 100f)),
            Creature("prop.health", c => c.m_health),
            Creature("prop.boss", c => c.m_boss ? 1 : 0),
            Creature("prop.flying", c => c.m_flying ? 1 : 0),
            Creature("prop.run_speed", c => c.m_runSpeed),
            Creature("prop.tameable", c => c.GetComponent<Tameable>() ? 1 : 0),
            new Property { Key = "prop.duration", Kind = Kind.Effect, Read = o => ((StatusEffect)o).m_ttl },
        };

        internal enum Kind { Item, Creature, Effect }

        internal sealed class Thing
        {
            internal Kind Kind;
            internal string Name;
            internal string Prefab;
            internal string Token;
            internal string Description;
            internal string Mod;
            internal string Other;
            internal string DescriptionToken;
            internal string DescriptionAll;
            internal string NameLow;
            internal string KeyLow;
            internal string DescriptionLow;
            internal string ModLow;
            internal string OtherLow;
            internal Sprite Icon;
            internal Spawner.Entry Entry;
            internal Effects.Entry Effect;
            /// <summary>
            /// Null for things whose component or status effect was not found.
            /// </summary>
            internal float[] Values;      // aligned with SearchCatalog.Properties
        }

        internal sealed class Property
        {
            internal string Key;
            internal Kind Kind;
            internal Func<object, float> Read;
            /// <summary>
            /// Lowercased names in each language, filled by Build or lazily by ParseConditions.
            /// </summary>
            internal string Ru;
            internal string En;
        }

        internal sealed class Condition
        {
            internal string Op;           // null = just present
            internal float Value;
            internal List<int> Properties = new List<int>();   // indexes; names that match
        }

        /// <summary>
        /// Empty until the first build finishes.
        /// </summary>
        static List<Thing> things = new List<Thing>();

        /// <summary>
        /// What to search before anything is written: one clause per <c>;</c>,
        /// each a property name, optionally with a comparison and a number —
        /// <c>слэш&gt;100; огонь</c>, <c>damage=200; fire</c>. The two languages
        /// can be mixed freely, because the line is typed in whichever one the
        /// player remembers the stat under. Null, with the name of what was not
        /// understood, when a clause names no property or its number is unreadable.
        /// </summary>
        internal static List<Condition> ParseConditions(string text, out string unknown)
        {
            unknown = null;
            // Before the first build the names are not read yet.
            foreach (var p in Properties) if (p.Ru == null) { p.Ru = L.Ru(p.Key).ToLowerInvariant(); p.En = L.En(p.Key).ToLowerInvariant(); }
            var result = new List<Condition>();
            // Clauses are split on ';'. Empty text gives an empty list, not null, so it matches
            // anything with Values.
            foreach (var raw in text.Split(';'))
            {
                var clause = raw.Trim().ToLowerInvariant();
                if (clause.Length == 0) continue;
                // Cuts at the first operator character. For "damage>=200", cut is 6, the name is
                // "damage", the rest is ">=200", Op is ">=" and Value is 200.
                int cut = clause.IndexOfAny(new[] { '>', '<', '=', ':' });
                string name = (cut < 0 ? clause : clause.Substring(0, cut)).Trim();
                var condition = new Condition();
                if (cut >= 0)
                {
                    var rest = clause.Substring(cut);
                    condition.Op = rest.StartsWith(">=") || rest.StartsWith("<=") ? rest.Substring(0, 2) : rest.Substring(0, 1);
                    // ':' is taken as '=' and a decimal comma as a point, so "weight:1,5" means
                    // weight = 1.5; an operator with no number means the property is only required
                    // to be present.
                    if (condition.Op == ":") condition.Op = "=";
                    var number = rest.Substring(condition.Op.Length).Trim().Replace(',', '.');
                    if (number.Length == 0) condition.Op = null;
                    else if (!float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out condition.Value))
                    { unknown = raw.Trim(); return null; }
                }
                // The name is matched as a substring of either language's name, so one clause can
                // select several properties; a clause that is only an operator has an empty name
                // and is reported unknown.
                for (int i = 0; i < Properties.Length; i++)
                    if (name.Length > 0 && (Properties[i].Ru.Contains(name) || Properties[i].En.Contains(name)))
                        condition.Properties.Add(i);
                if (condition.Properties.Count == 0)
                { unknown = name.Length > 0 ? name : raw.Trim(); return null; }
                result.Add(condition);
            }
            return result;
        }

        /// <summary>
        /// Whether a thing meets every clause, with the properties that did: a
        /// clause is met if any of the properties its name matches is, and
        /// each of those is then listed.
        /// </summary>
        internal static bool Matches(Thing thing, List<Condition> conditions, List<int> matched)
        {
            // Every clause must be met, and within a clause any matching property suffices.
            // matched is filled as it goes, so after a false result it can still hold indexes from
            // clauses checked earlier.
            if (thing.Values == null) return false;
            foreach (var condition in conditions)
            {
                bool any = false;
                foreach (var index in condition.Properties)
                {
                    var value = thing.Values[index];
                    if (float.IsNaN(value)) continue;
                    bool hit;
                    switch (condition.Op)
                    {
                        case ">": hit = value > condition.Value; break;
                        case "<": hit = value < condition.Value; break;
                        case ">=": hit = value >= condition.Value; break;
                        case "<=": hit = value <= condition.Value; break;
                        // Equality uses Mathf.Approximately, so float rounding in stored values
                        // does not defeat "=".
                        case "=": hit = Mathf.Approximately(value, condition.Value); break;
                        // With no operator, the property counts when it is non-zero, so boolean
                        // properties match only when true.
                        default: hit = value != 0; break;
                    }
                    if (!hit) continue;
                    any = true;
                    if (!matched.Contains(index)) matched.Add(index);
                }
                if (!any) return false;
            }
            return true;
        }

        /// <summary>What a property looks like in the results: whole, to two places.</summary>
        internal static string Number(float value)
        {
            // Whole values print without decimals and others with up to two places in invariant
            // culture, so 7 shows as "7", 12.5 as "12.5" and 2.333 as "2.33".
            return Mathf.Approximately(value, Mathf.Round(value))
                ? Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture)
                : value.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
