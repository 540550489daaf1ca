using System;
using System.Net;
using System.Net.Sockets;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The Mirror/kcp <see cref="INetworkService"/> adapter.
    /// </summary>
    /// <remarks>
    /// The only class in the game that calls into Mirror's session API. Replacing Mirror means
    /// writing another adapter; the rest of the codebase would not change.
    /// </remarks>
    public sealed class MirrorNetworkService : INetworkService, IDisposable
    {
        private readonly ZalratixNetworkManager _manager;

        /// <summary>Consecutive ports to try if the configured one is held by another process.</summary>
        private const int PortAttempts = 10;

        /// <summary>Creates the service around a session manager.</summary>
        /// <param name="manager">The shared session manager.</param>
        public MirrorNetworkService(ZalratixNetworkManager manager)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            _manager = manager;
            // These are static events on the manager. Dispose must unsubscribe, or the manager
            // keeps this instance alive and forwarding.
            ZalratixNetworkManager.ServerRunningChanged += HandleServerRunningChanged;
            ZalratixNetworkManager.ClientConnectedChanged += HandleClientConnectedChanged;
        }

        /// <inheritdoc />
        public bool IsServerRunning => NetworkServer.active;

        /// <inheritdoc />
        public bool IsClientConnected => NetworkClient.isConnected;

        /// <inheritdoc />
        public bool IsHost => NetworkServer.active && NetworkClient.active;

        /// <inheritdoc />
        public event Action<bool> ServerRunningChanged;

        /// <inheritdoc />
        public event Action<bool> ClientConnectedChanged;

        /// <inheritdoc />
        public ushort BoundPort { get; private set; }

        /// <inheritdoc />
        public void StartHost(ushort port)
        {
            StartListening(port, alsoConnectLocalClient: true);
        }

        /// <inheritdoc />
        public void StartServer(ushort port)
        {
            StartListening(port, alsoConnectLocalClient: false);
        }

        /// <summary>
        /// Binds the first free UDP port at or after <paramref name="desiredPort"/>, then starts.
        /// </summary>
        /// <remarks>
        /// <para>
        /// A play session that ended badly can leave its port held by an earlier process, and every
        /// later start on that port then fails with a socket access error.
        /// <see cref="MirrorNetworkService.CleanUpAfterFailedStart"/> undoes a failed start so it at
        /// least restarts cleanly, but a stale socket from an earlier run cannot be reached from here —
        /// so a free port is searched for instead.
        /// </para>
        /// <para>
        /// Each port is probed with a real UDP socket before the session is started on it. The port
        /// actually used is published so a client can be pointed at it with <c>-port</c>.
        /// </para>
        /// </remarks>
        private void StartListening(ushort desiredPort, bool alsoConnectLocalClient)
        {
            for (int attempt = 0; attempt < PortAttempts; attempt++)
            {
                // Computed as int so a search near the top of the range stops instead of wrapping.
                // Starting from 65530, only 65530..65535 are tried.
                int raw = desiredPort + attempt;
                if (raw > ushort.MaxValue) break;
                ushort port = (ushort)raw;
                // A held port is skipped without touching the manager.
                if (!IsPortFree(port)) continue;

                // The port is set first because the start binds whatever port the manager holds.
                _manager.SetPort(port);
                try
                {
                    if (alsoConnectLocalClient) _manager.StartHost();
                    else _manager.StartServer();
                    // BoundPort changes only after a start that did not throw; 0 means nothing is
                    // listening.
                    BoundPort = port;
                    if (port != desiredPort)
                    {
                        Debug.LogWarning($"[Zalratix] Port {desiredPort} was unavailable (usually a socket " +
                                         $"left behind by an earlier play session). Hosting on {port} instead — a " +
                                         $"second instance must join with -port={port}.");
                    }
                    return;
                }
                catch (SocketException exception)
                {
                    // The probe passed but the transport still lost the race. Undo any half-started
                    // state and try the next port rather than leaving the caller with a dead manager.
                    Debug.LogWarning($"[Zalratix] Port {port} refused the bind ({exception.Message}); " +
                                     $"trying the next one.");
                    CleanUpAfterFailedStart();
                }
            }

            // Reached when every candidate was held or refused, or the range ran past 65535.
            BoundPort = 0;
            Debug.LogError($"[Zalratix] Could not bind any port in {desiredPort}..{desiredPort + PortAttempts - 1}; " +
                           "the session did not start. Restarting the Unity Editor releases stale sockets.");
        }

        /// <summary>Whether nothing on this machine is already listening on this UDP port.</summary>
        /// <remarks>Where IPv6 is supported the probe is a dual-mode bind on <c>IPAddress.IPv6Any</c>;
        /// otherwise an IPv4 bind on <c>IPAddress.Any</c>.</remarks>
        private static bool IsPortFree(ushort port)
        {
            if (Socket.OSSupportsIPv6)
            {
                try
                {
                    // The probe socket is disposed before returning, so the port is free again for
                    // the transport. Another process can still take it in between; the catch in
                    // StartListening handles that case.
                    using (Socket probe = new Socket(AddressFamily.InterNetworkV6, SocketType.Dgram, ProtocolType.Udp))
                    {
                        // Dual mode makes one bind collide with both IPv4 and IPv6 holders of the
                        // port.
                        probe.DualMode = true;
                        probe.Bind(new IPEndPoint(IPAddress.IPv6Any, port));
                        return true;
                    }
                }
                catch (SocketException)
                {
                    // A failed IPv6 probe counts as busy. IPv4 is only probed when the OS has no
                    // IPv6.
                    return false;
                }
            }

            try
            {
                using (Socket probe = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                {
                    probe.Bind(new IPEndPoint(IPAddress.Any, port));
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        private void CleanUpAfterFailedStart()
        {
            try
            {
                // Both are shut down because a failed StartHost may have left the server, the
                // local client, or both half-started.
                NetworkServer.Shutdown();
                NetworkClient.Shutdown();
            }
            catch (Exception exception)
            {
                // Swallowed so the port search can go on to the next candidate.
                Debug.LogWarning($"[Zalratix] Cleanup after a failed start threw: {exception.Message}");
            }
        }

        /// <inheritdoc />
        public void StartClient(string address, ushort port)
        {
            // A client does no port search. It needs the exact port the server bound, such as the
            // one logged as -port=N.
            _manager.SetPort(port);
            _manager.networkAddress = address;
            _manager.StartClient();
        }

        /// <inheritdoc />
        public void Stop()
        {
            // Host must be tested first: both flags are true then, and the next branch would
            // otherwise treat it as a plain server.
            if (NetworkServer.active && NetworkClient.active)
            {
                _manager.StopHost();
            }
            else if (NetworkServer.active)
            {
                _manager.StopServer();
            }
            else if (NetworkClient.active)
            {
                _manager.StopClient();
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            ZalratixNetworkManager.ServerRunningChanged -= HandleServerRunningChanged;
            ZalratixNetworkManager.ClientConnectedChanged -= HandleClientConnectedChanged;
        }

        private void HandleServerRunningChanged(bool running)
        {
            ServerRunningChanged?.Invoke(running);
        }

        private void HandleClientConnectedChanged(bool connected)
        {
            ClientConnectedChanged?.Invoke(connected);
        }
    }
}
