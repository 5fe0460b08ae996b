// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): one session on this machine, either
// the host or a client; ownership and networked values are plain fields.
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; set; }
        public ulong LocalClientId { get; set; }
        public NetworkConfig NetworkConfig { get; } = new NetworkConfig();

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
        }
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new NetworkPrefabs();
    }

    public class NetworkPrefabs
    {
        internal readonly List<NetworkPrefab> List = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => List;
        public void Add(NetworkPrefab prefab) => List.Add(prefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Anyone can set the owner here and no message is sent, whereas in Netcode only the server
        /// changes ownership.
        /// </summary>
        public ulong OwnerClientId { get; set; }
        public bool IsOwner => NetworkManager.Singleton != null && NetworkManager.Singleton.LocalClientId == OwnerClientId;
    }

    public class NetworkVariable<T>
    {
        public NetworkVariable(T value = default) { Value = value; }
        public T Value { get; set; }
    }
}
