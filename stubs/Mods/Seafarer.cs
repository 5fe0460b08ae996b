// Stand-in for a mod built on Jotunn ("Seafarer"): it adds an item, a harpoon, and a creature, a
// crab, through Jotunn's managers, which name it as their source.
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Seafarer
{
    [BepInPlugin("example.seafarer", "Seafarer", "1.0.0")]
    public class SeafarerPlugin : BaseUnityPlugin
    {
        /// After every mod's Awake, so Jotunn is up whatever the load order.
        private void Start()
        {
            var holder = new GameObject("_SeafarerPrefabs");
            holder.SetActive(false);
            var harpoon = Prefab(holder, "SeafarerHarpoon");
            var drop = harpoon.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "Harpoon";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            drop.m_itemData.m_shared.m_icons = new[] { Icon("SeafarerHarpoon") };
            drop.m_itemData.m_dropPrefab = harpoon;
            ItemManager.Instance.AddItem(new CustomItem(harpoon, Info.Metadata));

            var crab = Prefab(holder, "SeafarerCrab");
            var creature = crab.AddComponent<Character>();
            creature.m_name = "Crab";
            creature.m_faction = Character.Faction.AnimalsVeg;
            crab.AddComponent<BaseAI>();
            CreatureManager.Instance.AddCreature(new CustomCreature(crab, Info.Metadata));
        }

        private static GameObject Prefab(GameObject holder, string name)
        {
            var prefab = new GameObject(name);
            prefab.transform.SetParent(holder.transform, false);
            prefab.AddComponent<ZNetView>();
            return prefab;
        }

        private static Sprite Icon(string name)
            => Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name }, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
    }
}
