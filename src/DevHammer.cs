/*
 * Offers world objects as placeable Hammer pieces. Build scans the scene's networked prefabs and
 * the zone locations, sorts each one into a group, and wraps it in a stub Piece under a hidden
 * holder object. Apply first removes whatever it inserted before, then puts those stubs into the
 * Hammer's piece table on free category slots. While On is true, the Harmony prefixes at the end
 * send ghost setup, placement and removal through this class. Update turns the mode off when the
 * player, the scene or spawn permission goes away, and rebuilds after a scene change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    // Dev hammer: world objects (ore, trees, rocks, plants, other objects and locations) are offered
    // as pieces in the Hammer's build menu. Whatever is placed this way is tagged with a flag, and
    // only tagged objects can be taken down with it again.
    internal static class DevHammer
    {
        /// <summary>
        /// Maximum stubs per tab in paged mode, e.g. 200 items in one group give ceil(200/90) = 3
        /// tabs holding 90, 90 and 20, as far as free category slots allow.
        /// </summary>
        internal const int PerTab = 90;
        /// <summary>
        /// ZDO bool key set on everything placed here; Remove refuses any networked object whose
        /// ZDO lacks it.
        /// </summary>
        const string Mark = "adminmenu_dev";
        /// <summary>
        /// Every item from the last Build, sorted by group and name; only Clear empties it.
        /// </summary>
        static readonly List<Item> items = new List<Item>();
        /// <summary>
        /// Maps a stub Piece back to its Item so that Of can recognise a selection made from these
        /// tabs.
        /// </summary>
        static readonly Dictionary<Piece, Item> byStub = new Dictionary<Piece, Item>();
        /// <summary>
        /// Categories and piece objects inserted into the patched table, remembered so the next
        /// Apply takes out exactly these and nothing else.
        /// </summary>
        static readonly List<Piece.PieceCategory> added = new List<Piece.PieceCategory>();
        static readonly List<GameObject> addedPieces = new List<GameObject>();
        /// <summary>
        /// Items still waiting for a rendered icon, processed from the front.
        /// </summary>
        static readonly List<Item> iconQueue = new List<Item>();
        /// <summary>
        /// Inactive parent of all stubs, kept across scene loads; destroying it in Clear destroys
        /// every stub.
        /// </summary>
        static GameObject holder;
        /// <summary>
        /// Scene the items were built for; when ZNetScene.instance differs, Update rebuilds.
        /// </summary>
        static ZNetScene builtFor;
        /// <summary>
        /// Piece table that currently holds the inserted tabs, or null.
        /// </summary>
        static PieceTable patched;

        /// <summary>
        /// Private instance map of the scene; Place compares its keys before and after a location
        /// spawn to find the new objects.
        /// </summary>
        static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> Instances =
            AccessTools.FieldRefAccess<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");
        /// <summary>
        /// Private members reached by name; Place checks SpawnLocation and Apply checks
        /// UpdateAvailable for null before calling them.
        /// </summary>
        static readonly FieldInfo ZoneLocations = AccessTools.Field(typeof(ZoneSystem), "m_locations");
        static readonly MethodInfo SpawnLocation = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation");
        static readonly Action<Player> UpdateAvailable =
            AccessTools.MethodDelegate<Action<Player>>(AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList"));

        internal static bool On { get; private set; }

        /// <summary>
        /// Asks the BepInEx chainloader whether the plugin with BuildMenuGuid is loaded; this picks
        /// between one combined tab and paged per-group tabs.
        /// </summary>
        internal static bool BuildMenuInstalled
        {
            get { return Chainloader.PluginInfos.ContainsKey(BuildMenuGuid); }
        }

        /// <summary>
        /// Gives null for a null or destroyed piece and for any piece that is not one of the stubs.
        /// </summary>
        internal static Item Of(Piece piece)
        {
            Item item;
            return piece && byStub.TryGetValue(piece, out item) ? item : null;
        }

        /// <summary>
        /// Group shown in paged mode; Apply resets it to the first existing group when it has no
        /// items.
        /// </summary>
        internal static string Group = "ore";

        /// <summary>
        /// Returns the fixed groups in fixed order, but only those that have items, followed by
        /// each "st:" structure group in the order it first appears in the sorted list.
        /// </summary>
        internal static List<string> Groups()
        {
            var keys = new List<string>();
            foreach (var key in new[] { "ore", "trees", "rocks", "plants", "objects" })
                if (items.Exists(i => i.GroupKey == key)) keys.Add(key);
            foreach (var item in items)
                if (item.GroupKey.StartsWith("st:") && !keys.Contains(item.GroupKey)) keys.Add(item.GroupKey);
            return keys;
        }

        internal static string GroupName(string key)
        {
            switch (key)
            {
                case "ore": return L.T("dev.ore");
                case "trees": return L.T("dev.trees");
                case "rocks": return L.T("dev.rocks");
                case "plants": return L.T("dev.plants");
                case "objects": return L.T("dev.objects");
                // Any other key is taken as "st:" plus a biome name, e.g. "st:Other" gives the
                // structures label for "Other".
                default: return L.F("dev.structures", BiomeName(key.Substring(3)));
            }
        }

        static string BiomeName(string biome)
        {
            // A result starting with "[" is treated as a missing translation, and the raw biome
            // name is used instead.
            var loc = Localization.instance != null ? Localization.instance.Localize("$biome_" + biome.ToLowerInvariant()) : biome;
            return !string.IsNullOrEmpty(loc) && !loc.StartsWith("[") ? loc : biome;
        }

        internal static int Count(string key) { return items.Count(i => i.GroupKey == key); }

        /// <summary>
        /// Turning on builds the items, reusing them if they were already built for this scene;
        /// turning off releases the loaded location assets. Apply runs in both cases, so the tabs
        /// follow On.
        /// </summary>
        internal static void Set(bool on)
        {
            On = on;
            if (on) Build(); else ReleaseZones();
            Apply();
            if (on) Commands.AddLog("<color=#8a857c>» " + L.F("dev.log_on", items.Count) + "</color>");
        }

        const string BuildMenuGuid = "welvotra.buildmenu";

        /// <summary>
        /// Re-tabs for the chosen group and reorders the icon queue so that this group renders
        /// first.
        /// </summary>
        internal static void ChooseGroup(string key)
        {
            Group = key;
            Apply();
            QueueIcons();
        }

        internal static void Update()
        {
            if (!On) return;
            // Turns the mode off when there is no local player or scene, or when Commands.Blocker
            // gives a reason for "spawn".
            if (!Player.m_localPlayer || !ZNetScene.instance || Commands.Blocker("spawn") != null)
            { Set(false); return; }
            // A new scene means new prefab instances, so everything is rebuilt.
            if (builtFor != ZNetScene.instance) { Set(true); return; }
            UpdateIcons();
        }

        // Rendered icons for the current group come first, then the rest; a few per frame.
        static void QueueIcons()
        {
            iconQueue.Clear();
            // Only items with a Real prefab can get a rendered icon; locations keep the fallback
            // icon.
            iconQueue.AddRange(items.Where(i => i.Real && i.GroupKey == Group));
            iconQueue.AddRange(items.Where(i => i.Real && i.GroupKey != Group));
        }

        static void UpdateIcons()
        {
            // Handles at most four entries per call. An entry leaves the queue when its icon is
            // ready, or when Tried reports a finished attempt with no icon. Otherwise the loop
            // stops and the same head entry is retried on the next call, which holds back the
            // entries behind it.
            for (int done = 0; done < 4 && iconQueue.Count > 0; done++)
            {
                var item = iconQueue[0];
                var icon = CreatureIcons.Get(item.Real);
                if (icon)
                {
                    item.Stub.m_icon = icon;
                    iconQueue.RemoveAt(0);
                    continue;
                }
                if (!CreatureIcons.Tried(item.Real)) break;
                iconQueue.RemoveAt(0);
            }
        }

        static void Build()
        {
            // Returns early when already built for this scene. Clear must run before the new
            // holder is made, because Add parents every stub to holder.
            if (builtFor == ZNetScene.instance && items.Count > 0) return;
            builtFor = ZNetScene.instance;
            Clear();
            holder = new GameObject("AdminMenu Dev pieces");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            // The Hammer's own icon, used for every location and for any object that has no better
            // icon.
            var fallback = ItemIcon(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null);
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                var key = Classify(prefab);
                if (key == null) continue;
                Add(new Item
                {
                    Prefab = prefab.name,
                    GroupKey = key,
                    Name = DisplayName(prefab),
                    Real = prefab
                }, Icon(prefab) ?? fallback);
            }

            // Several enabled location entries can share a prefab name; only the first one becomes
            // an item.
            var seen = new HashSet<string>();
            if (ZoneSystem.instance)
                if (ZoneLocations?.GetValue(ZoneSystem.instance) is List<ZoneSystem.ZoneLocation> locs)
                    foreach (var loc in locs)
                        if (loc != null && loc.m_enable && !string.IsNullOrEmpty(loc.m_prefabName) && seen.Add(loc.m_prefabName))
                            Add(new Item
                            {
                                Prefab = loc.m_prefabName,
                                GroupKey = "st:" + FirstBiome(loc.m_biome),
                                Name = loc.m_prefabName,
                                Location = loc.m_prefabName,
                                Zone = loc
                            }, fallback);

            // An ordinal sort on "group|name" keeps each group together and alphabetical, e.g.
            // "ore|A" before "ore|B" before "plants|A"; Apply takes its pages in this order.
            items.Sort((a, b) => string.Compare(a.GroupKey + "|" + a.Name, b.GroupKey + "|" + b.Name, StringComparison.Ordinal));
            // Runs after the sort so the rules cover the final set of groups.
            if (BuildMenuInstalled) WriteBuildMenuOverrides();
            QueueIcons();
            Plugin.Log.LogInfo("Dev hammer: " + items.Count + " pieces in " + Groups().Count + " groups");
        }

        static void Clear()
        {
            // Leaves the piece table alone; Set always calls Apply afterwards to take the old
            // stubs out of it.
            ReleaseZones();
            if (holder) UnityEngine.Object.Destroy(holder);
            holder = null;
            items.Clear();
            byStub.Clear();
        }

        static void Add(Item item, Sprite icon)
        {
            // Names follow "amdev_<group>_<prefab>" with ":" changed to "_", e.g. group "st:Other"
            // and prefab P give "amdev_st_other_P", which the rule "amdev_st_other_*" written to
            // the categories file matches.
            var go = new GameObject("amdev_" + item.GroupKey.Replace(":", "_").ToLowerInvariant() + "_" + item.Prefab);
            go.transform.SetParent(holder.transform, false);
            go.AddComponent<ZNetView>();
            // A tiny collider on the non-solid layer.
            var layer = LayerMask.NameToLayer("piece_nonsolid");
            // If the layer does not exist, the stub stays on the default layer.
            if (layer >= 0) go.layer = layer;
            var shape = go.AddComponent<SphereCollider>();
            shape.radius = 0.01f;
            shape.center = Vector3.zero;
            var piece = go.AddComponent<Piece>();
            piece.m_name = item.Name;
            piece.m_description = item.Prefab;
            piece.m_icon = icon;
            // Empty requirements and no crafting station are set; taking placed objects down goes
            // through Remove and the Mark tag instead.
            piece.m_resources = new Piece.Requirement[0];
            piece.m_enabled = true;
            piece.m_canBeRemoved = false;
            piece.m_craftingStation = null;
            item.Stub = piece;
            items.Add(item);
            byStub[piece] = item;
        }

        /// <summary>
        /// Returns a group key, or null to skip the prefab. The checks run in order and the first
        /// match wins. Non-networked prefabs, ordinary pieces, characters, items, ships, carts,
        /// timed or ragdoll objects and debris names are skipped. Trees come next, then plants.
        /// Mine rocks and destructibles become "ore" when any drop looks like ore, "rocks" for mine
        /// rocks, stone-like names or a Stone drop, and "objects" otherwise. Anything left that can
        /// be interacted with or hovered over is also "objects".
        /// </summary>
        internal static string Classify(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<ZNetView>() || prefab.GetComponent<Piece>()) return null;
            if (prefab.GetComponent<Character>() || prefab.GetComponent<ItemDrop>() || prefab.GetComponent<Ship>() || prefab.GetComponent<Vagon>()) return null;
            if (prefab.GetComponent<TimedDestruction>() || prefab.GetComponent<Ragdoll>() || IsDebris(prefab.name)) return null;
            if (prefab.GetComponent<TreeBase>() || prefab.GetComponent<TreeLog>()) return "trees";
            if (prefab.GetComponent<Pickable>() || prefab.GetComponent<PickableItem>() || prefab.GetComponent<Plant>()) return "plants";
            var rock = prefab.GetComponent<MineRock>() != null || prefab.GetComponent<MineRock5>() != null;
            var breakable = prefab.GetComponent<Destructible>() != null;
            if (rock || breakable)
            {
                foreach (var drop in Drops(prefab))
                    if (IsOre(drop)) return "ore";
                var name = prefab.name.ToLowerInvariant();
                if (rock || name.Contains("rock") || name.Contains("stone") || Drops(prefab).Contains("Stone")) return "rocks";
                return "objects";
            }
            foreach (var each in prefab.GetComponents<MonoBehaviour>())
                if (each is Interactable || each is Hoverable) return "objects";
            return null;
        }

        internal static bool IsDebris(string name)
        {
            var lower = name.ToLowerInvariant();
            // A case-insensitive substring test, so "fx_" already matches any name containing
            // "vfx_" or "sfx_".
            foreach (var word in new[] { "_frac", "destruction", "_destroyed", "_broken", "fragment", "debris", "_ragdoll", "vfx_", "sfx_", "fx_" })
                if (lower.Contains(word)) return true;
            return false;
        }

        internal static bool IsOre(string item)
        {
            // Case-insensitive test: a name ending in "Ore", containing "Scrap" or "Flametal", or
            // equal to "Obsidian", e.g. "XOre" counts.
            return item.EndsWith("Ore", StringComparison.OrdinalIgnoreCase)
                || item.IndexOf("Scrap", StringComparison.OrdinalIgnoreCase) >= 0
                || item.Equals("Obsidian", StringComparison.OrdinalIgnoreCase)
                || item.IndexOf("Flametal", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collects item prefab names from the drop tables of the four component types; duplicates
        /// are kept, and null tables or empty entries are skipped.
        /// </summary>
        static List<string> Drops(GameObject prefab)
        {
            var names = new List<string>();
            void From(DropTable table)
            {
                if (table?.m_drops == null) return;
                foreach (var drop in table.m_drops)
                    if (drop.m_item) names.Add(drop.m_item.name);
            }
            var rock = prefab.GetComponent<MineRock>();
            if (rock) From(rock.m_dropItems);
            var big = prefab.GetComponent<MineRock5>();
            if (big) From(big.m_dropItems);
            var breakable = prefab.GetComponent<DropOnDestroyed>();
            if (breakable) From(breakable.m_dropWhenDestroyed);
            var tree = prefab.GetComponent<TreeBase>();
            if (tree) From(tree.m_dropWhenDestroyed);
            return names;
        }

        static Sprite Icon(GameObject prefab)
        {
            // Prefers the icon of what a pickable yields, then the first drop that has an icon;
            // null makes Build use the fallback.
            var pickable = prefab.GetComponent<Pickable>();
            if (pickable && pickable.m_itemPrefab) return ItemIcon(pickable.m_itemPrefab);
            var item = prefab.GetComponent<PickableItem>();
            if (item && item.m_itemPrefab) return ItemIcon(item.m_itemPrefab.gameObject);
            foreach (var drop in Drops(prefab))
            {
                var icon = ItemIcon(ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(drop) : null);
                if (icon) return icon;
            }
            return null;
        }

        static Sprite ItemIcon(GameObject item)
        {
            var drop = item ? item.GetComponent<ItemDrop>() : null;
            var icons = drop ? drop.m_itemData?.m_shared?.m_icons : null;
            // Null when the prefab, its ItemDrop or the icon array is missing or empty; otherwise
            // the first icon.
            return icons == null || icons.Length == 0 ? null : icons[0];
        }

        static string DisplayName(GameObject prefab)
        {
            string name = null;
            var pickable = prefab.GetComponent<Pickable>();
            // The pickable's override name wins. Otherwise the hover name is asked from the prefab
            // itself, inside a try block, and any exception there leaves the name empty.
            if (pickable) name = pickable.m_overrideName;
            if (string.IsNullOrEmpty(name))
            {
                var hover = prefab.GetComponent<Hoverable>();
                try { name = hover?.GetHoverName(); }
                catch { name = null; }
            }
            var loc = !string.IsNullOrEmpty(name) && Localization.instance != null ? Localization.instance.Localize(name) : null;
            // Gives "Localized (prefab)", or only the prefab name when no usable translation
            // exists.
            return !string.IsNullOrEmpty(loc) && !loc.StartsWith("[") ? loc + " (" + prefab.name + ")" : prefab.name;
        }

        static string FirstBiome(Heightmap.Biome biome)
        {
            // Returns the first single-bit value contained in the mask, in the ascending order
            // Enum.GetValues uses. Combined values fail the power-of-two check, and a mask that
            // matches no single bit gives "Other".
            foreach (Heightmap.Biome each in Enum.GetValues(typeof(Heightmap.Biome)))
                if (each != Heightmap.Biome.None && (biome & each) == each && Mathf.IsPowerOfTwo((int)each))
                    return each.ToString();
            return "Other";
        }

        static PieceTable HammerTable()
        {
            var hammer = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            var item = hammer ? hammer.GetComponent<ItemDrop>() : null;
            // Null when the object database or the Hammer prefab is not ready yet.
            return item ? item.m_itemData.m_shared.m_buildPieces : null;
        }

        static void Apply()
        {
            // Undo step: each added category is removed together with the label at the same index,
            // then each added piece object is taken out.
            if (patched)
            {
                for (var i = 0; i < added.Count; i++)
                {
                    var index = patched.m_categories.IndexOf(added[i]);
                    if (index >= 0)
                    {
                        patched.m_categories.RemoveAt(index);
                        if (index < patched.m_categoryLabels.Count) patched.m_categoryLabels.RemoveAt(index);
                    }
                }
                foreach (var piece in addedPieces) patched.m_pieces.Remove(piece);
            }
            added.Clear();
            addedPieces.Clear();
            patched = null;

            var table = On ? HammerTable() : null;
            if (table && items.Count > 0)
            {
                patched = table;
                var free = new List<Piece.PieceCategory>();
                // Only category values 0 to 8 that the table does not use count, e.g. a table
                // using 0, 1 and 2 leaves six slots; with no free slot, no tab is added.
                for (var i = 0; i < 9; i++) if (!table.m_categories.Contains((Piece.PieceCategory)i)) free.Add((Piece.PieceCategory)i);
                while (table.m_categoryLabels.Count < table.m_categories.Count) table.m_categoryLabels.Add("");

                if (BuildMenuInstalled && free.Count > 0)
                {
                    // With BuildMenuInstalled, all items go into one "Dev" tab, and the stub names
                    // carry the group for the written rules.
                    AddTab(table, free[0], "Dev", items);
                }
                else
                {
                    if (!Groups().Contains(Group)) Group = Groups().FirstOrDefault() ?? "ore";
                    var bucket = items.FindAll(i => i.GroupKey == Group);
                    // Zero items still give one empty tab, and 91 items give two; pages beyond the
                    // free slots are dropped, so their items are not offered.
                    var pages = Mathf.Max(1, Mathf.CeilToInt(bucket.Count / (float)PerTab));
                    for (var page = 0; page < pages && page < free.Count; page++)
                        AddTab(table, free[page], L.F("dev.tab", GroupName(Group), page + 1, pages),
                            bucket.Skip(page * PerTab).Take(PerTab));
                }
            }

            var player = Player.m_localPlayer;
            if (player && UpdateAvailable != null)
                try { UpdateAvailable(player); } catch (Exception e) { Guard.Report("dev hammer", e); }
        }

        static void AddTab(PieceTable table, Piece.PieceCategory category, string label, IEnumerable<Item> what)
        {
            table.m_categories.Add(category);
            table.m_categoryLabels.Add(label);
            added.Add(category);
            foreach (var item in what)
            {
                // A stub keeps the category of the last tab it was put into.
                item.Stub.m_category = category;
                table.m_pieces.Add(item.Stub.gameObject);
                addedPieces.Add(item.Stub.gameObject);
            }
        }

        static void WriteBuildMenuOverrides()
        {
            // Keeps one marked block of category rules in BuildMenu's categories file up to date.
            try
            {
                const string Start = "# --- AdminMenu Dev hammer (written by AdminMenu) ---";
                const string End = "# --- end of AdminMenu Dev hammer ---";
                var block = new StringBuilder().AppendLine(Start);
                foreach (var key in Groups())
                    block.AppendLine("amdev_" + key.Replace(":", "_").ToLowerInvariant() + "_* = Dev/" + GroupName(key).Replace(",", " "));
                block.Append(End);
                var path = System.IO.Path.Combine(Paths.ConfigPath, "welvotra.buildmenu.categories.txt");
                var text = System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path, Encoding.UTF8) : "";
                var from = text.IndexOf(Start, StringComparison.Ordinal);
                var to = text.IndexOf(End, StringComparison.Ordinal);
                // With both markers present in order, only the text from Start through End is
                // replaced. Otherwise the block is appended after the trimmed text, separated by a
                // blank line.
                var next = from < 0 || to <= from
                    ? text.TrimEnd() + (text.Length > 0 ? Environment.NewLine + Environment.NewLine : "") + block + Environment.NewLine
                    : text.Substring(0, from) + block + text.Substring(to + End.Length);
                // The file is written only when its text changed, as UTF-8 without a byte order
                // mark.
                if (next != text) System.IO.File.WriteAllText(path, next, new UTF8Encoding(false));
            }
            catch (Exception e) { Plugin.Warning("Dev hammer: BuildMenu categories file: " + e.Message); }
        }

        // ---- Ghosts and placement ----

        static GameObject Source(Item item)
        {
            // Objects copy their real prefab. A location loads its asset on demand and records it
            // once in loadedZones so that ReleaseZones can release it later. An invalid reference
            // gives null.
            if (item.Real) return item.Real;
            var loc = item.Zone;
            if (loc == null || !loc.m_prefab.IsValid) return null;
            if (!loc.m_prefab.IsLoaded)
            {
                loc.m_prefab.Load();
                if (!loadedZones.Contains(loc)) loadedZones.Add(loc);
            }
            return loc.m_prefab.Asset;
        }

        static readonly List<ZoneSystem.ZoneLocation> loadedZones = new List<ZoneSystem.ZoneLocation>();

        static void ReleaseZones()
        {
            // Release errors are swallowed so one bad entry does not stop the rest.
            foreach (var loc in loadedZones)
                try { loc.m_prefab.Release(); } catch { }
            loadedZones.Clear();
        }

        internal static void BeforeGhost(Player player)
        {
            var item = Of(player.GetSelectedPiece());
            // Only a stub without a child is handled, and the copied model stays under it, so this
            // happens once per stub per build.
            if (item == null || item.Stub.transform.childCount > 0) return;
            var source = Source(item);
            if (source)
            {
                var was = ZNetView.m_forceDisableInit;
                // The flag stays set while the copy is made and is restored in finally, even if
                // Instantiate throws.
                ZNetView.m_forceDisableInit = true;
                try
                {
                    var model = UnityEngine.Object.Instantiate(source, item.Stub.transform, false);
                    model.name = "model";
                    model.transform.localPosition = Vector3.zero;
                    model.transform.localRotation = Quaternion.identity;
                    CreatureIcons.Strip(model);
                }
                finally { ZNetView.m_forceDisableInit = was; }
            }
        }

        // ---- "Up" at a point ----
        // PlanetPrototype is asked by name when it is installed; otherwise up is world up.
        static bool planetLooked;
        static MethodInfo PlanetUp;
        static MethodInfo PlanetOnSurface;
        static Vector3 UpAt(Vector3 point)
        {
            try
            {
                // The optional API is looked up by type name only once; if it is absent or
                // anything throws, world up is used.
                if (!planetLooked)
                {
                    planetLooked = true;
                    var api = AccessTools.TypeByName("PlanetPrototype.PlanetApi");
                    PlanetUp = api != null ? AccessTools.Method(api, "Up") : null;
                    PlanetOnSurface = api != null ? AccessTools.Method(api, "OnSurface") : null;
                }
                if (PlanetUp != null && PlanetOnSurface != null && (bool)PlanetOnSurface.Invoke(null, new object[] { point }))
                    return (Vector3)PlanetUp.Invoke(null, new object[] { point });
            }
            catch { }
            return Vector3.up;
        }

        // True = place it the normal way (some other mod's piece). False = handled here.
        internal static bool Place(Piece piece, Vector3 position, Quaternion rotation)
        {
            var item = Of(piece);
            // Pieces that are not stubs go through normal placement.
            if (item == null) return true;
            try
            {
                // Bake "up" into the rotation; children derive from the parent, so the whole
                // location ends up where it belongs.
                if (item.Location != null)
                {
                    // ZDOs that exist before the spawn; any ZDO present afterwards but not here is
                    // taken as made by this spawn.
                    var before = new HashSet<ZDO>(Instances(ZNetScene.instance).Keys);
                    // Turns the rotation's up axis onto UpAt; with world up and an upright
                    // rotation, FromToRotation(up, up) leaves the rotation unchanged.
                    rotation = Quaternion.FromToRotation(rotation * Vector3.up, UpAt(position)) * rotation;
                    // A missing source, a missing method or a null result from the spawn call ends
                    // in a failure log. The seed passed along is a random value from 0 to
                    // int.MaxValue - 1.
                    if (!Source(item) || SpawnLocation == null
                        || SpawnLocation.Invoke(ZoneSystem.instance, new object[]
                            { item.Zone, UnityEngine.Random.Range(0, int.MaxValue), position, rotation,
                              ZoneSystem.SpawnMode.Full, new List<GameObject>(), !PlayerProfile.s_bypassCheatChecks }) == null)
                    { Commands.AddLog("<color=#e0a040>" + L.F("dev.log_failed", item.Name) + "</color>"); return false; }
                    // Tag every owned object the spawn created, so it can be removed again.
                    foreach (var each in Instances(ZNetScene.instance))
                        if (!before.Contains(each.Key) && each.Value && each.Value.IsOwner())
                            each.Key.Set(Mark, true);
                }
                else
                {
                    // The object is tagged directly; if its view is missing or invalid, it stays
                    // untagged and this tool cannot remove it.
                    var view = UnityEngine.Object.Instantiate(item.Real, position, rotation).GetComponent<ZNetView>();
                    if (view && view.IsValid()) view.GetZDO().Set(Mark, true);
                }
                Commands.AddLog("<color=#8a857c>» " + L.F("dev.log_placed", item.Name) + "</color>");
            }
            catch (Exception e) { Guard.Report("dev hammer place", e); }
            // False comes back even after an exception, so the game's own placement never runs for
            // a stub.
            return false;
        }

        // ---- Taking things down ----

        // True = remove normally.
        internal static bool Remove(Player player, ref bool result)
        {
            // Takes over only while a stub is selected; result then tells whether something was
            // destroyed.
            if (Of(player.GetSelectedPiece()) == null || !GameCamera.instance) return true;
            result = false;
            var camera = GameCamera.instance.transform;
            // Hits within 50 units, nearest first, skipping the player's own colliders.
            foreach (var hit in Physics.RaycastAll(camera.position, camera.forward, 50).OrderBy(h => h.distance))
            {
                if (hit.collider.GetComponentInParent<Player>()) continue;
                var view = hit.collider.GetComponentInParent<ZNetView>();
                if (view && view.IsValid())
                {
                    // Only the first networked object hit counts; untagged ones are left alone.
                    if (!view.GetZDO().GetBool(Mark)) break;
                    view.ClaimOwnership();
                    ZNetScene.instance.Destroy(view.gameObject);
                    result = true;
                    break;
                }
            }
            return false;
        }

        /// <summary>
        /// Build sets either Real, for scene prefabs, or Location and Zone, for zone locations.
        /// Stub is the piece in the table, and Prefab also serves as its description.
        /// </summary>
        internal sealed class Item
        {
            internal string Prefab, GroupKey, Name;
            internal GameObject Real;
            internal string Location;
            internal ZoneSystem.ZoneLocation Zone;
            internal Piece Stub;
        }
    }

    [HarmonyPatch(typeof(Player), "SetupPlacementGhost")] static class DevHammerGhost
    {
        /// <summary>
        /// Adds the model to the stub before the original ghost setup; the original always runs.
        /// </summary>
        static void Prefix(Player __instance)
        { if (DevHammer.On) DevHammer.BeforeGhost(__instance); }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")] static class DevHammerPlace
    {
        /// <summary>
        /// Returning false skips the game's placement; when the mode is off, or Place returns true
        /// for a non-stub, the original runs.
        /// </summary>
        static bool Prefix(Piece piece, Vector3 pos, Quaternion rot)
        { return !DevHammer.On || DevHammer.Place(piece, pos, rot); }
    }

    [HarmonyPatch(typeof(Player), "RemovePiece")] static class DevHammerRemove
    {
        /// <summary>
        /// Same pattern for removal; Remove writes __result whenever it takes over.
        /// </summary>
        static bool Prefix(Player __instance, ref bool __result)
        { return !DevHammer.On || DevHammer.Remove(__instance, ref __result); }
    }
}
