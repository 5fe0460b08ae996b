// Stand-in for Valheim's characters: Character, Humanoid, Player, the player's input controller,
// hits, the status effects on a character (SEMan) and skills. Plain state: health, stamina, eitr,
// the cheat modes, looks, skill levels and the effects on each character. Members the plug-in
// does not call are internal (the console commands, the `game` verbs and the content use them).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

[assembly: InternalsVisibleTo("example")]
[assembly: InternalsVisibleTo("Mods")]

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly List<Character> s_characters = new List<Character>();
    private static bool s_dpsDebugEnabled;

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public bool m_flying;
    public float m_runSpeed = 7f;
    /// The full health of a level 1 character.
    public float m_health = 100f;

    protected ZNetView m_nview;
    private SEMan m_seman;
    private float m_maxAirAltitude;
    internal float Health;
    internal int Level = 1;
    internal bool Tamed;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan(this);
        Health = MaxHealth;
        m_maxAirAltitude = transform.position.y;
        s_characters.Add(this);
        if (!(this is Player)) Host.Game($"{DisplayName} appears at ({Mathf.RoundToInt(transform.position.x)}, {Mathf.RoundToInt(transform.position.z)})");
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    internal static List<Character> All => s_characters.Where(c => c).ToList();

    internal static bool DPSDebug { get => s_dpsDebugEnabled; set => s_dpsDebugEnabled = value; }

    public static bool IsDPSDebugEnabled() => s_dpsDebugEnabled;

    public SEMan GetSEMan() => m_seman;

    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public bool IsDead() => Health <= 0f;

    public void SetLevel(int level)
    {
        Level = Math.Max(1, level);
        Health = MaxHealth;
        Host.Game($"{DisplayName} is level {Level}");
    }

    internal virtual float MaxHealth => m_health * Level;

    internal virtual string DisplayName => Localization.Show(m_name);

    internal virtual bool Invulnerable => false;

    /// A hit; a character in god mode takes none. At zero health it dies.
    internal void Damage(float amount)
    {
        if (IsDead() || Invulnerable) return;
        Health = Mathf.Max(0f, Health - amount);
        if (IsDead()) Die();
    }

    /// Dies: drops its loot and leaves the world.
    internal virtual void Die()
    {
        Health = 0f;
        Host.Game($"{DisplayName} dies");
        GetComponent<CharacterDrop>()?.DropLoot();
        ZNetScene.Remove(gameObject);
    }
}

public class Humanoid : Character
{
    [Serializable]
    public class ItemSet
    {
        public GameObject[] m_items = new GameObject[0];
    }

    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    public GameObject[] m_randomArmor = new GameObject[0];
    public GameObject[] m_randomShield = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public ItemDrop m_unarmedWeapon;

    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory(8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item != null) item.m_equipped = false;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public static bool m_debugMode;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_guardianPowerCooldown;

    internal string PlayerName = "";
    internal long PlayerID;
    internal float Stamina, MaxStamina = 50f;
    internal float Eitr, MaxEitr = 20f;
    internal float MaxCarryWeight = 300f;
    internal string GuardianPower = "";
    internal bool GodMode, GhostMode, NoPlacementCost, DebugFly;
    internal int Model;
    internal string Beard = "", Hair = "";
    internal Vector3 SkinColor = Vector3.one, HairColor = Vector3.one;
    internal Character Hovering;
    internal Piece SelectedPiece;
    private bool m_teleporting;
    internal readonly Dictionary<string, string> Uniques = new Dictionary<string, string>();
    internal readonly HashSet<string> KnownRecipes = new HashSet<string>();
    internal readonly List<Piece> AvailablePieces = new List<Piece>();
    /// The foods eaten; each adds its health to the base 25.
    internal readonly List<ItemDrop.ItemData> Foods = new List<ItemDrop.ItemData>();
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_skills = new Skills();
        Stamina = MaxStamina;
        Eitr = MaxEitr;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players.Where(p => p).ToList();

    public string GetPlayerName() => PlayerName;

    internal override string DisplayName => PlayerName;

    internal override float MaxHealth => 25f + Foods.Sum(f => f.m_shared.m_food);

    public Skills GetSkills() => m_skills;

    // ---- Cheat modes (the console's commands switch them)

    public bool InGodMode() => GodMode;
    public bool InGhostMode() => GhostMode;
    public bool NoCostCheat() => NoPlacementCost;
    public bool IsDebugFlying() => DebugFly;
    internal override bool Invulnerable => GodMode;

    // ---- Stamina, eitr, weight

    public float GetMaxStamina() => MaxStamina;
    public void AddStamina(float v) => Stamina = Mathf.Clamp(Stamina + v, 0f, MaxStamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => Stamina = Mathf.Max(0f, Stamina - v);

    public float GetMaxEitr() => MaxEitr;
    public void AddEitr(float v) => Eitr = Mathf.Clamp(Eitr + v, 0f, MaxEitr);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v) => Eitr = Mathf.Max(0f, Eitr - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsEncumbered() => m_inventory.TotalWeight > MaxCarryWeight;

    // ---- Looks

    public int GetPlayerModel() => Model;
    public void SetPlayerModel(int index) => Model = index;
    public void SetBeard(string beard) => Beard = beard ?? "";
    public void SetHair(string hair) => Hair = hair ?? "";
    public void SetSkinColor(Vector3 color) => SkinColor = color;
    public void SetHairColor(Vector3 color) => HairColor = color;

    // ---- Place in the world

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        m_teleporting = true;
        Host.Game($"{PlayerName} teleported to ({Mathf.RoundToInt(pos.x)}, {Mathf.RoundToInt(pos.y)}, {Mathf.RoundToInt(pos.z)})");
        return true;
    }

    /// A teleport lasts until the player's next update (the area there is ready at once).
    public bool IsTeleporting() => m_teleporting;

    public bool IsAttached() => false;

    public Ship GetStandingOnShip() => null;

    public Character GetHoverCreature() => Hovering;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
        => Host.Game($"message to {PlayerName}: {msg}");

    /// Also how the game switches its cheat checks ("bypasscheatchecks" "1"/"0").
    public void AddUniqueKeyValue(string key, string value)
    {
        Uniques[key] = value;
        if (key == "bypasscheatchecks") PlayerProfile.s_bypassCheatChecks = value == "1";
    }

    // ---- Building and crafting

    public Piece GetSelectedPiece() => SelectedPiece;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupPlacementGhost()
    {
    }

    /// Builds the piece where asked; the callers have checked the place.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack)
    {
        Instantiate(piece.gameObject, pos, rot);
        return true;
    }

    /// The hammer's demolish click: nothing here is taken down by it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool RemovePiece() => false;

    /// Builds the selected piece two metres ahead, as a hammer click does; says what happened.
    internal string TryBuild()
    {
        var pos = transform.position + transform.forward * 2f;
        string what = $"{SelectedPiece.name} at ({Mathf.RoundToInt(pos.x)}, {Mathf.RoundToInt(pos.z)})";
        if (Location.IsInsideNoBuildLocation(pos)) return $"{PlayerName} may not build {what}: the place forbids it";
        if (!PrivateArea.CheckAccess(pos, 0f, true, false)) return $"{PlayerName} may not build {what}: a ward protects it";
        SetupPlacementGhost();
        return PlacePiece(SelectedPiece, pos, transform.rotation, true) ? $"{PlayerName} built {what}" : $"{PlayerName}'s hammer left {what} to another builder";
    }

    /// The hammer's demolish click at what the view is on (`game demolish`); says what happened.
    internal string TryRemove() => RemovePiece() ? $"{PlayerName}'s hammer took it down" : $"{PlayerName}'s hammer took nothing down";

    /// The station the player crafts at (null: by hand).
    internal CraftingStation CraftingAt;

    public CraftingStation GetCurrentCraftingStation() => CraftingAt;

    internal void RefreshRecipes() => UpdateKnownRecipesList();

    /// The known recipes: every enabled recipe with an item.
    private void UpdateKnownRecipesList()
    {
        if (!ObjectDB.instance) return;
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe && recipe.m_enabled && recipe.m_item) KnownRecipes.Add(recipe.name);
    }

    /// The pieces the build tools in the inventory offer.
    private void UpdateAvailablePiecesList()
    {
        AvailablePieces.Clear();
        foreach (var item in m_inventory.GetAllItems())
        {
            var table = item.m_shared.m_buildPieces;
            if (!table) continue;
            foreach (var prefab in table.m_pieces)
            {
                var piece = prefab ? prefab.GetComponent<Piece>() : null;
                if (piece && piece.m_enabled) AvailablePieces.Add(piece);
            }
        }
    }

    // ---- Frame

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => true;

    protected override void Update()
    {
        base.Update();
        m_teleporting = false;
        if (m_guardianPowerCooldown > 0f) m_guardianPowerCooldown = Mathf.Max(0f, m_guardianPowerCooldown - Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
    }

    /// A dead player leaves a tombstone holding their items; the game spawns them anew later.
    internal override void Die()
    {
        Health = 0f;
        var grave = new GameObject("Player_tombstone");
        grave.SetActive(false);
        grave.transform.position = transform.position;
        grave.AddComponent<ZNetView>();
        grave.AddComponent<TombStone>();
        var box = grave.AddComponent<Container>();
        box.m_name = PlayerName;
        box.m_width = m_inventory.GetWidth();
        box.m_height = m_inventory.GetHeight();
        grave.SetActive(true);
        foreach (var item in m_inventory.GetAllItems())
        {
            item.m_equipped = false;
            box.GetInventory().AddItem(item);
        }
        m_inventory.RemoveAll();
        // The character keeps what it has left (its skills), so it comes back without the items.
        if (this == m_localPlayer && Game.instance) Game.instance.GetPlayerProfile().SavePlayerData(this);
        Host.Game($"{PlayerName} dies; a tombstone holds their items");
        ZNetScene.Remove(gameObject);
    }
}

/// The local player's input controller (not the cart game's Trash.PlayerController).
public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool InInventoryEtc() => InventoryGui.IsVisible() || StoreGui.IsVisible();

    /// May the player be steered: not in free fly, nor while the chat, the menu, the console or a
    /// text dialog takes the keys (the game's keyboard-and-mouse form).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !GameCamera.InFreeFly() && (!Chat.instance || !Chat.instance.HasFocus()) && !Menu.IsVisible()
        && !Console.IsVisible() && !TextInput.IsVisible() && !Minimap.InTextInput();

    /// What the game asks the controller each frame, asked the same way (for `game input`).
    internal string Asked() => $"TakeInput {TakeInput()}, InInventoryEtc {InInventoryEtc()}";
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;
        public float m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }
}

/// The status effects on one character.
public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    internal SEMan(Character character) => m_character = character;

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(e => e.NameHash == nameHash);

    /// Adds a copy of the effect ObjectDB knows by this hash; one already on restarts when asked.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f, int sourceId = -1)
    {
        var present = GetStatusEffect(nameHash);
        if (present)
        {
            if (resetTime) present.ResetTime();
            return present;
        }
        var asset = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        if (!asset) return null;
        var effect = asset.Copy();
        m_statusEffects.Add(effect);
        Host.Game($"{m_character.DisplayName} gets {effect.name}");
        return effect;
    }

    public void RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        if (se && m_statusEffects.Remove(se)) Host.Game($"{m_character.DisplayName} loses {se.name}");
    }

    internal void RemoveAll()
    {
        foreach (var effect in m_statusEffects.ToList()) RemoveStatusEffect(effect);
    }

    internal void Update(float dt)
    {
        foreach (var effect in m_statusEffects.ToList())
        {
            effect.Time += dt;
            if (effect.m_ttl > 0f && effect.Time >= effect.m_ttl) RemoveStatusEffect(effect);
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed,
        Pickaxes, WoodCutting, Crossbows, Jump, Sneak, Run, Swim, All
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skillType) => m_levels.TryGetValue(skillType, out var level) ? level : 0f;

    /// Every real skill (not None, not All).
    internal static IEnumerable<SkillType> Types => ((SkillType[])Enum.GetValues(typeof(SkillType))).Where(t => t != SkillType.None && t != SkillType.All);

    /// A skill by its name in any letter case; All stands for every skill.
    internal static IEnumerable<SkillType> Named(string name)
    {
        if (!Enum.TryParse(name, true, out SkillType type) || !Enum.IsDefined(typeof(SkillType), type) || type == SkillType.None)
            return new SkillType[0];
        return type == SkillType.All ? Types : new[] { type };
    }

    internal void Set(SkillType type, float level) => m_levels[type] = Mathf.Clamp(level, 0f, 100f);

    internal void Clear() => m_levels.Clear();
}
