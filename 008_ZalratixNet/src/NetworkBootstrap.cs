/*
 * Wires the scene's session manager into the multiplayer session and optionally starts it. Start
 * looks up the manager, resolves the mode (a `-mode` argument, then batch mode, then the inspector
 * value), wraps the manager in a MirrorNetworkService and installs that with the mode into
 * NetworkSession. StartSession picks port and address by precedence: inspector override, then
 * command-line argument, then GameConfig. Start must have run before StartSession does anything,
 * and OnDestroy stops, disposes and clears in that order.
 */
using Zalratix.Config;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Scene-side wiring for the multiplayer session: installs the service and starts it.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkBootstrap : MonoBehaviour
    {
        [Header("Session")]
        [Tooltip("Mode used when no command-line override is present. Host = local server + local player.")]
        [SerializeField] private NetworkMode _mode = NetworkMode.Host;

        [Tooltip("Start the session automatically. Turn off to drive it from a menu later.")]
        [SerializeField] private bool _autoStart = true;

        /// <summary>
        /// Zero means no override, so the port comes from `-port` or GameConfig.
        /// </summary>
        [SerializeField] private ushort _portOverride;

        [Header("Overrides (blank/zero = use GameConfig)")]
        [SerializeField] private string _addressOverride = string.Empty;

        private MirrorNetworkService _service;

        /// <summary>The mode actually in effect after command-line resolution.</summary>
        public NetworkMode ResolvedMode { get; private set; }

        private void Start()
        {
            // The `as` cast yields null whether the singleton is missing or of another type, and
            // returning leaves `_service` null.
            ZalratixNetworkManager manager = NetworkManager.singleton as ZalratixNetworkManager;
            if (manager == null)
            {
                Debug.LogError("[Zalratix] NetworkBootstrap needs a ZalratixNetworkManager in the scene.");
                return;
            }

            ResolvedMode = ResolveMode(_mode);

            _service = new MirrorNetworkService(manager);
            NetworkSession.Install(_service, ResolvedMode);
            // The result is discarded; the read happens here so the ticker exists before
            // StartSession can send anything.
            _ = NetworkTicker.Instance;   // heartbeat before anything sends

            if (_autoStart) StartSession();
        }

        private void OnDestroy()
        {
            // Null-conditional because Start may have returned before creating the service.
            _service?.Stop();
            _service?.Dispose();
            // Runs even if nothing was installed.
            NetworkSession.Clear();
        }

        /// <summary>Starts the session in the resolved mode. Safe to call from a menu instead.</summary>
        public void StartSession()
        {
            // Null before Start has run, or when no suitable manager was found.
            if (_service == null) return;

            NetworkSettings settings = GameConfigProvider.Current.Network;
            // With no override and `-port=7778`, the port is 7778; with neither, it is
            // `settings.Port`.
            ushort port = _portOverride != 0 ? _portOverride : ResolvePort(settings.Port);
            // Only Client mode uses the address; hosts and servers ignore it.
            string address = !string.IsNullOrEmpty(_addressOverride) ? _addressOverride : ResolveAddress(settings.DefaultClientAddress);

            switch (ResolvedMode)
            {
                case NetworkMode.DedicatedServer:
                    Debug.Log($"[Zalratix] Starting dedicated server on port {port}.");
                    _service.StartServer(port);
                    break;
                case NetworkMode.Client:
                    Debug.Log($"[Zalratix] Connecting to {address}:{port}.");
                    _service.StartClient(address, port);
                    break;
                // Covers Host and any other mode value.
                default:
                    Debug.Log($"[Zalratix] Starting host (local server + local player) on port {port}.");
                    _service.StartHost(port);
                    break;
            }
        }

        /// <summary>Stops the running session, if any.</summary>
        public void StopSession()
        {
            _service?.Stop();
        }

        private static NetworkMode ResolveMode(NetworkMode fallback)
        {
            string argument = ReadArgument("-mode");
            if (!string.IsNullOrEmpty(argument))
            {
                // Matching is case-insensitive, so `-mode=SERVER` gives DedicatedServer.
                switch (argument.ToLowerInvariant())
                {
                    case "host": return NetworkMode.Host;
                    case "server": return NetworkMode.DedicatedServer;
                    case "client": return NetworkMode.Client;
                    // An unknown value falls through to the batch-mode check below, so the result
                    // is not always the fallback.
                    default:
                        Debug.LogWarning($"[Zalratix] Unrecognised -mode '{argument}'; using {fallback}.");
                        break;
                }
            }

            // Headless builds default to a dedicated server; clients pass -mode=client.
            if (Application.isBatchMode) return NetworkMode.DedicatedServer;

            return fallback;
        }

        private static string ResolveAddress(string fallback)
        {
            string argument = ReadArgument("-address");
            return string.IsNullOrEmpty(argument) ? fallback : argument;
        }

        private static ushort ResolvePort(ushort fallback)
        {
            string argument = ReadArgument("-port");
            // `TryParse` fails on null, non-numeric text or values over 65535; zero is also
            // rejected. For example, `-port=70000` gives the fallback.
            return ushort.TryParse(argument, out ushort port) && port != 0 ? port : fallback;
        }

        private static string ReadArgument(string key)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            string prefix = key + "=";
            for (int index = 0; index < args.Length; index++)
            {
                // Only the `key=value` form matches, and the first match wins; `-port 7777` as two
                // arguments is not found.
                if (args[index].StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                {
                    // `-address=` returns an empty string, which the callers treat the same as an
                    // absent argument.
                    return args[index].Substring(prefix.Length);
                }
            }
            return null;
        }
    }
}
