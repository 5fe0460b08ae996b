// Stand-in for WackysDatabase (WackyMole.WackysDatabase): its console commands, which keep the
// game's objects as YAML files in config/wackysDatabase: reload, piece snapshots and the cache;
// exporting one object (wackydb_save_KIND NAME) and cloning one under a new name; exporting every
// object of a kind into config/wackyDatabase-BulkYML; and reference lists as txt files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Stubs;
using UnityEngine;

namespace WackysDatabase
{
    [BepInPlugin("WackyMole.WackysDatabase", "WackysDatabase", "2.4.5")]
    public class WackysPlugin : BaseUnityPlugin
    {
        private static string Folder => Path.Combine(Paths.ConfigPath, "wackysDatabase");

        private void Awake()
        {
            Directory.CreateDirectory(Folder);
            // Both reload commands only count the .yml files under the folder and report that
            // number, whereas the mod reads them back into the game.
            Add("wackydb_reload", a => $"Reloaded {Directory.GetFiles(Folder, "*.yml", SearchOption.AllDirectories).Length} YAML files");
            Add("wackydb_reload_fast", a => $"Reloaded {Directory.GetFiles(Folder, "*.yml", SearchOption.AllDirectories).Length} YAML files at once");
            Add("wackydb_snapshot", a => $"Snapshots taken of {Objects("piece").Count()} pieces");
            Add("wackydb_clearcache", a =>
            {
                string cache = Path.Combine(Folder, "Cache");
                if (Directory.Exists(cache)) Directory.Delete(cache, true);
                return "Cache cleared";
            });
            foreach (var kind in new[] { "item", "recipe", "piece", "creature", "pickable", "treebase" })
                Add("wackydb_save_" + kind, a => a.Length < 1 ? "Usage: wackydb_save_" + kind + " NAME" : Save(kind, a[0], null, Folder));
            Add("wackydb_save_recipeitem", a => a.Length < 1 ? "Usage: wackydb_save_recipeitem ITEM"
                : Save("item", a[0], null, Folder) + "\n" + Save("recipe", "Recipe_" + a[0], null, Folder, true));
            Add("wackydb_describe", a => a.Length < 1 ? "Usage: wackydb_describe ITEM"
                : Write(Path.Combine(Folder, "Visual_" + a[0] + ".txt"), "materials and renderers of " + a[0]));
            // Only a YAML file is written under the new name, whereas the mod also makes the
            // cloned object in the game.
            Add("wackydb_clone", a => a.Length < 3 ? "Usage: wackydb_clone KIND NAME NEWNAME" : Save(a[0], a[1], a[2], Folder));
            Add("wackydb_clone_recipeitem", a => a.Length < 2 ? "Usage: wackydb_clone_recipeitem ITEM NEWNAME"
                : Save("item", a[0], a[1], Folder) + "\n" + Save("recipe", "Recipe_" + a[0], "R" + a[1], Folder, true));
            foreach (var (command, kind) in new[] { ("items", "item"), ("recipes", "recipe"), ("pieces", "piece"), ("creatures", "creature"),
                ("pickables", "pickable"), ("se", "se"), ("projectiles", "projectile"), ("aoes", "aoe") })
                Add("wackydb_all_" + command, a =>
                {
                    var names = Objects(kind).Where(n => kind != "piece" || a.Length == 0 || Pieces(a[0]).Contains(n)).ToList();
                    string bulk = Path.Combine(Paths.ConfigPath, "wackyDatabase-BulkYML");
                    foreach (var name in names) Save(kind, name, null, bulk);
                    return $"Exported {names.Count} {command} to {bulk}";
                });
            foreach (var list in new[] { "vfx", "sfx", "fx", "material" })
                Add("wackydb_" + list, a => Write(Path.Combine(Folder, list + ".txt"), string.Join("\n",
                    ZNetScene.instance ? ZNetScene.instance.m_prefabs.Where(p => p && p.name.StartsWith(list + "_")).Select(p => p.name) : new string[0])));
            Add("wackydb_get_piecehammers", a => Write(Path.Combine(Folder, "hammers.txt"),
                string.Join("\n", Objects("item").Where(n => Pieces(n).Any()).ToArray())));
            Add("wackydb_help", a => "WackysDatabase commands: " + string.Join(", ", commands));
        }

        private static readonly List<string> commands = new List<string>();

        private static void Add(string name, Func<string[], string> run)
        {
            if (!commands.Contains(name)) commands.Add(name);
            ValheimCommands.Add(name, false, false, false, run);
        }

        /// The objects of a kind, by prefab name.
        private static IEnumerable<string> Objects(string kind)
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            if (!db || !scene) return new string[0];
            switch (kind)
            {
                case "item": return db.m_items.Where(p => p).Select(p => p.name);
                case "recipe": return db.m_recipes.Where(r => r).Select(r => r.name);
                case "piece": return db.m_items.Where(i => i).SelectMany(i => Pieces(i.name)).Distinct();
                case "creature": return scene.m_prefabs.Where(p => p && p.GetComponent<Character>()).Select(p => p.name);
                case "pickable": return scene.m_prefabs.Where(p => p && p.GetComponent<Pickable>()).Select(p => p.name);
                case "treebase": return scene.m_prefabs.Where(p => p && p.GetComponent<TreeBase>()).Select(p => p.name);
                case "se": return db.m_StatusEffects.Where(e => e).Select(e => e.name);
                default: return new string[0];
            }
        }

        /// The pieces a tool builds.
        private static IEnumerable<string> Pieces(string tool)
        {
            var table = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(tool)?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            return table ? table.m_pieces.Where(p => p).Select(p => p.name) : new string[0];
        }

        /// Writes an object's YAML (a clone's under its new name); a recipe that does not exist yet
        /// may be made.
        private static string Save(string kind, string name, string clone, string folder, bool make = false)
        {
            if (!make && !Objects(kind).Contains(name)) return $"No {kind} named {name}";
            // The file holds only the name, clonePrefabName for a clone, and the kind, whereas the
            // mod writes the object's full data.
            string file = Path.Combine(folder, char.ToUpperInvariant(kind[0]) + kind.Substring(1) + "s", $"{kind}_{clone ?? name}.yml");
            return Write(file, $"name: {clone ?? name}\n" + (clone != null ? $"clonePrefabName: {name}\n" : "") + $"kind: {kind}");
        }

        private static string Write(string file, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text + "\n");
            return "Saved " + file;
        }
    }
}
