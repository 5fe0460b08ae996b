using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace AdminMenu
{
    /// <summary>What other mods can be told about the rest of the game: the
    /// entries the ObjectDB actually holds, the category each item already carries
    /// so nobody has to redo that guess, creature icons, and the mod settings menus.</summary>
    public static class ModCatalogApi
    {
        /// <summary>
        /// ModTabs rejects a tab whose declared Api differs from this value.
        /// </summary>
        public const int ApiVersion = 1;

        public static GameObject[] GetItemPrefabs()
        {
            if (!ObjectDB.instance) return new GameObject[0];
            // Destroyed or null entries fail Unity's bool check. Distinct drops prefabs listed
            // twice.
            return ObjectDB.instance.m_items.Where(p => p && p.GetComponent<ItemDrop>()).Distinct().ToArray();
        }

        public static GameObject[] GetCreaturePrefabs()
        {
            if (!ZNetScene.instance) return new GameObject[0];
            // Players carry Character too, so they are excluded by hand.
            return ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Character>() && !p.GetComponent<Player>()).Distinct().ToArray();
        }

        public static Sprite GetItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject item = ObjectDB.instance?.GetItemPrefab(prefab);
            return item && item.GetComponent<ItemDrop>() ? item.GetComponent<ItemDrop>().m_itemData.GetIcon() : null;
        }

        /// <summary>What the Item Spawner already decided, as prefab-name -> the
        /// category its panel files it under.</summary>
        public static string GetItemCategoryMap()
        {
            Spawner.Refresh();
            // For a prefab listed more than once, its first entry decides the category, so each
            // prefab is one key.
            return Newtonsoft.Json.JsonConvert.SerializeObject(Spawner.Items.GroupBy(e => e.Prefab).ToDictionary(g => g.Key, g => L.Ru(g.First().Category)));
        }

        public static Sprite GetCreatureIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            GameObject creature = ZNetScene.instance?.GetPrefab(prefab);
            return creature && creature.GetComponent<Character>() && !creature.GetComponent<Player>() ? CreatureIcons.Get(creature) : null;
        }

        /// <summary>The mods that have a settings menu, as JSON.</summary>
        public static string GetModMenus()
        {
            // Refreshed before reading, so a plugin loaded since the last call is listed.
            WelvotraMenus.Update();
            return Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                api = ApiVersion,
                mods = WelvotraMenus.Entries.Select(e => new { id = e.Id, name = e.Name, version = e.Version }).ToArray()
            });
        }

        public static bool OpenModSettings(string pluginId, Action onClosed)
        {
            WelvotraMenus.Update();
            return WelvotraMenus.TryOpen(WelvotraMenus.Entries.FirstOrDefault(e => e.Id == pluginId), onClosed);
        }
    }
}
