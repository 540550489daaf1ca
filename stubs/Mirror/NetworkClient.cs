// Stand-in for Mirror's NetworkClient: the client's connection (through the transport, or the
// host's in-process one), its message handlers, readiness, and the objects the server spawned
// here (created from a registered prefab or matched to a scene object by scene id).
using System;
using System.Collections.Generic;
using System.Linq;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public static class NetworkClient
    {
        public static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();

        internal static readonly Queue<byte[]> LocalQueue = new Queue<byte[]>();
        internal static NetworkConnectionToServer connection;
        internal static Action OnConnectedEvent;
        internal static Action OnDisconnectedEvent;

        private static readonly Dictionary<ushort, (Action<NetworkConnectionToServer, NetworkReader> Handler, bool Auth)> Handlers =
            new Dictionary<ushort, (Action<NetworkConnectionToServer, NetworkReader>, bool)>();
        private static readonly Dictionary<ulong, NetworkIdentity> SceneObjects = new Dictionary<ulong, NetworkIdentity>();
        private static readonly Dictionary<ulong, SpawnMessage> PendingSpawns = new Dictionary<ulong, SpawnMessage>();
        private static readonly Dictionary<uint, List<byte[]>> PendingStates = new Dictionary<uint, List<byte[]>>();
        private static bool _disconnected;
        private static double _nextPing;

        public static bool active { get; private set; }

        public static bool isConnected { get; private set; }

        public static bool ready { get; private set; }

        private static bool Remote => connection != null && !connection.IsLocal;

        /// <summary>Connects through Transport.active; scene objects are matched to the server's by scene id.</summary>
        internal static void Connect(string address)
        {
            Transport transport = Transport.active;
            if (transport == null) throw new InvalidOperationException("NetworkClient.Connect: no Transport.active; the NetworkManager needs a transport.");
            transport.OnClientConnected = OnTransportConnected;
            transport.OnClientDataReceived = (data, channelId) => Receive(data);
            transport.OnClientDisconnected = OnTransportDisconnected;
            transport.OnClientError = (error, reason) => Debug.LogWarning($"Client Transport Error: {error}: {reason}. This is fine.");
            transport.OnClientTransportException = exception => Debug.LogWarning($"Client Transport Exception: {exception}");
            RegisterHandler<SpawnMessage>(OnSpawn);
            RegisterHandler<ObjectDestroyMessage>(OnObjectDestroy);
            RegisterHandler<EntityStateMessage>(OnEntityState);
            RegisterHandler<RemoteCallMessage>(RemoteCallDispatch.HandleRpc);
            RegisterHandler<NetworkPongMessage>(message => NetworkTime.OnPong(message.clientTime), false);
            SceneObjects.Clear();
            foreach (NetworkIdentity identity in NetworkIdentity.SceneObjects()) SceneObjects[identity.sceneId] = identity;
            Begin(new NetworkConnectionToServer(false));
            transport.ClientConnect(address);
        }

        /// <summary>The host's client: connected at once, in process, to NetworkServer.localConnection.</summary>
        internal static void ConnectHost()
        {
            Begin(new NetworkConnectionToServer(true));
            isConnected = true;
            NetworkServer.SetLocalConnection(new NetworkConnectionToClient(0, "localhost", true));
            OnConnectedEvent?.Invoke();
        }

        private static void Begin(NetworkConnectionToServer link)
        {
            connection = link;
            active = true;
            _disconnected = false;
            _nextPing = 0;
            NetworkTime.Reset();
            NetworkLoop.Hook();
        }

        public static void RegisterHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage
        {
            ushort id = MessagePacking.IdOf(typeof(T));
            if (Handlers.ContainsKey(id)) Debug.LogWarning($"NetworkClient.RegisterHandler replacing handler for {typeof(T).FullName}, id={id}.");
            Handlers[id] = (MessagePacking.Wrap<NetworkConnectionToServer, T>((conn, message) => handler(message)), requireAuthentication);
        }

        public static void UnregisterHandler<T>() where T : struct, NetworkMessage => Handlers.Remove(MessagePacking.IdOf(typeof(T)));

        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (connection == null || !isConnected)
            {
                Debug.LogError("NetworkClient Send when not connected to a server");
                return;
            }

            connection.Send(message, channelId);
        }

        internal static void Ready()
        {
            // A repeat call, or one with no connection, returns silently here. Mirror's Ready logs
            // an error and returns false in those cases.
            if (ready || connection == null) return;
            ready = true;
            connection.isReady = true;
            connection.Send(new ReadyMessage());
        }

        internal static void AddPlayer()
        {
            if (!ready)
            {
                Debug.LogError("AddPlayer: NetworkClient is not ready. Call Ready() first.");
                return;
            }

            // There is no check for a player already on the connection, so a second call sends
            // another AddPlayerMessage. Mirror's AddPlayer refuses that with an error.
            connection.Send(new AddPlayerMessage());
        }

        /// <summary>Ends the connection; the disconnect callback runs once, whichever side ended it.</summary>
        internal static void Disconnect()
        {
            if (connection == null) return;
            if (connection.IsLocal) NetworkServer.RemoveLocalConnection();
            else Transport.active?.ClientDisconnect();
            OnTransportDisconnected();
        }

        public static void Shutdown()
        {
            if (Remote && !_disconnected)
            {
                _disconnected = true;
                Transport.active?.ClientDisconnect();
            }

            foreach (NetworkIdentity identity in spawned.Values.ToArray())
            {
                if (identity == null) continue;
                if (identity.isServer)
                {
                    HostUnspawn(identity);
                    continue;
                }

                identity.StopClient();
                identity.Release();
            }

            spawned.Clear();
            SceneObjects.Clear();
            PendingSpawns.Clear();
            PendingStates.Clear();
            Handlers.Clear();
            LocalQueue.Clear();
            connection = null;
            active = isConnected = ready = false;
            OnConnectedEvent = OnDisconnectedEvent = null;
            NetworkTime.Reset();
            NetworkLoop.Unhook();
        }

        private static void OnTransportConnected()
        {
            if (connection == null) return;
            isConnected = true;
            OnConnectedEvent?.Invoke();
        }

        private static void OnTransportDisconnected()
        {
            if (connection == null || _disconnected) return;
            _disconnected = true;
            isConnected = ready = false;
            OnDisconnectedEvent?.Invoke();
        }

        private static void Receive(ArraySegment<byte> data)
        {
            NetworkConnectionToServer link = connection;
            if (link == null) return;
            MessagePacking.Dispatch(Handlers, link, data, link.isAuthenticated, reason =>
            {
                Debug.LogWarning($"Disconnecting from the server for {reason}.");
                link.Disconnect();
            });
        }

        /// <summary>The host's client takes a server object as spawned here: same object, client callbacks.</summary>
        internal static void HostSpawn(NetworkIdentity identity)
        {
            if (identity.isClient) return;
            NetworkConnectionToClient local = NetworkServer.localConnection;
            identity.isClient = true;
            identity.isOwned = local != null && identity.connectionToClient == local;
            identity.isLocalPlayer = identity.isOwned && local.identity == identity;
            spawned[identity.netId] = identity;
            identity.StartClient();
        }

        internal static void HostUnspawn(NetworkIdentity identity)
        {
            if (!identity.isClient) return;
            spawned.Remove(identity.netId);
            identity.StopClient();
            identity.isClient = identity.isLocalPlayer = identity.isOwned = false;
        }

        /// <summary>A spawned object destroyed on this client by other means than the server.</summary>
        internal static void Forget(NetworkIdentity identity)
        {
            if (spawned.TryGetValue(identity.netId, out NetworkIdentity known) && ReferenceEquals(known, identity)) spawned.Remove(identity.netId);
            identity.StopClient();
            identity.ResetState();
        }

        private static void OnSpawn(SpawnMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null)
            {
                identity.DeserializeState(message.payload, true);
                return;
            }

            if (message.sceneId != 0)
            {
                // Mirror fails a spawn whose scene id matches no free object with an error. Here
                // the spawn is parked, and NetworkEarlyUpdate retries it once SceneIdAssigned or a
                // destroy puts the object into SceneObjects. Meanwhile, the netId's PendingStates
                // list buffers the entity states that arrive.
                if (!SceneObjects.Remove(message.sceneId, out identity) || identity == null || identity.netId != 0)
                {
                    // Not built here yet (the game gives it its id when it builds it): spawned when it is.
                    PendingSpawns[message.sceneId] = message;
                    PendingStates[message.netId] = new List<byte[]>();
                    return;
                }
            }
            else if (Prefabs.ById.TryGetValue(message.assetId, out GameObject prefab) && prefab != null)
            {
                identity = UnityEngine.Object.Instantiate(prefab, message.position, message.rotation).GetComponent<NetworkIdentity>();
            }
            else
            {
                Debug.LogError($"Failed to spawn server object, did you forget to add it to the NetworkManager? assetId={message.assetId} netId={message.netId}");
                return;
            }

            if (!identity.gameObject.activeSelf) identity.gameObject.SetActive(true);
            // Position and rotation are set in world space and scale is left as it is, whereas
            // Mirror applies the message's local position, rotation and scale.
            identity.transform.SetPositionAndRotation(message.position, message.rotation);
            identity.netId = message.netId;
            identity.isClient = true;
            identity.isOwned = message.isOwner;
            identity.isLocalPlayer = message.isLocalPlayer;
            spawned[message.netId] = identity;
            identity.DeserializeState(message.payload, true);
            if (PendingStates.Remove(message.netId, out List<byte[]> later))
            {
                foreach (byte[] payload in later) identity.DeserializeState(payload, false);
            }

            // Client callbacks run as soon as each spawn is handled. Mirror holds those of the
            // initial spawn batch until ObjectSpawnFinishedMessage and then starts them in netId
            // order.
            identity.StartClient();
        }

        /// <summary>A scene object got its id: a spawn that waited for it can now find it.</summary>
        internal static void SceneIdAssigned(NetworkIdentity identity)
        {
            if (active && identity.sceneId != 0 && identity.netId == 0) SceneObjects[identity.sceneId] = identity;
        }

        private static void OnObjectDestroy(ObjectDestroyMessage message)
        {
            if (PendingStates.Remove(message.netId))
            {
                foreach (ulong sceneId in PendingSpawns.Where(p => p.Value.netId == message.netId).Select(p => p.Key).ToArray()) PendingSpawns.Remove(sceneId);
            }

            if (!spawned.Remove(message.netId, out NetworkIdentity identity) || identity == null) return;
            identity.StopClient();
            identity.ResetState();
            if (identity.sceneId == 0)
            {
                UnityEngine.Object.Destroy(identity.gameObject);
                return;
            }

            identity.gameObject.SetActive(false);
            SceneObjects[identity.sceneId] = identity;
        }

        private static void OnEntityState(EntityStateMessage message)
        {
            if (spawned.TryGetValue(message.netId, out NetworkIdentity identity) && identity != null) identity.DeserializeState(message.payload, false);
            else if (PendingStates.TryGetValue(message.netId, out List<byte[]> later)) later.Add(message.payload);
            else Debug.LogWarning($"Did not find target for sync message for {message.netId}. Were all prefabs added to the NetworkManager's spawnable list?");
        }

        internal static void NetworkEarlyUpdate()
        {
            if (!active) return;
            if (Remote) Transport.active?.ClientEarlyUpdate();
            while (connection != null && connection.IsLocal && LocalQueue.Count > 0) Receive(LocalQueue.Dequeue());
            if (PendingSpawns.Count == 0) return;
            foreach (SpawnMessage message in PendingSpawns.Values.Where(m => SceneObjects.ContainsKey(m.sceneId)).ToArray())
            {
                PendingSpawns.Remove(message.sceneId);
                OnSpawn(message);
            }
        }

        internal static void NetworkLateUpdate()
        {
            if (!active || !Remote) return;
            if (isConnected && NetworkTime.localTime >= _nextPing)
            {
                _nextPing = NetworkTime.localTime + NetworkTime.PingInterval;
                connection.Send(new NetworkPingMessage { clientTime = NetworkTime.localTime }, Channels.Unreliable);
            }

            Transport.active?.ClientLateUpdate();
        }
    }

    /// <summary>Stand-in for Mirror's NetworkTime: the round trip measured by ping and pong.</summary>
    public static class NetworkTime
    {
        internal const double PingInterval = 2;
        private const double Smoothing = 2.0 / (6 + 1);
        private static bool _measured;

        /// <summary>Round trip time to the server in seconds, smoothed; 0 on a host.</summary>
        public static double rtt { get; private set; }

        internal static double localTime => Time.unscaledTimeAsDouble;

        internal static void OnPong(double sentAt)
        {
            double sample = Math.Max(0, localTime - sentAt);
            rtt = _measured ? rtt + Smoothing * (sample - rtt) : sample;
            _measured = true;
        }

        internal static void Reset()
        {
            rtt = 0;
            _measured = false;
        }
    }

    /// <summary>Hooks the server and client into the player loop while either runs.</summary>
    internal static class NetworkLoop
    {
        private static bool _hooked;

        internal static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            PlayerLoop.EarlyUpdate += Early;
            PlayerLoop.PostLateUpdate += Late;
        }

        internal static void Unhook()
        {
            if (!_hooked || NetworkServer.active || NetworkClient.active) return;
            _hooked = false;
            PlayerLoop.EarlyUpdate -= Early;
            PlayerLoop.PostLateUpdate -= Late;
        }

        private static void Early()
        {
            NetworkServer.NetworkEarlyUpdate();
            NetworkClient.NetworkEarlyUpdate();
        }

        private static void Late()
        {
            NetworkServer.NetworkLateUpdate();
            NetworkClient.NetworkLateUpdate();
        }
    }
}
