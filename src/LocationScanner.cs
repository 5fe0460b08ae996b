using System;
using System.Collections.Generic;
using System.IO;

namespace AdminMenu
{
    /// <summary>The world facts read off the loaded location prefabs, so they cover
    /// the whole game and every other mod. Everything here is worked out in one pass
    /// and then asked for for free.</summary>
    internal static class LocationScanner
    {
        /// <summary>What a location actually contains: boss behind an offering bowl,
        /// rune stone or vegvísir, merchant, interior, and the prefabs its rooms can be.</summary>
        internal sealed class Facts
        {
            internal string Boss;
            internal string Trader;
            internal string Dungeon;    // the inscription over the entrance, if any.
            internal bool Generated;
            internal readonly List<Hint> Hints = new List<Hint>();
            internal readonly List<string> Runes = new List<string>();
            internal readonly List<string> Rooms = new List<string>();
        }

        /// <summary>
        /// Random: the marker may be missing in a placed location. InRoom: it came from a generated
        /// room rather than from the location itself.
        /// </summary>
        internal struct Hint
        {
            internal string Target, Pin;
            internal bool Random, InRoom;
        }

        /// <summary>
        /// Exactly one of Location or Room is set. Finish tells them apart by Location being
        /// non-null.
        /// </summary>
        private sealed class Work
        {
            internal SoftReferenceableAssets.SoftReference<UnityEngine.GameObject> Prefab;
            internal string Location;
            internal string Room;
            internal float Started;
        }

        private const int Parallel = 4;
        private const float GiveUpAfter = 30f;

        private static readonly Dictionary<string, Facts> facts = new Dictionary<string, Facts>();
        /// <summary>
        /// Location name -&gt; the asset id its facts were read from. A location that failed to
        /// load has no entry.
        /// </summary>
        private static readonly Dictionary<string, string> factsAsset = new Dictionary<string, string>();
        /// <summary>
        /// Keyed by the room prefab's asset id as a string, the same id Facts.Rooms holds.
        /// </summary>
        private static readonly Dictionary<string, List<Hint>> roomHints = new Dictionary<string, List<Hint>>();
        private static readonly HashSet<string> roomsQueued = new HashSet<string>();
        /// <summary>Locations whose prefab failed to load in this run; not asked for again.</summary>
        internal static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly Queue<Work> queue = new Queue<Work>();
        private static readonly List<Work> loading = new List<Work>();
        private static bool cacheRead;
        private static bool dirty;

        /// <summary>Prefabs finished reading since the last idle scan.</summary>
        internal static int Done;

        /// <summary>Prefabs queued for scanning — the denominator of the progress bar.</summary>
        internal static int Total;

        /// <summary>Bumps once everything queued has been read.</summary>
        internal static int Version;

        internal static bool Busy
        {
            get { return queue.Count > 0 || loading.Count > 0; }
        }

        /// <summary>One layout per game build is all there is, so the cache is shared.</summary>
        private static string CacheFile
        {
            get { return Path.Combine(BepInEx.Paths.CachePath, "AdminMenu.locations.txt"); }
        }

        internal static Facts Get(string prefab)
        {
            Facts result;
            return facts.TryGetValue(prefab, out result) ? result : null;
        }

        /// <summary>Everything a location's rooms reveal once loaded that it does not
        /// show itself.</summary>
        internal static IEnumerable<Hint> RoomHints(Facts location)
        {
            foreach (string id in location.Rooms)
            {
                List<Hint> hints;
                if (roomHints.TryGetValue(id, out hints))
                {
                    foreach (Hint hint in hints) yield return hint;
                }
            }
        }

        /// <summary>Queue everything not read yet; the cache decides what is done already.</summary>
        internal static void Scan(IEnumerable<ZoneSystem.ZoneLocation> locations)
        {
            // Read the cache only once per run, before anything is queued, so locations it already
            // covers are never loaded again.
            if (!cacheRead) ReadCache();
            // The progress counters reset only when nothing is pending. A scan that starts while
            // another is running adds to the running totals instead of restarting the bar.
            if (!Busy) Done = Total = 0;
            foreach (ZoneSystem.ZoneLocation location in locations)
            {
                string name = location.m_prefab.Name;
                string asset = location.m_prefab.m_assetID.ToString();
                if (string.IsNullOrEmpty(name) || !location.m_prefab.IsValid || Failed.Contains(name)) continue;
                string seen;
                // A location whose recorded asset id matches is skipped. Its facts came from the
                // cache or from an earlier scan.
                if (factsAsset.TryGetValue(name, out seen) && seen == asset) continue;
                // A different prefab under the same name is read again:
                // facts are keyed on the name the game itself keys on everywhere.
                factsAsset[name] = asset;
                Enqueue(new Work { Prefab = location.m_prefab, Location = name });
            }
            // Rooms that known locations can generate but that were not read yet.
            HashSet<string> wanted = new HashSet<string>();
            // Cached facts can list rooms whose hints were never stored. A room that failed to
            // load also gets no entry.
            foreach (Facts location in facts.Values)
            {
                foreach (string id in location.Rooms)
                {
                    if (!roomHints.ContainsKey(id)) wanted.Add(id);
                }
            }
            if (wanted.Count > 0)
            {
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    string id = room.m_prefab.m_assetID.ToString();
                    // roomsQueued keeps a room from being queued twice in one run, whichever
                    // location asks for it.
                    if (wanted.Contains(id) && room.m_prefab.IsValid && roomsQueued.Add(id))
                        Enqueue(new Work { Prefab = room.m_prefab, Room = id });
                }
            }
        }

        internal static void Update()
        {
            // A prefab that will not finish must not stall the queue, so
            // give up on it here as well as letting the download fail.
            for (int i = loading.Count - 1; i >= 0; i--)
            {
                // Real time is used so a paused game or a changed time scale does not stretch the
                // 30 second limit.
                if (UnityEngine.Time.realtimeSinceStartup - loading[i].Started > GiveUpAfter)
                    Finish(loading[i], SoftReferenceableAssets.LoadResult.Canceled);
            }
            while (loading.Count < Parallel && queue.Count > 0) Begin(queue.Dequeue());
        }

        private static void Enqueue(Work work)
        {
            queue.Enqueue(work);
            Total++;
        }

        private static void Begin(Work work)
        {
            work.Started = UnityEngine.Time.realtimeSinceStartup;
            loading.Add(work);
            work.Prefab.LoadAsync((id, result) => Finish(work, result));
        }

        private static void Finish(Work work, SoftReferenceableAssets.LoadResult result)
        {
            // A timed-out load is finished here first, and its late callback then finds nothing to
            // remove. So Done is counted once and Release runs once per work item.
            if (!loading.Remove(work)) return;
            try
            {
                UnityEngine.GameObject prefab = result == SoftReferenceableAssets.LoadResult.Succeeded ? work.Prefab.Asset : null;
                if (work.Location != null)
                {
                    // A failed location still gets empty facts, so Get returns non-null. Its asset
                    // id is dropped, and Scan leaves it until a reload forgets the failures. The
                    // cache writes it with an empty id, which never matches a real one.
                    facts[work.Location] = prefab != null ? ReadLocation(work.Location, prefab) : new Facts();
                    if (prefab == null) { factsAsset.Remove(work.Location); Failed.Add(work.Location); }
                }
                else if (prefab != null)
                {
                    // A failed room stores nothing, so it still counts as wanted on the next Scan.
                    roomHints[work.Room] = ReadRoom(prefab);
                }
                dirty = true;
            }
            catch (Exception e)
            {
                Guard.Report("location scan", e);
            }
            finally
            {
                // Release and the Done count happen even when reading throws, so Done can still
                // reach Total.
                work.Prefab.Release();
                Done++;
            }
            // ReadLocation may enqueue rooms during this call. Busy then stays true, so Version
            // bumps only after those rooms are read too.
            if (!Busy)
            {
                Version++;
                if (dirty) WriteCache();
            }
        }

        private static Facts ReadLocation(string name, UnityEngine.GameObject prefab)
        {
            Facts result = new Facts();
            UnityEngine.Transform root = prefab.transform;
            foreach (OfferingBowl bowl in prefab.GetComponentsInChildren<OfferingBowl>(true))
            {
                Character boss = bowl.m_bossPrefab ? bowl.m_bossPrefab.GetComponent<Character>() : null;
                // The first bowl whose boss prefab has a Character names the boss.
                if (boss && result.Boss == null) result.Boss = boss.m_name;
            }
            foreach (RuneStone stone in prefab.GetComponentsInChildren<RuneStone>(true))
            {
                // A stone pointing at no location is plain text. Each text name is kept once.
                if (string.IsNullOrEmpty(stone.m_locationName))
                {
                    if (!result.Runes.Contains(stone.m_name)) result.Runes.Add(stone.m_name);
                }
                else if (stone.m_locationName == name)
                {
                    // A stone pointing at its own location names the boss only through an enemy
                    // pin; otherwise it is dropped.
                    if (result.Boss == null && IsBoss(stone.m_pinName)) result.Boss = stone.m_pinName;
                }
                else
                {
                    result.Hints.Add(new Hint { Target = stone.m_locationName, Pin = stone.m_pinName, Random = IsRandom(stone.transform, root) });
                }
            }
            foreach (Vegvisir vegvisir in prefab.GetComponentsInChildren<Vegvisir>(true))
            {
                foreach (Vegvisir.VegvisrLocation target in vegvisir.m_locations)
                {
                    result.Hints.Add(new Hint { Target = target.m_locationName, Pin = target.m_pinName, Random = IsRandom(vegvisir.transform, root) });
                }
            }
            foreach (Trader trader in prefab.GetComponentsInChildren<Trader>(true))
            {
                // A null name becomes "" so that a non-null Trader always means a trader exists.
                if (result.Trader == null) result.Trader = trader.m_name ?? "";
            }
            foreach (Teleport teleport in prefab.GetComponentsInChildren<Teleport>(true))
            {
                // Every teleport with text overwrites the last, so the last one found wins.
                if (!string.IsNullOrEmpty(teleport.m_enterText)) result.Dungeon = teleport.m_enterText;
            }
            Location location = prefab.GetComponentInChildren<Location>(true);
            // "" means an interior with no inscription; null means no interior at all.
            if (result.Dungeon == null && location && location.m_hasInterior) result.Dungeon = "";
            foreach (DungeonGenerator generator in prefab.GetComponentsInChildren<DungeonGenerator>(true))
            {
                result.Generated = true;
                foreach (DungeonDB.RoomData room in DungeonDB.GetRooms())
                {
                    // A room qualifies when it is enabled and shares at least one theme bit with
                    // the generator.
                    if (!room.m_enabled || (room.m_theme & generator.m_themes) == 0 || !room.m_prefab.IsValid) continue;
                    string id = room.m_prefab.m_assetID.ToString();
                    if (!result.Rooms.Contains(id)) result.Rooms.Add(id);
                    // These rooms join the queue from inside Finish and are read in the same pass.
                    if (!roomHints.ContainsKey(id) && roomsQueued.Add(id))
                        Enqueue(new Work { Prefab = room.m_prefab, Room = id });
                }
            }
            return result;
        }

        private static List<Hint> ReadRoom(UnityEngine.GameObject prefab)
        {
            List<Hint> hints = new List<Hint>();
            foreach (Vegvisir vegvisir in prefab.GetComponentsInChildren<Vegvisir>(true))
            {
                foreach (Vegvisir.VegvisrLocation target in vegvisir.m_locations)
                {
                    hints.Add(new Hint { Target = target.m_locationName, Pin = target.m_pinName, InRoom = true });
                }
            }
            foreach (RuneStone stone in prefab.GetComponentsInChildren<RuneStone>(true))
            {
                if (!string.IsNullOrEmpty(stone.m_locationName))
                    hints.Add(new Hint { Target = stone.m_locationName, Pin = stone.m_pinName, InRoom = true });
            }
            return hints;
        }

        /// <summary>A pin named after an enemy marks the location's boss.</summary>
        internal static bool IsBoss(string pin)
        {
            return pin != null && pin.StartsWith("$enemy_", StringComparison.Ordinal);
        }

        /// <summary>Whether a part may be missing from a placed location: it sits
        /// under something inactive or randomly spawned.</summary>
        private static bool IsRandom(UnityEngine.Transform part, UnityEngine.Transform root)
        {
            // Each level's own activeSelf is checked, up to and including the root; parents above
            // the root are not looked at.
            for (UnityEngine.Transform t = part; t; t = t.parent)
            {
                if (!t.gameObject.activeSelf || t.GetComponent<RandomSpawn>()) return true;
                if (t == root) break;
            }
            return false;
        }

        private static void ReadCache()
        {
            // Set first, so a read that throws is not tried again on every Scan.
            cacheRead = true;
            try
            {
                if (!File.Exists(CacheFile)) return;
                string[] lines = File.ReadAllLines(CacheFile);
                // A file from another game version is ignored as a whole, and everything is read
                // again.
                if (lines.Length == 0 || lines[0] != "V\t" + global::Version.GetVersionString(false)) return;
                foreach (string line in lines)
                {
                    string[] f = line.Split('\t');
                    // Lines with too few fields are skipped, and so is the version line itself.
                    if (f[0] == "L" && f.Length >= 10)
                    {
                        Facts location = new Facts { Boss = OptRead(f[3]), Trader = OptRead(f[4]), Dungeon = OptRead(f[5]), Generated = f[6] == "1" };
                        location.Runes.AddRange(List(f[7]));
                        location.Hints.AddRange(Hints(f[8]));
                        location.Rooms.AddRange(List(f[9]));
                        facts[f[1]] = location;
                        factsAsset[f[1]] = f[2];
                    }
                    else if (f[0] == "R" && f.Length >= 3)
                    {
                        roomHints[f[1]] = new List<Hint>(Hints(f[2]));
                    }
                }
            }
            catch (Exception e)
            {
                Guard.Report("location cache", e);
            }
        }

        private static void WriteCache()
        {
            // Cleared before writing, so a failed write is not retried until something changes
            // again.
            dirty = false;
            try
            {
                List<string> lines = new List<string> { "V\t" + global::Version.GetVersionString(false) };
                foreach (KeyValuePair<string, Facts> pair in facts)
                {
                    Facts f = pair.Value;
                    string asset;
                    // Field order must match ReadCache: kind, name, asset id, boss, trader,
                    // dungeon, generated, runes, hints, rooms.
                    lines.Add(string.Join("\t", new[] { "L", pair.Key, factsAsset.TryGetValue(pair.Key, out asset) ? asset : "", Opt(f.Boss), Opt(f.Trader), Opt(f.Dungeon), f.Generated ? "1" : "0", string.Join("|", f.Runes), Hints(f.Hints), string.Join("|", f.Rooms) }));
                }
                foreach (KeyValuePair<string, List<Hint>> pair in roomHints)
                {
                    lines.Add("R\t" + pair.Key + "\t" + Hints(pair.Value));
                }
                Directory.CreateDirectory(BepInEx.Paths.CachePath);
                File.WriteAllLines(CacheFile, lines.ToArray());
            }
            catch (Exception e)
            {
                Guard.Report("location cache", e);
            }
        }

        // Tab separates the fields of a line; an empty field is a missing value,
        // and a present one is prefixed with "=" so that an empty string survives.
        private static string Opt(string value) { return value == null ? "" : "=" + value; }
        /// <summary>
        /// Examples: "" gives null, "=" gives "", and "=abc" gives "abc".
        /// </summary>
        private static string OptRead(string field) { return field.Length == 0 ? null : field.Substring(1); }
        private static IEnumerable<string> List(string field) { return field.Length == 0 ? new string[0] : field.Split('|'); }
        private static string Hints(List<Hint> hints)
        {
            List<string> items = new List<string>();
            foreach (Hint hint in hints) items.Add(hint.Target + "^" + hint.Pin + "^" + (hint.Random ? "1" : "0") + "^" + (hint.InRoom ? "1" : "0"));
            return string.Join("|", items);
        }
        private static IEnumerable<Hint> Hints(string field)
        {
            foreach (string item in List(field))
            {
                string[] f = item.Split('^');
                // An item that does not split into exactly four parts is dropped.
                if (f.Length == 4) yield return new Hint { Target = f[0], Pin = f[1], Random = f[2] == "1", InRoom = f[3] == "1" };
            }
        }
    }
}
