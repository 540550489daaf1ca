// Stand-in for Mirror's NetworkManager: starts and stops the server, the client or both (host),
// runs the authenticator on each new connection, and has the virtual callbacks a game overrides
// (a connected client is made ready and asks for a player; the server answers with
// OnServerAddPlayer; a departed connection's player is destroyed).
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public enum PlayerSpawnMethod { Random, RoundRobin }

    [DisallowMultipleComponent]
    public class NetworkManager : MonoBehaviour
    {
        /// <summary>Where players may start; GetStartPosition picks among them.</summary>
        public static readonly List<Transform> startPositions = new List<Transform>();

        private static int _startPositionIndex;

        public Transport transport;
        public NetworkAuthenticator authenticator;
        public string networkAddress = "localhost";
        public int maxConnections = 100;
        public int sendRate = 60;
        public GameObject playerPrefab;
        public List<GameObject> spawnPrefabs = new List<GameObject>();
        public PlayerSpawnMethod playerSpawnMethod;

        private bool _stoppingClient;

        public static NetworkManager singleton { get; internal set; }

        /// <summary>Makes this the singleton and its transport Transport.active (the transport field, or
        /// the first Transport on the object when the field is empty, as Mirror's editor would set it).</summary>
        public virtual void Awake()
        {
            if (singleton != null && singleton != this)
            {
                Debug.LogWarning("Multiple NetworkManagers detected in the scene. Only one NetworkManager can exist at a time. The duplicate NetworkManager will be destroyed.");
                Destroy(gameObject);
                return;
            }

            singleton = this;
            if (transport == null) transport = GetComponent<Transport>();
            Transport.active = transport;
            RegisterPrefabs();
        }

        /// <summary>Stops whatever runs, so the static network state is clean for the next scene.</summary>
        public virtual void OnDestroy()
        {
            if (!ReferenceEquals(singleton, this)) return;
            StopClient();
            StopServer();
            singleton = null;
            if (Transport.active == transport) Transport.active = null;
            Prefabs.ById.Clear();
        }

        /// <summary>
        /// This stub only listens and spawns the objects already in the scene. Mirror's StartServer
        /// also switches to onlineScene when one is set, and the stub has no such field.
        /// </summary>
        public void StartServer()
        {
            if (NetworkServer.active)
            {
                Debug.LogWarning("Server already started.");
                return;
            }

            SetupServer();
            OnStartServer();
            NetworkServer.SpawnObjects();
        }

        public void StartClient()
        {
            if (NetworkClient.active)
            {
                Debug.LogWarning("Client already started.");
                return;
            }

            SetupClient();
            NetworkClient.Connect(networkAddress);
        }

        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active)
            {
                Debug.LogWarning("Server or Client already started.");
                return;
            }

            SetupServer();
            OnStartServer();
            NetworkServer.SpawnObjects();
            SetupClient();
            NetworkClient.ConnectHost();
        }

        public void StopHost()
        {
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            if (NetworkServer.localConnection != null) StopClient();
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated = null;
                authenticator.OnStopServer();
            }

            OnStopServer();
            NetworkServer.Shutdown();
        }

        public void StopClient()
        {
            if (!NetworkClient.active || _stoppingClient) return;
            _stoppingClient = true;
            try
            {
                NetworkClient.Disconnect();
                if (authenticator != null)
                {
                    authenticator.OnClientAuthenticated = null;
                    authenticator.OnStopClient();
                }

                NetworkClient.Shutdown();
            }
            finally
            {
                _stoppingClient = false;
            }
        }

        public Transform GetStartPosition()
        {
            startPositions.RemoveAll(t => t == null);
            if (startPositions.Count == 0) return null;
            if (playerSpawnMethod == PlayerSpawnMethod.Random) return startPositions[Random.Range(0, startPositions.Count)];
            Transform start = startPositions[_startPositionIndex % startPositions.Count];
            _startPositionIndex = (_startPositionIndex + 1) % startPositions.Count;
            return start;
        }

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        /// <summary>The client is connected and authenticated: it becomes ready and asks for its player.</summary>
        public virtual void OnClientConnect()
        {
            // The stub asks for a player on every connect. Mirror's OnClientConnect asks only when
            // autoCreatePlayer is set and no scene change is in progress.
            if (!NetworkClient.ready) NetworkClient.Ready();
            NetworkClient.AddPlayer();
        }

        public virtual void OnClientDisconnect()
        {
            StopClient();
        }

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            Transform start = GetStartPosition();
            GameObject player = start != null ? Instantiate(playerPrefab, start.position, start.rotation) : Instantiate(playerPrefab);
            player.name = $"{playerPrefab.name} [connId={conn.connectionId}]";
            NetworkServer.AddPlayerForConnection(conn, player);
        }

        public virtual void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            NetworkServer.DestroyPlayerForConnection(conn);
        }

        private void SetupServer()
        {
            Transport.active = transport;
            RegisterPrefabs();
            NetworkServer.Listen(maxConnections);
            NetworkServer.sendRate = sendRate;
            NetworkServer.OnConnectedEvent = conn =>
            {
                if (authenticator != null) authenticator.OnServerAuthenticate(conn);
                else conn.isAuthenticated = true;
            };
            NetworkServer.OnDisconnectedEvent = OnServerDisconnect;
            NetworkServer.RegisterHandler<AddPlayerMessage>(OnServerAddPlayerMessage);
            if (authenticator != null)
            {
                authenticator.OnServerAuthenticated = conn => conn.isAuthenticated = true;
                authenticator.OnStartServer();
            }
        }

        private void SetupClient()
        {
            Transport.active = transport;
            RegisterPrefabs();
            NetworkClient.OnConnectedEvent = () =>
            {
                if (authenticator != null) authenticator.OnClientAuthenticate();
                else OnClientAuthenticated();
            };
            NetworkClient.OnDisconnectedEvent = OnClientDisconnect;
            if (authenticator != null)
            {
                authenticator.OnClientAuthenticated = OnClientAuthenticated;
                authenticator.OnStartClient();
            }
        }

        private void OnClientAuthenticated()
        {
            if (NetworkClient.connection == null) return;
            NetworkClient.connection.isAuthenticated = true;
            OnClientConnect();
        }

        private void OnServerAddPlayerMessage(NetworkConnectionToClient conn, AddPlayerMessage message)
        {
            if (playerPrefab == null)
            {
                Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object.");
                return;
            }

            if (conn.identity != null)
            {
                Debug.LogError("There is already a player for this connection.");
                return;
            }

            OnServerAddPlayer(conn);
        }

        private void RegisterPrefabs()
        {
            if (playerPrefab != null) Prefabs.Register(playerPrefab);
            foreach (GameObject prefab in spawnPrefabs)
            {
                if (prefab != null) Prefabs.Register(prefab);
            }
        }
    }

    /// <summary>
    /// Stand-in for Mirror's NetworkAuthenticator: the manager runs it on each new connection, on both
    /// sides; ServerAccept/ClientAccept let the connection on, ServerReject/ClientReject disconnect it.
    /// </summary>
    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        internal System.Action<NetworkConnectionToClient> OnServerAuthenticated;
        internal System.Action OnClientAuthenticated;

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public abstract void OnServerAuthenticate(NetworkConnectionToClient conn);

        public abstract void OnClientAuthenticate();

        protected void ServerAccept(NetworkConnectionToClient conn) => OnServerAuthenticated?.Invoke(conn);

        /// <summary>Disconnects the connection once what was already sent to it has been delivered.</summary>
        protected void ServerReject(NetworkConnectionToClient conn) => conn.Disconnect();

        protected void ClientAccept() => OnClientAuthenticated?.Invoke();

        protected void ClientReject()
        {
            if (NetworkClient.connection == null) return;
            NetworkClient.connection.isAuthenticated = false;
            NetworkClient.connection.Disconnect();
        }
    }

    /// <summary>The manager's registered prefabs by asset id: a stable hash of the prefab's name.</summary>
    internal static class Prefabs
    {
        internal static readonly Dictionary<uint, GameObject> ById = new Dictionary<uint, GameObject>();

        internal static void Register(GameObject prefab)
        {
            NetworkIdentity identity = prefab.GetComponent<NetworkIdentity>();
            if (identity == null)
            {
                Debug.LogError($"Could not register '{prefab.name}' since it contains no NetworkIdentity component");
                return;
            }

            // The asset id here is a hash of the prefab's name with the low bit set, so it is
            // never zero, and two prefabs with the same name share one id. Mirror takes the asset
            // id from the prefab asset's GUID instead.
            identity._assetId = (uint)StableHash.Of(prefab.name) | 1;
            ById[identity._assetId] = prefab;
        }

        /// <summary>An instance made before its prefab was registered is matched by name.</summary>
        internal static void Adopt(NetworkIdentity identity)
        {
            string name = identity.name;
            while (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
            foreach (KeyValuePair<uint, GameObject> pair in ById)
            {
                if (pair.Value != null && pair.Value.name == name) identity._assetId = pair.Key;
            }
        }
    }
}
