/*
 * Turns a player profile's state for one world into a size-limited byte snapshot and back, keeps
 * such snapshots in checksummed files, and runs queued functions one after another.
 * CharacterSnapshot reaches the profile's private fields by reflection and writes name, ID, flags,
 * player data, the world's points and map, every statistics table and an optional appearance;
 * Decode reads the same fields in the same order. An appearance waiting to be applied is held per
 * profile until ApplyAppearance copies it onto a live player. CharacterStorage wraps each payload
 * in a header with length and SHA-256, and swaps in a temporary file under a per-path lock.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace AdminMenu
{
    internal static class CharacterSnapshot
    {
        /// <summary>
        /// Version that Encode writes first. Decode still accepts 1, which has no trailing
        /// appearance section.
        /// </summary>
        private const int Format = 2;

        /// <summary>
        /// Appearances waiting to be applied, keyed weakly so an entry disappears with its profile.
        /// Add throws if the profile already has an entry; Fresh and Decode only add to profiles
        /// they have just created.
        /// </summary>
        private static readonly ConditionalWeakTable<PlayerProfile, CharacterAppearance> pendingAppearance =
            new ConditionalWeakTable<PlayerProfile, CharacterAppearance>();
        private static readonly FieldInfo PlayerData = typeof(PlayerProfile).GetField(
            "m_playerData", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo PlayerId = typeof(PlayerProfile).GetField(
            "m_playerID", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo Seed = typeof(PlayerProfile).GetField(
            "m_startSeed", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly MethodInfo WorldData = typeof(PlayerProfile).GetMethod(
            "GetWorldData", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Type of the per-world record that GetWorldData returns. WorldFields are looked up on it
        /// with GetField(name), which without binding flags finds only public fields.
        /// </summary>
        private static readonly Type WorldDataType = typeof(PlayerProfile).GetNestedType(
            "WorldPlayerData", BindingFlags.NonPublic);
        /// <summary>
        /// May be null; KeepLocalMaps then skips copying the other worlds.
        /// </summary>
        private static readonly FieldInfo Worlds = typeof(PlayerProfile).GetField(
            "m_worldData", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// Encode and Decode walk this array in the same order, so its order is part of the format.
        /// m_mapData is read as a flagged byte blob; each other entry is a bool or a Vector3.
        /// </summary>
        private static readonly string[] WorldFields =
        {
            "m_haveCustomSpawnPoint", "m_spawnPoint", "m_haveLogoutPoint", "m_logoutPoint",
            "m_haveDeathPoint", "m_deathPoint", "m_homePoint", "m_mapData"
        };

        /// <summary>
        /// A pending appearance takes precedence over the one parsed from the stored player data,
        /// so callers see the appearance that will be applied.
        /// </summary>
        internal static CharacterAppearance Appearance(PlayerProfile profile)
        {
            CharacterAppearance pending;
            return pendingAppearance.TryGetValue(profile, out pending)
                ? pending
                : CharacterAppearance.FromPlayerData((byte[])PlayerData.GetValue(profile));
        }

        internal static bool HasPendingAppearance(PlayerProfile profile)
        {
            CharacterAppearance unused;
            return pendingAppearance.TryGetValue(profile, out unused);
        }

        internal static PlayerProfile Fresh(PlayerProfile original)
        {
            return Fresh(original, Appearance(original));
        }

        /// <summary>
        /// Builds a new profile that shares only filename, source, name and player ID with the
        /// original; everything else is whatever the constructor sets. A null appearance leaves
        /// nothing pending.
        /// </summary>
        internal static PlayerProfile Fresh(PlayerProfile original, CharacterAppearance appearance)
        {
            PlayerProfile fresh = new PlayerProfile(original.GetFilename(), original.m_fileSource);
            fresh.SetName(original.GetName());
            PlayerId.SetValue(fresh, original.GetPlayerID());
            if (appearance != null)
                pendingAppearance.Add(fresh, appearance);
            return fresh;
        }

        /// <summary>
        /// Does nothing unless an appearance is pending. The appearance is applied first and
        /// SavePlayerData then stores the player, so the profile's player data includes it. A
        /// profile with no filename is not written to disk. A failed Save raises IOException after
        /// the pending entry is already gone.
        /// </summary>
        internal static void ApplyAppearance(PlayerProfile profile, Player player)
        {
            CharacterAppearance appearance;
            if (!pendingAppearance.TryGetValue(profile, out appearance))
                return;
            appearance.Apply(player);
            profile.SavePlayerData(player);
            pendingAppearance.Remove(profile);
            if (!string.IsNullOrEmpty(profile.GetFilename()) && !profile.Save())
                throw new IOException(
                    "Could not save the character cache with preserved appearance");
        }

        internal static byte[] Encode(PlayerProfile profile, long world)
        {
            int unused;
            return Encode(profile, world, false, out unused);
        }

        /// <summary>
        /// Produces the same bytes as Encode, except that the map is written as absent. mapOffset
        /// is where that presence flag sits, and it is passed along with the bytes to
        /// CharacterPayload.
        /// </summary>
        internal static CharacterPayload Capture(PlayerProfile profile, long world)
        {
            int mapOffset;
            byte[] outer = Encode(profile, world, true, out mapOffset);
            return new CharacterPayload(outer, mapOffset);
        }

        private static byte[] Encode(
            PlayerProfile profile, long world, bool omitMap, out int mapOffset)
        {
            // Stays -1 only if WorldFields had no map entry.
            mapOffset = -1;
            ZPackage p = new ZPackage();
            p.Write(Format);
            // Decode reads this int back as a Version.Player and rejects the snapshot when
            // IsPlayerVersionCompatible is false.
            p.Write(47);
            p.Write(world);
            p.Write(profile.GetName());
            p.Write(profile.GetPlayerID());
            p.Write(profile.m_firstSpawn);
            p.Write(profile.m_usedCheats);
            p.Write(profile.m_dateCreated.ToBinary());
            // A null seed is written as an empty string, so Decode restores it as empty rather
            // than null.
            p.Write((string)Seed.GetValue(profile) ?? "");
            byte[] data = (byte[])PlayerData.GetValue(profile);
            // The presence flag before the blob lets null player data survive the round trip.
            p.Write(data != null);
            if (data != null) p.Write(data);
            object worldData = WorldData.Invoke(profile, new object[] { world });
            foreach (string name in WorldFields)
            {
                object value = WorldDataType.GetField(name).GetValue(worldData);
                if (name == "m_mapData")
                {
                    // The offset is taken before the flag is written. With omitMap the flag is
                    // false and no bytes follow, so the snapshot still decodes on its own.
                    mapOffset = p.Size();
                    p.Write(!omitMap && value != null);
                    if (!omitMap && value != null)
                        p.Write((byte[])value);
                }
                else if (value is bool)
                {
                    p.Write((bool)value);
                }
                else p.Write((UnityEngine.Vector3)value);
            }
            // Statistics are written per entry, each collection preceded by its count. Decode
            // requires the same number of entries as a newly built profile has.
            p.Write(profile.m_playerStats.Length);
            foreach (PlayerProfile.PlayerStats stats in profile.m_playerStats)
            {
                p.Write(stats.m_stats.Count);
                foreach (KeyValuePair<PlayerStatType, float> stat in stats.m_stats)
                {
                    p.Write((int)stat.Key);
                    p.Write(stat.Value);
                }
                WriteTable(p, stats.m_knownWorlds);
                WriteTable(p, stats.m_knownWorldKeys);
                WriteTable(p, stats.m_knownCommands);
                p.Write(stats.m_enemyStats.Length);
                foreach (Dictionary<string, float> table in stats.m_enemyStats)
                    WriteTable(p, table);
                WriteTable(p, stats.m_itemPickupStats);
                WriteTable(p, stats.m_itemCraftStats);
                WriteTable(p, stats.m_pickableStats);
                WriteTable(p, stats.m_foodEatenStats);
                WriteTable(p, stats.m_piecesPlacedStats);
            }
            CharacterAppearance pending;
            // The pending appearance, or null when there is none, goes last. Decode reads this
            // section only for format 2 and above.
            CharacterAppearance.Write(p,
                pendingAppearance.TryGetValue(profile, out pending) ? pending : null);

            byte[] result = p.GetArray();
            // Uses the same limit that Decode and CharacterStorage enforce, so an oversize
            // snapshot fails here rather than when it is read back.
            if (result.Length > CharacterStorage.MaxBytes)
                throw new InvalidDataException("Character is too large");
            return result;
        }

        internal static PlayerProfile Decode(
            byte[] bytes, string filename, FileHelpers.FileSource source, long world)
        {
            // Rejects null, empty or oversized input before any parsing.
            if (bytes == null || bytes.Length == 0 ||
                bytes.Length > CharacterStorage.MaxBytes)
                throw new InvalidDataException("Invalid character length");
            ZPackage p = new ZPackage(bytes);
            int snapshot = p.ReadInt();
            if (snapshot != 1 && snapshot != 2)
                throw new InvalidDataException("Unknown snapshot format");
            if (!Version.IsPlayerVersionCompatible((Version.Player)p.ReadInt()))
                throw new InvalidDataException("Incompatible Valheim character version");
            long sourceWorld = p.ReadLong();
            // A snapshot is bound to the world it was taken in; loading it into another world ID
            // is refused.
            if (sourceWorld != world)
                throw new InvalidDataException("Character belongs to another world");
            // A new profile is filled in, so a read that fails partway leaves every existing
            // profile untouched.
            PlayerProfile profile = new PlayerProfile(filename, source);
            profile.SetName(p.ReadString());
            PlayerId.SetValue(profile, p.ReadLong());
            profile.m_firstSpawn = p.ReadBool();
            profile.m_usedCheats = p.ReadBool();
            profile.m_dateCreated = DateTime.FromBinary(p.ReadLong());
            Seed.SetValue(profile, p.ReadString());
            if (p.ReadBool())
                PlayerData.SetValue(profile, ReadBlob(p));
            object worldData = WorldData.Invoke(profile, new object[] { world });
            foreach (string name in WorldFields)
            {
                FieldInfo field = WorldDataType.GetField(name);
                // The map is a flagged blob. Other fields are read as bool or Vector3 according to
                // the field's declared type, which mirrors the runtime type check in Encode.
                object value = name == "m_mapData"
                    ? (p.ReadBool() ? ReadBlob(p) : null)
                    : field.FieldType == typeof(bool) ? (object)p.ReadBool() : p.ReadVector3();
                field.SetValue(worldData, value);
            }
            if (p.ReadInt() != profile.m_playerStats.Length)
                throw new InvalidDataException("Invalid statistics count");
            foreach (PlayerProfile.PlayerStats stats in profile.m_playerStats)
            {
                // Count bounds the loop. Entries overwrite any existing key; this table is not
                // cleared first.
                for (int statCount = Count(p), n = 0; n < statCount; n++)
                    stats.m_stats[(PlayerStatType)p.ReadInt()] = p.ReadSingle();
                ReadTable(p, stats.m_knownWorlds);
                ReadTable(p, stats.m_knownWorldKeys);
                ReadTable(p, stats.m_knownCommands);
                if (p.ReadInt() != stats.m_enemyStats.Length)
                    throw new InvalidDataException("Invalid enemy statistics count");
                foreach (Dictionary<string, float> table in stats.m_enemyStats)
                    ReadTable(p, table);
                ReadTable(p, stats.m_itemPickupStats);
                ReadTable(p, stats.m_itemCraftStats);
                ReadTable(p, stats.m_pickableStats);
                ReadTable(p, stats.m_foodEatenStats);
                ReadTable(p, stats.m_piecesPlacedStats);
            }
            if (snapshot >= 2)
            {
                CharacterAppearance appearance = CharacterAppearance.Read(p);
                if (appearance != null)
                    pendingAppearance.Add(profile, appearance);
            }
            // Every byte must be consumed. Trailing data means writer and reader disagree on the
            // layout, so the snapshot is rejected.
            if (p.GetPos() != p.Size())
                throw new InvalidDataException("Unexpected snapshot data");
            return profile;
        }

        /// <summary>
        /// Starts from the received profile and folds local data into it. The current world's map
        /// goes through CharacterMapMerge.Merge (received first, local second). Local records for
        /// other worlds are added only where the received profile has none, and local known worlds
        /// fill gaps without replacing received values. If either profile is null, nothing happens.
        /// </summary>
        internal static void KeepLocalMaps(PlayerProfile local, PlayerProfile loaded, long world)
        {
            if (local == null || loaded == null) return;
            object localWorld = WorldData.Invoke(local, new object[] { world });
            object received = WorldData.Invoke(loaded, new object[] { world });
            FieldInfo map = WorldDataType.GetField("m_mapData");
            map.SetValue(received, CharacterMapMerge.Merge(
                (byte[])map.GetValue(received), (byte[])map.GetValue(localWorld)));
            System.Collections.IDictionary localWorlds = Worlds == null
                ? null : Worlds.GetValue(local) as System.Collections.IDictionary;
            if (localWorlds != null)
            {
                System.Collections.IDictionary loadedWorlds = Worlds.GetValue(loaded) as System.Collections.IDictionary;
                if (loadedWorlds != null)
                    foreach (System.Collections.DictionaryEntry entry in localWorlds)
                        if ((long)entry.Key != world && !loadedWorlds.Contains(entry.Key))
                            loadedWorlds[entry.Key] = entry.Value;
            }
            // Only indexes present in both profiles are merged.
            for (int i = 0; i < Math.Min(local.m_playerStats.Length, loaded.m_playerStats.Length); i++)
                foreach (KeyValuePair<string, float> known in local.m_playerStats[i].m_knownWorlds)
                    if (!loaded.m_playerStats[i].m_knownWorlds.ContainsKey(known.Key))
                        loaded.m_playerStats[i].m_knownWorlds[known.Key] = known.Value;
        }

        /// <summary>
        /// Reads a collection count and rejects negatives, counts over 100000, and counts larger
        /// than the bytes left. For example, a count of 50 with 20 bytes remaining fails, since
        /// every entry takes at least one byte.
        /// </summary>
        private static int Count(ZPackage p)
        {
            int n = p.ReadInt();
            if (n < 0 || n > 100000 || n > p.Size() - p.GetPos())
                throw new InvalidDataException("Invalid collection size");
            return n;
        }

        /// <summary>
        /// Peeks at the int length prefix to check it against MaxBytes and the remaining bytes. It
        /// then rewinds, so ReadByteArray starts from that same prefix.
        /// </summary>
        internal static byte[] ReadBlob(ZPackage p)
        {
            int start = p.GetPos();
            int length = p.ReadInt();
            if (length < 0 || length > CharacterStorage.MaxBytes ||
                length > p.Size() - p.GetPos())
                throw new InvalidDataException("Invalid byte array length");
            p.SetPos(start);
            return p.ReadByteArray();
        }

        /// <summary>
        /// Writes the count first, then key-value pairs in dictionary enumeration order; ReadTable
        /// expects exactly this layout.
        /// </summary>
        private static void WriteTable(ZPackage p, Dictionary<string, float> table)
        {
            p.Write(table.Count);
            foreach (KeyValuePair<string, float> pair in table)
            {
                p.Write(pair.Key);
                p.Write(pair.Value);
            }
        }

        /// <summary>
        /// Clears the target first, so the table holds only the snapshot's entries. A repeated key
        /// in the data makes Add throw.
        /// </summary>
        private static void ReadTable(ZPackage p, Dictionary<string, float> table)
        {
            table.Clear();
            for (int i = Count(p); i > 0; i--)
                table.Add(p.ReadString(), p.ReadSingle());
        }
    }

    internal static class CharacterStorage
    {
        /// <summary>
        /// Upper bound for a snapshot payload (16 MiB), shared by Encode, Decode, ReadBlob and the
        /// file code below.
        /// </summary>
        internal const int MaxBytes = 16 * 1024 * 1024;
        /// <summary>
        /// Header value that ReadCore checks to recognise the file format.
        /// </summary>
        private const int Magic = 0x414D4331; // AMC1
        /// <summary>
        /// Lock stripes. Each path maps to one of 32 objects, so reads and writes of one file are
        /// serialized while different files usually proceed in parallel. Two paths that share a
        /// stripe merely wait for each other.
        /// </summary>
        private static readonly object[] gates = MakeGates();

        private static object[] MakeGates()
        {
            object[] result = new object[32];
            for (int i = 0; i < result.Length; i++) result[i] = new object();
            return result;
        }

        /// <summary>
        /// Returns the SHA-256 of the UTF-8 text as 64 lowercase hex characters.
        /// </summary>
        internal static string Hash(string text)
        {
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(
                    System.Text.Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// The full path is hashed case-insensitively, so differently written forms of one file
        /// pick the same lock. Masking with int.MaxValue clears the sign bit before the modulo: a
        /// hash of -5 becomes 2147483643, which selects stripe 27.
        /// </summary>
        private static object Gate(string path)
        {
            return gates[(StringComparer.OrdinalIgnoreCase.GetHashCode(Path.GetFullPath(path))
                & int.MaxValue) % gates.Length];
        }

        internal static byte[] Read(string path)
        {
            lock (Gate(path)) return ReadCore(path);
        }

        private static byte[] ReadCore(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // The header is 40 bytes: 4 for the magic value, 4 for the length and 32 for the
                // SHA-256. The file size must equal length plus 40, e.g. a 1000-byte payload in a
                // 1040-byte file.
                if (stream.Length < 40) throw new InvalidDataException("Truncated character file");
                if (reader.ReadInt32() != Magic)
                    throw new InvalidDataException("Unknown character file format");
                int length = reader.ReadInt32();
                if (length <= 0 || length > MaxBytes || stream.Length != length + 40L)
                    throw new InvalidDataException("Invalid character file length");
                byte[] checksum = reader.ReadBytes(32);
                byte[] data = reader.ReadBytes(length);
                using (System.Security.Cryptography.SHA256 sha =
                    System.Security.Cryptography.SHA256.Create())
                    if (BitConverter.ToString(checksum) !=
                        BitConverter.ToString(sha.ComputeHash(data)))
                        throw new InvalidDataException("Character file checksum mismatch");
                return data;
            }
        }

        internal static void Write(string path, byte[] data)
        {
            lock (Gate(path)) WriteCore(path, data);
        }

        private static void WriteCore(string path, byte[] data)
        {
            // Empty data is refused as well as oversized data.
            if (data == null || data.Length == 0 || data.Length > MaxBytes)
                throw new InvalidDataException("Character is too large");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Writes to a sibling .new file and flushes it to disk before swapping it in, so a
            // failure while writing leaves the existing file untouched. File.Replace keeps the
            // previous version as .old.
            string next = path + ".new";
            using (FileStream stream = new FileStream(next, FileMode.Create,
                FileAccess.Write, FileShare.None))
            using (BinaryWriter writer = new BinaryWriter(stream))
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                writer.Write(Magic);
                writer.Write(data.Length);
                writer.Write(sha.ComputeHash(data));
                writer.Write(data);
                writer.Flush();
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Replace(next, path, path + ".old", true);
            else File.Move(next, path);
        }

    }

    internal static class CharacterWorkQueue
    {
        /// <summary>
        /// The last queued task. It starts completed, so the first Run begins at once.
        /// </summary>
        private static System.Threading.Tasks.Task tail =
            System.Threading.Tasks.Task.FromResult(0);
        internal static bool IsIdle { get { return tail.IsCompleted; } }

        // Runs each action after the previous one, in the order queued.
        internal static System.Threading.Tasks.Task<T> Run<T>(Func<T> action)
        {
            // Continues however the previous task ended, so one failing action does not stop the
            // queue. Reading previous.Exception marks the fault as observed; callers see the fault
            // only through the task Run returned for that action.
            System.Threading.Tasks.Task<T> next = tail.ContinueWith(previous =>
            {
                if (previous.IsFaulted) GC.KeepAlive(previous.Exception);
                return action();
            }, System.Threading.CancellationToken.None,
               System.Threading.Tasks.TaskContinuationOptions.None,
               System.Threading.Tasks.TaskScheduler.Default);
            // The returned task becomes the new tail, so the next Run waits for this action.
            tail = next;
            return next;
        }
    }
}
