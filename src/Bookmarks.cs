/*
 * Keeps named positions per world in a tab-separated text file in the BepInEx config folder,
 * loaded on first access and rewritten in full after each Add or Remove. Here filters the
 * in-memory list by the current world name, which is empty with no ZNet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>Named places in the current world, kept in a file in the config folder.</summary>
    internal static class Bookmarks
    {
        internal sealed class Mark
        {
            internal string World, Name;
            internal Vector3 Place;
        }

        private static readonly string FilePath = Path.Combine(Paths.ConfigPath, "AdminMenu.bookmarks.txt");
        private static List<Mark> all;

        private static List<Mark> All { get { if (all == null) Load(); return all; } }

        internal static string World { get { return ZNet.instance ? ZNet.instance.GetWorldName() : ""; } }

        internal static List<Mark> Here()
        {
            var marks = new List<Mark>();
            string world = World;
            foreach (Mark mark in All) if (mark.World == world) marks.Add(mark);
            return marks;
        }

        internal static void Add(string name, Vector3 place)
        {
            // Marks are stored under the current world; Clean keeps tabs and line breaks out so
            // each mark stays one line of five fields.
            All.Add(new Mark { World = World, Name = Clean(name), Place = place });
            Save();
        }

        /// <summary>
        /// Removes by reference, so the mark should be one returned by Here.
        /// </summary>
        internal static void Remove(Mark mark) { All.Remove(mark); Save(); }

        private static string Clean(string name)
        {
            name = (name ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
            return name.Length > 0 ? name : L.T("bookmarks.default_name");
        }

        private static void Load()
        {
            all = new List<Mark>();
            // On a read error the marks parsed so far are kept and the failure is logged.
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    var part = line.Split('\t');
                    float x, y, z;
                    // Lines with fewer than five fields, or with a coordinate that is not an
                    // invariant-culture float, are skipped silently.
                    if (part.Length >= 5 && float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(part[3], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                        && float.TryParse(part[4], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                        all.Add(new Mark { World = part[0], Name = part[1], Place = new Vector3(x, y, z) });
                }
            }
            catch (Exception e) { Plugin.Error("bookmarks not read: " + e.Message); }
        }

        private static void Save()
        {
            try
            {
                var text = new List<string>();
                foreach (Mark mark in all) text.Add(string.Join("\t", mark.World, mark.Name, F(mark.Place.x), F(mark.Place.y), F(mark.Place.z)));
                File.WriteAllLines(FilePath, text);
            }
            catch (Exception e) { Plugin.Error("bookmarks not saved: " + e.Message); }
        }

        /// <summary>
        /// Coordinates keep at most two decimals, so 12.3456 is saved as "12.35" and reloads
        /// slightly moved.
        /// </summary>
        private static string F(float value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }
    }
}
