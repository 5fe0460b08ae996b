// Stand-in for Valheim's pieces and world objects: building pieces and the hammer's piece table,
// crafting stations and their extensions, chests, production stations (smelter, fermenter, ...),
// plants, pickables, trees and rocks with their drop tables, wards, the wear and repair of pieces,
// the hover interfaces, and the `game` verbs for crafting, feeding stations, picking, breeding and
// wearing and repairing pieces. Production and growth run on the world's clock (`time-passes`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

public interface Hoverable
{
    string GetHoverName();
}

/// Something a player can use (open, pick, ...).
public interface Interactable
{
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public int m_extraAmountOnlyOneIngredient;
        public bool m_recover = true;
        public bool m_upgraderResource;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public PieceCategory m_category;
    public bool m_enabled = true;
    public bool m_canBeRemoved = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
}

/// What a tool (the hammer) can build, in tabs.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece.PieceCategory> m_categories = new List<Piece.PieceCategory>();
    public List<string> m_categoryLabels = new List<string>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public Sprite m_icon;
    /// Upgrades items rather than crafting them.
    public bool m_upgrader;

    /// 1, plus one for each extension of this station standing within 5 m.
    public int GetLevel() => 1 + FindObjectsByType<StationExtension>(FindObjectsSortMode.None).Count(e => e.m_craftingStation
        && e.m_craftingStation.m_name == m_name && Vector3.Distance(e.transform.position, transform.position) <= 5f);
}

/// An add-on that raises a crafting station's level by one.
public class StationExtension : MonoBehaviour
{
    public CraftingStation m_craftingStation;
}

public class Container : MonoBehaviour, Interactable
{
    public string m_name = "Chest";
    public int m_width = 4;
    public int m_height = 2;
    public GameObject m_rootObjectOverride;

    private ZNetView m_nview;
    private Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_width, m_height);
        Load();
    }

    public Inventory GetInventory() => m_inventory;

    /// Reads saved contents; a chest here keeps its contents in memory only, so there is none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool Load() => false;

    /// Opening asks the wards around it; says what happened.
    internal string Open(Player user)
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return $"{Localization.Show(m_name)} is protected by a ward";
        return $"{user.GetPlayerName()} opens {Localization.Show(m_name)}: {m_inventory.GetAllItems().Count} stacks inside";
    }
}

/// A ward: inside its radius only permitted players may build or open things.
public class PrivateArea : MonoBehaviour
{
    internal float Radius = 32f;
    internal long Owner;

    /// False inside (or within the radius of) a ward of another player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        var player = Player.m_localPlayer;
        long me = player ? player.PlayerID : 0;
        foreach (var ward in FindObjectsByType<PrivateArea>(FindObjectsSortMode.None))
            if (ward.Owner != me && Vector3.Distance(ward.transform.position, point) <= ward.Radius + radius)
                return false;
        return true;
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
    }

    public List<DropData> m_drops = new List<DropData>();
}

/// A piece's wear: its health falls with damage and the hammer repairs it.
public class WearNTear : MonoBehaviour
{
    internal float MaxHealth = 100f;
    internal float Health;

    private void Awake() => Health = MaxHealth;

    public float GetHealthPercentage() => MaxHealth > 0f ? Health / MaxHealth : 1f;

    /// Back to full health; false when it was not damaged.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Repair()
    {
        if (Health >= MaxHealth) return false;
        Health = MaxHealth;
        Host.Game($"{Clock.Where(this)} repaired");
        return true;
    }
}

/// The world's clock, which production and growth run on.
internal static class Clock
{
    internal static double Now => ZNet.instance ? ZNet.instance.GetTimeSeconds() : Time.time;

    internal static string Where(Component c) => $"{Utils.GetPrefabName(c.gameObject)} at ({Mathf.RoundToInt(c.transform.position.x)}, {Mathf.RoundToInt(c.transform.position.z)})";
}

/// Smelts what is put in, one piece every m_secPerProduct seconds (kilns too).
public class Smelter : MonoBehaviour
{
    /// What the smelter turns into what.
    internal readonly Dictionary<ItemDrop, ItemDrop> Conversions = new Dictionary<ItemDrop, ItemDrop>();
    public float m_secPerProduct = 30f;

    private List<ItemDrop> m_queue;
    private double m_started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_queue = new List<ItemDrop>();

    internal bool Feed(string item, int count)
    {
        var to = Conversions.FirstOrDefault(c => c.Key.gameObject.name == item).Value;
        if (!to) return false;
        if (m_queue.Count == 0) m_started = Clock.Now;
        for (int i = 0; i < count; i++) m_queue.Add(to);
        return true;
    }

    private void Update()
    {
        while (m_queue.Count > 0 && Clock.Now - m_started >= m_secPerProduct)
        {
            m_started += m_secPerProduct;
            Host.Game($"{Clock.Where(this)} made 1 {m_queue[0].gameObject.name}");
            m_queue.RemoveAt(0);
        }
    }
}

/// Ferments one input at a time for m_fermentationDuration seconds.
public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public float m_fermentationDuration = 2400f;

    private ItemConversion m_content;
    private double m_started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_content = null;

    internal bool Feed(string item, int count)
    {
        var conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == item);
        if (conversion == null || m_content != null) return false;
        m_content = conversion;
        m_started = Clock.Now;
        return true;
    }

    private void Update()
    {
        if (m_content == null || Clock.Now - m_started < m_fermentationDuration) return;
        Host.Game($"{Clock.Where(this)} made 6 {m_content.m_to.gameObject.name}");
        m_content = null;
    }
}

/// Cooks each piece put on it for its conversion's m_cookTime seconds.
public class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 25f;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();

    private List<(ItemConversion What, double Since)> m_slots;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_slots = new List<(ItemConversion, double)>();

    internal bool Feed(string item, int count)
    {
        var conversion = m_conversion.FirstOrDefault(c => c.m_from && c.m_from.gameObject.name == item);
        if (conversion == null) return false;
        for (int i = 0; i < count; i++) m_slots.Add((conversion, Clock.Now));
        return true;
    }

    private void Update()
    {
        foreach (var slot in m_slots.Where(s => Clock.Now - s.Since >= s.What.m_cookTime).ToList())
        {
            Host.Game($"{Clock.Where(this)} cooked 1 {slot.What.m_to.gameObject.name}");
            m_slots.Remove(slot);
        }
    }
}

/// Makes one unit of honey every m_secPerUnit seconds, up to MaxHoney.
public class Beehive : MonoBehaviour
{
    public float m_secPerUnit = 1200f;
    internal int MaxHoney = 4;

    private int m_level;
    private double m_started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_started = Clock.Now;

    private void Update()
    {
        if (m_level >= MaxHoney) m_started = Clock.Now;
        int before = m_level;
        for (; m_level < MaxHoney && Clock.Now - m_started >= m_secPerUnit; m_level++) m_started += m_secPerUnit;
        if (m_level > before) Host.Game($"{Clock.Where(this)} holds {m_level} honey");
    }
}

/// Collects one unit of sap every m_secPerUnit seconds, up to MaxLevel.
public class SapCollector : MonoBehaviour
{
    public float m_secPerUnit = 60f;
    internal int MaxLevel = 10;

    private int m_level;
    private double m_started;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_started = Clock.Now;

    private void Update()
    {
        if (m_level >= MaxLevel) m_started = Clock.Now;
        int before = m_level;
        for (; m_level < MaxLevel && Clock.Now - m_started >= m_secPerUnit; m_level++) m_started += m_secPerUnit;
        if (m_level > before) Host.Game($"{Clock.Where(this)} holds {m_level} sap");
    }
}

/// A sapling or crop: grown m_growTime seconds after it was planted.
public class Plant : MonoBehaviour
{
    public float m_growTime = 3000f;

    private double m_planted;
    private bool m_grown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_planted = Clock.Now;

    private void Update()
    {
        if (m_grown || Clock.Now - m_planted < m_growTime) return;
        m_grown = true;
        Host.Game($"{Clock.Where(this)} has grown");
    }
}

/// Picked by hand; grows back m_respawnTimeMinutes after.
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";
    public float m_respawnTimeMinutes = 240f;

    private bool m_picked;
    private double m_pickedAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_picked = false;

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : name;

    internal string Pick(Player player)
    {
        if (m_picked) return $"{Clock.Where(this)} has nothing to pick yet";
        m_picked = true;
        m_pickedAt = Clock.Now;
        var item = m_itemPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = m_itemPrefab;
        player.GetInventory().AddItem(item);
        return $"{player.GetPlayerName()} picks 1 {m_itemPrefab.name} from {Clock.Where(this)}";
    }

    private void Update()
    {
        if (!m_picked || Clock.Now - m_pickedAt < m_respawnTimeMinutes * 60f) return;
        m_picked = false;
        Host.Game($"{Clock.Where(this)} has grown back");
    }
}

public class PickableItem : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
}

public class TreeBase : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TreeLog : MonoBehaviour
{
}

public class MineRock : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
}

public class Destructible : MonoBehaviour
{
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
}

public class TimedDestruction : MonoBehaviour
{
}

public class TombStone : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class Vagon : MonoBehaviour
{
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
}

namespace Stubs
{
    /// The `game` verbs for crafting, production, growth and the wear of pieces.
    public static class PieceGameplay
    {
        public static void Register()
        {
            Host.GameVerbs["craft"] = a => WithPlayer(p => Craft(p, a));
            Host.GameVerbs["feed"] = a => WithPlayer(p => Feed(p, a));
            Host.GameVerbs["pick"] = a => WithPlayer(p => Nearest<Pickable>(p, a) is Pickable pick ? pick.Pick(p) : "nothing to pick named " + Arg(a, 0));
            Host.GameVerbs["breed"] = a => WithPlayer(p => Breed(p, a));
            Host.GameVerbs["damage-pieces"] = a => WithPlayer(p => DamagePieces(p, a));
            Host.GameVerbs["hammer-repair"] = a => WithPlayer(HammerRepair);
        }

        private static string WithPlayer(Func<Player, string> run) => Player.m_localPlayer ? run(Player.m_localPlayer) : "No local player";

        private static string Arg(string[] a, int i) => a.Length > i ? a[i] : "";

        private static float Number(string[] a, int i, float fallback)
            => a.Length > i && float.TryParse(a[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;

        /// The nearest live T, of the prefab named first when one is named.
        private static T Nearest<T>(Player p, string[] a) where T : Component
            => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None)
                .Where(c => a.Length == 0 || Utils.GetPrefabName(c.gameObject) == a[0])
                .OrderBy(c => Vector3.Distance(c.transform.position, p.transform.position)).FirstOrDefault();

        /// `craft ITEM`: the player crafts the item's recipe at the nearest station it needs (within
        /// 20 m) or by hand; it takes the crafting window's time, then the resources go and the item comes.
        private static string Craft(Player p, string[] a)
        {
            var recipe = ObjectDB.instance ? ObjectDB.instance.m_recipes.FirstOrDefault(r => r && r.m_enabled && r.m_item && r.m_item.gameObject.name == Arg(a, 0)) : null;
            if (!recipe) return "no recipe for " + Arg(a, 0);
            CraftingStation station = null;
            if (recipe.m_craftingStation)
            {
                station = UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None)
                    .Where(s => s.m_name == recipe.m_craftingStation.m_name && Vector3.Distance(s.transform.position, p.transform.position) <= 20f)
                    .OrderBy(s => Vector3.Distance(s.transform.position, p.transform.position)).FirstOrDefault();
                if (!station) return $"{p.GetPlayerName()} needs {recipe.m_craftingStation.name} nearby";
                if (station.GetLevel() < recipe.m_minStationLevel) return $"{p.GetPlayerName()} needs {recipe.m_craftingStation.name} level {recipe.m_minStationLevel}";
            }
            var needs = recipe.m_resources.Where(r => r != null && r.m_resItem && !r.m_upgraderResource && r.m_amount > 0).ToList();
            var inventory = p.GetInventory();
            foreach (var need in needs)
                if (Count(inventory, need.m_resItem) < need.m_amount)
                    return $"{p.GetPlayerName()} lacks {need.m_amount} {need.m_resItem.gameObject.name}";
            var gui = InventoryGui.instance;
            p.CraftingAt = station;
            float from = Time.time;
            string where = station ? $"{Utils.GetPrefabName(station.gameObject)} level {station.GetLevel()}" : "hand";
            gui.Crafted = () =>
            {
                foreach (var need in needs) Take(inventory, need.m_resItem, need.m_amount);
                var item = recipe.m_item.m_itemData.Clone();
                item.m_dropPrefab = recipe.m_item.gameObject;
                item.m_stack = recipe.m_amount;
                inventory.AddItem(item);
                Host.Game($"{p.GetPlayerName()} crafted {recipe.m_amount} {recipe.m_item.gameObject.name} by {where} in {(Time.time - from).ToString("0.0", CultureInfo.InvariantCulture)} s, using "
                          + (needs.Count == 0 ? "nothing" : string.Join(", ", needs.Select(n => n.m_amount + " " + n.m_resItem.gameObject.name))));
            };
            gui.CraftTimer = 0f;
            return $"{p.GetPlayerName()} starts crafting {recipe.m_item.gameObject.name} by {where}";
        }

        private static int Count(Inventory inventory, ItemDrop item)
            => inventory.GetAllItems().Where(i => i.m_shared.m_name == item.m_itemData.m_shared.m_name).Sum(i => i.m_stack);

        private static void Take(Inventory inventory, ItemDrop item, int amount)
        {
            foreach (var held in inventory.GetAllItems().Where(i => i.m_shared.m_name == item.m_itemData.m_shared.m_name).ToList())
            {
                int take = Math.Min(amount, held.m_stack);
                held.m_stack -= take;
                amount -= take;
                if (held.m_stack == 0) inventory.RemoveItem(held);
                if (amount == 0) return;
            }
        }

        /// `feed STATION ITEM [COUNT]`: the player puts items into the nearest smelter, fermenter or
        /// cooking station of that prefab (they need not carry them).
        private static string Feed(Player p, string[] a)
        {
            int count = Math.Max(1, (int)Number(a, 2, 1));
            string item = Arg(a, 1), done = $"{p.GetPlayerName()} puts {count} {item} into ";
            var at = new[] { Arg(a, 0) };
            if (Nearest<Smelter>(p, at) is Smelter smelter) return smelter.Feed(item, count) ? done + Clock.Where(smelter) : "the smelter takes no " + item;
            if (Nearest<Fermenter>(p, at) is Fermenter vat) return vat.Feed(item, count) ? done + Clock.Where(vat) : "the fermenter takes no " + item + " now";
            if (Nearest<CookingStation>(p, at) is CookingStation cooking) return cooking.Feed(item, count) ? done + Clock.Where(cooking) : "the cooking station takes no " + item;
            return "no station named " + Arg(a, 0);
        }

        /// `breed CREATURE`: the nearest creature of that prefab becomes pregnant.
        private static string Breed(Player p, string[] a)
        {
            var mother = Nearest<Procreation>(p, a);
            if (!mother) return "no creature named " + Arg(a, 0) + " that breeds";
            mother.MakePregnant();
            return $"{Clock.Where(mother)} is pregnant";
        }

        /// `damage-pieces RADIUS [AMOUNT]`: the pieces around the player lose health.
        private static string DamagePieces(Player p, string[] a)
        {
            float radius = Number(a, 0, 10f), amount = Number(a, 1, 50f);
            var hit = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Where(w => Vector3.Distance(w.transform.position, p.transform.position) <= radius).ToList();
            foreach (var piece in hit) piece.Health = Mathf.Max(1f, piece.Health - amount);
            return $"{hit.Count} pieces within {radius.ToString("0.#", CultureInfo.InvariantCulture)} m damaged";
        }

        /// `hammer-repair`: the player repairs the nearest damaged piece within 5 m with the hammer,
        /// where they have access.
        private static string HammerRepair(Player p)
        {
            var piece = UnityEngine.Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None)
                .Where(w => w.GetHealthPercentage() < 1f && Vector3.Distance(w.transform.position, p.transform.position) <= 5f)
                .OrderBy(w => Vector3.Distance(w.transform.position, p.transform.position)).FirstOrDefault();
            if (!piece) return "no damaged piece within 5 m";
            if (!PrivateArea.CheckAccess(piece.transform.position, 0f, true, false)) return $"{Clock.Where(piece)} is protected by a ward";
            piece.Repair();
            return $"{p.GetPlayerName()} repairs {Clock.Where(piece)} with the hammer";
        }
    }
}
