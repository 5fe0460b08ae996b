/*
 * Holds a character's beard, hair, colours and model, applies them to a Player, and moves them
 * through a ZPackage as a presence flag followed by the fields. Read and FromPlayerData both
 * finish with Validate, which throws InvalidDataException on out-of-range values. FromPlayerData
 * walks a saved player-data blob, skipping every field that comes before the appearance in the
 * version read from its header, so the read position lands on the beard string; the skip order
 * must match the stored order. Count guards each collection size before a loop runs.
 */
using System;
using System.IO;

namespace AdminMenu
{
    /// <summary>A character's look: model, beard, hair and colours.</summary>
    internal sealed class CharacterAppearance
    {
        internal string Beard, Hair;
        internal UnityEngine.Vector3 Skin = UnityEngine.Vector3.one, HairColor = UnityEngine.Vector3.one;
        internal int Model;

        internal void Apply(Player player)
        {
            player.SetPlayerModel(Model);
            player.SetBeard(Beard);
            player.SetHair(Hair);
            player.SetSkinColor(Skin);
            player.SetHairColor(HairColor);
        }

        internal static void Write(ZPackage p, CharacterAppearance appearance)
        {
            // Writes a lone false flag for null, which Read turns back into null; the field order
            // here must match Read.
            p.Write(appearance != null);
            if (appearance == null) return;
            p.Write(appearance.Beard);
            p.Write(appearance.Hair);
            p.Write(appearance.Skin);
            p.Write(appearance.HairColor);
            p.Write(appearance.Model);
        }

        internal static CharacterAppearance Read(ZPackage p)
        {
            if (!p.ReadBool()) return null;
            var appearance = new CharacterAppearance
            {
                Beard = p.ReadString(), Hair = p.ReadString(),
                Skin = p.ReadVector3(), HairColor = p.ReadVector3(), Model = p.ReadInt()
            };
            appearance.Validate(); return appearance;
        }

        private void Validate()
        {
            // Strings longer than 256 characters, or a model outside 0 to 255, are rejected.
            if (Beard == null || Hair == null || Beard.Length > 256 || Hair.Length > 256 || Model < 0 || Model > 255)
                throw new InvalidDataException("Invalid character appearance");
            float[] values = { Skin.x, Skin.y, Skin.z, HairColor.x, HairColor.y, HairColor.z };
            foreach (float value in values)
                if (float.IsNaN(value) || float.IsInfinity(value) || Math.Abs(value) > 16f)
                    throw new InvalidDataException("Invalid character color");
        }

        internal static CharacterAppearance FromPlayerData(byte[] data)
        {
            if (data == null) return null;
            // Null data means no appearance; a blob shorter than four bytes cannot hold the
            // version int, and anything over CharacterStorage.MaxBytes is refused.
            if (data.Length < 4 || data.Length > CharacterStorage.MaxBytes) throw new InvalidDataException("Invalid player data");
            var p = new ZPackage(data);
            Version.PlayerData version = (Version.PlayerData)p.ReadInt();
            if (version < Version.PlayerData.First || version > Version.PlayerData.MapData)
                throw new InvalidDataException("Unsupported player appearance version");
            // Versions below Appearance store no look, so the result is null rather than defaults.
            if (version < Version.PlayerData.Appearance) return null;

            // Each read below consumes a value present from that version on, to keep the position
            // aligned; the values are discarded.
            if (version >= Version.PlayerData.EquipQueue) p.ReadSingle();
            p.ReadSingle();
            if (version >= Version.PlayerData.MaxStamina) p.ReadSingle();
            if (version >= Version.PlayerData.Metadata && version < Version.PlayerData.SearchRand) p.ReadBool();
            if (version >= Version.PlayerData.MaxEitr) p.ReadSingle();
            if (version >= Version.PlayerData.ModifierHash) p.ReadString();
            if (version >= Version.PlayerData.Stamina) p.ReadSingle();
            SkipInventory(p);
            SkipStrings(p);
            int count = Count(p);
            // From EquipableCount on, each entry carries an int after its string.
            for (int i = 0; i < count; i++) { p.ReadString(); if (version >= Version.PlayerData.EquipableCount) p.ReadInt(); }
            SkipStrings(p);
            if (version < Version.PlayerData.Backpack || version >= Version.PlayerData.RemovedEquipment) SkipStrings(p);
            if (version >= Version.PlayerData.TutorialPortals) SkipStrings(p);
            if (version >= Version.PlayerData.Relocated) SkipStrings(p);
            if (version >= Version.PlayerData.AdventurePoints) { count = Count(p); for (int i = 0; i < count; i++) { if (version >= Version.PlayerData.MapReclaimed || version == Version.PlayerData.Localized) p.ReadString(); else p.ReadInt(); } }
            if (version >= Version.PlayerData.ForegroundWorld) { count = Count(p); for (int i = 0; i < count; i++) { p.ReadString(); p.ReadString(); } }

            var appearance = new CharacterAppearance { Beard = p.ReadString(), Hair = p.ReadString() };
            // Older versions leave Skin and HairColor at one on each axis and Model at zero.
            if (version >= Version.PlayerData.MaxHealth) { appearance.Skin = p.ReadVector3(); appearance.HairColor = p.ReadVector3(); }
            if (version >= Version.PlayerData.Model) appearance.Model = p.ReadInt();
            appearance.Validate(); return appearance;
        }

        private static int Count(ZPackage p)
        {
            int count = p.ReadInt();
            // Rejects negative counts, counts above 100000 and counts larger than the bytes left,
            // before any loop uses them.
            if (count < 0 || count > 100000 || count > p.Size() - p.GetPos())
                throw new InvalidDataException("Invalid appearance collection");
            return count;
        }

        private static void SkipStrings(ZPackage p)
        {
            int count = Count(p);
            for (int i = 0; i < count; i++) p.ReadString();
        }

        private static void SkipInventory(ZPackage p)
        {
            Version.Item version = (Version.Item)p.ReadInt();
            // Inventory versions newer than ObjectId are refused rather than misread.
            if (version > Version.Item.ObjectId) throw new InvalidDataException("Unsupported inventory version");
            // From StaticData on, the count is an unsigned short and each item is parsed by
            // ItemDrop.ItemData.Load; older inventories are read field by field below.
            if (version >= Version.Item.StaticData)
            {
                int count = p.ReadUShort();
                if (count > p.Size() - p.GetPos()) throw new InvalidDataException("Invalid inventory count");
                for (int i = 0; i < count; i++) ItemDrop.ItemData.Load(p, version);
                return;
            }
            int legacyCount = Count(p);
            for (int i = 0; i < legacyCount; i++)
            {
                p.ReadString();
                p.ReadInt();
                p.ReadSingle();
                p.ReadVector2i();
                p.ReadBool();
                if (version >= Version.Item.Variant) p.ReadInt();
                if (version >= Version.Item.Crafter) p.ReadInt();
                if (version >= Version.Item.Durability) { p.ReadLong(); p.ReadString(); }
                if (version >= Version.Item.DamageModifiers)
                {
                    int modifiers = Count(p);
                    for (int m = 0; m < modifiers; m++) { p.ReadString(); p.ReadString(); }
                }
                if (version >= Version.Item.Quality) p.ReadInt();
                if (version >= Version.Item.Set) p.ReadBool();
                if (version == Version.Item.Weapon || version >= Version.Item.UniqueId) p.ReadBool();
            }
        }
    }
}
