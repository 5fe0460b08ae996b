// Stand-in for the parts of Valheim's location prefabs that tell what a place holds: Location
// (with its no-build area), dungeons (DungeonGenerator, DungeonDB rooms, the entrance Teleport),
// rune stones, vegvisirs, offering bowls and RandomSpawn markers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Location : MonoBehaviour
{
    public bool m_hasInterior;

    private const float NoBuildRadius = 20f;
    private static readonly List<Location> s_allLocations = new List<Location>();

    private void Awake() => s_allLocations.Add(this);

    private void OnDestroy() => s_allLocations.Remove(this);

    /// Building, demolishing and digging are forbidden near a placed location.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        s_allLocations.Any(l => l && l.gameObject.activeInHierarchy && Utils.DistanceXZ(l.transform.position, point) < NoBuildRadius);
}

public class DungeonGenerator : MonoBehaviour
{
    [Flags]
    public enum Theme { None = 0, Crypt = 1, Cave = 2, SunkenCrypt = 4, ForestCrypt = 8, DvergerTown = 16 }

    /// The room themes this dungeon is built from.
    public Theme m_themes;
}

/// The rooms dungeons are built of.
public static class DungeonDB
{
    public class RoomData
    {
        public SoftReferenceableAssets.SoftReference<GameObject> m_prefab;
        public bool m_enabled = true;
        public DungeonGenerator.Theme m_theme;
    }

    private static readonly List<RoomData> s_rooms = new List<RoomData>();

    public static List<RoomData> GetRooms() => s_rooms;
}

/// A way in or out of an interior; its text names the place.
public class Teleport : MonoBehaviour
{
    public string m_enterText = "";
}

/// A stone with a text; with a location name it shows where that location is.
public class RuneStone : MonoBehaviour
{
    public string m_name = "";
    public string m_locationName = "";
    public string m_pinName = "";
}

public class Vegvisir : MonoBehaviour
{
    [Serializable]
    public class VegvisrLocation
    {
        public string m_locationName = "";
        public string m_pinName = "";
    }

    public List<VegvisrLocation> m_locations = new List<VegvisrLocation>();
}

/// Where offerings summon a boss.
public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
}

/// Marks a part of a location that is there only sometimes.
public class RandomSpawn : MonoBehaviour
{
}
