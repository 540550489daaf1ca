using System;
using Mirror;
using Zalratix.Config;
using Zalratix.Diagnostics;
using UnityEngine;

namespace Zalratix.Net
{
    // One persistent world. Nothing in this class asks which base a player belongs to.
    [AddComponentMenu("Zalratix/Zalratix Network Manager")]
    public sealed class ZalratixNetworkManager : NetworkManager
    {
        public static event Action<bool> ServerRunningChanged;
        public static event Action<bool> ClientConnectedChanged;

        [Header("Zalratix")]
        [Tooltip("Metres between players spawning at the same point, so bodies never overlap.")]
        [SerializeField] private float _spawnSpread = 1.2f;

        [Tooltip("Hard cap on connections. Not a design dial — the prototype targets six players and " +
                 "there is no per-base limit any more (M4: no instances, no parties).")]
        [SerializeField] private int _maxConnections = 16;

        public override void Awake()
        {
            base.Awake();
            ApplyConfig();
        }

        private void ApplyConfig()
        {
            NetworkSettings network = GameConfigProvider.Current.Network;

            // The network send rate follows the configured tick rate.
            sendRate = network.TickRate;

            // Clamped so a zero or negative inspector value still admits one connection.
            maxConnections = Mathf.Max(1, _maxConnections);

            networkAddress = network.DefaultClientAddress;
            playerSpawnMethod = PlayerSpawnMethod.RoundRobin; // Don't stack bodies.

            // Only transports with a port concept take the configured port; others keep their own.
            if (Transport.active is PortTransport portTransport)
            {
                portTransport.Port = network.Port;
            }
        }

        // Sets the active transport's port. Logs if the transport has no port concept rather
        // than silently doing nothing.
        public void SetPort(ushort port)
        {
            if (Transport.active is PortTransport portTransport)
            {
                portTransport.Port = port;
            }
            else
            {
                Debug.LogError("[Zalratix] Active transport does not expose a port.");
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Reset per server start so a restarted host begins spreading from the centre again.
            _spawnedCount = 0;

            ServerRunningChanged?.Invoke(true);
            DiagnosticsBootstrap.Instance?.NoteStarted();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            ServerRunningChanged?.Invoke(false);
        }

        public override void OnClientConnect()
        {
            base.OnClientConnect();

            ClientConnectedChanged?.Invoke(true);
            DiagnosticsBootstrap.Instance?.NoteStarted();
        }

        public override void OnClientDisconnect()
        {
            base.OnClientDisconnect();

            ClientConnectedChanged?.Invoke(false);
        }

        private int _spawnedCount;

        // The server decides the whole spawn here, from state that already exists: the
        // authoritative world knows where settled ground is and makes sure there is ground
        // under it, instead of asking the client to be honest about its own position.
        // Without a world behind the player, Unity's start positions are used.
        public override void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            var world = WorldServer.Instance;
            Vector3 position;
            Quaternion rotation;

            if (world != null && world.World != null)
            {
                position = world.SpawnPosition;
                rotation = Quaternion.identity;
                // Ground is ensured before the body exists, so it cannot fall through on its first
                // frame.
                world.EnsureGroundAt(position);
            }
            else
            {
                Transform start = GetStartPosition();
                position = start != null ? start.position : Vector3.zero;
                rotation = start != null ? start.rotation : Quaternion.identity;
            }

            // The first arrival lands exactly on the spawn point; later ones ring it at
            // _spawnSpread metres. At count 1 the angle is 137.5°, about (-0.74, 0, 0.68) × 1.2 m.
            if (_spawnedCount > 0)
            {
                // Golden-angle spread, so successive arrivals do not stack on one point.
                float angle = _spawnedCount * 137.5f * Mathf.Deg2Rad;
                position += new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _spawnSpread;
            }

            GameObject body = Instantiate(playerPrefab, position, rotation);
            body.name = $"Raider [connId={conn.connectionId}]";

            // The body must be added for the connection before the world hears of it.
            NetworkServer.AddPlayerForConnection(conn, body);

            // The world learns of the body only once the server has added it.
            world?.AddPlayer(body.transform);
            _spawnedCount++;
        }

        public override void OnServerDisconnect(NetworkConnectionToClient conn)
        {
            Log.Info("conn", "player.disconnected", new[]
            {
                LogField.Number("conn", conn.connectionId),
                LogField.Tag("player", BuildVersionAuthenticator.PlayerIdOf(conn)),
                LogField.Number("remaining", NetworkServer.connections.Count),
            });

            // Stop streaming what the departed could see, before the body is gone.
            if (conn.identity != null)
            {
                WorldServer.Instance?.RemovePlayer(conn.identity.transform);
            }

            base.OnServerDisconnect(conn);
            // Decremented instead of recounted, so after departures new arrivals may reuse an
            // offset still held by a remaining player.
            if (_spawnedCount > 0) _spawnedCount--;
        }
    }
}
