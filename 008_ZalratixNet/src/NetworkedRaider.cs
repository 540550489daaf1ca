using System.Collections.Generic;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.RaiderController;
using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A networked raider body. Every instance is authoritative movement,
    /// predicted on its owning client and reconciled by the server.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class NetworkedRaider : NetworkBehaviour
    {
        [Tooltip("Camera/eye presentation for this raider.")]
        [SerializeField] private RaiderView _view;

        [Tooltip("Everything visible (body + eye + camera). Smoothed between " +
                 "simulation ticks.")]
        [SerializeField] private Transform _viewRoot;

        [Tooltip("This raider's health. Death freezes the body and schedules a " +
                 "respawn.")]
        [SerializeField] private NetworkedHealth _health;

        private readonly RaiderInputSampler _sampler = new RaiderInputSampler();
        private readonly List<PredictedStep> _history = new List<PredictedStep>();
        private readonly Queue<RaiderInput> _serverInputs = new Queue<RaiderInput>();

        private RaiderBody _body;
        private StreamedWorldBehaviour _streamedWorld;
        private ServerSpeedBudget _budget;
        private MovementSettings _movement;
        private NetworkSettings _network;
        private NetworkTicker _ticker;

        /// <summary>Current yaw, degrees. Yaw lives here (not on the view) so the
        /// simulation can rotate the forward vector for the inputs it produces.
        /// </summary>
        private float _yaw;

        /// <summary>Current pitch, degrees. Authoritative pitch is clamped and
        /// carried in every input frame; the client also applies its unclamped
        /// preview between ticks.
        /// </summary>
        private float _pitch;

        /// <summary>Gates local sampling (build mode freezes movement while it
        /// holds the fly camera). Reconciliation running underneath is
        /// unconditional: the server is still simulating us.
        /// </summary>
        private bool _inputEnabled = true;

        private RaiderInput _lastServerInput;
        private uint _lastAppliedTick;
        private uint _lastReconciledTick;

        // Remote bodies follow the last server position, smoothed by
        // Time.deltaTime (see Update). Tick-rate smoothing alone cannot hide the
        // jump between positions — they only change when a state broadcast lands.
        private Vector3 _remotePosition;
        private float _remoteYaw;
        private float _remotePitch;
        private bool _hasRemoteState;

        // View presentation: the body teleports between simulation ticks, so the
        // rendered root lerps between the positions at the last two ticks.
        private Vector3 _renderFrom;
        private Vector3 _renderTo;
        private bool _renderInterpolated;

        // Server-side movement limits.
        private Bounds _plotBounds;
        private bool _hasPlotBounds;

        // Server-side death and respawn.
        private Vector3 _entrancePosition;
        private float _respawnCountdown;
        private bool _serverDead;

        /// <summary>World point from which aim rays are cast: the eye. Everything
        /// else in the game reads this so the crosshair ray matches the shot.</summary>
        public Vector3 AimOrigin =>
            transform.position + Vector3.up * _movement.EyeHeight;

        /// <summary>World aim direction: yaw and pitch applied to forward.</summary>
        public Vector3 AimDirection =>
            Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward;

        public RaiderBody Body => _body;

        /// <summary>Server only: move this raider to a world position (the tower
        /// roof, after placement), zeroing velocity and resetting the speed budget.
        /// The new position rides the next state broadcast and snaps the owning
        /// client, so this is an accepted, deliberate correction.
        /// </summary>
        [Server]
        public void ServerTeleport(Vector3 position)
        {
            // Not grounded, so the body falls onto the roof instead of assuming floor contact at
            // an arbitrary point.
            _body.SetState(position, Vector3.zero, grounded: false);
            // Without the reset, the teleport distance would count against the speed budget and
            // clamp the next step.
            _budget.Reset();
            SnapRender();
            BroadcastState();
        }

        /// <summary>Server only: give this raider an ability and tell its owning
        /// client.
        /// </summary>
        public void ServerGrantAbility(RaiderAbilityGrant grant)
        {
            if (!isServer)
            {
                return;
            }

            ApplyGrant(grant);
            if (connectionToClient != null)
            {
                TargetApplyGrant(connectionToClient, grant);
            }
        }

        /// <summary>Client side of <see cref="ServerGrantAbility"/>: apply the
        /// grant to our own body. The next state broadcast reconciles us onto it.
        /// </summary>
        [TargetRpc]
        private void TargetApplyGrant(NetworkConnectionToClient target, RaiderAbilityGrant grant)
        {
            // The host's own client already applied the grant server side; doing
            // it again would double any launch impulse.
            if (isServer)
            {
                return;
            }

            ApplyGrant(grant);
        }

        private void ApplyGrant(RaiderAbilityGrant grant)
        {
            switch (grant.Kind)
            {
                case RaiderAbilityKind.Inverted:
                    _body.GrantParachute(grant.Seconds);
                    break;
                case RaiderAbilityKind.Phased:
                    _body.GrantFlight(grant.Seconds);
                    break;
                case RaiderAbilityKind.Launch:
                    _body.Launch(grant.Velocity, grant.KeepMomentum);
                    break;
            }
        }

        /// <summary>Freeze or resume local sampling (build mode). While frozen the
        /// body gets idle frames and still reconciles.
        /// </summary>
        public void SetInputEnabled(bool enabled)
        {
            _inputEnabled = enabled;
        }

        private void Awake()
        {
            GameConfig config = GameConfigProvider.Current;
            _movement = config.Movement;
            _network = config.Network;

            _body = new RaiderBody(
                GetComponent<CharacterController>(), _movement, config.Items
            );
            _body.ApplyCapsuleFromConfig();

            _budget = new ServerSpeedBudget(
                _movement.RunSpeed,
                _network.ServerSpeedTolerance,
                _network.ServerSpeedWindowSeconds
            );

            // Yaw starts from the prefab rotation; pitch starts level at zero.
            _yaw = transform.eulerAngles.y;
        }
        /// <summary>Speed budget enforced in EnforceServerLimits. Exposed so play
        /// mode tests can inspect it.
        /// </summary>
        public ServerSpeedBudget ServerBudget => _budget;

        /// <summary>How hard the server grabbed the body back, in metres, and how
        /// often. Pure live instrumentation: nothing reads it to gate behaviour.
        /// </summary>
        public static float LastRubberBandMetres { get; private set; }

        public static int RubberBands { get; private set; }

        public static float WorstRubberBandMetres { get; private set; }

        /// <summary>Start the run from zero, so the number at the end of a session
        /// describes this session and not the previous one.
        /// </summary>
        public static void ResetRubberBandStats()
        {
            LastRubberBandMetres = 0f;
            RubberBands = 0;
            WorstRubberBandMetres = 0f;
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            // Subscribed per enable and removed in OnDisable, so a disabled raider receives no
            // ticks.
            _ticker.Ticked += HandleTick;
            SnapRender();
        }

        private void OnDisable()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // The voxel plot bounds keep a raider inside the build area. Absent in
            // play mode tests, where bounds checks are skipped entirely.
            VoxelPlotBehaviour plot = FindFirstObjectByType<VoxelPlotBehaviour>();
            if (plot != null)
            {
                _plotBounds = plot.WorldBounds;
                // Expand by two capsule heights so a raider standing on the plot edge or jumping
                // above it is not pulled back.
                _plotBounds.Expand(_movement.CapsuleHeight * 2f);
                _hasPlotBounds = true;
                _entrancePosition = plot.EntranceSpawnPosition;
            }
            else
            {
                _entrancePosition = transform.position;
            }

            _lastServerInput = RaiderInput.Idle(0, _yaw, _pitch);

            if (_health != null)
            {
                _health.ServerDied += HandleServerDied;
            }
        }

        public override void OnStopServer()
        {
            base.OnStopServer();

            if (_health != null)
            {
                _health.ServerDied -= HandleServerDied;
            }
        }

        private void HandleServerDied(DamageInfo killer)
        {
            _serverDead = true;
            _respawnCountdown = GameConfigProvider.Current.Combat.RespawnDelay;

            // Abilities and queued inputs are cleared with the motion, so nothing carried from
            // before death applies at respawn.
            _body.StopAll();
            _body.ClearAbilities();
            _serverInputs.Clear();

            Debug.Log(
                $"[Zalratix] Raider down ({killer.Source}); respawning at the entrance " +
                $"in {_respawnCountdown:F1}s."
            );
        }

        /// <summary>Run the respawn countdown on the server. Returns true while
        /// dead, so HandleTick ignores inputs going stale.</summary>
        private bool ServerTickDeath(float delta)
        {
            if (!_serverDead)
            {
                return false;
            }

            _respawnCountdown -= delta;
            if (_respawnCountdown > 0f)
            {
                return true;
            }

            // Respawn grounded with no velocity; the snap and broadcast follow so every client
            // jumps there rather than smoothing across the map.
            _body.SetState(ServerRespawnPosition(), Vector3.zero, grounded: true);
            SnapRender();
            // Revive before clearing the dead flag, so the broadcast that follows carries a living
            // raider.
            _health?.ServerRevive();
            _serverDead = false;
            BroadcastState();

            return false;
        }

        [Server]
        private Vector3 ServerRespawnPosition()
        {
            // Respawn at a claim marker when there is one; otherwise at the world
            // spawn, with the plot entrance as the last fallback.
            NetworkedClaims claims = NetworkedClaims.Instance;
            if (claims == null)
            {
                return _entrancePosition;
            }

            string playerId = BuildVersionAuthenticator.PlayerIdOf(connectionToClient);
            if (claims.TryGetRespawn(playerId, transform.position, out Vector3 spawn))
            {
                return spawn;
            }

            WorldServer server = WorldServer.Instance;
            return server != null ? server.SpawnPosition : _entrancePosition;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            if (_view != null)
            {
                _view.Configure(isLocalPlayer);
            }

            if (isLocalPlayer)
            {
                // Seed the sampler from the spawn rotation so the first sampled frame does not
                // turn the raider to yaw 0.
                _sampler.SetLook(transform.eulerAngles.y, 0f);
                return;
            }

            // Remote bodies on a pure client are driven by state broadcasts only.
            if (!isServer)
            {
                // Remote bodies on a pure client never simulate locally; their movement comes only
                // from RpcSetState.
                _body.SimulationEnabled = false;
                _remotePosition = transform.position;
            }
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            StreamWorldAroundMe();
        }

        /// <summary>Pure clients stream the terrain around their own raider; the
        /// server already holds the world.</summary>
        private void StreamWorldAroundMe()
        {
            // Also true for a host, whose world is the server's own.
            if (NetworkServer.active)
            {
                return;
            }

            _streamedWorld = FindFirstObjectByType<StreamedWorldBehaviour>();
            if (_streamedWorld == null)
            {
                Debug.LogError("[Zalratix] No StreamedWorldBehaviour in the scene; this client will see no terrain.");
                return;
            }

            _streamedWorld.AddViewer(transform);
            // Stream synchronously once at spawn so terrain exists under the raider before the
            // first ticks fall through it.
            _streamedWorld.StreamUntilSettled(4096);
            Debug.Log(
                "[Zalratix] World streaming for the local player: seed " +
                $"{_streamedWorld.World.Seed}, {_streamedWorld.World.ResidentChunkCount} " +
                "chunks resident."
            );
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            if (_streamedWorld != null)
            {
                _streamedWorld.RemoveViewer(transform);
                _streamedWorld = null;
            }
        }

        private void Update()
        {
            if (isLocalPlayer)
            {
                if (_inputEnabled)
                {
                    _sampler.AccumulateFrame(_movement);
                    ApplyLook(_sampler.Yaw, _sampler.Pitch);
                }

                return;
            }

            // The server, including a host, already moves remote bodies through its own
            // simulation; pure clients wait for the first broadcast before smoothing.
            if (isServer || !_hasRemoteState)
            {
                return;
            }

            // Frame-rate independent exponential smoothing: with RemoteSmoothing 10 at 60 fps,
            // blend is about 0.15 per frame, and the same fraction of the gap closes per second at
            // any frame rate.
            float blend = 1f - Mathf.Exp(-_network.RemoteSmoothing * Time.deltaTime);
            transform.position = Vector3.Lerp(transform.position, _remotePosition, blend);
            // Pitch is taken directly; only position and yaw are smoothed, and yaw wraps through
            // LerpAngle so 350 to 10 degrees turns 20, not 340.
            ApplyLook(Mathf.LerpAngle(_yaw, _remoteYaw, blend), _remotePitch);
        }

        private void LateUpdate()
        {
            if (_viewRoot == null)
            {
                return;
            }

            // Alpha is the ticker's progress towards the next tick; the view trails the simulated
            // position by up to one tick.
            _viewRoot.position = _renderInterpolated
                ? Vector3.Lerp(_renderFrom, _renderTo, _ticker.Alpha)
                : transform.position;
        }

        private void TrackRenderSegment(Vector3 before)
        {
            _renderFrom = before;
            _renderTo = transform.position;
            _renderInterpolated = true;
        }

        private void SnapRender()
        {
            // From and To set equal make the interpolated path stay put, so a teleport does not
            // lerp visibly across the gap.
            _renderFrom = _renderTo = transform.position;

            if (_viewRoot != null)
            {
                _viewRoot.position = transform.position;
            }
        }

        private void HandleTick()
        {
            float delta = _ticker.TickDelta;

            // While dead the queue is emptied every tick, so inputs sent during the countdown are
            // never replayed after respawn.
            if (isServer && ServerTickDeath(delta))
            {
                _serverInputs.Clear();
                BroadcastState();
                return;
            }

            if (isLocalPlayer)
            {
                RaiderInput input = _inputEnabled
                    ? _sampler.Consume(_ticker.Tick)
                    : RaiderInput.Idle(_ticker.Tick, _yaw, _pitch);

                // The host has no server round trip to reconcile against, so it skips prediction
                // history and applies its input directly.
                if (isServer)
                {
                    // Host: the local body is simulated authoritatively.
                    ApplyAuthoritative(input, delta);
                    BroadcastState();
                    return;
                }

                // A dead client neither predicts nor sends input; clearing history means the
                // respawn broadcast finds no match and is adopted outright.
                if (_health != null && !_health.IsAlive)
                {
                    _history.Clear();
                    return;
                }

                Simulate(input, delta);
                RecordPrediction(input);
                SubmitInput(input);
                return;
            }

            if (!isServer)
            {
                return;
            }

            // At most MaxQueuedInputsPerTick inputs run per tick, so a burst of queued inputs
            // drains over several ticks instead of moving the body in one jump.
            int applied = 0;
            for (; applied < _network.MaxQueuedInputsPerTick && _serverInputs.Count > 0; applied++)
            {
                ApplyAuthoritative(_serverInputs.Dequeue(), delta);
            }

            // No input arrived this tick: keep the body simulating with an idle
            // frame at the last known look.
            if (applied == 0)
            {
                ApplyAuthoritative(
                    RaiderInput.Idle(_lastAppliedTick, _lastServerInput.Yaw, _lastServerInput.Pitch),
                    delta
                );
            }

            BroadcastState();
        }

        private void ApplyAuthoritative(RaiderInput input, float delta)
        {
            // Sanitise before simulating, so a client cannot rotate its inputs by an out-of-range
            // pitch; the clamped input is also what is stored as the last look.
            input = RaiderInput.Sanitised(input, _movement.LookPitchLimit);

            Vector3 before = transform.position;
            Simulate(input, delta);
            // Limits are checked against the position before this single input, so each dequeued
            // input is budgeted on its own step.
            EnforceServerLimits(before, delta);

            _lastServerInput = input;
            _lastAppliedTick = input.Tick;
        }

        private void Simulate(RaiderInput input, float delta)
        {
            ApplyLook(input.Yaw, input.Pitch);

            Vector3 before = transform.position;
            _body.Step(ref input, delta);
            TrackRenderSegment(before);
        }

        /// <summary>Server only: clamp horizontal movement to the speed budget and
        /// keep the raider inside the plot bounds.</summary>
        private void EnforceServerLimits(Vector3 previousPosition, float delta)
        {
            Vector3 moved = transform.position - previousPosition;
            Vector3 horizontal = new Vector3(moved.x, 0f, moved.z);
            float asked = horizontal.magnitude;
            // Only horizontal distance counts against the budget, so falling and launches upward
            // are not clamped by it.
            float allowed = ServerBudget.Allow(asked, delta);

            // The small margin keeps float rounding from logging a clamp when the allowed distance
            // equals the asked one.
            if (allowed < asked - 0.0001f)
            {
                int connectionId = connectionToClient != null ? connectionToClient.connectionId : -1;
                Log.Info("conn", "move.clamped", new[]
                {
                    LogField.Number("conn", (long)connectionId),
                    LogField.Number("asked_m", (double)asked),
                    LogField.Number("allowed_m", (double)allowed),
                    LogField.Number("sustained_mps", (double)ServerBudget.SustainedSpeed)
                });

                // Scale the horizontal step down to the allowed length in the same direction,
                // keeping the simulated height. Asked 0.5 m with 0.3 m allowed moves 0.3 m along
                // the same heading. The zero check guards the division.
                Vector3 clamped = previousPosition
                    + (asked > 0f ? horizontal / asked * allowed : Vector3.zero);
                clamped.y = transform.position.y;
                _body.Teleport(clamped);
                _body.StopHorizontal();
                SnapRender();
            }

            // Without plot bounds (play mode tests) only the speed budget applies.
            if (!_hasPlotBounds || _plotBounds.Contains(transform.position))
            {
                return;
            }

            Debug.LogWarning("[Zalratix] Raider left the plot bounds; clamping back inside.");
            _body.Teleport(_plotBounds.ClosestPoint(transform.position));
            _body.StopAll();
            SnapRender();
        }

        [Command]
        private void SubmitInput(RaiderInput input)
        {
            // Cap the queue at four ticks' worth of inputs by dropping the oldest. With
            // MaxQueuedInputsPerTick of 3, a 13th queued input evicts the first.
            if (_serverInputs.Count >= _network.MaxQueuedInputsPerTick * 4)
            {
                _serverInputs.Dequeue();
            }

            _serverInputs.Enqueue(input);
        }

        /// <summary>Server broadcast of the authoritative result, to every client.
        /// The owner reconciles against it; everyone else smooths towards it.</summary>
        private void BroadcastState()
        {
            // The tick sent is the last one applied, which is what lets the owner find the
            // matching prediction.
            RpcSetState(
                _lastAppliedTick, transform.position, _body.Velocity,
                _body.Grounded, _yaw, _pitch, _body.Abilities
            );
        }

        [ClientRpc]
        private void RpcSetState(
            uint tick,
            Vector3 position,
            Vector3 velocity,
            bool grounded,
            float yaw,
            float pitch,
            RaiderAbilityState abilities)
        {
            if (isServer)
            {
                // The host's own client shares this body: the server simulation
                // is already authoritative, so replaying rebroadcasts is inert.
                return;
            }

            if (isLocalPlayer)
            {
                Reconcile(tick, position, velocity, grounded, abilities);
            }
            else
            {
                _remotePosition = position;
                _remoteYaw = yaw;
                _remotePitch = pitch;

                if (!_hasRemoteState)
                {
                    // The first broadcast places the body outright; smoothing from the prefab
                    // spawn point would glide across the map.
                    transform.position = position;
                    SnapRender();
                    _hasRemoteState = true;
                }
            }
        }

        private void RecordPrediction(RaiderInput input)
        {
            _history.Add(new PredictedStep
            {
                Input = input,
                Position = transform.position,
                Velocity = _body.Velocity,
                Grounded = _body.Grounded,
            });

            // Keep at most InputHistoryTicks steps, oldest first. With 64 kept and one step per
            // tick, a broadcast older than 64 ticks finds no match and snaps outright.
            int excess = _history.Count - _network.InputHistoryTicks;
            if (excess > 0)
            {
                _history.RemoveRange(0, excess);
            }
        }

        private void Reconcile(uint tick, Vector3 position, Vector3 velocity,
            bool grounded, RaiderAbilityState abilities)
        {
            // The server echoes the tick of the last input it applied, so the matching prediction
            // is the one recorded for that same tick. Ticks are unique per step, so the first
            // match is the only match.
            int index = _history.FindIndex(step => step.Input.Tick == tick);
            // The server sends the tick it last applied again after a tick with no input from us
            // (an idle frame), a teleport or a respawn. That step was confirmed and dropped, so the
            // server's state is taken and the unconfirmed steps after it are replayed below.
            bool repeated = index < 0 && tick == _lastReconciledTick;
            _lastReconciledTick = tick;

            // Also hit when the history was cleared while dead, or when the server's tick is older
            // than anything still kept after trimming.
            if (index < 0 && !repeated)
            {
                // No matching prediction: adopt outright.
                _body.SetState(position, velocity, grounded);
                _body.SetAbilities(abilities);
                SnapRender();
                _history.Clear();
                return;
            }

            float error = repeated ? 0f : Vector3.Distance(_history[index].Position, position);

            // Drop the confirmed step and everything older; what remains are predictions the
            // server has not applied yet, and they are replayed below in order.
            _history.RemoveRange(0, index + 1);
            _body.SetAbilities(abilities);

            // Abilities are adopted even when the position is within tolerance, so durations
            // granted or cleared by the server never drift on the client.
            if (!repeated && error <= _network.ReconcileTolerance)
            {
                return;
            }

            if (error > _network.ReconcileSnapDistance)
            {
                Debug.Log($"[Zalratix] Large correction ({error:F2}m); snapping to server state.");

                // Treat this as a rubber-band so it is visible in the on-screen
                // debug log and the telemetry dump, not just the console.
                LastRubberBandMetres = error;
                RubberBands++;
                if (error > WorstRubberBandMetres)
                {
                    WorstRubberBandMetres = error;
                }

                Log.Info("client", "rubberband", new[]
                {
                    LogField.Number("metres", error),
                    LogField.Number("tick", tick)
                });
            }

            // Past the tolerance: rewind to the server result and replay every unconfirmed input
            // on top of it, rewriting each stored step so the next reconcile compares against the
            // corrected path.
            _body.SetState(position, velocity, grounded);
            SnapRender();

            // Replay uses the current tick delta for every step, which matches the recorded steps
            // only while the tick rate stays fixed.
            float delta = _ticker.TickDelta;
            for (int i = 0; i < _history.Count; i++)
            {
                PredictedStep step = _history[i];
                Simulate(step.Input, delta);
                step.Position = transform.position;
                step.Velocity = _body.Velocity;
                step.Grounded = _body.Grounded;
                _history[i] = step;
            }
        }

        /// <summary>Applies yaw/pitch to the body's heading and the view. Yaw
        /// lives on the body (the simulation rotates inputs by it); pitch goes
        /// to the view only.</summary>
        private void ApplyLook(float yaw, float pitch)
        {
            _yaw = yaw;
            _pitch = pitch;
            transform.rotation = Quaternion.Euler(0f, yaw, 0f);

            if (_view != null)
            {
                _view.ApplyPitch(pitch, _movement.EyeHeight);
            }
        }

        private struct PredictedStep
        {
            public RaiderInput Input;
            public Vector3 Position;
            public Vector3 Velocity;
            public bool Grounded;
        }
    }
}
