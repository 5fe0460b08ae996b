// Stand-in for Valheim's world map and zones: Minimap (explored cells, pins, map data),
// Heightmap's biomes, ZoneSystem (zones, global keys, location kinds and placed locations),
// Vector2i, Utils, and the string hash the game keys its data on.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public bool Equals(Vector2i other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2i other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y;
    public static bool operator ==(Vector2i a, Vector2i b) => a.Equals(b);
    public static bool operator !=(Vector2i a, Vector2i b) => !a.Equals(b);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static class Utils
{
    /// The horizontal distance, ignoring height.
    public static float DistanceXZ(Vector3 a, Vector3 b)
    {
        float dx = a.x - b.x, dz = a.z - b.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    /// An object's name without the "(Clone)" its copies get.
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public static class StringExtensionMethods
{
    /// A hash that is the same in every run and on every machine.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4, Mountain = 8, Plains = 16, Mistlands = 32,
        AshLands = 64, DeepNorth = 128, Ocean = 256
    }
}

/// The map: which cells the player has seen, and the pins on it.
public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
    }

    public static Minimap instance;

    /// Cells per side, each CellSize metres, centred on the world's middle.
    private const int Size = 64;
    private const float CellSize = 320f;
    private const float ExploreRadius = 100f;

    private readonly bool[] m_explored = new bool[Size * Size];
    /// Cells others explored (shared at a map table).
    private readonly bool[] m_exploredOthers = new bool[Size * Size];
    private readonly List<PinData> m_pins = new List<PinData>();
    private bool m_largeMap = false;

    private void Awake() => instance = this;

    private void Start() => LoadMapData();

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        if (Player.m_localPlayer) Explore(Player.m_localPlayer.transform.position, ExploreRadius);
    }

    public static bool IsOpen() => instance && instance.m_largeMap;

    /// A pin's name is being typed.
    public static bool InTextInput() => false;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name ?? "", m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        Stubs.Host.Game($"map pin \"{pin.m_name}\" at ({Mathf.RoundToInt(pos.x)}, {Mathf.RoundToInt(pos.z)})");
        return pin;
    }

    public void RemovePin(PinData pin)
    {
        if (m_pins.Remove(pin)) Stubs.Host.Game($"map pin \"{pin.m_name}\" at ({Mathf.RoundToInt(pin.m_pos.x)}, {Mathf.RoundToInt(pin.m_pos.z)}) removed");
    }

    internal int ExploredCount => m_explored.Count(e => e);
    internal int CellCount => m_explored.Length;

    internal void Explore(Vector3 pos, float radius)
    {
        for (int cy = 0; cy < Size; cy++)
            for (int cx = 0; cx < Size; cx++)
            {
                var centre = new Vector3((cx - Size / 2 + 0.5f) * CellSize, 0f, (cy - Size / 2 + 0.5f) * CellSize);
                if (Utils.DistanceXZ(centre, pos) <= radius + CellSize * 0.71f) m_explored[cy * Size + cx] = true;
            }
    }

    internal void ExploreAll()
    {
        for (int i = 0; i < m_explored.Length; i++) m_explored[i] = true;
    }

    internal void ResetMap()
    {
        Array.Clear(m_explored, 0, m_explored.Length);
    }

    /// Reads this world's map from the character: format 8, then a gzip block with the size, one
    /// byte per cell explored by the player and by others, the saved pins and the public flag.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadMapData()
    {
        long world = ZNet.instance ? ZNet.instance.GetWorldUID() : 0L;
        byte[] data = Game.instance && world != 0L ? Game.instance.GetPlayerProfile().MapData(world) : null;
        if (data == null) return;
        var outer = new BinaryReader(new MemoryStream(data));
        if (outer.ReadInt32() != 8) return;
        var raw = new MemoryStream();
        using (var zip = new GZipStream(new MemoryStream(outer.ReadBytes(outer.ReadInt32())), CompressionMode.Decompress)) zip.CopyTo(raw);
        raw.Position = 0;
        var r = new BinaryReader(raw);
        int size = r.ReadInt32(), cells = size * size;
        byte[] own = r.ReadBytes(cells), others = r.ReadBytes(cells);
        for (int i = 0; i < Math.Min(cells, m_explored.Length); i++)
        {
            m_explored[i] = own[i] != 0;
            m_exploredOthers[i] = others[i] != 0;
        }
        m_pins.RemoveAll(p => p.m_save);
        for (int n = r.ReadInt32(); n > 0; n--)
        {
            m_pins.Add(new PinData { m_name = r.ReadString(), m_pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()), m_type = (PinType)r.ReadInt32(), m_checked = r.ReadBoolean(), m_save = true });
            r.ReadInt64();                  // owner
            r.ReadString();                 // author
        }
    }

    /// Writes this world's map into the character, as LoadMapData reads it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void SaveMapData()
    {
        long world = ZNet.instance ? ZNet.instance.GetWorldUID() : 0L;
        if (!Game.instance || world == 0L) return;
        var raw = new MemoryStream();
        var w = new BinaryWriter(raw);
        w.Write(Size);
        w.Write(m_explored.Select(e => e ? (byte)1 : (byte)0).ToArray());
        w.Write(m_exploredOthers.Select(e => e ? (byte)1 : (byte)0).ToArray());
        var saved = m_pins.Where(p => p.m_save).ToList();
        w.Write(saved.Count);
        foreach (var pin in saved)
        {
            w.Write(pin.m_name);
            w.Write(pin.m_pos.x);
            w.Write(pin.m_pos.y);
            w.Write(pin.m_pos.z);
            w.Write((int)pin.m_type);
            w.Write(pin.m_checked);
            w.Write(0L);                    // owner
            w.Write("");                    // author
        }
        w.Write(false);                     // public position
        var packed = new MemoryStream();
        using (var zip = new GZipStream(packed, CompressionLevel.Fastest, true)) zip.Write(raw.ToArray(), 0, (int)raw.Length);
        var data = new MemoryStream();
        var outer = new BinaryWriter(data);
        outer.Write(8);
        outer.Write((int)packed.Length);
        outer.Write(packed.ToArray());
        Game.instance.GetPlayerProfile().MapData(world, data.ToArray());
    }
}

/// The world's zones, global keys and locations: the kinds (m_locations) and the placed ones.
public class ZoneSystem : MonoBehaviour
{
    public enum SpawnMode { Full, Client, Ghost }

    /// A kind of location: its prefab and the biomes it is placed in.
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public Heightmap.Biome m_biome;
    }

    /// A location placed in the world.
    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
    }

    public static ZoneSystem instance;

    private const float ZoneSize = 64f;

    public List<ZoneLocation> m_locations = new List<ZoneLocation>();

    private readonly List<LocationInstance> m_locationInstances = new List<LocationInstance>();
    /// On a client: the keys the server sent; on a server the world's.
    private readonly Dictionary<string, string> m_clientKeys = new Dictionary<string, string>();

    private void Awake()
    {
        instance = this;
        ZRoutedRpc.instance?.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
        ZRoutedRpc.instance?.Register<string>("RemoveGlobalKey", RPC_RemoveGlobalKey);
        ZRoutedRpc.instance?.Register<ZPackage>("GlobalKeys", RPC_GlobalKeys);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private Dictionary<string, string> GlobalKeys => ZNet.World != null ? ZNet.World.m_globalKeys : m_clientKeys;

    public static Vector2i GetZone(Vector3 point) =>
        new Vector2i(Mathf.FloorToInt((point.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((point.z + ZoneSize / 2f) / ZoneSize));

    public List<LocationInstance> GetLocationList() => m_locationInstances;

    /// A key's value ("" for a key without one); false when the key is not set.
    public bool GetGlobalKey(string name, out string value)
    {
        return GlobalKeys.TryGetValue(name.ToLowerInvariant(), out value);
    }

    /// "name" or "name value"; the server keeps it.
    public void SetGlobalKey(string name) => ZRoutedRpc.instance?.InvokeRoutedRPC(ServerUid(), "SetGlobalKey", name);

    public void RemoveGlobalKey(string name) => ZRoutedRpc.instance?.InvokeRoutedRPC(ServerUid(), "RemoveGlobalKey", name);

    private static long ServerUid()
    {
        ZNetPeer server = ZNet.instance ? ZNet.instance.GetServerPeer() : null;
        return server != null ? server.m_uid : ZNet.GetUID();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name)
    {
        string text = name.ToLowerInvariant();
        int space = text.IndexOf(' ');
        string key = space < 0 ? text : text.Substring(0, space);
        GlobalKeys[key] = space < 0 ? "" : text.Substring(space + 1);
        Stubs.Host.Game("global key set: " + text);
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RemoveGlobalKey(long sender, string name)
    {
        if (!GlobalKeys.Remove(name.ToLowerInvariant())) return;
        Stubs.Host.Game("global key removed: " + name.ToLowerInvariant());
        SendGlobalKeys(ZRoutedRpc.Everybody);
    }

    /// A server sends all its keys to a client (on join) or to every client (on a change).
    internal void SendGlobalKeys(long target)
    {
        if (ZNet.World == null || !ZNet.instance || ZNet.instance.GetPeers().Count == 0) return;
        var pkg = new ZPackage();
        pkg.Write(GlobalKeys.Count);
        foreach (var key in GlobalKeys)
        {
            pkg.Write(key.Key);
            pkg.Write(key.Value);
        }
        ZRoutedRpc.instance?.InvokeRoutedRPC(target, "GlobalKeys", pkg);
    }

    /// A client replaces its keys with the server's.
    private void RPC_GlobalKeys(long sender, ZPackage pkg)
    {
        if (ZNet.World != null) return;
        m_clientKeys.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_clientKeys[pkg.ReadString()] = pkg.ReadString();
        Stubs.Host.Game($"global keys received ({m_clientKeys.Count})");
    }

    /// Places a location's prefab; null when the prefab is not loaded.
    private GameObject SpawnLocation(ZoneLocation location, int seed, Vector3 pos, Quaternion rot, SpawnMode mode,
        List<GameObject> spawnedGhostObjects, bool notCheated)
    {
        GameObject prefab = location.m_prefab.Asset;
        if (!prefab) return null;
        GameObject placed = Instantiate(prefab, pos, rot);
        placed.SetActive(true);
        m_locationInstances.Add(new LocationInstance { m_location = location, m_position = pos });
        Stubs.Host.Game($"location {location.m_prefabName} placed at {Mathf.RoundToInt(pos.x)} {Mathf.RoundToInt(pos.z)}");
        return placed;
    }
}

/// Assets loaded on demand by reference.
public static class SoftReferenceableAssets
{
    public enum LoadResult { Succeeded, Canceled, Failed }

    public struct AssetID
    {
        internal int m_hash;

        public override string ToString() => m_hash.ToString("x8");
    }

    /// A loaded asset and how many references hold it loaded.
    internal class Loaded
    {
        internal UnityEngine.Object m_asset;
        internal int m_loads;
    }

    public struct SoftReference<T> where T : UnityEngine.Object
    {
        public AssetID m_assetID;
        private Loaded m_entry;

        public SoftReference(T asset)
        {
            m_assetID = new AssetID { m_hash = asset.name.GetStableHashCode() };
            m_entry = new Loaded { m_asset = asset };
        }

        public bool IsValid => m_entry != null;
        public string Name => m_entry?.m_asset.name;
        public bool IsLoaded => m_entry != null && m_entry.m_loads > 0;
        public T Asset => IsLoaded ? (T)m_entry.m_asset : null;

        public void Load()
        {
            if (m_entry != null) m_entry.m_loads++;
        }

        public void Release()
        {
            if (m_entry != null && m_entry.m_loads > 0) m_entry.m_loads--;
        }

        /// An asset that is gone (destroyed with its bundle) fails to load.
        public void LoadAsync(Action<AssetID, LoadResult> onLoaded)
        {
            Load();
            onLoaded(m_assetID, IsLoaded && m_entry.m_asset ? LoadResult.Succeeded : LoadResult.Failed);
        }
    }
}
