// Stand-in for Unity's Netcode for GameObjects and its UnityTransport: one machine's view of the
// session. NetworkManager.Singleton is this machine, host or client; other machines are client ids,
// and the calls marked "stand-in" act for them (a connection request, a scene completion).
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkConfig
    {
        public byte[] ConnectionData = new byte[0];
        public int ClientConnectionBufferTimeout = 10, LoadSceneTimeOut = 120;
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour { }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton;
        public bool IsServer, IsListening;
        public ulong LocalClientId;
        public readonly List<ulong> ConnectedClientsIds = new List<ulong>();
        public NetworkConfig NetworkConfig = new NetworkConfig();
        public NetworkSceneManager SceneManager;
        public readonly NetworkSpawnManager SpawnManager = new NetworkSpawnManager();
        public readonly NetworkConnectionManager ConnectionManager = new NetworkConnectionManager();
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;
        public event Action<ulong> OnClientConnectedCallback, OnClientDisconnectCallback;
        // Why each client was refused or disconnected, and the ServerRpcs this client sent to the host.
        public readonly Dictionary<ulong, string> DisconnectReasons = new Dictionary<ulong, string>();
        public readonly List<string> SentToHost = new List<string>();
        ulong nextClientId = 1;

        public class ConnectionApprovalRequest { public ulong ClientNetworkId; public byte[] Payload; }
        public class ConnectionApprovalResponse { public bool Approved; public string Reason; }

        void Awake() { Singleton = this; SceneManager = new NetworkSceneManager(this); }
        void Update() { SceneManager.Update(); }

        public void StartHost()
        {
            IsServer = IsListening = true;
            RequestConnection(NetworkConfig.ConnectionData, 0);
        }

        /// <summary>
        /// Unlike Netcode, where StartClient takes no id and the server approves the client and
        /// assigns its id, this method adds the given id to ConnectedClientsIds at once and runs no
        /// approval.
        /// </summary>
        public void StartClient(ulong localClientId)
        {
            IsListening = true;
            ConnectedClientsIds.Add(LocalClientId = localClientId);
        }

        // Stand-in: a remote client (or the host itself) asks to join with this payload. Returns its client id.
        public ulong RequestConnection(byte[] payload, ulong? clientId = null)
        {
            ulong id = clientId ?? nextClientId++;
            // The response starts approved, so a callback that sets nothing still lets the client
            // in. In Netcode the response starts unapproved, and the callback runs only when
            // NetworkConfig.ConnectionApproval is on, a switch this class lacks.
            var response = new ConnectionApprovalResponse { Approved = true };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = id, Payload = payload }, response);
            if (response.Approved) ConnectionManager.HandleConnectionApproval(id, response);
            else DisconnectReasons[id] = response.Reason;
            return id;
        }

        internal void Connected(ulong id) { OnClientConnectedCallback?.Invoke(id); }

        /// <summary>
        /// This method has no server check, while Netcode throws when a client calls it. The reason
        /// is stored even for an id that never connected.
        /// </summary>
        public void DisconnectClient(ulong clientId, string reason)
        {
            DisconnectReasons[clientId] = reason;
            if (ConnectedClientsIds.Remove(clientId)) OnClientDisconnectCallback?.Invoke(clientId);
        }
    }

    public class NetworkConnectionManager
    {
        // Adds the client, sends it the spawned objects, then tells the game; a throw leaves it unconnected.
        public void HandleConnectionApproval(ulong ownerClientId, NetworkManager.ConnectionApprovalResponse response)
        {
            NetworkManager nm = NetworkManager.Singleton;
            nm.ConnectedClientsIds.Add(ownerClientId);
            if (ownerClientId != nm.LocalClientId) nm.SceneManager.SynchronizeNetworkObjects(ownerClientId);
            nm.Connected(ownerClientId);
        }
    }

    /// <summary>
    /// This enum lacks ReSynchronize, LoadEventCompleted and UnloadEventCompleted, so its members'
    /// numeric values differ from Netcode's.
    /// </summary>
    public enum SceneEventType { Load, Unload, Synchronize, LoadComplete, UnloadComplete, SynchronizeComplete }

    public class SceneEvent
    {
        public SceneEventType SceneEventType;
        public ulong ClientId;
    }

    public class NetworkSceneManager
    {
        public delegate void SceneEventDelegate(SceneEvent sceneEvent);
        public delegate void OnLoadDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode, AsyncOperation asyncOperation);
        public delegate void OnLoadCompleteDelegateHandler(ulong clientId, string sceneName, LoadSceneMode loadSceneMode);
        public event SceneEventDelegate OnSceneEvent;
        public event OnLoadDelegateHandler OnLoad;
        public event OnLoadCompleteDelegateHandler OnLoadComplete;
        // Stand-in: what a loaded scene holds is made by Build, and a load takes LoadTime.
        public static Action<Scene> Build;
        public static float LoadTime = 1f;
        // The objects each joining client was sent.
        public readonly Dictionary<ulong, List<NetworkObject>> Synchronized = new Dictionary<ulong, List<NetworkObject>>();
        internal Dictionary<uint, Dictionary<int, NetworkObject>> ScenePlacedObjects = new Dictionary<uint, Dictionary<int, NetworkObject>>();
        readonly NetworkManager nm;
        readonly List<(Scene scene, LoadSceneMode mode, AsyncOperation op)> loading = new List<(Scene, LoadSceneMode, AsyncOperation)>();

        internal NetworkSceneManager(NetworkManager nm) { this.nm = nm; }

        // Stand-in: a remote client's LoadComplete, UnloadComplete or SynchronizeComplete reached the host.
        public void ClientCompleted(ulong clientId, SceneEventType type)
        {
            OnSceneEvent?.Invoke(new SceneEvent { SceneEventType = type, ClientId = clientId });
        }

        /// <summary>
        /// This method also runs on a client and returns the new Scene. Netcode's LoadScene is
        /// server-only and returns a SceneEventProgressStatus.
        /// </summary>
        public Scene LoadScene(string sceneName, LoadSceneMode mode)
        {
            var scene = Scene.New(sceneName);
            var op = new AsyncOperation { doneAt = Time.time + LoadTime };
            loading.Add((scene, mode, op));
            ClientCompleted(nm.LocalClientId, SceneEventType.Load);
            OnLoad?.Invoke(nm.LocalClientId, sceneName, mode, op);
            return scene;
        }

        public void UnloadScene(Scene scene)
        {
            ClientCompleted(nm.LocalClientId, SceneEventType.Unload);
            foreach (GameObject g in GameObject.all.ToArray())
                if (g.scene.handle == scene.handle && g.transform.parent == null) UnityEngine.Object.Destroy(g);
            ClientCompleted(nm.LocalClientId, SceneEventType.UnloadComplete);
        }

        // A finished load builds its scene, collects its placed objects (the host spawns them) and says so.
        internal void Update()
        {
            foreach (var l in loading.ToArray())
            {
                if (!l.op.isDone) continue;
                loading.Remove(l);
                Scene before = Scene.Active;
                Scene.Active = l.scene;
                Build?.Invoke(l.scene);
                // A Single load only switches the active scene here. Unlike Unity, earlier scenes
                // and their objects are not unloaded.
                if (l.mode == LoadSceneMode.Additive) Scene.Active = before;
                PopulateScenePlacedObjects(l.scene, false);
                foreach (Dictionary<int, NetworkObject> held in ScenePlacedObjects.Values)
                    if (nm.IsServer && held.TryGetValue(l.scene.handle, out NetworkObject no) && !no.IsSpawned) no.Spawn();
                OnLoadComplete?.Invoke(nm.LocalClientId, l.scene.name, l.mode);
                ClientCompleted(nm.LocalClientId, SceneEventType.LoadComplete);
            }
        }

        // Collects the scene's placed network objects by GlobalObjectIdHash and scene handle.
        internal void PopulateScenePlacedObjects(Scene sceneToFilterBy, bool clearScenePlacedObjects)
        {
            if (clearScenePlacedObjects) ScenePlacedObjects.Clear();
            foreach (NetworkObject no in UnityEngine.Object.FindObjectsOfType<NetworkObject>())
            {
                if (no.IsSceneObject == false || no.gameObject.scene.handle != sceneToFilterBy.handle) continue;
                no.IsSceneObject = true;
                if (!ScenePlacedObjects.TryGetValue(no.GlobalObjectIdHash, out Dictionary<int, NetworkObject> held))
                    ScenePlacedObjects[no.GlobalObjectIdHash] = held = new Dictionary<int, NetworkObject>();
                held[sceneToFilterBy.handle] = no;
            }
        }

        // Sends a joining client every spawned object that it may see.
        public void SynchronizeNetworkObjects(ulong clientId)
        {
            var sent = Synchronized[clientId] = new List<NetworkObject>();
            // The serialized bytes go into a temporary writer that is disposed without sending
            // them, so Synchronized is the only record of what the client got.
            using (var writer = new FastBufferWriter(1024, Allocator.Temp, 1 << 24))
                foreach (NetworkObject no in nm.SpawnManager.SpawnedObjectsList)
                {
                    if (no.CheckObjectVisibility != null && !no.CheckObjectVisibility(clientId)) continue;
                    no.GetMessageSceneObject(clientId).Serialize(writer);
                    sent.Add(no);
                }
        }
    }

    public class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong nextId = 1;
        public uint GlobalObjectIdHash;
        public ulong NetworkObjectId, OwnerClientId;
        public bool IsSpawned { get; private set; }
        public bool? IsSceneObject { get; internal set; }
        public delegate bool VisibilityDelegate(ulong clientId);
        public VisibilityDelegate CheckObjectVisibility;
        static NetworkSpawnManager Spawned => NetworkManager.Singleton.SpawnManager;

        /// <summary>
        /// Spawn and Despawn also run on a client, while Netcode throws unless the manager is the
        /// listening server. Ids come from one static counter that every manager shares and that is
        /// never reset.
        /// </summary>
        public void Spawn()
        {
            NetworkObjectId = nextId++;
            IsSpawned = true;
            IsSceneObject = IsSceneObject ?? false;
            Spawned.SpawnedObjects[NetworkObjectId] = this;
            Spawned.SpawnedObjectsList.Add(this);
        }

        public void Despawn(bool destroy = true)
        {
            IsSpawned = false;
            Spawned.SpawnedObjects.Remove(NetworkObjectId);
            Spawned.SpawnedObjectsList.Remove(this);
            if (destroy) Destroy(gameObject);
        }

        internal SceneObject GetMessageSceneObject(ulong targetClientId) => new SceneObject { obj = this, isSceneObject = IsSceneObject.Value };

        internal struct SceneObject
        {
            public NetworkObject obj;
            public bool isSceneObject;

            public void Serialize(FastBufferWriter writer)
            {
                writer.WriteValueSafe(obj.NetworkObjectId);
                writer.WriteValueSafe(obj.GlobalObjectIdHash | (isSceneObject ? 1UL << 32 : 0));
                foreach (NetworkBehaviour b in obj.GetComponentsInChildren<NetworkBehaviour>(true)) b.OnSynchronize(writer);
            }
        }
    }

    public enum __RpcExecStage { None = 0, Execute = 1, Send = 2 }

    public class NetworkBehaviour : MonoBehaviour
    {
        internal __RpcExecStage __rpc_exec_stage;
        public NetworkObject NetworkObject => GetComponentInParent<NetworkObject>();
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
        public bool IsOwner => NetworkObject != null && NetworkObject.OwnerClientId == NetworkManager.Singleton.LocalClientId;

        // The data a joining client gets for this behaviour.
        protected internal virtual void OnSynchronize(FastBufferWriter writer) { }

        // A ServerRpc runs on the host; a client records it as sent.
        protected bool ServerRpc([CallerMemberName] string rpc = null)
        {
            if (!IsServer) NetworkManager.Singleton.SentToHost.Add(rpc);
            return IsServer;
        }

        // A ClientRpc runs on the host at once, on a client only as a message from the host.
        protected bool ClientRpc() => IsServer || __rpc_exec_stage == __RpcExecStage.Execute;

        // Stand-in: the host's message for this behaviour arrives here.
        public void FromHost(Action rpc)
        {
            __RpcExecStage old = __rpc_exec_stage;
            __rpc_exec_stage = __RpcExecStage.Execute;
            try { rpc(); }
            finally { __rpc_exec_stage = old; }
        }
    }

    // Writes into a buffer that grows up to maxSize; past it, an OverflowException.
    public class FastBufferWriter : IDisposable
    {
        readonly MemoryStream buffer;
        readonly int maxSize;

        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            buffer = new MemoryStream(size);
            this.maxSize = Math.Max(size, maxSize);
        }

        public void Seek(int where) { buffer.Position = where; }
        public void Truncate(int to = -1) { buffer.SetLength(to < 0 ? buffer.Position : to); }
        public void Dispose() { buffer.Dispose(); }

        public void WriteValueSafe(ulong value)
        {
            if (buffer.Position + 8 > maxSize) throw new OverflowException("Writing past the end of the buffer");
            buffer.Write(BitConverter.GetBytes(value), 0, 8);
        }
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public int MaxPacketQueueSize = 128;
    }
}
