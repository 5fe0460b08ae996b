// Stand-in for Valheim's networked objects: the object ids (ZDOID), the objects' shared data
// (ZDO, ZDOVars), their keeper (ZDOMan) and the component that ties a GameObject to one (ZNetView).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    /// The session that made the object, and its number there.
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// One networked object's data: where it is, who owns it and its named values.
public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public Vector3 GetPosition() => m_position;
    internal void SetPosition(Vector3 pos) => m_position = pos;
    public Quaternion GetRotation() => m_rotation;
    internal void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    internal void SetOwner(long uid) => m_owner = uid;

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => m_bools[hash] = value;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    internal bool GetBool(int hash, bool defaultValue = false) => m_bools.TryGetValue(hash, out bool v) ? v : defaultValue;
}

/// Hashes of the named values the game keeps on objects.
public static class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
}

/// Keeps every networked object of the session by id.
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly long m_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    internal ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    internal static long GetSessionID() => instance != null ? instance.m_sessionID : 0L;

    internal ZDO CreateNewZDO(Vector3 position)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++) };
        zdo.SetPosition(position);
        zdo.SetOwner(m_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// Another session's object as this one last heard of it (a peer's character).
    internal void Mirror(ZDOID id, Vector3 position, Quaternion rotation)
    {
        if (id.IsNone()) return;
        if (!m_objectsByID.TryGetValue(id, out var zdo)) m_objectsByID[id] = zdo = new ZDO { m_uid = id };
        zdo.SetOwner(id.UserID);
        zdo.SetPosition(position);
        zdo.SetRotation(rotation);
    }

    internal void DestroyZDO(ZDO zdo)
    {
        if (zdo != null) m_objectsByID.Remove(zdo.m_uid);
    }
}

/// Ties a GameObject to its networked data; the data follows the object's transform.
public class ZNetView : MonoBehaviour
{
    /// Set while copies are made that must not join the network (icons, ghosts).
    public static bool m_forceDisableInit;

    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position);
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.Register(this);
    }

    private void LateUpdate()
    {
        if (m_zdo == null || !IsOwner()) return;
        m_zdo.SetPosition(transform.position);
        m_zdo.SetRotation(transform.rotation);
    }

    private void OnDestroy()
    {
        ZNetScene.Unregister(this);
        ZDOMan.instance?.DestroyZDO(m_zdo);
        m_zdo = null;
    }

    public ZDO GetZDO() => m_zdo;

    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;

    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();

    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner())
        {
            m_zdo.SetOwner(ZDOMan.GetSessionID());
            Stubs.Host.Game("owner of " + name + " is now " + ZDOMan.GetSessionID());
        }
    }
}
