/*
 * Tracks one raider's raid round on the server and mirrors it to clients. A private RaidSession
 * holds the real state: it begins at server start, records a death each time NetworkedHealth
 * raises ServerDied, and takes loot credited through ServerCreditExtraction. After every change,
 * PushSessionState copies the session into three SyncVars, whose hooks show HUD messages to the
 * owning client. Each server frame checks whether an escaping raider stands within the exit radius
 * of the plot entrance; if so, it completes the round, notifies the owner, saves the loadout and
 * starts a new round. On the local client, the E key turns into extraction-channel commands on the
 * loot cache and into throws of nearby switches.
 */
using Zalratix.Cache;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Server-authoritative raid state for one connected raider (M2-T3): tracks how
    /// much of the cache they've carried out, their death count for the round, and
    /// detects the escape condition — back at the entrance after the cache is empty.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(NetworkedHealth))]
    public sealed class RaidParticipant : NetworkBehaviour
    {
        /// <summary>
        /// Compared with the straight-line distance to the entrance. At the default of 3, a raider
        /// 2.5 units away can leave and one 3.1 units away cannot.
        /// </summary>
        [Tooltip("How close to the entrance the raider must be to leave with their loot.")]
        [SerializeField] private float _exitRadius = 3f;

        /// <summary>
        /// These SyncVars are written only by PushSessionState on the server, and clients treat
        /// them as read-only copies of _session.
        /// </summary>
        [SyncVar(hook = nameof(OnLootReplicated))]
        private int _carriedLoot;
        [SyncVar(hook = nameof(OnPhaseReplicated))]
        private RaidPhase _phase;
        [SyncVar]
        private int _deaths;

        /// <summary>
        /// The authoritative round state; only the server calls into it.
        /// </summary>
        private readonly RaidSession _session = new RaidSession();
        private NetworkedHealth _health;
        private NetworkedLootCache _cache;
        private Vector3 _exitPosition;
        /// <summary>
        /// Stays false when the scene has no VoxelPlotBehaviour, and then ServerTickExit never
        /// completes a round.
        /// </summary>
        private bool _hasExit;
        /// <summary>
        /// Local-only edge flag that is true between a sent CmdBeginExtraction and its matching
        /// CmdStopExtraction.
        /// </summary>
        private bool _holdingCache;

        private void Awake()
        {
            _health = GetComponent<NetworkedHealth>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Takes the first cache found in the scene; this can be null.
            _cache = FindFirstObjectByType<NetworkedLootCache>();

            VoxelPlotBehaviour plot = FindFirstObjectByType<VoxelPlotBehaviour>();
            if (plot != null)
            {
                _exitPosition = plot.EntranceSpawnPosition;
                _hasExit = true;
            }

            _health.ServerDied += HandleServerDied;
            // Pushed right after Begin so clients receive the opening phase.
            _session.Begin();
            PushSessionState();
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _health.ServerDied -= HandleServerDied;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Clients need their own reference, because LocalTickInteract reads the cache's range
            // and sends commands to it.
            _cache = FindFirstObjectByType<NetworkedLootCache>();
        }

        private void Update()
        {
            if (isLocalPlayer)
            {
                LocalTickInteract();
            }

            // On a host both branches run in the same frame.
            if (isServer)
            {
                ServerTickExit();
            }
        }

        public int CarriedLoot => _carriedLoot;
        public RaidPhase Phase => _phase;
        public int Deaths => _deaths;
        public NetworkedLootCache Cache => _cache;

        private void LocalTickInteract()
        {
            var keyboard = UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Outside first person, or with the inventory open, the extraction channel is released.
            if (InventoryHud.IsOpen || !Zalratix.Session.PlayerModeState.IsFirstPerson)
            {
                // Leaving first person or opening the inventory sends a stop only if a hold is
                // active, so an idle raider sends nothing.
                if (_holdingCache)
                {
                    _holdingCache = false;
                    _cache?.CmdStopExtraction();
                }
                return;
            }

            if (keyboard.eKey.wasPressedThisFrame)
            {
                LocalTryThrowSwitch();
            }

            if (_cache == null)
            {
                return;
            }

            // Holding needs E down, a living raider and the cache within ChannelRange. With a
            // range of 4, standing 3.8 units away holds and standing 4.2 units away releases.
            bool shouldHold = keyboard.eKey.isPressed && _health.IsAlive
                && Vector3.Distance(transform.position, _cache.transform.position) <= _cache.ChannelRange;
            // Commands go out only on transitions, so holding E for many frames sends a single
            // CmdBeginExtraction.
            if (shouldHold == _holdingCache)
            {
                return;
            }

            _holdingCache = shouldHold;
            if (shouldHold)
            {
                _cache.CmdBeginExtraction();
            }
            else
            {
                _cache.CmdStopExtraction();
            }
        }

        // Throws the nearest switch that is within its reach.
        private void LocalTryThrowSwitch()
        {
            LogicSwitch nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (LogicSwitch candidate in FindObjectsByType<LogicSwitch>(FindObjectsSortMode.None))
            {
                float distance = Vector3.Distance(transform.position, candidate.transform.position);
                // A switch is skipped when it lies beyond its own Reach. Because the comparison is
                // >=, the first switch found wins a tie.
                if (distance > candidate.Reach || distance >= nearestDistance)
                {
                    continue;
                }
                nearestDistance = distance;
                nearest = candidate;
            }
            nearest?.CmdThrow();
        }

        private void ServerTickExit()
        {
            if (!_hasExit || _session.Phase != RaidPhase.Escaping)
            {
                return;
            }

            if (Vector3.Distance(transform.position, _exitPosition) > _exitRadius)
            {
                return;
            }

            // If TryComplete refuses, the check runs again next frame while the raider stays in
            // range.
            if (!_session.TryComplete())
            {
                return;
            }

            Debug.Log($"[Zalratix] Raid complete: escaped with {_session.CarriedLoot} loot "
                + $"after {_session.Deaths} death(s).");
            PushSessionState();
            // The owner gets the final loot and death counts read before Reset clears the session.
            TargetRaidComplete(connectionToClient, _session.CarriedLoot, _session.Deaths);

            // The raider's loadout is saved on a completed extraction.
            GetComponent<NetworkedInventory>()?.ServerSaveLoadout();

            // The round is over, so start a fresh one for the same raider.
            _session.Reset();
            _session.Begin();
            // Clients see the new round's phase and counts after a second push in the same frame.
            PushSessionState();
            RaidAlert.Reset();
        }

        /// <summary>Server-only: credits extracted loot to the raider's session.</summary>
        public void ServerCreditExtraction(int amount)
        {
            // Returns without effect when called off the server.
            if (!isServer)
            {
                return;
            }
            _session.CreditExtraction(amount);
            PushSessionState();
        }

        private void HandleServerDied(DamageInfo killer)
        {
            _session.RecordDeath();
            PushSessionState();
        }

        private void PushSessionState()
        {
            // Mirror sends a SyncVar only when its value changes, so hooks fire only on real
            // changes.
            _carriedLoot = _session.CarriedLoot;
            _phase = _session.Phase;
            _deaths = _session.Deaths;
        }

        [TargetRpc]
        private void TargetRaidComplete(NetworkConnectionToClient target, int loot, int deaths)
        {
            RaidHud.ShowMessage($"Raid complete — escaped with {loot} loot after {deaths} death(s).");
        }

        private void OnLootReplicated(int previous, int current)
        {
            // Only increases get a message. A rise from 4 to 10 shows "Extracted 6 loot", and a
            // drop to 0 at a new round shows nothing.
            if (isLocalPlayer && current > previous)
            {
                RaidHud.ShowMessage($"Extracted {current - previous} loot. Get back to the entrance.");
            }
        }

        private void OnPhaseReplicated(RaidPhase previous, RaidPhase current)
        {
            // Fires only on the transition into Escaping, not on repeated syncs of the same phase.
            if (isLocalPlayer && current == RaidPhase.Escaping && previous != RaidPhase.Escaping)
            {
                RaidHud.ShowMessage("Cache emptied. Escape!");
            }
        }
    }
}
