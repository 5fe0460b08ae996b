// Stand-in for the Valheim Unified mod (veldalio.valheimunified): it keeps drop lists of its own for
// creatures, for the world and for the whole game, in a file under the config folder (it writes
// one list for the boar the first time), and answers the panel through ValheimUnified.AdminBridge:
// GetCreatureDropsScoped reads a creature's list as JSON; SetCreatureDropsScoped sets it, the rows
// "null" giving the creature back to the game's own drops.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json.Linq;

namespace ValheimUnified
{
    [BepInPlugin("veldalio.valheimunified", "Valheim Unified", "3.1.0")]
    public class UnifiedPlugin : BaseUnityPlugin
    {
        internal static UnifiedPlugin Instance;
        /// "scope/prefab" -> the rows: Item, Min, Max, Chance.
        internal JObject Drops;
        internal string File => Path.Combine(Paths.ConfigPath, "veldalio.valheimunified.drops.json");

        private void Awake()
        {
            Instance = this;
            Drops = System.IO.File.Exists(File) ? JObject.Parse(System.IO.File.ReadAllText(File)) : new JObject
            {
                ["world/Boar"] = new JArray(
                    new JObject { ["Item"] = "RawMeat", ["Min"] = 2, ["Max"] = 3, ["Chance"] = 1f },
                    new JObject { ["Item"] = "Coins", ["Min"] = 5, ["Max"] = 10, ["Chance"] = 0.5f }),
            };
            Save();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        internal void Save() => System.IO.File.WriteAllText(File, Drops.ToString());
    }

    public static class AdminBridge
    {
        public static string GetCreatureDropsScoped(string prefab, string scope)
        {
            var rows = UnifiedPlugin.Instance.Drops[Key(prefab, scope)];
            return new JObject { ["Success"] = true, ["Customized"] = rows != null, ["Rows"] = rows ?? new JArray() }.ToString();
        }

        public static string SetCreatureDropsScoped(string prefab, string rowsJson, string scope)
        {
            if (scope != "world" && scope != "game")
                return new JObject { ["Success"] = false, ["Message"] = "unknown scope " + scope }.ToString();
            var unified = UnifiedPlugin.Instance;
            JToken rows = JToken.Parse(rowsJson);
            if (rows.Type == JTokenType.Null) unified.Drops.Remove(Key(prefab, scope));
            else unified.Drops[Key(prefab, scope)] = rows;
            unified.Save();
            Stubs.Host.Game($"Valheim Unified: drops of {prefab} ({scope}) " + (rows.Type == JTokenType.Null ? "back to the game's own" : "set"));
            return new JObject { ["Success"] = true }.ToString();
        }

        private static string Key(string prefab, string scope) => scope + "/" + prefab;
    }
}
