// Stand-in for Jotunn, the mod library: mods register their items and creatures with its managers
// (Jotunn.Managers.ItemManager and CreatureManager), each entry naming the mod it came from
// (SourceMod); Jotunn adds them to the game's ObjectDB and ZNetScene whenever new ones come up.
using System.Collections.Generic;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.20.0")]
    public class Main : BaseUnityPlugin
    {
        private ObjectDB addedTo;

        private void Awake()
        {
            ItemManager.Instance = new ItemManager();
            CreatureManager.Instance = new CreatureManager();
        }

        private void OnDestroy()
        {
            ItemManager.Instance = null;
            CreatureManager.Instance = null;
        }

        private void Update()
        {
            var db = ObjectDB.instance;
            var scene = ZNetScene.instance;
            if (!db || !scene || db == addedTo) return;
            addedTo = db;
            foreach (var item in ItemManager.Instance.Items)
            {
                db.m_items.Add(item.ItemPrefab);
                scene.m_prefabs.Add(item.ItemPrefab);
            }
            foreach (var creature in CreatureManager.Instance.Creatures)
                scene.m_prefabs.Add(creature.Prefab);
        }
    }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public CustomItem(GameObject prefab, BepInPlugin sourceMod)
        {
            ItemPrefab = prefab;
            SourceMod = sourceMod;
        }

        public GameObject ItemPrefab { get; }
        public BepInPlugin SourceMod { get; }
    }

    public class CustomCreature
    {
        public CustomCreature(GameObject prefab, BepInPlugin sourceMod)
        {
            Prefab = prefab;
            SourceMod = sourceMod;
        }

        public GameObject Prefab { get; }
        public BepInPlugin SourceMod { get; }
    }
}

namespace Jotunn.Managers
{
    public class ItemManager
    {
        /// Set while Jotunn is loaded.
        public static ItemManager Instance { get; internal set; }

        internal readonly List<CustomItem> Items = new List<CustomItem>();

        public void AddItem(CustomItem item) => Items.Add(item);
    }

    public class CreatureManager
    {
        /// Set while Jotunn is loaded.
        public static CreatureManager Instance { get; internal set; }

        internal readonly List<CustomCreature> Creatures = new List<CustomCreature>();

        public void AddCreature(CustomCreature creature) => Creatures.Add(creature);
    }
}
