// Stand-in for a mod that reads the panel's catalogue through ModCatalogApi, as a map or recipe mod
// would: F6 writes to its log what it read (items with their categories and icons, creatures with
// their icons, the mods' settings menus); F7 opens the first of those menus through the panel and
// says when it closes.
using System.Linq;
using AdminMenu;
using BepInEx;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CatalogReader
{
    [BepInPlugin("example.catalogreader", "Catalog reader", "1.0.0")]
    public class CatalogReaderPlugin : BaseUnityPlugin
    {
        private void Update()
        {
            if (ZInput.GetKeyDown(KeyCode.F6, false)) Read();
            if (ZInput.GetKeyDown(KeyCode.F7, false)) OpenFirstMenu();
        }

        private void Read()
        {
            var items = ModCatalogApi.GetItemPrefabs();
            var categories = JObject.Parse(ModCatalogApi.GetItemCategoryMap());
            Logger.LogInfo($"{items.Length} items: " + string.Join(", ", items.Select(i =>
                $"{i.name} ({categories[i.name]}, icon {(ModCatalogApi.GetItemIcon(i.name) ? ModCatalogApi.GetItemIcon(i.name).name : "none")})")));
            var creatures = ModCatalogApi.GetCreaturePrefabs();
            Logger.LogInfo($"{creatures.Length} creatures: " + string.Join(", ", creatures.Select(c =>
                $"{c.name} (icon {(ModCatalogApi.GetCreatureIcon(c.name) ? "yes" : "none")})")));
            Logger.LogInfo("mod menus: " + string.Join(", ", JObject.Parse(ModCatalogApi.GetModMenus())["mods"].Select(m => $"{m["name"]} {m["version"]}")));
        }

        private void OpenFirstMenu()
        {
            var first = JObject.Parse(ModCatalogApi.GetModMenus())["mods"].FirstOrDefault();
            if (first == null)
            {
                Logger.LogInfo("no mod menus");
                return;
            }
            string name = (string)first["name"];
            bool opened = ModCatalogApi.OpenModSettings((string)first["id"], () => Logger.LogInfo(name + " settings closed"));
            Logger.LogInfo((opened ? "opened the settings of " : "could not open the settings of ") + name);
        }
    }
}
