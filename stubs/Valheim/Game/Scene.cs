// Stand-in for Valheim's ZNetScene: the prefab registry and the networked objects living in the
// scene (each ZNetView registers here with its ZDO). Objects whose ZDO is gone are removed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Stubs;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);

    /// The ground and objects are always loaded here.
    public bool IsAreaReady(Vector3 point) => true;

    /// Removes a networked object from the world.
    public void Destroy(GameObject go)
    {
        if (!go) return;
        Host.Game($"{Utils.GetPrefabName(go)} removed");
        Object.Destroy(go);
    }

    /// The same without a line (a death says its own).
    internal static void Remove(GameObject go)
    {
        if (go) Object.Destroy(go);
    }

    /// A view with a ZDO joins the scene's objects (ZNetView calls this).
    internal static void Register(ZNetView view)
    {
        var zdo = view.GetZDO();
        if (instance && zdo != null) instance.m_instances[zdo] = view;
    }

    internal static void Unregister(ZNetView view)
    {
        if (!instance) return;
        foreach (var pair in instance.m_instances.Where(p => p.Value == view).ToList()) instance.m_instances.Remove(pair.Key);
    }

    private void Update()
    {
        var near = m_instances.Where(p => p.Value && p.Value.IsValid()).Select(p => p.Key).ToList();
        RemoveObjects(near, new List<ZDO>());
    }

    /// Removes the instances whose ZDO is in neither list.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> distantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects.Concat(distantObjects));
        foreach (var pair in m_instances.Where(p => !keep.Contains(p.Key)).ToList())
        {
            m_instances.Remove(pair.Key);
            if (pair.Value) Object.Destroy(pair.Value.gameObject);
        }
    }
}
