using System;
using Zalratix.Diagnostics;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A <see cref="Transport"/> that degrades whatever it wraps: latency, jitter, loss and outages.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is the connection's half of the product requirement — the game must keep working when
    /// the connection is poor — and it is real infrastructure rather than a test hook: the same
    /// component on a dedicated server shapes that machine's uplink, so "my connection is slow"
    /// can be written down exactly and shared. It works on any wrapped transport and applies per
    /// connection.
    /// </para>
    /// <para>
    /// It never copies payloads in place: it copies each packet once into its own storage, holds
    /// it until its time comes, and then hands it to the wrapped transport. A server's own players
    /// share the server's machine and so are not simulated — only packets that actually cross a
    /// socket are affected.
    /// </para>
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class NetworkConditionTransport : Transport, PortTransport
    {
        /// <summary>
        /// The command-line switch that turns degradation on. Absent means a perfect pass-through.
        ///
        /// Its value is parsed by <see cref="NetworkProfile"/>.
        /// </summary>
        public const string Argument = "-netprofile";

        /// <summary>The transport doing real I/O.</summary>
        [Tooltip("The real transport. Everything is handed to this once the delay has elapsed.")]
        [SerializeField] private Transport _wrapped;

        /// <summary>What is in force, or null when the session is running undegraded.</summary>
        public static NetworkProfile Active { get; private set; }

        /// <summary>Whether the simulated link is currently down. Read by the NET indicator.</summary>
        public static bool InOutage { get; private set; }

        /// <summary>Uplink packets dropped so far.</summary>
        public static int DroppedUp { get; private set; }

        /// <summary>Downlink packets dropped so far.</summary>
        public static int DroppedDown { get; private set; }

        /// <summary>
        /// How often the client logs the state of the link, in seconds.
        /// </summary>
        private const double TraceIntervalSeconds = 2d;

        private NetworkConditionSimulator _clientOut;
        private NetworkConditionSimulator _clientIn;
        private NetworkConditionSimulator _serverOut;
        private NetworkConditionSimulator _serverIn;
        private bool _outage;
        private double _nextTrace;

        /// <inheritdoc />
        public ushort Port
        {
            // Reads 0 when the wrapped transport has no port.
            get => _wrapped is PortTransport port ? port.Port : (ushort)0;
            set { if (_wrapped is PortTransport port) port.Port = value; }
        }

        private void Awake()
        {
            if (_wrapped == null)
            {
                // Adopt the first other transport on this object as the one doing real I/O.
                foreach (Transport candidate in GetComponents<Transport>())
                {
                    // GetComponents also returns this component; skipping it keeps the transport
                    // from wrapping itself.
                    if (candidate == this) continue;
                    _wrapped = candidate;
                    break;
                }
            }

            if (_wrapped == null)
            {
                Debug.LogError("[Zalratix] NetworkConditionTransport has nothing to wrap; the session will not start.");
                return;
            }

            string argument = ScenarioDirector.ReadArgument(Argument);
            // Without the switch the four simulators stay null, and every method below passes
            // straight through.
            if (string.IsNullOrEmpty(argument)) return;   // plain pass-through

            if (!NetworkProfile.TryParse(argument, out NetworkProfile profile, out string error))
            {
                Debug.LogError($"[Zalratix] Bad -netprofile: {error}");
                return;
            }
            // A clean profile also leaves Active null and the link undegraded.
            if (profile.IsClean) return;

            // Active and the counters are static. They describe this process and are not reset
            // when a session ends.
            Active = profile;

            // The uplink carries what the client sends, so the two ends of one link use the same
            // numbers for the same direction.
            _clientOut = new NetworkConditionSimulator(
                profile.UpLatencyMs, profile.UpJitterMs, profile.UpLossPercent, profile.Seed);
            // Each simulator gets its own seed, so its loss and jitter draws differ from the
            // others' while the whole run stays reproducible.
            _serverIn = new NetworkConditionSimulator(
                profile.UpLatencyMs, profile.UpJitterMs, profile.UpLossPercent, profile.Seed + 1);
            // The losses are independent draws, so one player's misfortune is not a pattern copied
            // onto everyone who shares the server's line.
            _clientIn = new NetworkConditionSimulator(
                profile.DownLatencyMs, profile.DownJitterMs, profile.DownLossPercent, profile.Seed + 2);
            _serverOut = new NetworkConditionSimulator(
                profile.DownLatencyMs, profile.DownJitterMs, profile.DownLossPercent, profile.Seed + 3);

            Debug.Log($"[Zalratix] Simulating a degraded connection: {profile}");

            // One line, because everything after it — the per-packet log, the indicator — is
            // unreadable without the profile in force.
            Log.Warn("conn", "netprofile.active",
                LogField.Tag("profile", profile.Name),
                LogField.Number("up_lat_ms", profile.UpLatencyMs),
                LogField.Number("up_jitter_ms", profile.UpJitterMs),
                LogField.Number("up_loss_pct", profile.UpLossPercent),
                LogField.Number("down_lat_ms", profile.DownLatencyMs),
                LogField.Number("down_jitter_ms", profile.DownJitterMs),
                LogField.Number("down_loss_pct", profile.DownLossPercent),
                LogField.Number("outage_s", profile.OutageSeconds),
                LogField.Number("outage_every_s", profile.OutageEverySeconds));
        }

        /// <summary>
        /// All four simulators are created together, so checking one is enough.
        /// </summary>
        private bool Simulating => _clientOut != null;

        // Keep the wrapped transport enabled or disabled together with this one.
        private void OnEnable() { if (_wrapped != null) _wrapped.enabled = true; }
        private void OnDisable() { if (_wrapped != null) _wrapped.enabled = false; }

        // Unscaled, so a game that pauses time (build mode, a pause menu) does not also stop being
        // slow or lossy — a connection does not pause because the simulation did.
        private static double Now => Time.unscaledTimeAsDouble;

        private void UpdateOutage(double now)
        {
            // Called from both early updates. On a host, the second call in a frame sees no change
            // and does nothing.
            bool next = NetworkConditionSimulator.InOutage(Active, now);
            if (next == _outage) return;
            _outage = next;
            InOutage = next;
            // Already-queued packets are discarded. During the outage, the send and receive paths
            // drop everything without counting it in DroppedUp or DroppedDown.
            if (next) ClearAll();   // a link that is down does not still hold last second's traffic
            Log.Info("conn",
                next ? "netprofile.outage_began" : "netprofile.outage_ended",
                LogField.Tag("profile", Active.Name));
        }

        // ------------------------------------------------------------------
        // Transport surface — identity passes straight through.
        // ------------------------------------------------------------------

        /// <inheritdoc />
        public override bool Available() => _wrapped.Available();

        /// <inheritdoc />
        public override Uri ServerUri() => _wrapped.ServerUri();

        /// <inheritdoc />
        public override bool ServerActive() => _wrapped.ServerActive();

        /// <inheritdoc />
        public override bool ClientConnected() => _wrapped.ClientConnected();

        /// <inheritdoc />
        public override string ServerGetClientAddress(int connectionId) => _wrapped.ServerGetClientAddress(connectionId);

        /// <inheritdoc />
        public override void ServerDisconnect(int connectionId) => _wrapped.ServerDisconnect(connectionId);

        /// <inheritdoc />
        public override void Shutdown() => _wrapped.Shutdown();

        /// <inheritdoc />
        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => _wrapped.GetMaxPacketSize(channelId);

        /// <inheritdoc />
        public override int GetBatchThreshold(int channelId = Channels.Reliable) => _wrapped.GetBatchThreshold(channelId);

        /// <inheritdoc />
        public override void ClientConnect(string address)
        {
            // Hooked before connecting, so events raised during the connect already pass through
            // this component.
            HookClient();
            _wrapped.ClientConnect(address);
        }

        /// <inheritdoc />
        public override void ClientConnect(Uri uri)
        {
            HookClient();
            _wrapped.ClientConnect(uri);
        }

        /// <inheritdoc />
        public override void ClientDisconnect()
        {
            _wrapped.ClientDisconnect();
            // Cleared after the wrapped disconnect, so nothing still queued is delivered on a
            // connection that has gone.
            ClearAll();
        }

        /// <inheritdoc />
        public override void ServerStart()
        {
            // As for the client, the hooks are in place before the wrapped server starts.
            HookServer();
            _wrapped.ServerStart();
        }

        /// <inheritdoc />
        public override void ServerStop()
        {
            _wrapped.ServerStop();
            ClearAll();
        }

        private void ClearAll()
        {
            _clientOut?.Clear();
            _clientIn?.Clear();
            _serverOut?.Clear();
            _serverIn?.Clear();
        }

        /// <summary>
        /// Puts this component between the wrapped transport and Mirror for the client's events;
        /// received data is routed through the simulator, everything else is forwarded as is.
        /// </summary>
        private void HookClient()
        {
            // Mirror sets its callbacks on this component, so each wrapped callback forwards to
            // them. They are read at call time, so callbacks Mirror assigns later still apply.
            _wrapped.OnClientConnected = () => OnClientConnected?.Invoke();
            // Only received data is routed through the simulator.
            _wrapped.OnClientDataReceived = ClientReceived;
            _wrapped.OnClientDataSent = (segment, channel) => OnClientDataSent?.Invoke(segment, channel);
            _wrapped.OnClientError = (error, reason) => OnClientError?.Invoke(error, reason);
            _wrapped.OnClientTransportException = exception => OnClientTransportException?.Invoke(exception);
            _wrapped.OnClientDisconnected = () => OnClientDisconnected?.Invoke();
        }

        private void HookServer()
        {
            _wrapped.OnServerConnectedWithAddress = (id, address) => OnServerConnectedWithAddress?.Invoke(id, address);
            _wrapped.OnServerDataReceived = ServerReceived;
            _wrapped.OnServerDataSent = (id, segment, channel) => OnServerDataSent?.Invoke(id, segment, channel);
            _wrapped.OnServerError = (id, error, reason) => OnServerError?.Invoke(id, error, reason);
            _wrapped.OnServerTransportException = (id, exception) => OnServerTransportException?.Invoke(id, exception);
            _wrapped.OnServerDisconnected = id => OnServerDisconnected?.Invoke(id);
        }

        // ------------------------------------------------------------------
        // Data path — the point of the component.
        //
        // Sends and receipts are queued here and handed on once their delay has elapsed; a packet
        // the simulator loses is counted and discarded, and nothing passes during an outage.
        // ------------------------------------------------------------------

        /// <inheritdoc />
        public override void ClientSend(ArraySegment<byte> segment, int channelId)
        {
            if (!Simulating) { _wrapped.ClientSend(segment, channelId); return; }
            if (_outage) return;
            // The client's single connection is queued under id 0, which is never used when the
            // packet is handed on.
            if (!_clientOut.Enqueue(0, segment, channelId, Now)) DroppedUp++;
        }

        /// <inheritdoc />
        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId)
        {
            if (!Simulating) { _wrapped.ServerSend(connectionId, segment, channelId); return; }
            if (_outage) return;
            if (!_serverOut.Enqueue(connectionId, segment, channelId, Now)) DroppedDown++;
        }

        private void ClientReceived(ArraySegment<byte> segment, int channelId)
        {
            if (!Simulating) { OnClientDataReceived?.Invoke(segment, channelId); return; }
            if (_outage) return;
            // Counters follow the direction of the data, not the end. A downlink packet lost on
            // arrival at the client counts as DroppedDown, and an uplink packet lost at the server
            // counts as DroppedUp.
            if (!_clientIn.Enqueue(0, segment, channelId, Now)) DroppedDown++;
        }

        private void ServerReceived(int connectionId, ArraySegment<byte> segment, int channelId)
        {
            if (!Simulating) { OnServerDataReceived?.Invoke(connectionId, segment, channelId); return; }
            if (_outage) return;
            if (!_serverIn.Enqueue(connectionId, segment, channelId, Now)) DroppedUp++;
        }

        // ------------------------------------------------------------------
        // Pump — inbound is delivered in the early update, before the wrapped transport's own;
        // outbound is handed to the wrapped transport in the late update.
        // ------------------------------------------------------------------

        /// <inheritdoc />
        public override void ClientEarlyUpdate()
        {
            if (Simulating)
            {
                double now = Now;
                UpdateOutage(now);
                // Packets the wrapped transport receives in its own early update below are queued
                // after this loop. Even with zero latency, they reach Mirror one frame later.
                while (!_outage && _clientIn.TryDequeueDue(now, out NetworkConditionSimulator.Packet packet))
                {
                    // The payload is the simulator's own per-packet copy, so no buffer is shared
                    // with the wrapped transport.
                    OnClientDataReceived?.Invoke(new ArraySegment<byte>(packet.Payload), packet.ChannelId);
                }
                // _nextTrace starts at 0, so the first early update logs at once. Only the client
                // writes this trace.
                if (now >= _nextTrace)
                {
                    _nextTrace = now + TraceIntervalSeconds;
                    Log.Info("conn", "netprofile.link",
                        LogField.Number("up_queued", _clientOut.Queued),
                        LogField.Number("up_delivered", _clientOut.Delivered),
                        LogField.Number("up_dropped", _clientOut.Dropped),
                        LogField.Number("down_queued", _clientIn.Queued),
                        LogField.Number("down_delivered", _clientIn.Delivered),
                        LogField.Number("down_dropped", _clientIn.Dropped),
                        LogField.Flag("transport_connected", _wrapped.ClientConnected()));
                }
            }
            _wrapped.ClientEarlyUpdate();
        }

        /// <inheritdoc />
        public override void ClientLateUpdate()
        {
            if (Simulating)
            {
                double now = Now;
                // Sends made during this frame that are already due go out here, before the
                // wrapped transport's late update, so zero delay costs no extra frame.
                while (!_outage && _clientOut.TryDequeueDue(now, out NetworkConditionSimulator.Packet packet))
                {
                    _wrapped.ClientSend(new ArraySegment<byte>(packet.Payload), packet.ChannelId);
                }
            }
            _wrapped.ClientLateUpdate();
        }

        /// <inheritdoc />
        public override void ServerEarlyUpdate()
        {
            if (Simulating)
            {
                double now = Now;
                UpdateOutage(now);
                while (!_outage && _serverIn.TryDequeueDue(now, out NetworkConditionSimulator.Packet packet))
                {
                    OnServerDataReceived?.Invoke(packet.ConnectionId, new ArraySegment<byte>(packet.Payload), packet.ChannelId);
                }
            }
            _wrapped.ServerEarlyUpdate();
        }

        /// <inheritdoc />
        public override void ServerLateUpdate()
        {
            if (Simulating)
            {
                double now = Now;
                // Server sends follow the same rule: anything due goes out before the wrapped late
                // update.
                while (!_outage && _serverOut.TryDequeueDue(now, out NetworkConditionSimulator.Packet packet))
                {
                    _wrapped.ServerSend(packet.ConnectionId, new ArraySegment<byte>(packet.Payload), packet.ChannelId);
                }
            }
            _wrapped.ServerLateUpdate();
        }
    }
}
