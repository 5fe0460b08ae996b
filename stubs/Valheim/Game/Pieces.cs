// Stand-in for Valheim's pieces and world objects: building pieces and the hammer's piece table,
// crafting stations and their extensions, chests, production stations (smelter, fermenter, ...),
// plants, pickables, trees and rocks with their drop tables, wards and the hover interfaces.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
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

public class Smelter : MonoBehaviour
{
}

public class Fermenter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class CookingStation : MonoBehaviour
{
}

public class Beehive : MonoBehaviour
{
}

public class SapCollector : MonoBehaviour
{
}

public class Plant : MonoBehaviour
{
}

public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public string m_overrideName = "";

    public string GetHoverName() => !string.IsNullOrEmpty(m_overrideName) ? m_overrideName : m_itemPrefab ? m_itemPrefab.name : name;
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
