using System;
using System.Collections.Generic;
using System.IO;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Stands up the diagnostics facility for this process and tears it down
    /// again. The single place that chooses an output per environment, because
    /// which sink a record reaches is an environment decision the call sites
    /// must not have to make.
    ///
    /// Sinks, by process role:
    ///   <list type="bullet">
    ///     <item>Server (a host included): the rolling event log, never sampled.</item>
    ///     <item>Client: the on-disk ring buffer, which is what a problem is
    ///       diagnosed from and what an upload sends.</item>
    ///   </list>
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-200)]
    public sealed class DiagnosticsBootstrap : MonoBehaviour
    {
        [Tooltip("Runs of the server's event log kept on disk before the oldest is deleted.")]
        [SerializeField] private int _keepServerRuns = 14;
        [Tooltip("Bytes in one client buffer segment before it rotates.")]
        [SerializeField] private int _clientSegmentBytes = 64 * 1024;
        [Tooltip("Client buffer segments kept. Segments × bytes is the whole disk cost.")]
        [SerializeField] private int _clientSegments = 4;
        public static DiagnosticsBootstrap Instance { get; private set; }

        /// <summary>The client buffer, for anyone who wants to read rather than upload.</summary>
        public RingBufferLogSink ClientBuffer => _clientSink;

        /// <summary>Where the client buffer's segments are kept.</summary>
        public static string ClientBufferDirectory => Path.Combine(Application.persistentDataPath, "Diagnostics");

        private FileLogSink _serverSink;
        private RingBufferLogSink _clientSink;
        private bool _startedLogged;

        private void Awake()
        {
            // Instance is set before anything logs so other components can find the client buffer
            // straight away.
            Instance = this;
            // Eight hex characters from a new GUID serve as this run's session id in every record.
            string sessionId = Guid.NewGuid().ToString("N").Substring(0, 8);
            bool server = IsServerProcess();

            Log.Begin(sessionId, BuildStamp.Id, server ? "server" : "client");
            // Set before any sink opens, so even the first record carries a tick.
            Log.TickProvider = ServerTick;

            if (server) OpenServerSink(sessionId);
            else OpenClientSink(sessionId);

            Log.Info("life", "process.started",
                LogField.Tag("mode", server ? "server" : "client"),
                LogField.Tag("commit", BuildStamp.Current != null ? BuildStamp.Current.Commit : string.Empty),
                LogField.Tag("config", GameConfigProvider.ConfigHash));

            // Only the client writes its specs and consent state, because only the client buffer
            // is ever uploaded.
            if (!server) LogClientEnvironment();
        }

        private void OnDestroy()
        {
            // A second copy being destroyed must not shut down the sinks that the live instance
            // owns.
            if (Instance != this) return;
            // Written before the sinks close, so it is the last record they receive.
            Log.Info("life", "process.stopping");
            // The client buffer is retired before disposal, in that order.
            _clientSink?.Retire();
            _clientSink?.Dispose();
            _serverSink?.Dispose();
            Log.Reset();
            Instance = null;
        }

        private void OnApplicationQuit()
        {
            // Flush only; the sinks are disposed later in OnDestroy, which still logs
            // process.stopping.
            Log.Sink?.Flush();
        }

        private void OpenServerSink(string sessionId)
        {
            // Same root the persistence layer reads, so a swapped data source is
            // one place, not something this wires up a second time.
            string overridden = WorldPersistence.RootOverride;
            // With an override set, logs go in a sibling "logs" folder beside the override path; a
            // path with no parent falls back to the path itself.
            string root = string.IsNullOrEmpty(overridden)
                ? Path.Combine(Application.persistentDataPath, "logs")
                : Path.Combine(Directory.GetParent(overridden)?.FullName ?? overridden, "logs");

            _serverSink = new FileLogSink(root, sessionId, "server", _keepServerRuns);
            Log.Sink = _serverSink;
            Debug.Log($"[Zalratix] Event log: {_serverSink.Path}");
        }

        private void OpenClientSink(string sessionId)
        {
            _clientSink = new RingBufferLogSink(ClientBufferDirectory, sessionId,
                _clientSegmentBytes, _clientSegments);
            Log.Sink = _clientSink;
        }

        private void LogClientEnvironment()
        {
            // The specs and the consent state are the two things a bug report
            // most needs and is least likely to carry; both are cheap to record.
            Log.Info("client", "client.system", SystemSnapshot.Fields());
            Log.Info("client", "client.consent", LogField.Tag("state",
                DiagnosticsConsent.Current.ToString()));
        }

        private static long ServerTick()
        {
            var world = WorldServer.Instance != null ? WorldServer.Instance.World : null;
            // The authoritative tick exists only while this process is hosting a world; otherwise
            // a client's estimate of the server tick is used.
            if (world != null && NetworkServer.active) return world.CurrentTick;
            return NetworkedDiagnostics.EstimatedServerTick;
        }

        private static bool IsServerProcess()
        {
            // A "-mode=" argument ending in "client" makes this a client; anything else is a server.
            foreach (string arg in Environment.GetCommandLineArgs())
                if (arg.StartsWith("-mode=", StringComparison.OrdinalIgnoreCase))
                    return !arg.EndsWith("client", StringComparison.OrdinalIgnoreCase);
            // With no mode argument at all, the process counts as a server.
            return true;
        }

        /// <summary>A previous run that ended without being able to clean up.</summary>
        public static List<string> AbandonedSessions()
            => RingBufferLogSink.AbandonedSessions(ClientBufferDirectory, Log.SessionId);

        // ----- start marker ------------------------------------------------

        /// <summary>
        /// Notes that the session is ready. Called by the network layer rather
        /// than this component polling for it; logged once.
        /// </summary>
        public void NoteStarted()
        {
            // The guard keeps a repeated call from writing session.ready twice.
            if (_startedLogged) return;
            _startedLogged = true;
            Log.Info("life", "session.ready");
        }
    }
}
