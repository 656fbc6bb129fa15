// Stand-in for Unity Netcode for GameObjects (Unity.Netcode.Runtime): one peer, the host (server
// and client at once) or a client. NetworkObjects spawn and despawn locally; a hand-written client
// RPC's message is delivered to this peer's client through the handler registered for its id, and
// to the copies held by client peers joined to this server in the same process. For those peers it
// also plays the part of Netcode's generated RPC code (see Rpcs below).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;

namespace Unity.Netcode
{
    [AttributeUsage(AttributeTargets.Method)]
    public class ClientRpcAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class ServerRpcAttribute : Attribute
    {
        public bool RequireOwnership = true;
    }

    public enum RpcDelivery { Reliable }

    public struct ClientRpcSendParams
    {
        public IReadOnlyList<ulong> TargetClientIds;
    }

    public struct ClientRpcParams
    {
        public ClientRpcSendParams Send;
    }

    public struct ServerRpcReceiveParams
    {
        public ulong SenderClientId;
    }

    public struct ServerRpcParams
    {
        public ServerRpcReceiveParams Receive;
    }

    public struct __RpcParams
    {
        public ClientRpcParams Client;
    }

    public struct FastBufferWriter : IDisposable
    {
        internal List<byte> Bytes;

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            Bytes.AddRange(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)).ToArray());
        }

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _bytes;
        private int _position;
        internal FastBufferReader(byte[] bytes) { _bytes = bytes; _position = 0; }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            int size = Marshal.SizeOf<T>();
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_bytes, _position, size));
            _position += size;
        }

        public void Dispose() { }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs { get; } = new();
        public void Add(NetworkPrefab prefab) => Prefabs.Add(prefab);
        public bool Contains(GameObject prefab) => Prefabs.Any(p => p.Prefab == prefab);
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs { get; } = new();
    }

    public class NetworkManager : MonoBehaviour
    {
        public delegate void RpcReceiveHandler(NetworkBehaviour target, FastBufferReader reader, __RpcParams rpcParams);

        /// <summary>Receive handlers by RPC id, filled by the project's RuntimeInitializeOnLoadMethods.</summary>
        public static readonly Dictionary<uint, RpcReceiveHandler> __rpc_func_table = new();

        public static NetworkManager Singleton { get; private set; }
        private ulong _nextObjectId = 1;
        internal readonly Dictionary<ulong, NetworkObject> Spawned = new();
        internal readonly List<NetworkManager> Peers = new();
        private NetworkManager _server;

        public NetworkConfig NetworkConfig { get; } = new();
        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        public bool IsListening { get; private set; }
        /// <summary>No peer shuts down here, so a shutdown is never under way.</summary>
        public bool ShutdownInProgress { get; private set; }
        public ulong LocalClientId { get; private set; }

        private void Awake() => Singleton = this;
        private void OnDestroy() { if (Singleton == this) Singleton = null; }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (!NetworkConfig.Prefabs.Contains(prefab)) NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        public bool StartHost()
        {
            IsServer = IsClient = IsListening = true;
            LocalClientId = 0;
            return true;
        }

        /// <summary>A client peer; its local client id is given, as the server assigns it.</summary>
        public bool StartClient(ulong clientId = 1)
        {
            IsServer = false;
            IsClient = IsListening = true;
            LocalClientId = clientId;
            return true;
        }

        /// <summary>A client peer joined to a server running in the same process.</summary>
        public bool StartClient(ulong clientId, NetworkManager server)
        {
            StartClient(clientId);
            server.Peers.Add(this);
            _server = server;
            Rpcs.Carry();
            return true;
        }

        /// <summary>This peer's spawned copy of another peer's behaviour, or null.</summary>
        internal NetworkBehaviour CopyOf(NetworkBehaviour b) =>
            Spawned.TryGetValue(b.NetworkObjectId, out var o) && o != null ? o.GetComponentsInChildren<NetworkBehaviour>(true).First(c => c.GetType() == b.GetType()) : null;

        /// <summary>On a client peer: its copy of the server's object of that id, spawned here, outside the server's physics.</summary>
        public void SpawnReplica(NetworkObject copy, ulong networkObjectId)
        {
            copy.Manager = this;
            copy.NetworkObjectId = networkObjectId;
            copy.IsSpawned = true;
            Spawned[networkObjectId] = copy;
            foreach (var t in copy.GetComponentsInChildren<Transform>(true)) t.gameObject.OnJoinedPeer = true;
            foreach (var b in copy.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        internal ulong Register(NetworkObject o)
        {
            ulong id = _nextObjectId++;
            Spawned[id] = o;
            return id;
        }

        internal void Deliver(NetworkBehaviour target, uint rpcId, byte[] message, ClientRpcParams rpcParams)
        {
            foreach (var peer in Peers)
                if (peer.CopyOf(target) is { } copy) peer.Deliver(copy, rpcId, message, rpcParams);
            if (!IsClient) return;
            var targets = rpcParams.Send.TargetClientIds;
            if (targets != null && !targets.Contains(LocalClientId)) return;
            if (!__rpc_func_table.TryGetValue(rpcId, out var handler)) return;
            handler(target, new FastBufferReader(message), new __RpcParams { Client = rpcParams });
        }

        /// <summary>
        /// What Netcode's generated code does for the [ClientRpc]/[ServerRpc] methods that are not
        /// written out by hand: once a client peer joins, every such method of every NetworkBehaviour
        /// is patched so that a client RPC called on the server's object also runs on each targeted
        /// joined peer's copy, and a server RPC called on a joined peer's copy runs on the server's
        /// object instead, with the peer's id as sender. Hand-written ones do nothing on a copy's call.
        /// </summary>
        private static class Rpcs
        {
            private static readonly Harmony Harmony = new("Unity.Netcode.Rpcs");
            private static readonly HashSet<MethodBase> Carried = new();

            public static void Carry()
            {
                string netcode = typeof(NetworkBehaviour).Assembly.GetName().Name;
                foreach (var type in AppDomain.CurrentDomain.GetAssemblies()
                             .Where(a => a.GetReferencedAssemblies().Any(r => r.Name == netcode)).SelectMany(a => a.GetTypes())
                             .Where(t => t.IsSubclassOf(typeof(NetworkBehaviour))))
                foreach (var m in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsDefined(typeof(ClientRpcAttribute)) && Carried.Add(m)) Harmony.Patch(m, postfix: new HarmonyMethod(typeof(Rpcs), nameof(ToClients)));
                    if (m.IsDefined(typeof(ServerRpcAttribute)) && Carried.Add(m)) Harmony.Patch(m, prefix: new HarmonyMethod(typeof(Rpcs), nameof(ToServer)));
                }
            }

            private static void ToClients(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
            {
                var nm = __instance.NetworkManager;
                if (nm == null || !nm.IsServer) return;
                var targets = __args.OfType<ClientRpcParams>().FirstOrDefault().Send.TargetClientIds;
                foreach (var peer in nm.Peers.ToList())
                    if ((targets == null || targets.Contains(peer.LocalClientId)) && peer.CopyOf(__instance) is { } copy)
                        __originalMethod.Invoke(copy, __args);
            }

            private static bool ToServer(NetworkBehaviour __instance, MethodBase __originalMethod, object[] __args)
            {
                var nm = __instance.NetworkManager;
                if (nm == null || nm._server == null) return true;
                if (nm._server.CopyOf(__instance) is { } original)
                    __originalMethod.Invoke(original, __args.Select(a => a is ServerRpcParams ? new ServerRpcParams { Receive = { SenderClientId = nm.LocalClientId } } : a).ToArray());
                return false;
            }
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; internal set; }
        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; private set; }
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        internal NetworkManager Manager;
        /// <summary>The peer it was spawned on; before that, this process's Singleton.</summary>
        public NetworkManager NetworkManager => Manager != null ? Manager : NetworkManager.Singleton;

        public void Spawn(bool destroyWithScene = false)
        {
            if (IsSpawned) return;
            var nm = NetworkManager;
            if (nm == null || !nm.IsServer) throw new InvalidOperationException("Only a server can spawn NetworkObjects");
            NetworkObjectId = nm.Register(this);
            Manager = nm;
            IsSpawned = true;
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkSpawn();
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) return;
            IsSpawned = false;
            NetworkManager?.Spawned.Remove(NetworkObjectId);
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true)) b.OnNetworkDespawn();
            if (destroy) Destroy(gameObject);
        }

        public static implicit operator NetworkObjectReference(NetworkObject o) => new(o);
    }


    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId;

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null || !networkObject.IsSpawned) throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            var nm = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return nm != null && nm.Spawned.TryGetValue(NetworkObjectId, out networkObject) && networkObject != null;
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public enum __RpcExecStage { None = 0, Send = 1, Execute = 2 }

        /// <summary>Send while a call is made; a receive handler sets Execute around its call.</summary>
        public __RpcExecStage __rpc_exec_stage = __RpcExecStage.Send;

        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.NetworkManager : NetworkManager.Singleton;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnDestroy() { }

        public FastBufferWriter __beginSendClientRpc(uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            new() { Bytes = new List<byte>() };

        public void __endSendClientRpc(ref FastBufferWriter bufferWriter, uint rpcMethodId, ClientRpcParams clientRpcParams, RpcDelivery rpcDelivery) =>
            NetworkManager?.Deliver(this, rpcMethodId, bufferWriter.Bytes.ToArray(), clientRpcParams);
    }
}
