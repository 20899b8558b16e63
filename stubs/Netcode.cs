// Stand-in for Unity Netcode for GameObjects (the package can't be had here): network objects spawned and
// despawned with ids, the spawn manager's tables, named messages written with FastBufferWriter/Reader, and the
// game's RPCs. A host alone sends nothing; a crewmate in a second process reaches the host through Link
// (stubs/NetcodeLink.cs), a loopback connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Only three of the Allocator values that Unity.Collections defines appear here, and the
    /// buffers in this stub ignore the allocator they are given.
    /// </summary>
    public enum Allocator { Invalid, None, Temp }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class NetworkClient
    {
        public ulong ClientId;
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsListening { get; private set; }
        public ulong LocalClientId { get; internal set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        /// <summary>
        /// On a client this table holds the client's own id once the host's welcome arrives,
        /// whereas Netcode throws NotServerException when a client reads ConnectedClients.
        /// </summary>
        public readonly Dictionary<ulong, NetworkClient> ConnectedClients = new Dictionary<ulong, NetworkClient>();
        public readonly List<ulong> ConnectedClientsIds = new List<ulong>();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        /// <summary>Prefabs a crewmate can spawn by hash when the host tells it to.</summary>
        internal readonly Dictionary<uint, GameObject> Prefabs = new Dictionary<uint, GameObject>();
        internal NetcodeLink Link;
        internal ulong NextObjectId = 1;

        private void Awake() => Singleton = this;

        private void OnDestroy()
        {
            if (Singleton == this) Singleton = null;
            Link?.Close();
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            NetworkObject no = prefab.GetComponent<NetworkObject>();
            Prefabs[no.PrefabIdHash] = prefab;
        }

        /// <summary>Starts as host; with a port, crewmates can join on the loopback address.</summary>
        public bool StartHost(int port = 0)
        {
            // This StartHost takes a port, whereas Netcode's StartHost takes no argument and gets
            // the port from its transport.
            Begin(server: true);
            AddClient(ServerClientId);
            SpawnSceneObjects();
            if (port > 0) Link = NetcodeLink.Listen(this, port);
            return true;
        }

        /// <summary>Joins the host listening on the loopback address at this port.</summary>
        public bool StartClient(int port)
        {
            Begin(server: false);
            SpawnSceneObjects();
            // This call blocks until the host's welcome arrives or NetcodeLink.Connect stops
            // waiting, and it returns false if the link fails, whereas Netcode's StartClient
            // returns before the connection is made.
            Link = NetcodeLink.Connect(this, port);
            return Link != null;
        }

        private void Begin(bool server)
        {
            IsServer = server;
            IsClient = true;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        /// <summary>Objects placed in the scene are spawned when the session starts, in creation order, so every
        /// peer that built the same scene gives them the same ids.</summary>
        private void SpawnSceneObjects()
        {
            foreach (NetworkObject no in FindObjectsByType<NetworkObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID))
            {
                if (no.IsSpawned) continue;
                no.IsSceneObject = true;
                no.SpawnLocally(NextObjectId++, ServerClientId);
            }
        }

        internal void AddClient(ulong id)
        {
            if (ConnectedClients.ContainsKey(id)) return;
            ConnectedClients[id] = new NetworkClient { ClientId = id };
            ConnectedClientsIds.Add(id);
            OnClientConnectedCallback?.Invoke(id);
        }

        internal void RemoveClient(ulong id)
        {
            if (!ConnectedClients.Remove(id)) return;
            ConnectedClientsIds.Remove(id);
            OnClientDisconnectCallback?.Invoke(id);
        }

        private void Update() => Link?.Pump();

        public void Shutdown()
        {
            // This Shutdown only closes the link and clears IsListening, leaving IsServer,
            // IsClient, the client tables and the spawned objects as they were, whereas Netcode's
            // shutdown resets them.
            Link?.Close();
            Link = null;
            IsListening = false;
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        /// <summary>The prefab's hash; a copy made by Instantiate keeps it.</summary>
        public uint GlobalObjectIdHash;
        public uint PrefabIdHash => GlobalObjectIdHash;
        public ulong NetworkObjectId { get; private set; }
        public bool IsSpawned { get; private set; }
        public bool? IsSceneObject { get; internal set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// destroyWithScene is ignored in this stub, whereas Netcode uses it to decide whether the
        /// object goes when its scene unloads.
        /// </summary>
        public void Spawn(bool destroyWithScene = false) => SpawnWithOwnership(NetworkManager.ServerClientId, destroyWithScene);

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can spawn network objects.");
            if (IsSpawned) throw new SpawnStateException("Object is already spawned.");
            IsSceneObject = false;
            SpawnLocally(nm.NextObjectId++, clientId);
            nm.Link?.SendSpawn(this);
        }

        internal void SpawnLocally(ulong id, ulong owner)
        {
            NetworkManager nm = NetworkManager.Singleton;
            NetworkObjectId = id;
            OwnerClientId = owner;
            IsSpawned = true;
            nm.SpawnManager.SpawnedObjects[id] = this;
            nm.SpawnManager.SpawnedObjectsList.Add(this);
            InvokeBehaviourNetworkSpawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void InvokeBehaviourNetworkSpawn()
        {
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) b.OnNetworkSpawn();
        }

        /// <summary>
        /// There is no server check and no message here, so the new owner is set on this peer only,
        /// whereas Netcode throws NotServerException on a client and tells every client of the
        /// change.
        /// </summary>
        public void ChangeOwnership(ulong clientId) => OwnerClientId = clientId;

        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsServer) throw new NotServerException("Only the server can despawn network objects.");
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned.");
            nm.Link?.SendDespawn(NetworkObjectId);
            DespawnLocally(destroy);
        }

        /// <summary>A spawned object destroyed on the server (its scene unloaded, say) is gone for every peer.</summary>
        private void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (!IsSpawned || nm == null) return;
            if (nm.IsServer) nm.Link?.SendDespawn(NetworkObjectId);
            IsSpawned = false;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            nm.SpawnManager.SpawnedObjectsList.Remove(this);
        }

        internal void DespawnLocally(bool destroy)
        {
            NetworkManager nm = NetworkManager.Singleton;
            IsSpawned = false;
            nm.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
            nm.SpawnManager.SpawnedObjectsList.Remove(this);
            foreach (NetworkBehaviour b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }
    }

    public class NotServerException : Exception { public NotServerException(string m) : base(m) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string m) : base(m) { } }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>(true);
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }

        [ThreadStatic] private static bool receiving;

        /// <summary>
        /// The start of a ClientRpc's body: on the server the call goes on to every client and runs here too (false),
        /// also while the server handles a crewmate's ServerRpc; a client runs only the one it receives and never
        /// starts one itself (true: skip the body).
        /// </summary>
        protected bool ClientRpcSkip(string method, params object[] args)
        {
            if (!IsServer) return !receiving;
            NetworkManager.Singleton.Link?.SendRpc(this, method, args, toServer: false);
            return false;
        }

        /// <summary>The start of a ServerRpc's body: runs on the server; a client sends it there (true: skip).</summary>
        protected bool ServerRpcSkip(string method, params object[] args)
        {
            // Ownership is not checked here, whereas a Netcode ServerRpc is refused by default
            // unless the caller owns the object.
            if (receiving || IsServer) return false;
            NetworkManager.Singleton?.Link?.SendRpc(this, method, args, toServer: true);
            return true;
        }

        internal void ReceiveRpc(string method, object[] args)
        {
            receiving = true;
            try
            {
                GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                    | System.Reflection.BindingFlags.NonPublic).Invoke(this, args);
            }
            finally { receiving = false; }
        }
    }

    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    public class CustomMessagingManager
    {
        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager) => this.manager = manager;

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => handlers[name] = handler;

        /// <summary>Each target gets the writer's bytes; only a connected peer can be reached.</summary>
        public void SendNamedMessage(string name, IReadOnlyList<ulong> clientIds, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored, and every message goes over the same TCP link,
            // reliable and in order.
            byte[] bytes = writer.ToArray();
            foreach (ulong id in clientIds)
                if (id != manager.LocalClientId) manager.Link?.SendNamed(id, name, bytes);
        }

        internal void Receive(ulong sender, string name, byte[] bytes)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(bytes, Allocator.Temp));
        }
    }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream stream;
        private readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            stream = new MemoryStream(size);
            this.maxSize = maxSize < size ? size : maxSize;
        }

        /// <summary>A length-prefixed array; null is written as an empty one.</summary>
        public void WriteValueSafe(byte[] value)
        {
            value ??= Array.Empty<byte>();
            if (stream.Length + 4 + value.Length > maxSize) throw new OverflowException("Writing past the end of the buffer");
            stream.Write(BitConverter.GetBytes(value.Length), 0, 4);
            stream.Write(value, 0, value.Length);
        }

        public byte[] ToArray() => stream.ToArray();

        public void Dispose() => stream?.Dispose();
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] data;
        private int position;

        public FastBufferReader(byte[] buffer, Allocator allocator)
        {
            data = buffer;
            position = 0;
        }

        public void ReadValueSafe(out byte[] value)
        {
            if (position + 4 > data.Length) throw new OverflowException("Reading past the end of the buffer");
            int length = BitConverter.ToInt32(data, position);
            position += 4;
            if (length < 0 || position + length > data.Length) throw new OverflowException("Reading past the end of the buffer");
            value = new byte[length];
            Array.Copy(data, position, value, 0, length);
            position += length;
        }

        public void Dispose() { }
    }
}
