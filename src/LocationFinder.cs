/*
 * Groups every location the world knows into named kinds by category, and pins chosen kinds on the
 * minimap around the local player. Update runs each frame while Wanted is set. It rebuilds Kinds
 * whenever the zone system, the location count or host reply version, the scanner's version or the
 * language generation changes, then re-pins after a radius change and refreshes distances. Rebuild
 * gathers positions per prefab name, either from the local location list or from the host's reply,
 * asks LocationScanner for facts on each prefab and files each prefab under one or more
 * categories. Marked state survives a rebuild by Kind key, and pins are removed only through the
 * minimap they were placed on, which pinsOn records.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace AdminMenu
{
    // Finds bosses, dungeons, camps, lore stones, traders and anything else in the loaded world and pins
    // them on the map, with duplicate prefabs collapsed into one entry per kind of place.
    //
    // Hosted games: a client asks the host for the locations the world generator placed.
    internal static class LocationFinder
    {
        /// <summary>
        /// Category keys. Each one becomes the Category of a Kind and the first part of its Key.
        /// </summary>
        internal const string Bosses = "loc.bosses";
        internal const string Hints = "loc.hints";
        internal const string Dungeons = "loc.dungeons";
        internal const string Camps = "loc.camps";
        internal const string Lore = "loc.lore";
        internal const string Traders = "loc.traders";
        internal const string Other = "loc.other";
        internal const string Prefabs = "loc.prefabs";
        /// <summary>
        /// Rebuild lays the groups out in Kinds in this order, so this array sets the order in
        /// which categories appear.
        /// </summary>
        internal static readonly string[] Categories = { Bosses, Hints, Dungeons, Camps, Lore, Traders, Other, Prefabs };

        // Most pins placed for one kind.
        private const int MaxPinsPerKind = 300;

        /// <summary>
        /// Bosses get the boss pin and hint and lore rows share one icon. Dungeons, unexplained
        /// places and per-prefab rows share another, and camps and traders a third.
        /// </summary>
        private const Minimap.PinType BossPin = Minimap.PinType.Boss;
        private const Minimap.PinType HintPin = Minimap.PinType.Icon4;
        private const Minimap.PinType PlacePin = Minimap.PinType.Icon3;
        private const Minimap.PinType HousePin = Minimap.PinType.Icon1;

        // Names for camp and settlement prefabs; a value starting with '$' is a game text, anything else a key of our own.
        private static readonly Dictionary<string, string> CampNames = new Dictionary<string, string>
        {
            { "WoodVillage1", "loc.draugr_village" }, { "WoodVillage2", "loc.draugr_village" }, { "GoblinCamp2", "loc.fuling_camp" },
            { "Greydwarf_camp1", "loc.greydwarf_camp" }, { "FortressRuins", "loc.fortress_ruins" }, { "AshlandRuins", "loc.ashlands_ruins" },
            { "CharredFortress", "$charredfortress" }, { "NorthVillage", "loc.north_village" }, { "HalfBurried_ForestCrypt", "loc.half_buried_crypt" }
        };

        // Trader names for prefabs whose trader carries no name of its own.
        private static readonly Dictionary<string, string> TraderNames = new Dictionary<string, string>
        {
            { "BogWitch_Camp", "$npc_bogwitch" }
        };

        /// <summary>
        /// Rebuild clears this and refills it one category at a time, in Categories order, sorted
        /// by name within each category.
        /// </summary>
        internal static readonly List<Kind> Kinds = new List<Kind>();
        /// <summary>
        /// Radius in metres on the XZ plane, used both for pinning and for counting. SetRadius
        /// keeps it at 1 or more.
        /// </summary>
        internal static float Radius = 1000f;
        /// <summary>
        /// Status line written by Summarize and emptied by ForgetPins. It is empty whenever no pin
        /// is placed.
        /// </summary>
        internal static string Summary = "";
        /// <summary>
        /// Update does nothing while this is false.
        /// </summary>
        internal static bool Wanted;

        /// <summary>
        /// The zone system, location count, scanner version and language generation the current
        /// Kinds were built from. Update compares them each frame to decide whether to rebuild, and
        /// the -1 starting values make the first check differ.
        /// </summary>
        private static ZoneSystem indexed;
        private static int indexedCount = -1;
        private static int builtVersion = -1;
        private static int builtLanguage;
        /// <summary>
        /// The minimap the current pins were added to. Unmark removes pins through the minimap only
        /// while this is still the live instance.
        /// </summary>
        private static Minimap pinsOn;
        /// <summary>
        /// Times in unscaled seconds. The -10 start makes the first Update treat both as long past.
        /// </summary>
        private static float measuredAt = -10f;
        private static float radiusChangedAt = -10f;
        /// <summary>
        /// Set by SetRadius and cleared once Update has re-pinned.
        /// </summary>
        private static bool remarkPending;

        /// <summary>
        /// Returns null when a search can run, otherwise the text to show instead. A client first
        /// asks the host link for its reason and falls back to the command check only when that
        /// gives null.
        /// </summary>
        internal static string Unavailable()
        {
            if (!ZoneSystem.instance || !ZNet.instance)
            {
                return L.T("common.world_not_loaded");
            }
            return HostLink.Client ? HostLink.Blocker() ?? Commands.Blocker("find") : Commands.Blocker("find");
        }

        // --- maintenance ----------------------------------------------------

        // Called every frame. Rebuilds the index when the world's set of locations changes, re-pins after
        // the radius has changed and measures distances twice a second.
        internal static void Update()
        {
            if (!Wanted || !Player.m_localPlayer || Unavailable() != null)
            {
                return;
            }
            // A different minimap than the one pinned on cannot remove the old pins. So the pin
            // lists are dropped and every kind is unmarked.
            if (!ReferenceEquals(pinsOn, Minimap.instance))
            {
                ForgetPins();
            }
            LocationScanner.Update();

            ZoneSystem zones = ZoneSystem.instance;
            // A client that has no host reply yet keeps asking the host for the locations.
            if (HostLink.Client && HostLink.LocationsVersion == 0)
            {
                HostLink.RequestLocations();
            }
            // On a client the host reply version is compared instead of a count. Each new reply
            // therefore triggers a rebuild even when the number of places stays the same.
            int count = HostLink.Client ? HostLink.LocationsVersion : zones.GetLocationList().Count;
            // Any one of these four differing causes a full rebuild. Forget sets builtVersion to
            // int.MinValue so that the scanner's version reads as changed.
            if (!ReferenceEquals(zones, indexed) || count != indexedCount
                || LocationScanner.Version != builtVersion || L.Generation != builtLanguage)
            {
                Rebuild(zones, count);
            }

            // A drag of the radius repins once when it stops rather than every frame.
            if (remarkPending && Time.unscaledTime - radiusChangedAt > 0.35f && !ZInput.GetMouseButton(0))
            {
                // Re-pinning waits until 0.35 s have passed since the last radius change and the
                // left mouse button is up.
                remarkPending = false;
                MarkAll();
            }

            // Distances and in-radius counts refresh at most every 0.5 s. Setting measuredAt to
            // -10 elsewhere makes the next frame measure at once.
            if (Time.unscaledTime - measuredAt > 0.5f)
            {
                Measure();
            }
        }

        // Makes the next update rebuild the index
        internal static void Forget()
        {
            builtVersion = int.MinValue;
            LocationScanner.Failed.Clear();
        }

        internal static void SetRadius(float radius)
        {
            // A radius of 0 or less becomes 1. A value approximately equal to the current one
            // changes nothing and schedules no re-pin.
            radius = Mathf.Max(1f, radius);
            if (Mathf.Approximately(radius, Radius))
            {
                return;
            }
            Radius = radius;
            // No pins are redone here; Update re-pins once the drag settles.
            radiusChangedAt = Time.unscaledTime;
            remarkPending = true;
            measuredAt = -10f; // counts to show now
        }

        // --- marking --------------------------------------------------------

        internal static void Toggle(Kind kind)
        {
            // Needs a local player, since its position is where the pins are counted from. Marking
            // replaces any existing pins and unmarking removes them, and either way Summary is
            // rewritten.
            kind.Marked = !kind.Marked;
            if (kind.Marked)
            {
                Mark(kind, Player.m_localPlayer.transform.position);
            }
            else
            {
                Unmark(kind);
            }
            Summarize();
        }

        internal static void ClearAll()
        {
            // Clears the flag and the pins of every kind. Summarize then finds no pins and empties
            // Summary.
            foreach (Kind kind in Kinds)
            {
                kind.Marked = false;
                Unmark(kind);
            }
            Summarize();
        }

        // Re-pins every marked kind around the player
        internal static void MarkAll()
        {
            // Each marked kind is unpinned and pinned again from the current position, so the set
            // of places inside Radius follows the player.
            Vector3 from = Player.m_localPlayer.transform.position;
            foreach (Kind kind in Kinds)
            {
                if (kind.Marked)
                {
                    Mark(kind, from);
                }
            }
            Summarize();
        }

        // True when anything is marked
        internal static bool AnyMarked()
        {
            foreach (Kind kind in Kinds)
            {
                if (kind.Marked)
                {
                    return true;
                }
            }
            return false;
        }

        // The nearest place of any marked kind
        internal static bool NearestMarked(out Vector3 place, out Kind of)
        {
            // Relies on Nearest and NearestPlace from the last Measure, so the answer can lag by
            // up to half a second. Kinds without places are skipped. On equal distances the kind
            // earlier in Kinds wins, because the comparison is strict.
            place = Vector3.zero;
            of = null;
            foreach (Kind kind in Kinds)
            {
                if (!kind.Marked || kind.Places.Count == 0)
                {
                    continue;
                }
                if (of == null || kind.Nearest < of.Nearest)
                {
                    of = kind;
                    place = kind.NearestPlace;
                }
            }
            return of != null;
        }

        // --- building -------------------------------------------------------

        internal static List<Vector3> ByDistance(Kind kind)
        {
            // Sorts a copy by horizontal distance from the local player and leaves kind.Places in
            // its stored order.
            Vector3 from = Player.m_localPlayer.transform.position;
            List<Vector3> sorted = new List<Vector3>(kind.Places);
            sorted.Sort((a, b) => Utils.DistanceXZ(from, a).CompareTo(Utils.DistanceXZ(from, b)));
            return sorted;
        }

        private static void Rebuild(ZoneSystem zones, int count)
        {
            // Marked kinds are carried over by key into the rebuilt list
            HashSet<string> carried = new HashSet<string>();
            foreach (Kind kind in Kinds)
            {
                if (kind.Marked)
                {
                    carried.Add(kind.Key);
                }
            }

            // Unmark() only removes a pin while pinsOn still is the minimap this was pinned on, and a thrown-away Kind
            // takes its Pins along — which would leave the old ones on the map with nothing left to take them off.
            if (ReferenceEquals(pinsOn, Minimap.instance))
            {
                foreach (Kind old in Kinds)
                {
                    Unmark(old);
                }
            }

            // After these assignments the stored build inputs match what Update compared, so the
            // next frame does not rebuild again unless something changes.
            Kinds.Clear();
            indexed = zones;
            indexedCount = count;
            builtVersion = LocationScanner.Version;
            builtLanguage = L.Generation;

            // Places grouped by prefab name; the first location recorded under a name is the one scanned.
            Dictionary<string, List<Vector3>> places = new Dictionary<string, List<Vector3>>();
            // prefabs holds one ZoneLocation per prefab name and is what LocationScanner scans.
            // places holds every position under that name.
            Dictionary<string, ZoneSystem.ZoneLocation> prefabs = new Dictionary<string, ZoneSystem.ZoneLocation>();
            if (HostLink.Client)
            {
                // The client takes the first location per prefab name from its own zone system, to
                // pair with the names in the host's reply.
                Dictionary<string, ZoneSystem.ZoneLocation> byPrefab = new Dictionary<string, ZoneSystem.ZoneLocation>();
                foreach (ZoneSystem.ZoneLocation location in zones.m_locations)
                {
                    string name = location.m_prefab.Name;
                    if (!string.IsNullOrEmpty(name) && !byPrefab.ContainsKey(name))
                    {
                        byPrefab[name] = location;
                    }
                }

                // Each reply entry is one name and one position, and repeated names append to the
                // same list. For example, three entries for one name give one list of three
                // positions.
                foreach (KeyValuePair<string, Vector3> hostReply in HostLink.Locations)
                {
                    if (!places.TryGetValue(hostReply.Key, out List<Vector3> list))
                    {
                        places[hostReply.Key] = list = new List<Vector3>();
                        // A place the client holds no prefab for is listed without its facts.
                        if (byPrefab.TryGetValue(hostReply.Key, out ZoneSystem.ZoneLocation held))
                        {
                            prefabs[hostReply.Key] = held;
                        }
                    }
                    list.Add(hostReply.Value);
                }
            }
            else
            {
                foreach (ZoneSystem.LocationInstance instance in zones.GetLocationList())
                {
                    string name = instance.m_location?.m_prefab.Name;
                    // First ZoneLocation recorded under a given name owns that map entry — prefabs that share a name are counted once.
                    if (string.IsNullOrEmpty(name))
                    {
                        continue;
                    }
                    if (!places.TryGetValue(name, out List<Vector3> list))
                    {
                        places[name] = list = new List<Vector3>();
                        prefabs[name] = instance.m_location;
                    }
                    // Every instance adds its position, so a prefab placed 40 times yields a list
                    // of 40 positions.
                    list.Add(instance.m_position);
                }
            }

            // This scan must run before the LocationScanner.Get calls below, which read its
            // results.
            LocationScanner.Scan(prefabs.Values);

            // Boss names by place, so a hint that leads to a boss can be given that boss's name
            Dictionary<string, string> bossNamed = new Dictionary<string, string>();
            // Names the hints give the places they lead to
            Dictionary<string, string> hintNamed = new Dictionary<string, string>();
            // First pass: a prefab whose own facts name a boss gives that boss name to its own
            // key.
            foreach (string key in places.Keys)
            {
                LocationScanner.Facts facts = LocationScanner.Get(key);
                if (facts != null && facts.Boss != null)
                {
                    bossNamed[key] = facts.Boss;
                }
            }
            foreach (string key in places.Keys)
            {
                LocationScanner.Facts facts = LocationScanner.Get(key);
                if (facts == null)
                {
                    continue;
                }
                // A hint pin names its target a boss only when no boss is recorded for that target
                // yet. A boss from the target's own facts therefore wins over one read from a hint
                // pin.
                foreach (LocationScanner.Hint hint in AllHints(facts))
                {
                    if (!bossNamed.ContainsKey(hint.Target) && LocationScanner.IsBoss(hint.Pin))
                    {
                        bossNamed[hint.Target] = hint.Pin;
                    }
                }
                // Other real pin names become the target's name for the dungeon check, unless the
                // target already has a boss name. A later hint to the same target overwrites an
                // earlier one.
                foreach (LocationScanner.Hint hint in AllHints(facts))
                {
                    if (!bossNamed.ContainsKey(hint.Target) && Named(hint.Pin))
                    {
                        hintNamed[hint.Target] = hint.Pin;
                    }
                }
            }

            // category/name → kind
            Dictionary<string, Kind> index = new Dictionary<string, Kind>();

            foreach (KeyValuePair<string, List<Vector3>> entry in places)
            {
                // One prefab can land in several categories: a boss row, hint or lore rows per
                // target, a dungeon or a camp, rune rows and a trader. Other is used only when
                // none of these applied, and Prefabs is used always.
                string prefab = entry.Key;
                List<Vector3> spots = entry.Value;
                LocationScanner.Facts facts = LocationScanner.Get(prefab);
                bool explained = false;

                if (facts != null)
                {
                    if (facts.Boss != null)
                    {
                        Add(index, Bosses, facts.Boss, BossPin, prefab, spots);
                        explained = true;
                    }
                    // One hint per distinct target the place leads to
                    foreach (LocationScanner.Hint hint in Targets(facts))
                    {
                        Kind target;
                        // A target with a known boss becomes a Hints row. Otherwise it becomes a
                        // Lore row, named by the pin text when that is a real name and else by the
                        // target prefab. The id is the untranslated key plus the name, so the Kind
                        // key stays the same in any language.
                        target = bossNamed.TryGetValue(hint.Target, out string known)
                            ? Add(index, Hints, L.F("loc.hint_to", known), HintPin, prefab, spots, "loc.hint_to " + known)
                            : Add(index, Lore, L.F("loc.vegvisir_to", Named(hint.Pin) ? hint.Pin : hint.Target), HintPin, prefab, spots,
                                "loc.vegvisir_to " + (Named(hint.Pin) ? hint.Pin : hint.Target));
                        // InRoom is checked first, so a hint that is both in a room and random is
                        // noted only under InRooms.
                        if (hint.InRoom)
                        {
                            target.InRooms.Add(prefab);
                        }
                        else if (hint.Random)
                        {
                            target.Sometimes.Add(prefab);
                        }
                        explained = true;
                    }
                    // A generated place with no boss that some hint names counts as a dungeon even
                    // without dungeon facts. An empty Dungeon text still qualifies here, and the
                    // name then comes from the hint or the prefab.
                    if (facts.Dungeon != null || (facts.Generated && facts.Boss == null && hintNamed.ContainsKey(prefab)))
                    {
                        string name = !string.IsNullOrEmpty(facts.Dungeon)
                            ? facts.Dungeon
                            : hintNamed.TryGetValue(prefab, out string known) ? known : prefab;
                        Add(index, Dungeons, name, PlacePin, prefab, spots);
                        explained = true;
                    }
                    // A camp or settlement, named from CampNames or else by its prefab
                    else if (CampNames.ContainsKey(prefab)
                        || (facts.Generated && facts.Boss == null && facts.Trader == null))
                    {
                        // Names starting with '$' stay raw and are translated later in Add. The id
                        // is the CampNames value when there is one, so WoodVillage1 and
                        // WoodVillage2 both key to "loc.camps/loc.draugr_village" and share one
                        // Kind holding both prefabs' spots. Without a value, known is null and the
                        // prefab name becomes the id.
                        string name = CampNames.TryGetValue(prefab, out string known)
                            ? (known.StartsWith("$") ? known : L.T(known))
                            : prefab;
                        Add(index, Camps, name, HousePin, prefab, spots, known ?? prefab);
                        explained = true;
                    }
                    // Runes on this prefab — one row each, with the biome the location belongs to
                    foreach (string text in facts.Runes)
                    {
                        // The biome note is part of the name and so of the key, so the same rune
                        // text in two biomes gives two rows. A prefab with no ZoneLocation gets no
                        // note.
                        string note = prefabs.TryGetValue(prefab, out ZoneSystem.ZoneLocation where) ? " · " + BiomeName(where.m_biome) : "";
                        // An empty rune text is shown as the generic lore stone text.
                        Add(index, Lore, (text.Length > 0 ? text : "$piece_lorestone") + note, HintPin, prefab, spots);
                        explained = true;
                    }
                    if (facts.Trader != null)
                    {
                        // An empty trader name falls back to TraderNames and then to the prefab
                        // name. A null Trader means there is no trader at all.
                        string name = facts.Trader.Length > 0 ? facts.Trader
                            : TraderNames.TryGetValue(prefab, out string known) ? known : prefab;
                        Add(index, Traders, name, HousePin, prefab, spots);
                        explained = true;
                    }
                }
                // What is left is filed under its prefab name, so nothing is lost
                if (!explained)
                {
                    Add(index, Other, prefab, PlacePin, prefab, spots);
                }
                // Every prefab also gets its own row under Prefabs, keyed by its name.
                Add(index, Prefabs, prefab, PlacePin, prefab, spots);
            }

            // Sorted within each group by name, the groups in the order they are shown in
            foreach (string category in Categories)
            {
                // The whole index is scanned once per category, which makes eight passes.
                List<Kind> group = new List<Kind>();
                foreach (Kind kind in index.Values)
                {
                    if (kind.Category == category)
                    {
                        group.Add(kind);
                    }
                }
                // Names are compared after Localize and in the current culture, so the order can
                // change with the language.
                group.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCulture));
                Kinds.AddRange(group);
            }

            // Needs a local player. Notes are recomputed for every kind, and any kind whose key
            // was marked before gets its flag back and is pinned again at once.
            Vector3 from = Player.m_localPlayer.transform.position;
            foreach (Kind kind in Kinds)
            {
                kind.Note = HintNote(kind);
                if (carried.Contains(kind.Key))
                {
                    kind.Marked = true;
                    Mark(kind, from);
                }
            }
            // Forces a measurement on the next Update so the new kinds get distances.
            measuredAt = -10f;
            Summarize();
        }

        // A place's own hints followed by the hints of its rooms
        private static IEnumerable<LocationScanner.Hint> AllHints(LocationScanner.Facts facts)
        {
            // Own hints come before room hints, and that is the order Targets and the naming
            // passes see them in.
            foreach (LocationScanner.Hint hint in facts.Hints)
            {
                yield return hint;
            }
            foreach (LocationScanner.Hint hint in LocationScanner.RoomHints(facts))
            {
                yield return hint;
            }
        }

        // One hint per target; a target reached several ways is only random or in a room when every way is
        private static IEnumerable<LocationScanner.Hint> Targets(LocationScanner.Facts facts)
        {
            // Hints with no target are dropped. A repeated target ANDs its flags into the stored
            // hint, which is then written back. For example, a target reached by one random hint
            // and one fixed hint ends with Random false.
            Dictionary<string, LocationScanner.Hint> byTarget = new Dictionary<string, LocationScanner.Hint>();
            foreach (LocationScanner.Hint hint in AllHints(facts))
            {
                if (string.IsNullOrEmpty(hint.Target))
                {
                    continue;
                }
                if (byTarget.TryGetValue(hint.Target, out LocationScanner.Hint earlier))
                {
                    earlier.Random &= hint.Random;
                    earlier.InRoom &= hint.InRoom;
                    byTarget[hint.Target] = earlier;
                }
                else
                {
                    byTarget[hint.Target] = hint;
                }
            }
            return byTarget.Values;
        }

        // False for an empty or placeholder pin text
        private static bool Named(string pin)
        {
            // The text "Pin" counts as no name.
            return !string.IsNullOrEmpty(pin) && pin != "Pin";
        }

        private static string HintNote(Kind kind)
        {
            // Builds up to two parts listing prefab names, one for random hints and one for room
            // hints. Returns null when a kind has neither.
            List<string> parts = new List<string>();
            if (kind.Sometimes.Count > 0)
            {
                parts.Add(L.F("loc.vegvisir_sometimes", string.Join(", ", kind.Sometimes)));
            }
            if (kind.InRooms.Count > 0)
            {
                parts.Add(L.F("loc.vegvisir_rooms", string.Join(", ", kind.InRooms)));
            }
            return parts.Count == 0 ? null : string.Join(" ", parts);
        }

        // The game text of the first single biome in the mask
        private static string BiomeName(Heightmap.Biome biome)
        {
            // Enum.GetValues yields values in ascending order, and bit & (bit - 1) == 0 keeps only
            // values with exactly one bit set. So for a mask with bits 2 and 8, where both are
            // enum values, 2 is found first. If no single-bit value matches, the mask's own
            // ToString is returned.
            foreach (Heightmap.Biome candidate in Enum.GetValues(typeof(Heightmap.Biome)))
            {
                int bit = (int)candidate;
                if (bit != 0 && (bit & (bit - 1)) == 0 && (biome & candidate) != 0)
                {
                    return "$biome_" + candidate.ToString().ToLowerInvariant();
                }
            }
            return biome.ToString();
        }

        private static Kind Add(Dictionary<string, Kind> kinds, string category, string name, Minimap.PinType icon,
            string prefab, List<Vector3> places, string id = null)
        {
            // The id, where given, is the name before our own texts translate it.
            string key = category + "/" + (id ?? name);
            // A new Kind localizes its name once, at creation. Later calls with the same key keep
            // that first name.
            if (!kinds.TryGetValue(key, out Kind kind))
            {
                kinds[key] = kind = new Kind { Key = key, Category = category, Name = Localize(name), Icon = icon };
            }
            // A prefab's spots join a kind only once, so two targets that resolve to the same boss
            // row don't duplicate its places. Spots of different prefabs are concatenated.
            if (!kind.PrefabNames.Contains(prefab))
            {
                kind.PrefabNames.Add(prefab);
                kind.Places.AddRange(places);
            }
            return kind;
        }

        private static string Localize(string text)
        {
            // Only text containing '$' goes to the game's localization. Without a Localization
            // instance the raw text comes back.
            return text == null || text.IndexOf('$') < 0 || Localization.instance == null
                ? text : Localization.instance.Localize(text);
        }

        // --- measuring and pinning ------------------------------------------

        private static void Measure()
        {
            // Restarts the 0.5 s interval.
            measuredAt = Time.unscaledTime;
            Vector3 from = Player.m_localPlayer.transform.position;
            foreach (Kind kind in Kinds)
            {
                // Nearest resets to float.MaxValue, which Distance shows as a dash for a kind with
                // no places. InRadius counts places at Radius or closer.
                kind.Nearest = float.MaxValue;
                kind.InRadius = 0;
                foreach (Vector3 place in kind.Places)
                {
                    float distance = Utils.DistanceXZ(from, place);
                    if (distance < kind.Nearest)
                    {
                        kind.Nearest = distance;
                        kind.NearestPlace = place;
                    }
                    if (distance <= Radius)
                    {
                        kind.InRadius++;
                    }
                }
            }
        }

        // Pins the marked kind's places nearest the player, all inside the radius or — when every one of
        // them is further away than that — the nearest one of them, which is what makes a kind with
        // nothing in the radius visible at all
        private static void Mark(Kind kind, Vector3 from)
        {
            // Old pins are removed first, so calling this again replaces pins rather than adding
            // to them.
            Unmark(kind);
            Minimap map = Minimap.instance;
            if (!map || kind.Places.Count == 0)
            {
                return;
            }
            List<Vector3> sorted = new List<Vector3>(kind.Places);
            sorted.Sort((a, b) => Utils.DistanceXZ(from, a).CompareTo(Utils.DistanceXZ(from, b)));
            int count = 0;
            // The list is sorted, so the first place beyond Radius ends the count, which is also
            // capped at MaxPinsPerKind. With Radius 1000 and places at 300, 800 and 1500 m, two
            // pins are placed. With only 1500 and 2500 m, count is 0 and becomes 1, the 1500 m
            // place.
            while (count < sorted.Count && count < MaxPinsPerKind && Utils.DistanceXZ(from, sorted[count]) <= Radius)
            {
                count++;
            }
            if (count == 0)
            {
                count = 1;
            }
            // Recorded so Unmark can later remove these pins through the same minimap.
            pinsOn = map;
            for (int i = 0; i < count; i++)
            {
                kind.Pins.Add(map.AddPin(sorted[i], kind.Icon, kind.Name, false, false));
            }
        }

        private static void Unmark(Kind kind)
        {
            // Pins on a minimap that is no longer live are only dropped from the list.
            if (ReferenceEquals(pinsOn, Minimap.instance) && Minimap.instance)
            {
                foreach (Minimap.PinData pin in kind.Pins)
                {
                    Minimap.instance.RemovePin(pin);
                }
            }
            kind.Pins.Clear();
        }

        // --- state the mod asks about ---------------------------------------

        private static void ForgetPins()
        {
            // The lists are emptied without calling RemovePin, because pinsOn no longer matches
            // the live minimap. pinsOn then moves to the new minimap.
            foreach (Kind kind in Kinds)
            {
                kind.Pins.Clear();
                kind.Marked = false;
            }
            pinsOn = Minimap.instance;
            Summary = "";
        }

        private static void Summarize()
        {
            int marked = 0;
            List<string> far = new List<string>();
            List<string> capped = new List<string>();
            Vector3 from = Player.m_localPlayer.transform.position;
            foreach (Kind kind in Kinds)
            {
                if (!kind.Marked)
                {
                    continue;
                }
                // marked counts pins, not kinds.
                marked += kind.Pins.Count;
                // A kind with a single pin beyond Radius is the case where Mark fell back to the
                // nearest place, so its distance is listed. For example, one pin 2500 m away with
                // Radius 1000 adds the name with "2.5" in the km text.
                if (kind.Pins.Count == 1 && Utils.DistanceXZ(from, kind.Pins[0].m_pos) > Radius)
                {
                    far.Add(kind.Name + " (" + Distance(Utils.DistanceXZ(from, kind.Pins[0].m_pos)) + ")");
                }
                // Exactly MaxPinsPerKind pins means the radius held at least that many places and
                // any further ones were left out.
                if (kind.Pins.Count == MaxPinsPerKind)
                {
                    capped.Add(kind.Name);
                }
            }
            if (marked == 0)
            {
                Summary = "";
                return;
            }
            Summary = L.F("loc.summary_pins", marked);
            if (far.Count > 0)
            {
                Summary += L.F("loc.summary_far", string.Join(", ", far));
            }
            if (capped.Count > 0)
            {
                Summary += L.F("loc.summary_cut", MaxPinsPerKind, string.Join(", ", capped));
            }
        }

        internal static string Distance(float meters)
        {
            // float.MaxValue is the reset value from Measure, shown as a dash.
            if (meters == float.MaxValue)
            {
                return "—";
            }
            // Under 1000 m the value rounds to whole metres, so 999.6 shows as 1000 in the metre
            // text. From 1000 up it is kilometres with one decimal in invariant culture, so 1234
            // becomes "1.2".
            return meters < 1000f ? L.F("unit.meters", Mathf.RoundToInt(meters))
                : L.F("unit.km", (meters / 1000f).ToString("0.0", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// One row of the finder: the places of one or more prefabs under a category and name, plus
        /// its pin and distance state.
        /// </summary>
        internal sealed class Kind
        {
            /// <summary>
            /// Holds category + "/" + id or name, the key by which marks survive a rebuild.
            /// </summary>
            internal string Key;
            internal string Category;
            internal string Name;
            internal string Note;
            internal Minimap.PinType Icon;

            /// <summary>
            /// Add grows PrefabNames and Places together, appending each prefab's positions once.
            /// </summary>
            internal readonly List<string> PrefabNames = new List<string>();
            internal readonly List<Vector3> Places = new List<Vector3>();
            /// <summary>
            /// The minimap pins currently placed for this kind, emptied by Unmark and ForgetPins.
            /// </summary>
            internal readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();

            /// <summary>
            /// Names of prefabs whose hint here is random or inside a room, read by HintNote.
            /// </summary>
            internal readonly List<string> Sometimes = new List<string>();
            internal readonly List<string> InRooms = new List<string>();

            internal bool Marked;
            /// <summary>
            /// Nearest, NearestPlace and InRadius are refreshed by Measure.
            /// </summary>
            internal float Nearest = float.MaxValue;
            internal Vector3 NearestPlace;
            internal int InRadius;
        }
    }
}
