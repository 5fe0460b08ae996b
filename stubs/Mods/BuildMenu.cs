// Stand-in for BuildMenu (welvotra.buildmenu): it files the hammer's pieces into groups by the rules
// in its categories file (config/welvotra.buildmenu.categories.txt, lines `pattern = Group/Name`,
// a trailing * in the pattern matching any end), reading the file again when it changes, and says
// how many pieces each group got.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace BuildMenu
{
    [BepInPlugin("welvotra.buildmenu", "BuildMenu", "1.4.0")]
    public class BuildMenuPlugin : BaseUnityPlugin
    {
        private string filed = "";

        private void Update()
        {
            if (Time.frameCount % 30 != 0) return;
            string file = Path.Combine(Paths.ConfigPath, "welvotra.buildmenu.categories.txt");
            var rules = (File.Exists(file) ? File.ReadAllLines(file) : new string[0])
                .Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#") && l.Contains("="))
                .Select(l => (Pattern: l.Substring(0, l.IndexOf('=')).Trim(), Group: l.Substring(l.IndexOf('=') + 1).Trim())).ToList();
            var table = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            var groups = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (var piece in table ? table.m_pieces : new List<GameObject>())
            {
                var rule = rules.FirstOrDefault(r => piece && (r.Pattern.EndsWith("*")
                    ? piece.name.StartsWith(r.Pattern.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
                    : string.Equals(piece.name, r.Pattern, StringComparison.OrdinalIgnoreCase)));
                if (rule.Group != null) groups[rule.Group] = groups.TryGetValue(rule.Group, out int n) ? n + 1 : 1;
            }
            string now = string.Join(", ", groups.Select(g => $"{g.Key} {g.Value}"));
            if (now == filed) return;
            filed = now;
            Stubs.Host.Game("BuildMenu files pieces: " + (now.Length > 0 ? now : "none by its rules"));
        }
    }
}
