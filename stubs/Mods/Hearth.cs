// Stand-in for a mod that loads its prefabs from an asset bundle of its own, without Jotunn
// ("Hearth"): a stew, which it adds to the game's ObjectDB and ZNetScene whenever new ones come up.
using BepInEx;
using UnityEngine;

namespace Hearth
{
    [BepInPlugin("example.hearth", "Hearth", "0.9.0")]
    public class HearthPlugin : BaseUnityPlugin
    {
        private AssetBundle bundle;
        private GameObject stew;
        private ObjectDB addedTo;

        private void Awake()
        {
            bundle = new AssetBundle("hearth", false, "assets/hearth/hearthstew.prefab");
            var holder = new GameObject("_HearthPrefabs");
            holder.SetActive(false);
            stew = new GameObject("HearthStew");
            stew.transform.SetParent(holder.transform, false);
            stew.AddComponent<ZNetView>();
            var drop = stew.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "Hearth stew";
            drop.m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            drop.m_itemData.m_shared.m_food = 40f;
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "HearthStew" };
            drop.m_itemData.m_shared.m_icons = new[] { Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f)) };
            drop.m_itemData.m_dropPrefab = stew;
        }

        private void OnDestroy() => Destroy(bundle);

        private void Update()
        {
            var db = ObjectDB.instance;
            if (!db || !ZNetScene.instance || db == addedTo) return;
            addedTo = db;
            db.m_items.Add(stew);
            ZNetScene.instance.m_prefabs.Add(stew);
        }
    }
}
