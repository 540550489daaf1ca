using System.IO;
using Zalratix.BuildMode;
using Zalratix.Claims;
using Zalratix.Diagnostics;
using Zalratix.Items;
using Zalratix.Session;
using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Server-side owner of the authoritative world. Lives on its own
    /// GameObject rather than on the NetworkManager because the world is a
    /// subsystem, not a gameplay message handler.
    ///
    /// It acts only once a listening server exists. On a dedicated server
    /// the scene object is active before <see cref="ZalratixNetworkManager"/>
    /// calls StartServer, so the tick loop waits for
    /// <c>NetworkServer.active</c> rather than running on Awake.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-50)]
    public sealed class WorldServer : MonoBehaviour
    {
        public static WorldServer Instance { get; private set; }
        public StreamedWorldBehaviour World => _world;

        /// <summary>
        /// Without a world, spawn falls back to this object's own position.
        /// </summary>
        public Vector3 SpawnPosition =>
            _world != null ? _world.WorldSpawnPosition : transform.position;

        StreamedWorldBehaviour _world;
        NetworkTicker _ticker;

        [Tooltip("Simulated seconds between autosaves. The world is also saved on shutdown.")]
        [SerializeField] private float _autosaveSeconds = 120f;

        [Tooltip("Log every autosave. Useful while a deployment is being trusted; noisy after.")]
        [SerializeField] private bool _logAutosaves = true;

        float _untilAutosave;

        /// <summary>
        /// BeforeSceneLoad fires before the first scene loads - too early to
        /// find this MonoBehaviour, so the persistence root is applied
        /// statically here as well.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void ApplyPersistenceOverrideEarly() => ApplyPersistenceOverride();

        void Awake()
        {
            Instance = this;
            ApplyPersistenceOverride();
            _world = FindFirstObjectByType<StreamedWorldBehaviour>();
            _untilAutosave = _autosaveSeconds;
        }

        /// <summary>
        /// Every save path resolves through static RootOverride values, and
        /// the dedicated server's read-only application directory is useless
        /// for them. One command-line argument redirects all of them.
        /// </summary>
        static void ApplyPersistenceOverride()
        {
            string path = ReadArgument("-persistencePath");
            // With no usable argument, every RootOverride keeps its current value.
            if (string.IsNullOrEmpty(path)) return;

            WorldPersistence.RootOverride = Path.Combine(path, "Worlds");
            BasePlanStore.RootOverride = Path.Combine(path, "Bases");
            LoadoutStore.RootOverride = Path.Combine(path, "Loadouts");
            ClaimStore.RootOverride = Path.Combine(path, "Claims");
            ChestStore.RootOverride = Path.Combine(path, "Chests");
            // These three use the root folder itself rather than a named subfolder.
            PlayerIdentity.RootOverride = path;
            AdminWhitelist.RootOverride = path;
            SessionDebrief.RootOverride = path;

            // The receipt people ask for when a server has nobody to catch.
            Debug.Log($"[Zalratix] Persistence directory: {path}");
        }

        static string ReadArgument(string key)
        {
            string[] args = System.Environment.GetCommandLineArgs();
            string prefix = key + "=";
            for (int i = 0; i < args.Length; i++)
            {
                // Only the "key=value" form matches, case-insensitively, and the first match wins.
                // "-persistencePath=" with nothing after it returns an empty string, which the
                // caller treats as absent.
                if (args[i].StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                    return args[i].Substring(prefix.Length);
            }
            return null;
        }

        void OnDestroy()
        {
            // Clears the static only if it still points here, so a newer instance is left
            // untouched.
            if (Instance == this) Instance = null;
        }

        void OnApplicationQuit()
        {
            // This is a normal server shutdown, not a crash: persist the
            // current cache so restarting the dedicated server resumes
            // exactly where it stopped.
            if (NetworkServer.active) Save();
        }

        void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
            ZalratixNetworkManager.ServerRunningChanged += HandleServerRunningChanged;
        }

        void OnDisable()
        {
            if (_ticker != null) _ticker.Ticked -= HandleTick;
            ZalratixNetworkManager.ServerRunningChanged -= HandleServerRunningChanged;
        }

        /// <summary>
        /// Build a cheap temporary viewer here and let the normal streaming
        /// refill the cache - sharing one generation path with live play
        /// rather than carrying a second spawn-only carver.
        /// </summary>
        public void EnsureGroundAt(Vector3 position)
        {
            if (_world == null) return;

            var probe = new GameObject("[Zalratix] Stream Probe");
            probe.transform.position = position;
            _world.AddViewer(probe.transform);
            // The probe must still be a viewer while streaming runs, so it is removed only after
            // settling.
            _world.StreamUntilSettled(4096);
            _world.RemoveViewer(probe.transform);
            Destroy(probe);
        }

        public void AddPlayer(Transform player)
        {
            // The proximity gate registration happens even when no world was found.
            _world?.AddViewer(player);
            ProximityGate.Register(player);
        }

        public void RemovePlayer(Transform player)
        {
            _world?.RemoveViewer(player);
            ProximityGate.Unregister(player);
        }

        /// <summary>
        /// Explicit save for toolbars, quit, and the smoke tests.
        /// </summary>
        public void Save()
        {
            if (_world == null) return;
            // The debrief is written before the world.
            SessionDebrief.Write();
            string path = _world.Save();
            // An empty path from the world save counts as failure and sets both the level and the
            // event name.
            Log.Write(string.IsNullOrEmpty(path) ? LogLevel.Error : LogLevel.Info,
                      "persist",
                      string.IsNullOrEmpty(path) ? "world.save_failed" : "world.saved",
                      LogField.Number("loaded_changes", _world.World?.Diff.Count ?? 0),
                      LogField.Number("resident_chunks", _world.ResidentChunks));
            if (_logAutosaves && !string.IsNullOrEmpty(path))
            {
                Debug.Log(
                    $"[Zalratix] World saved to {path} at tick {_world.CurrentTick} " +
                    $"({_world.World.Diff.Count} voxel change(s) loaded).");
            }

            // Claims are saved together with the world.
            NetworkedClaims.Instance?.Save();
        }

        void HandleServerRunningChanged(bool running)
        {
            if (running)
            {
                // A fresh server start gets a full period before its first autosave.
                _untilAutosave = _autosaveSeconds;
                return;
            }

            // The listener is about to close, so this is the last chance to
            // keep what was built.
            Save();
            // Runs after the save, once the gate's registered players are no longer needed.
            ProximityGate.Clear();
        }

        void HandleTick()
        {
            // The ticker can fire before StartServer on a dedicated server. Until then the world
            // clock stays frozen.
            if (_world == null || !NetworkServer.active) return;

            // Keep the shared world's clock advancing.
            float delta = _ticker.TickDelta;
            _world.SimTime += delta;
            _world.CurrentTick++;

            // A zero or negative period turns off autosave only. Quit and server-stop saves still
            // run.
            if (_autosaveSeconds <= 0f) return;

            _untilAutosave -= delta;
            // The countdown runs on tick deltas, so it measures simulated time, not wall-clock
            // time.
            if (_untilAutosave > 0f) return;

            // Adding the period instead of resetting keeps any overshoot, so saves stay on a fixed
            // simulated-time grid. With a 120 s period, a countdown at -0.03 becomes 119.97 rather
            // than 120.
            _untilAutosave += _autosaveSeconds;
            Save();
        }
    }
}
