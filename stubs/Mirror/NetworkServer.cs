// Stand-in for Mirror's NetworkServer: the server's connections and spawned objects, its message
// handlers, spawning and destroying (with the callbacks on each NetworkBehaviour and the messages
// to every ready client), and each frame's SyncVar check and state broadcast.
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public static class NetworkServer
    {
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();

        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        internal static readonly Queue<byte[]> LocalQueue = new Queue<byte[]>();

        /// <summary>Spawned objects with changes not yet sent.</summary>
        internal static readonly HashSet<NetworkIdentity> Changed = new HashSet<NetworkIdentity>();
        internal static Action<NetworkConnectionToClient> OnConnectedEvent;
        internal static Action<NetworkConnectionToClient> OnDisconnectedEvent;
        internal static int sendRate = 60;

        private static readonly Dictionary<ushort, (Action<NetworkConnectionToClient, NetworkReader> Handler, bool Auth)> Handlers =
            new Dictionary<ushort, (Action<NetworkConnectionToClient, NetworkReader>, bool)>();
        private static int _maxConnections;
        private static uint _nextNetId = 1;
        private static double _nextBroadcast;

        public static bool active { get; private set; }

        /// <summary>The host's own client, connection id 0; null on a dedicated server.</summary>
        public static NetworkConnectionToClient localConnection { get; private set; }

        /// <summary>Starts the transport's server; a bind failure throws before anything changed.</summary>
        internal static void Listen(int maxConnections)
        {
            Transport transport = Transport.active;
            if (transport == null) throw new InvalidOperationException("NetworkServer.Listen: no Transport.active; the NetworkManager needs a transport.");
            transport.OnServerConnectedWithAddress = OnTransportConnected;
            transport.OnServerDataReceived = OnTransportData;
            transport.OnServerDisconnected = OnTransportDisconnected;
            transport.OnServerError = (id, error, reason) => Debug.LogWarning($"Server Transport Error for connId={id}: {error}: {reason}. This is fine.");
            transport.OnServerTransportException = (id, exception) => Debug.LogWarning($"Server Transport Exception for connId={id}: {exception}");
            transport.ServerStart();
            _maxConnections = maxConnections;
            _nextBroadcast = 0;
            RegisterHandler<ReadyMessage>((conn, message) => SetClientReady(conn));
            RegisterHandler<RemoteCallMessage>(RemoteCallDispatch.HandleCommand);
            RegisterHandler<NetworkPingMessage>((conn, message) => conn.Send(new NetworkPongMessage { clientTime = message.clientTime }, Channels.Unreliable), false);
            active = true;
            NetworkLoop.Hook();
        }

        public static void Shutdown()
        {
            if (active) Transport.active?.ServerStop();
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                NetworkClient.HostUnspawn(identity);
                identity.StopServer();
                identity.Release();
            }

            spawned.Clear();
            Changed.Clear();
            connections.Clear();
            Handlers.Clear();
            LocalQueue.Clear();
            localConnection = null;
            OnConnectedEvent = OnDisconnectedEvent = null;
            _nextNetId = 1;
            active = false;
            NetworkLoop.Unhook();
        }

        public static void RegisterHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            ushort id = MessagePacking.IdOf(typeof(T));
            if (Handlers.ContainsKey(id)) Debug.LogWarning($"NetworkServer.RegisterHandler replacing handler for {typeof(T).FullName}, id={id}.");
            Handlers[id] = (MessagePacking.Wrap(handler), requireAuthentication);
        }

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Remove(MessagePacking.IdOf(typeof(T)));

        public static void Spawn(GameObject obj, NetworkConnectionToClient ownerConnection = null)
        {
            if (!active)
            {
                Debug.LogError($"SpawnObject for {obj}, NetworkServer is not active. Cannot spawn objects without an active server.");
                return;
            }

            NetworkIdentity identity = obj != null ? obj.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogError($"SpawnObject {obj} has no NetworkIdentity. Please add a NetworkIdentity to {obj}");
                return;
            }

            if (identity.netId != 0)
            {
                Debug.LogWarning($"{obj} with netId={identity.netId} was already spawned.");
                return;
            }

            SpawnObject(identity, ownerConnection);
        }

        public static bool AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            NetworkIdentity identity = player != null ? player.GetComponent<NetworkIdentity>() : null;
            if (identity == null)
            {
                Debug.LogWarning($"AddPlayer: playerGameObject has no NetworkIdentity. Please add a NetworkIdentity to {player}");
                return false;
            }

            if (conn.identity != null)
            {
                Debug.Log("AddPlayer: player object already exists");
                return false;
            }

            conn.identity = identity;
            if (!conn.isReady) SetClientReady(conn);
            if (identity.netId == 0) SpawnObject(identity, conn);
            return true;
        }

        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            if (!active)
            {
                Debug.LogWarning("NetworkServer.Destroy() called without an active server. Servers can only destroy while active, clients can only ask the server to destroy (for example, with a [Command]), after which the server may decide to destroy the object and broadcast the change to all clients.");
                return;
            }

            NetworkIdentity identity = obj.GetComponent<NetworkIdentity>();
            if (identity != null && identity.netId != 0) Unspawn(identity);
            UnityEngine.Object.Destroy(obj);
        }

        /// <summary>Scene objects are woken, all of them first, then spawned when the server starts.</summary>
        internal static void SpawnObjects()
        {
            List<NetworkIdentity> sceneObjects = NetworkIdentity.SceneObjects();
            foreach (NetworkIdentity identity in sceneObjects)
            {
                if (!identity.gameObject.activeSelf) identity.gameObject.SetActive(true);
            }

            foreach (NetworkIdentity identity in sceneObjects)
            {
                if (identity.gameObject.activeInHierarchy) SpawnObject(identity, null);
            }
        }

        private static void SpawnObject(NetworkIdentity identity, NetworkConnectionToClient owner)
        {
            if (identity.sceneId == 0 && identity.assetId == 0) Prefabs.Adopt(identity);
            identity.netId = _nextNetId++;
            identity.isServer = true;
            identity.connectionToClient = owner;
            owner?.owned.Add(identity);
            spawned[identity.netId] = identity;
            foreach (NetworkBehaviour behaviour in identity.Behaviours) behaviour.TakeSnapshot();
            identity.StartServer();
            if (identity.netId == 0) return;
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                // In this stub every ready connection sees every spawned object. Mirror does the
                // same only when no interest management component is present; otherwise only the
                // observers it picks are sent the spawn.
                if (conn.isReady) ShowTo(identity, conn);
            }
        }

        /// <summary>Takes an object off the network: clients are told, the stop callbacks run, its state resets.</summary>
        internal static void Unspawn(NetworkIdentity identity)
        {
            if (!spawned.Remove(identity.netId)) return;
            Changed.Remove(identity);
            byte[] message = MessagePacking.Pack(new ObjectDestroyMessage { netId = identity.netId });
            foreach (NetworkConnectionToClient conn in connections.Values.ToArray())
            {
                if (conn.Observing.Remove(identity) && !conn.IsLocal) conn.SendBytes(message, Channels.Reliable);
            }

            NetworkClient.HostUnspawn(identity);
            identity.StopServer();
            NetworkConnectionToClient owner = identity.connectionToClient;
            if (owner != null)
            {
                owner.owned.Remove(identity);
                if (owner.identity == identity) owner.identity = null;
            }

            identity.ResetState();
        }

        /// <summary>Mirror's default on disconnect: everything the connection owned is destroyed.</summary>
        internal static void DestroyPlayerForConnection(NetworkConnectionToClient conn)
        {
            foreach (NetworkIdentity identity in conn.owned.ToArray())
            {
                if (identity != null) Destroy(identity.gameObject);
            }

            conn.owned.Clear();
            conn.identity = null;
        }

        /// <summary>A ready connection is sent every spawned object, and from then on each new one.</summary>
        internal static void SetClientReady(NetworkConnectionToClient conn)
        {
            conn.isReady = true;
            foreach (NetworkIdentity identity in spawned.Values.OrderBy(i => i.netId).ToArray()) ShowTo(identity, conn);
        }

        private static void ShowTo(NetworkIdentity identity, NetworkConnectionToClient conn)
        {
            if (identity.netId == 0 || conn.Observing.Contains(identity)) return;
            if (conn.IsLocal)
            {
                conn.Observing.Add(identity);
                NetworkClient.HostSpawn(identity);
                return;
            }

            // Changes not yet sent go out first: clients see them in the order they happened, and the
            // newcomer's full state does not get them twice.
            foreach (NetworkIdentity changed in Changed.ToArray()) Broadcast(changed);
            conn.Observing.Add(identity);
            conn.Send(new SpawnMessage
            {
                netId = identity.netId,
                isOwner = identity.connectionToClient == conn,
                isLocalPlayer = identity.connectionToClient == conn && conn.identity == identity,
                sceneId = identity.sceneId,
                assetId = identity.assetId,
                position = identity.transform.position,
                rotation = identity.transform.rotation,
                payload = identity.SerializeState(true),
            });
        }

        /// <summary>A spawned object's SyncVars or collections changed on this server.</summary>
        internal static void MarkChanged(NetworkBehaviour behaviour)
        {
            NetworkIdentity identity = behaviour.netIdentity;
            if (active && identity != null && identity.isServer) Changed.Add(identity);
        }

        private static void Broadcast(NetworkIdentity identity)
        {
            Changed.Remove(identity);
            if (identity == null) return;
            // The stub serializes one payload and sends it to every observer. Mirror serializes
            // the state separately for the owner and for the other observers, so owner-only
            // SyncVars reach only the owner.
            byte[] payload = identity.SerializeState(false);
            identity.ClearDelta();
            if (payload == null) return;
            byte[] message = MessagePacking.Pack(new EntityStateMessage { netId = identity.netId, payload = payload });
            foreach (NetworkConnectionToClient conn in connections.Values)
            {
                if (!conn.IsLocal && conn.Observing.Contains(identity)) conn.SendBytes(message, Channels.Reliable);
            }
        }

        internal static void SetLocalConnection(NetworkConnectionToClient conn)
        {
            localConnection = conn;
            connections[conn.connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }

        internal static void RemoveLocalConnection()
        {
            if (localConnection == null) return;
            NetworkConnectionToClient conn = localConnection;
            localConnection = null;
            LocalQueue.Clear();
            OnTransportDisconnected(conn.connectionId);
        }

        private static void OnTransportConnected(int connectionId, string address)
        {
            if (connectionId == 0 || connections.ContainsKey(connectionId) || connections.Count >= _maxConnections)
            {
                Debug.LogWarning($"Server refused connection {connectionId} from {address}: {(connections.Count >= _maxConnections ? "the server is full" : "its id is in use")}.");
                Transport.active.ServerDisconnect(connectionId);
                return;
            }

            var conn = new NetworkConnectionToClient(connectionId, address, false);
            connections[connectionId] = conn;
            OnConnectedEvent?.Invoke(conn);
        }

        private static void OnTransportData(int connectionId, ArraySegment<byte> data, int channelId)
        {
            if (connections.TryGetValue(connectionId, out NetworkConnectionToClient conn)) Receive(conn, data);
        }

        private static void Receive(NetworkConnectionToClient conn, ArraySegment<byte> data) =>
            MessagePacking.Dispatch(Handlers, conn, data, conn.isAuthenticated, reason =>
            {
                Debug.LogWarning($"Disconnecting {conn} for {reason}.");
                conn.Disconnect();
            });

        private static void OnTransportDisconnected(int connectionId)
        {
            if (!connections.Remove(connectionId, out NetworkConnectionToClient conn)) return;
            conn.isReady = false;
            if (OnDisconnectedEvent != null) OnDisconnectedEvent(conn);
            else DestroyPlayerForConnection(conn);
            conn.Observing.Clear();
        }

        internal static void NetworkEarlyUpdate()
        {
            if (!active) return;
            Transport.active?.ServerEarlyUpdate();
            while (active && localConnection != null && LocalQueue.Count > 0) Receive(localConnection, LocalQueue.Dequeue());
        }

        /// <summary>The frame check of every spawned object's SyncVars, then (at sendRate) the changes to the clients.</summary>
        internal static void NetworkLateUpdate()
        {
            if (!active) return;
            // The stub finds SyncVar changes by comparing against snapshots each frame. In Mirror,
            // the setters that the weaver generates mark a SyncVar dirty as soon as it is
            // assigned.
            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                foreach (NetworkBehaviour behaviour in identity.Behaviours)
                {
                    if (behaviour != null) behaviour.CheckSyncVars(identity.isClient);
                }
            }

            double now = Time.unscaledTimeAsDouble;
            if (now >= _nextBroadcast)
            {
                _nextBroadcast = now + 1.0 / Math.Max(1, sendRate);
                foreach (NetworkIdentity identity in spawned.Values.ToArray())
                {
                    if (identity != null) Broadcast(identity);
                }
            }

            Transport.active?.ServerLateUpdate();
        }
    }
}
