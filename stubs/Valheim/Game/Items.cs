// Stand-in for Valheim's items: ItemDrop with its ItemData and SharedData, inventories, the item
// database (ObjectDB), recipes and the item sets the console gives out. Plain lists: what an
// inventory holds, which items and recipes exist, which status effects ObjectDB knows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Customization, Legs, Hands,
            Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool, Attach_Atgeir, Fish, TwoHandedWeaponLeft,
            AmmoNonEquipable, Trinket, Ammo
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public int m_value;
            public float m_food, m_foodStamina, m_foodEitr, m_foodBurnTime;
            public int m_toolTier;
            public float m_movementModifier;
            public float m_armor;
            public float m_blockPower;
            public float m_maxDurability = 100f;
            public HitData.DamageTypes m_damages;
            public Skills.SkillType m_skillType = Skills.SkillType.None;
            public PieceTable m_buildPieces;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public float m_durability = 100f;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public int m_worldLevel;
        public bool m_pickedUp;
        public bool m_cheated;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        /// Each quality level above the first adds half the base durability.
        public float GetMaxDurability() => m_shared.m_maxDurability * (1f + 0.5f * Math.Max(0, m_quality - 1));

        public Sprite GetIcon() => m_variant >= 0 && m_variant < m_shared.m_icons.Length ? m_shared.m_icons[m_variant] : null;

        internal string PrefabName => m_dropPrefab ? m_dropPrefab.name : m_shared.m_name;

        /// The item's card: its description, kind and the numbers that apply to it.
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel)
        {
            var s = item.m_shared;
            var d = s.m_damages;
            float damage = d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
            var lines = new List<string> { s.m_description, s.m_itemType.ToString() };
            if (damage > 0) lines.Add("$item_damage: " + damage.ToString("0", CultureInfo.InvariantCulture));
            if (s.m_armor > 0) lines.Add("$item_armor: " + s.m_armor.ToString("0", CultureInfo.InvariantCulture));
            if (s.m_food > 0) lines.Add("$item_food_health: " + s.m_food.ToString("0", CultureInfo.InvariantCulture));
            lines.Add("$item_quality: " + qualityLevel);
            lines.Add("$item_weight: " + s.m_weight.ToString("0.0", CultureInfo.InvariantCulture));
            return string.Join("\n", lines);
        }

        /// Reads one saved item: prefab name, stack, durability, slot, equipped, quality, variant.
        public static ItemData Load(ZPackage pkg, Version.Item version)
        {
            string prefab = pkg.ReadString();
            var source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = source ? source.GetComponent<ItemDrop>() : null;
            var item = drop ? drop.m_itemData.Clone() : new ItemData();
            item.m_dropPrefab = source;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_equipped = pkg.ReadBool();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            return item;
        }
    }

    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        // Each drop holds its own item; the prefab's shared data stays shared.
        m_itemData = m_itemData.Clone();
        if (!m_itemData.m_dropPrefab && ObjectDB.instance)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
    }

    /// Puts the item on the ground as a new drop (amount 0: the whole stack).
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = Spill(item, amount, position, rotation);
        if (drop) Host.Game($"{drop.m_itemData.m_stack} {item.m_dropPrefab.name} dropped at ({Mathf.RoundToInt(position.x)}, {Mathf.RoundToInt(position.z)})");
        return drop;
    }

    /// The same without a line.
    internal static ItemDrop Spill(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || !item.m_dropPrefab) return null;
        var drop = Instantiate(item.m_dropPrefab, position, rotation).GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        if (amount > 0) drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

/// A grid of items (the player's, a chest's).
public class Inventory
{
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    internal Inventory(int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    internal float TotalWeight => m_inventory.Sum(i => i.m_shared.m_weight * i.m_stack);

    /// Tops up stacks of the same item and quality, then takes free slots; false when not all of it fits.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (var same in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name && i.m_quality == item.m_quality))
        {
            int room = Math.Min(left, same.m_shared.m_maxStackSize - same.m_stack);
            if (room <= 0) continue;
            same.m_stack += room;
            left -= room;
        }
        while (left > 0)
        {
            var slot = FindEmptySlot(false);
            if (slot.x < 0) break;
            // The item itself goes in when it fits whole; otherwise copies take the parts.
            var stack = left == item.m_stack && left <= item.m_shared.m_maxStackSize ? item : item.Clone();
            stack.m_stack = Math.Min(left, Math.Max(1, item.m_shared.m_maxStackSize));
            stack.m_gridPos = slot;
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        if (left > 0) item.m_stack = left;
        Changed(true, true);
        return left == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item)
    {
        bool removed = m_inventory.Remove(item);
        if (removed) Changed(true, true);
        return removed;
    }

    internal void RemoveAll()
    {
        m_inventory.Clear();
        Changed(true, true);
    }

    /// The first free slot, row by row from the top; (-1, -1) when the grid is full.
    private Vector2i FindEmptySlot(bool topFirst)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }

    /// Called after the contents change; nothing here draws the inventory.
    private void Changed(bool slots, bool contents)
    {
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

/// The item, recipe and status effect database.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    private readonly Dictionary<string, GameObject> m_itemByName = new Dictionary<string, GameObject>();

    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// Re-reads the item list into the lookup by name.
    private void UpdateRegisters()
    {
        m_itemByName.Clear();
        foreach (var item in m_items)
            if (item) m_itemByName[item.name] = item;
    }

    public GameObject GetItemPrefab(string name)
        => name != null && m_itemByName.TryGetValue(name, out var item) && item ? item : m_items.FirstOrDefault(i => i && i.name == name);

    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(e => e && e.NameHash == nameHash);

    /// The items of one kind whose prefab names start with the text.
    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
        => m_items.Where(i => i && i.name.StartsWith(startWith ?? "", StringComparison.Ordinal))
            .Select(i => i.GetComponent<ItemDrop>())
            .Where(d => d && d.m_itemData.m_shared.m_itemType == type).ToList();
}

/// The named item sets the `itemset` command gives: items, and skill levels.
public class ItemSets : MonoBehaviour
{
    internal sealed class Set
    {
        public string Name = "";
        public List<(string Item, int Quality, int Stack, bool Equip)> Items = new List<(string, int, int, bool)>();
        public List<(Skills.SkillType Skill, int Level)> Skills = new List<(Skills.SkillType, int)>();
    }

    public static ItemSets instance;

    internal readonly List<Set> Sets = new List<Set>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public List<string> GetSetNames() => Sets.Select(s => s.Name).ToList();

    /// Gives the local player the set; unless they keep them, their own items go first.
    internal string Give(string name, bool keep)
    {
        var set = Sets.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        var player = Player.m_localPlayer;
        if (set == null) return $"No item set named {name}";
        var inventory = player.GetInventory();
        var spot = player.transform.position + player.transform.forward;
        int dropped = 0;
        if (!keep)
        {
            foreach (var own in inventory.GetAllItems()) dropped += ItemDrop.Spill(own, 0, spot, Quaternion.identity) ? 1 : 0;
            inventory.RemoveAll();
        }
        foreach (var each in set.Items)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(each.Item);
            var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            if (!drop) continue;
            var item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = each.Stack;
            item.m_quality = each.Quality;
            item.m_durability = item.GetMaxDurability();
            if (!inventory.AddItem(item)) ItemDrop.DropItem(item, 0, spot, Quaternion.identity);
            else if (each.Equip) inventory.GetAllItems().Last(i => i.m_shared == item.m_shared).m_equipped = true;
        }
        foreach (var skill in set.Skills) player.GetSkills().Set(skill.Skill, skill.Level);
        Host.Game($"{player.GetPlayerName()} gets item set {set.Name}" + (keep ? ", keeping their items" : $"; their {dropped} stacks dropped to the ground")
                  + $": {inventory.GetAllItems().Count} stacks in the inventory");
        return $"Item set {set.Name} given";
    }
}
