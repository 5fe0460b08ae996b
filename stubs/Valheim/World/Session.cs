// Stand-in for Valheim's game session and menus: Game (the running world on this machine),
// World, PlayerProfile, FejdStartup (the main menu), Menu (the in-game menu), Achievements,
// Version and FileHelpers; and Stubs.ValheimSession, what the host sets before a session starts.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Stubs
{
    /// What the host decides before a session: who plays, on which world, where saves go.
    public static class ValheimSession
    {
        public static string PlayerName = "Host";
        public static long PlayerId = 1001;
        public static string PlatformId = "Steam_1001";
        /// This machine's session id (ZNet.GetUID()).
        public static long SessionId = 1001;
        /// The world a server runs (none on a client).
        public static World World;
        /// The port a server opens on 127.0.0.1 for clients (`--serve`), or 0.
        public static int ServePort;
        /// The port of the server a client joins on 127.0.0.1 (`--join`), or 0 for a server.
        public static int JoinPort;
        /// Seconds on a new world's clock (a saved world keeps its own).
        public static double StartTime;
        /// Folder for world files, the admin and ban lists and characters.
        public static string SaveFolder = "valheim";
        /// Spawns the local player (the host's content does it); Game.SpawnPlayer calls it.
        public static Func<string, long, Player> SpawnPlayer;
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
}

public enum PlayerStatType { Deaths, Jumps, Builds, Crafts, EnemyKills, ItemsPickedUp, CheatsUsed }

public static class Version
{
    public enum Player { First = 1, Current = 47 }

    /// Player data layouts, oldest first.
    public enum PlayerData
    {
        First = 1, Appearance, MaxHealth, Model, EquipQueue, MaxStamina, Metadata, SearchRand, Backpack,
        TutorialPortals, Stamina, MaxEitr, AdventurePoints, Localized, MapReclaimed, ModifierHash,
        EquipableCount, RemovedEquipment, Relocated, ForegroundWorld, MapData
    }

    /// Inventory item layouts, oldest first.
    public enum Item { First = 1, Variant, Crafter, Durability, DamageModifiers, Quality, Weapon, Set, UniqueId, StaticData, ObjectId }

    public static bool IsPlayerVersionCompatible(Player version) => version >= Player.First && version <= Player.Current;

    public static string GetVersionString(bool includeMercurialHash = false) => "0.0.1-standin";
}

/// A world file: name, id, time, global keys and who has played on it.
public class World
{
    internal string m_name;
    internal long m_uid;
    internal double m_netTime;
    internal readonly Dictionary<string, string> m_globalKeys = new Dictionary<string, string>();
    public List<ZNet.CrossNetworkUserInfo> m_playerHistory = new List<ZNet.CrossNetworkUserInfo>();

    public World(string name, long uid)
    {
        m_name = name;
        m_uid = uid;
    }

    internal string GetPath() => Path.Combine(Stubs.ValheimSession.SaveFolder, "worlds", m_name + ".fwl");

    /// Reads what an earlier save wrote; false when there is no file.
    internal bool Load()
    {
        if (!File.Exists(GetPath())) return false;
        try
        {
            var pkg = new ZPackage(File.ReadAllBytes(GetPath()));
            m_uid = pkg.ReadLong();
            m_netTime = pkg.ReadDouble();
            m_globalKeys.Clear();
            for (int n = pkg.ReadInt(); n > 0; n--) m_globalKeys[pkg.ReadString()] = pkg.ReadString();
            m_playerHistory.Clear();
            for (int n = pkg.ReadInt(); n > 0; n--)
                m_playerHistory.Add(new ZNet.CrossNetworkUserInfo { m_id = new PlatformUserID(pkg.ReadString()), m_displayName = pkg.ReadString() });
            return true;
        }
        catch (IOException)
        {
            m_globalKeys.Clear();
            m_playerHistory.Clear();
            Stubs.Host.Game($"world file {Path.GetFileName(GetPath())} unreadable; a new world starts");
            return false;
        }
    }

    internal void Save()
    {
        var pkg = new ZPackage();
        pkg.Write(m_uid);
        pkg.Write(m_netTime);
        pkg.Write(m_globalKeys.Count);
        foreach (var key in m_globalKeys) { pkg.Write(key.Key); pkg.Write(key.Value); }
        pkg.Write(m_playerHistory.Count);
        foreach (var user in m_playerHistory) { pkg.Write(user.m_id.ToString()); pkg.Write(user.m_displayName); }
        Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
        File.WriteAllBytes(GetPath(), pkg.GetArray());
        Stubs.Host.Game($"world {m_name} saved ({Path.GetFileName(GetPath())})");
    }
}

/// A character: name, id, stats, per-world points and map, and the player's data.
public class PlayerProfile
{
    private class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint = false;
        public Vector3 m_spawnPoint = Vector3.zero;
        public bool m_haveLogoutPoint = false;
        public Vector3 m_logoutPoint = Vector3.zero;
        public bool m_haveDeathPoint = false;
        public Vector3 m_deathPoint = Vector3.zero;
        public Vector3 m_homePoint = Vector3.zero;
        public byte[] m_mapData;
    }

    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownWorldKeys = new Dictionary<string, float>();
        public Dictionary<string, float> m_knownCommands = new Dictionary<string, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };
        public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_pickableStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_foodEatenStats = new Dictionary<string, float>();
        public Dictionary<string, float> m_piecesPlacedStats = new Dictionary<string, float>();
    }

    /// Cheats do not mark items and places as cheated (the panel's achievements switch).
    public static bool s_bypassCheatChecks;

    public FileHelpers.FileSource m_fileSource;
    public bool m_firstSpawn = true;
    public bool m_usedCheats;
    public DateTime m_dateCreated = DateTime.Now;
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    private readonly string m_filename;
    private string m_playerName = "";
    private long m_playerID;
    private string m_startSeed = "";
    private byte[] m_playerData;
    private Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();

    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename;
        m_fileSource = fileSource;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
    public void SetName(string name) => m_playerName = name;
    public long GetPlayerID() => m_playerID;

    internal void SetPlayerID(long id) => m_playerID = id;

    private WorldPlayerData GetWorldData(long worldUID)
    {
        if (!m_worldData.TryGetValue(worldUID, out var data)) m_worldData[worldUID] = data = new WorldPlayerData();
        return data;
    }

    internal byte[] MapData(long worldUID) => GetWorldData(worldUID).m_mapData;

    internal void MapData(long worldUID, byte[] data) => GetWorldData(worldUID).m_mapData = data;

    /// Copies the player into the profile's player data: counters, the inventory, the look and
    /// the skills.
    public void SavePlayerData(Player player)
    {
        var p = new ZPackage();
        p.Write((int)Version.PlayerData.MapData);
        p.Write(0f);                        // equip queue
        p.Write(player.Health);
        p.Write(player.MaxStamina);
        p.Write(player.MaxEitr);
        p.Write("");                        // modifier hash
        p.Write(player.Stamina);
        p.Write((int)Version.Item.ObjectId);
        var items = player.GetInventory().GetAllItems();
        p.Write((ushort)items.Count);
        foreach (var item in items)
        {
            p.Write(item.PrefabName);
            p.Write(item.m_stack);
            p.Write(item.m_durability);
            p.Write(item.m_gridPos);
            p.Write(item.m_equipped);
            p.Write(item.m_quality);
            p.Write(item.m_variant);
        }
        p.Write(0);                         // known recipes
        p.Write(0);                         // known stations
        p.Write(0);                         // known materials
        p.Write(0);                         // shown tutorials
        p.Write(0);                         // uniques
        p.Write(0);                         // trophies
        p.Write(0);                         // known biomes
        p.Write(0);                         // known texts
        p.Write(player.Beard);
        p.Write(player.Hair);
        p.Write(player.SkinColor);
        p.Write(player.HairColor);
        p.Write(player.Model);
        var skills = Skills.Types.Where(t => player.GetSkills().GetSkillLevel(t) > 0f).ToList();
        p.Write(skills.Count);
        foreach (var skill in skills)
        {
            p.Write((int)skill);
            p.Write(player.GetSkills().GetSkillLevel(skill));
        }
        m_playerData = p.GetArray();
    }

    /// Puts the profile onto a freshly spawned player: its name, and what SavePlayerData kept
    /// (inventory, look, skills) when there is any.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPlayerData(Player player)
    {
        player.PlayerName = m_playerName;
        player.PlayerID = m_playerID;
        if (m_playerData == null) return;
        var p = new ZPackage(m_playerData);
        p.ReadInt();
        for (int n = 0; n < 4; n++) p.ReadSingle();
        p.ReadString();
        p.ReadSingle();
        var version = (Version.Item)p.ReadInt();
        player.GetInventory().RemoveAll();
        for (int n = p.ReadUShort(); n > 0; n--) player.GetInventory().AddItem(ItemDrop.ItemData.Load(p, version));
        for (int n = 0; n < 8; n++) p.ReadInt();
        player.SetBeard(p.ReadString());
        player.SetHair(p.ReadString());
        player.SetSkinColor(p.ReadVector3());
        player.SetHairColor(p.ReadVector3());
        player.SetPlayerModel(p.ReadInt());
        player.GetSkills().Clear();
        for (int n = p.ReadInt(); n > 0; n--) player.GetSkills().Set((Skills.SkillType)p.ReadInt(), p.ReadSingle());
    }

    private string FilePath => Path.Combine(Stubs.ValheimSession.SaveFolder, "characters", m_filename + ".fch");

    /// Reads the character file if there is one.
    internal void Load()
    {
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(FilePath)) return;
        try
        {
            var p = new ZPackage(File.ReadAllBytes(FilePath));
            m_playerName = p.ReadString();
            m_playerID = p.ReadLong();
            m_usedCheats = p.ReadBool();
            m_firstSpawn = p.ReadBool();
            m_startSeed = p.ReadString();
            m_playerData = p.ReadBool() ? p.ReadByteArray() : null;
            for (int n = p.ReadInt(); n > 0; n--)
            {
                long world = p.ReadLong();
                GetWorldData(world).m_mapData = p.ReadBool() ? p.ReadByteArray() : null;
            }
        }
        catch (IOException)
        {
            Stubs.Host.Game($"character file {Path.GetFileName(FilePath)} unreadable; a new character starts");
        }
    }

    /// Writes the character file; false when it cannot be written.
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        try
        {
            var p = new ZPackage();
            p.Write(m_playerName);
            p.Write(m_playerID);
            p.Write(m_usedCheats);
            p.Write(m_firstSpawn);
            p.Write(m_startSeed ?? "");
            p.Write(m_playerData != null);
            if (m_playerData != null) p.Write(m_playerData);
            p.Write(m_worldData.Count);
            foreach (var world in m_worldData)
            {
                p.Write(world.Key);
                p.Write(world.Value.m_mapData != null);
                if (world.Value.m_mapData != null) p.Write(world.Value.m_mapData);
            }
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, p.GetArray());
            Stubs.Host.Game($"character {m_playerName} saved ({Path.GetFileName(path)})");
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}

/// Whether this character has confirmed cheating (`confirmcheats`).
public static class Achievements
{
    public static bool IsCheatedAtAll() => Game.instance && Game.instance.GetPlayerProfile().m_usedCheats;
}

/// The main menu (no world loaded).
public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

/// The in-game menu (ESC) with its manual save.
public class Menu : MonoBehaviour
{
    internal static Menu instance;

    private bool m_open;
    /// Seconds since the session started before the next manual save is allowed.
    private int m_manualSaveCooldownUntil;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance && instance.m_open;

    internal void SetOpen(bool open) => m_open = open;

    /// The menu's Save button (once a minute).
    internal void ClickSave() => OnManualSave();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnManualSave()
    {
        if (Time.time < m_manualSaveCooldownUntil) return;
        m_manualSaveCooldownUntil = (int)Time.time + 60;
        if (ZNet.instance) ZNet.instance.Save(false);
        if (Game.instance) Game.instance.SavePlayerProfile(false);
    }
}

/// The running world on this machine: the local character's profile, spawning, saving, logout
/// and the forced player count for difficulty.
public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private PlayerProfile m_playerProfile;
    /// Players the difficulty counts, 0 = as many as are near.
    private int m_forcePlayers;
    private bool m_firstSpawn = true;
    private float m_respawnAt;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_playerProfile = new PlayerProfile(Stubs.ValheimSession.PlayerName.ToLowerInvariant(), FileHelpers.FileSource.Local);
        m_playerProfile.Load();
        m_playerProfile.SetName(Stubs.ValheimSession.PlayerName);
        m_playerProfile.SetPlayerID(Stubs.ValheimSession.PlayerId);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        UpdateRespawn(Time.deltaTime);
    }

    /// Spawns the local player when there is none: at once the first time, 5 s after a death.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRespawn(float dt)
    {
        if (Player.m_localPlayer || (!m_firstSpawn && Time.time < m_respawnAt) || ZNet.instance && !ZNet.instance.InWorld()) return;
        m_respawnAt = Time.time + 5f;
        SpawnPlayer(Vector3.zero);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private Player SpawnPlayer(Vector3 spawnPoint)
    {
        var spawn = Stubs.ValheimSession.SpawnPlayer;
        bool first = m_firstSpawn;
        m_firstSpawn = false;
        if (spawn == null) return null;
        Player player = spawn(m_playerProfile.GetName(), m_playerProfile.GetPlayerID());
        if (!player) return null;
        if (!first) player.transform.position = spawnPoint;
        m_playerProfile.m_firstSpawn = false;
        m_playerProfile.LoadPlayerData(player);
        return player;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SavePlayerProfile(bool setLogoutPoint)
    {
        if (Minimap.instance) Minimap.instance.SaveMapData();
        if (Player.m_localPlayer) m_playerProfile.SavePlayerData(Player.m_localPlayer);
        m_playerProfile.Save();
    }

    /// Leaves the world: saves if asked, then back to the main menu if asked.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout(bool save = true, bool changeToStartScene = true)
    {
        if (save)
        {
            SavePlayerProfile(true);
            if (ZNet.instance) ZNet.instance.Save(true);
        }
        Stubs.Host.Game("logged out of " + (ZNet.instance ? ZNet.instance.GetWorldName() : "the world"));
        foreach (ZNetView view in FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            if (view.GetZDO() != null) Destroy(view.gameObject);
        Destroy(gameObject);
        if (changeToStartScene) new GameObject("_Menu").AddComponent<FejdStartup>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPause() => !ZNet.instance || (ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count == 0);

    public void SetForcePlayerDifficulty(int players)
    {
        m_forcePlayers = Math.Max(0, players);
        Stubs.Host.Game(m_forcePlayers > 0 ? $"difficulty counts {m_forcePlayers} players" : "difficulty counts the players near");
    }

    /// The players the difficulty counts around a point: the forced count, else those within 200 m.
    public int GetPlayerDifficulty(Vector3 pos)
    {
        if (m_forcePlayers > 0) return m_forcePlayers;
        int near = 0;
        foreach (Player p in Player.GetAllPlayers())
            if (Vector3.Distance(p.transform.position, pos) < 200f) near++;
        return Math.Max(1, near);
    }
}
