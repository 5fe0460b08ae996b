/*
 * Encodes, merges and splices shared-map blocks for character data, and decides when a manual save
 * is pushed. CharacterMapCodec turns explored and shared bit arrays plus pin bytes into a block:
 * an int 8, the compressed length, then GZip data holding the texture size, one byte per pixel for
 * each array and the pin bytes. CharacterMapMerge reads blocks of that shape into a Map, unions
 * two of them and writes the result. CharacterPayload splices a block into captured character
 * bytes at a stored offset. CharacterManualSavePolicy is a separate pure check on save counters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>
    /// Decides whether a manual save should be pushed, given the save cooldown and request counter
    /// before and after.
    /// </summary>
    internal static class CharacterManualSavePolicy
    {
        /// <summary>Only an explicit request opened the new save cooldown.</summary>
        internal static bool ShouldPush(int cooldownBefore, int cooldownAfter, long requestedBefore, long requestedAfter)
        {
            // True only when the cooldown rose while the request counter stayed the same: cooldown
            // 0 to 5 with requests 3 to 3 pushes, while requests 3 to 4 do not.
            return cooldownAfter > cooldownBefore && requestedBefore == requestedAfter;
        }
    }

    /// <summary>Packages dense explored and shared bits with the same pixel layout as PlayerData.MapData.</summary>
    internal sealed class CharacterMapCodec
    {
        private int[] own, others, previousOwn, previousOthers;
        private byte[] raw, previousTail, cached;
        private int length, texture, previousTexture;
        private byte[] tail;

        internal void Capture(int size, BitArray explored, BitArray shared, byte[] pins)
        {
            // Both arrays must hold exactly size times size bits; checked makes an overflowing
            // size throw instead of wrapping.
            if (explored == null || shared == null || explored.Length != shared.Length || explored.Length != checked(size * size))
                throw new InvalidDataException("Invalid map dimensions");
            // Bits pack 32 to an int, rounded up: a 100 by 100 map has 10000 bits and needs 313
            // words.
            int words = (explored.Length + 31) / 32;
            // A size change reallocates and drops the cached block, which Encode then rebuilds.
            if (own == null || own.Length != words) { own = new int[words]; others = new int[words]; cached = null; }
            explored.CopyTo(own, 0); shared.CopyTo(others, 0); length = explored.Length; texture = size; tail = pins;
        }

        private static bool Equal(int[] a, int[] b)
        {
            if (b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        private static bool Equal(byte[] a, byte[] b)
        {
            if (b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        internal byte[] Encode()
        {
            // Returns the previous array when the size, both bit sets and the pin bytes all equal
            // the last encode; callers share that array and must not modify it.
            if (cached != null && texture == previousTexture && Equal(own, previousOwn) && Equal(others, previousOthers) && Equal(tail, previousTail))
                return cached;
            // Raw layout is four bytes of texture size, one byte per pixel for each of the two bit
            // sets, then the pin bytes; size 100 with 40 pin bytes gives 4 + 20000 + 40 = 20044.
            int rawSize = checked(4 + length * 2 + tail.Length);
            if (rawSize > CharacterStorage.MaxBytes) throw new InvalidDataException("Map is too large");
            if (raw == null || raw.Length != rawSize) raw = new byte[rawSize];
            Buffer.BlockCopy(BitConverter.GetBytes(texture), 0, raw, 0, 4);
            Expand(own, raw, 4, length); Expand(others, raw, 4 + length, length);
            Buffer.BlockCopy(tail, 0, raw, 4 + length * 2, tail.Length);
            using (var compressedStream = new MemoryStream())
            {
                using (var gzip = new GZipStream(compressedStream, CompressionLevel.Fastest, true)) gzip.Write(raw, 0, rawSize);
                byte[] compressed = compressedStream.ToArray();
                // Wraps the GZip data as int 8, compressed length, then the bytes, which is the
                // shape CharacterMapMerge.TryRead checks.
                using (var data = new MemoryStream(8 + compressed.Length))
                using (var writer = new BinaryWriter(data))
                { writer.Write(8); writer.Write(compressed.Length); writer.Write(compressed); cached = data.ToArray(); }
            }
            if (previousOwn == null || previousOwn.Length != own.Length) { previousOwn = new int[own.Length]; previousOthers = new int[others.Length]; }
            Array.Copy(own, previousOwn, own.Length); Array.Copy(others, previousOthers, others.Length); previousTail = tail; previousTexture = texture;
            return cached;
        }

        private static void Expand(int[] bits, byte[] target, int offset, int count)
        {
            // Bit i comes from word i >> 5 at position i & 31, matching BitArray.CopyTo: bit 37 is
            // bit 5 of word 1.
            for (int i = 0; i < count; i++) target[offset + i] = (byte)((bits[i >> 5] >> (i & 31)) & 1);
        }
    }

    /// <summary>A complete character, with its shared-map block kept cheaply
    /// replaceable for individual recipients.</summary>
    internal sealed class CharacterPayload
    {
        private readonly byte[] bytes;
        private readonly int mapOffset;
        internal CharacterPayload(byte[] captured, int offset) { bytes = captured; mapOffset = offset; }

        /// <summary>Returns this character carrying the supplied shared map, or its
        /// captured form without one.</summary>
        internal byte[] WithMap(byte[] map)
        {
            // With no map, the captured array itself is returned, not a copy.
            if (map == null) return bytes;
            int total = checked(bytes.Length + 4 + map.Length);
            if (total > CharacterStorage.MaxBytes) throw new InvalidDataException("Character is too large");
            using (var stream = new MemoryStream(total))
            using (var p = new BinaryWriter(stream))
            {
                // Keeps the bytes before mapOffset, drops the one byte at mapOffset and writes a
                // true flag, the map length and the map in its place, then the remainder.
                p.Write(bytes, 0, mapOffset); p.Write(true); p.Write(map.Length); p.Write(map); p.Write(bytes, mapOffset + 1, bytes.Length - mapOffset - 1);
                return stream.ToArray();
            }
        }
    }

    /// <summary>Combines two shared-map blocks. Exploration is additive and map pins
    /// are a union without near duplicates; otherwise the primary block wins.</summary>
    internal static class CharacterMapMerge
    {
        /// <summary>A shared-map block as read.</summary>
        internal sealed class Map
        {
            internal int Texture;
            internal byte[] Own, Others;
            internal readonly List<Pin> Pins = new List<Pin>();
            internal bool Public;
        }

        internal sealed class Pin
        {
            internal string Name, Author;
            internal float X, Y, Z;
            internal int Type;
            internal bool Checked;
            internal long Owner;
        }

        internal static byte[] Merge(byte[] primary, byte[] other)
        {
            // An empty side yields the other unchanged; if either block fails to read or the
            // texture sizes differ, primary is returned as is.
            if (other == null || other.Length == 0) return primary;
            if (primary == null || primary.Length == 0) return other;
            Map a, b;
            if (!TryRead(primary, out a) || !TryRead(other, out b) || a.Texture != b.Texture) return primary;
            // Equal texture sizes give equal pixel arrays, so OR-ing byte by byte marks a pixel
            // explored when either block has it.
            for (int i = 0; i < a.Own.Length; i++) { a.Own[i] = (byte)(a.Own[i] | b.Own[i]); a.Others[i] = (byte)(a.Others[i] | b.Others[i]); }
            foreach (Pin pin in b.Pins)
                if (!a.Pins.Exists(delegate(Pin p) { return p.Name == pin.Name && p.Type == pin.Type && Math.Abs(p.X - pin.X) < 0.5f && Math.Abs(p.Z - pin.Z) < 0.5f; }))
                    a.Pins.Add(pin);
            // The public flag and all other fields come from primary.
            return Write(a);
        }

        internal static bool TryRead(byte[] data, out Map map)
        {
            map = null;
            try
            {
                using (var input = new BinaryReader(new MemoryStream(data)))
                {
                    if (input.ReadInt32() != 8) return false;
                    byte[] raw;
                    using (var gzip = new GZipStream(new MemoryStream(input.ReadBytes(input.ReadInt32())), CompressionMode.Decompress))
                    using (var unpacked = new MemoryStream()) { gzip.CopyTo(unpacked); raw = unpacked.ToArray(); }
                    using (var r = new BinaryReader(new MemoryStream(raw)))
                    {
                        var result = new Map { Texture = r.ReadInt32() };
                        int count = checked(result.Texture * result.Texture);
                        // The size is rejected unless it is positive and its two pixel arrays fit
                        // the decompressed data; checked turns a huge size into an exception, and
                        // so into false.
                        if (result.Texture <= 0 || count * 2L > raw.Length) return false;
                        result.Own = r.ReadBytes(count); result.Others = r.ReadBytes(count);
                        int pins = r.ReadInt32();
                        if (pins < 0 || pins > 100000) return false;
                        for (int i = 0; i < pins; i++)
                            result.Pins.Add(new Pin { Name = r.ReadString(), X = r.ReadSingle(), Y = r.ReadSingle(), Z = r.ReadSingle(), Type = r.ReadInt32(), Checked = r.ReadBoolean(), Owner = r.ReadInt64(), Author = r.ReadString() });
                        result.Public = r.ReadBoolean();
                        // Trailing bytes after the public flag make the block invalid.
                        if (r.BaseStream.Position != raw.Length) return false;
                        map = result; return true;
                    }
                }
            }
            catch (Exception) { return false; }
        }

        internal static byte[] Write(Map map)
        {
            byte[] raw;
            using (var unpacked = new MemoryStream())
            using (var u = new BinaryWriter(unpacked))
            {
                // Writes the same field order TryRead reads, with null names and authors written
                // as empty strings.
                u.Write(map.Texture); u.Write(map.Own); u.Write(map.Others); u.Write(map.Pins.Count);
                foreach (Pin pin in map.Pins) { u.Write(pin.Name ?? ""); u.Write(pin.X); u.Write(pin.Y); u.Write(pin.Z); u.Write(pin.Type); u.Write(pin.Checked); u.Write(pin.Owner); u.Write(pin.Author ?? ""); }
                u.Write(map.Public); u.Flush(); raw = unpacked.ToArray();
            }
            using (var stream = new MemoryStream())
            {
                using (var gzip = new GZipStream(stream, CompressionLevel.Fastest, true)) gzip.Write(raw, 0, raw.Length);
                byte[] compressed = stream.ToArray();
                using (var result = new MemoryStream())
                using (var writer = new BinaryWriter(result))
                { writer.Write(8); writer.Write(compressed.Length); writer.Write(compressed); writer.Flush(); return result.ToArray(); }
            }
        }
    }
}
