/*
 * Runs a spike trap's strike cycle on the server and mirrors its phase, progress, arming state and
 * wake-up flash to clients through synced fields that set spike height and tile tint. On each
 * network tick, HandleTick advances the server cycle only while the trap's position is observed,
 * then every peer redraws from the replicated values. On the server, ServerTickArming first
 * settles whether the arm mode lets the trap be awake. A living target in the box then triggers
 * the cycle, and when the cycle's Tick reports true, ServerStrike damages each distinct target
 * still inside. One overlap buffer and a per-firing set of struck targets are shared by these
 * calls.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Traps;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A spike floor trap. Anything alive inside its volume starts a strike; once the telegraph has run,
    /// the spikes come up and deal their damage once to whoever is inside at that moment.
    ///
    /// <para>
    /// The whole cycle lives on the server. What the client does is mirror a phase and a progress
    /// figure: lift the spikes, tint the tile. The overlap test that decides who is hurt runs on the
    /// server only.
    /// </para>
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class SpikeFloorTrap : NetworkBehaviour, IArmableTrap
    {
        [Header("Volume")]
        [Tooltip("Size of the box that both triggers the trap and takes the damage, in metres.")]
        [SerializeField]
        private Vector3 _volumeSize = new Vector3(3.0f, 2.0f, 3.0f);

        [Tooltip("Offset of that box from this object, in metres.")]
        [SerializeField]
        private Vector3 _volumeOffset = new Vector3(0.0f, 1.0f, 0.0f);

        [Tooltip("Layers that can set the trap off and be hurt by it.")]
        [SerializeField]
        private LayerMask _victimMask = ~0;

        [Header("Presentation")]
        [Tooltip("Spike geometry raised when the trap fires.")]
        [SerializeField]
        private Transform _spikes;

        [Tooltip("Renderer tinted during the warning window.")]
        [SerializeField]
        private Renderer _warningRenderer;

        [Tooltip("Local Y of the spikes when hidden and when fully out.")]
        [SerializeField]
        private float _spikesDownY = -0.9f;

        [SerializeField]
        private float _spikesUpY = 0.35f;

        [SerializeField]
        private Color _idleColour = new Color(0.45f, 0.45f, 0.48f);

        [SerializeField]
        private Color _warningColour = new Color(0.95f, 0.72f, 0.15f);

        [SerializeField]
        private Color _lethalColour = new Color(0.85f, 0.18f, 0.15f);

        [Tooltip("Shown while an arm-on-theft trap is still asleep, so a builder can see which of their traps are second-wave without walking the whole base.")]
        [SerializeField]
        private Color _dormantColour = new Color(0.28f, 0.29f, 0.32f);

        [SyncVar(hook = nameof(OnPhaseReplicated))]
        private TrapPhase _phase;

        /// <summary>
        /// There is no hook here; clients pick up the new progress on their next tick, when
        /// HandleTick calls ApplyVisuals.
        /// </summary>
        [SyncVar]
        private float _phaseProgress;

        /// <summary>
        /// Starts true to match the default Always arm mode, so a trap is dangerous unless a mode
        /// says otherwise.
        /// </summary>
        [SyncVar(hook = nameof(OnArmedReplicated))]
        private bool _armed = true;

        /// <summary>Seconds of flash left from the moment of arming.</summary>
        [SyncVar]
        private float _armingFlash;

        // Weaver-style SyncVar properties: each sets its field and its dirty bit.
        public TrapPhase Network_phase
        {
            get => _phase;
            [param: In]
            set => GeneratedSyncVarSetter(value, ref _phase, 1ul, OnPhaseReplicated);
        }

        public float Network_phaseProgress
        {
            get => _phaseProgress;
            [param: In]
            set => GeneratedSyncVarSetter(value, ref _phaseProgress, 2ul, null);
        }

        /// <summary>
        /// Each field uses its own power-of-two bit (1, 2, 4, 8), so marking one dirty never
        /// resends the others.
        /// </summary>
        public bool Network_armed
        {
            get => _armed;
            [param: In]
            set => GeneratedSyncVarSetter(value, ref _armed, 4ul, OnArmedReplicated);
        }

        public float Network_armingFlash
        {
            get => _armingFlash;
            [param: In]
            set => GeneratedSyncVarSetter(value, ref _armingFlash, 8ul, null);
        }

        /// <summary>
        /// Shared by AnyVictimInside and ServerStrike; its contents are only valid until the next
        /// OverlapVictims call overwrites them.
        /// </summary>
        private readonly Collider[] _overlapBuffer = new Collider[32];
        /// <summary>
        /// Cleared each time the cycle is triggered, so a target is damaged at most once per firing
        /// however many of its colliders overlap.
        /// </summary>
        private readonly HashSet<IDamageable> _struckThisFiring = new HashSet<IDamageable>();

        private TrapArmMode _armMode = TrapArmMode.Always;
        private TrapCycle _cycle;
        private CombatSettings _combat;
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;

        public void SetArmMode(TrapArmMode mode)
        {
            // This writes synced fields, so it is meant to be called on the server.
            _armMode = mode;
            // Resolved as a tick would, so waking still flashes and rearms the cycle.
            ServerTickArming(0.0f);
        }

        /// <summary>
        /// Builds the cycle from config before any tick can arrive, and draws the initial phase at
        /// zero progress so the spikes start in place.
        /// </summary>
        private void Awake()
        {
            GameConfig config = GameConfigProvider.Current;
            _combat = config.Combat;

            TrapSettings trap = config.Traps;
            _cycle = new TrapCycle(trap.TelegraphSeconds, trap.StrikeSeconds, trap.CooldownSeconds);

            _propertyBlock = new MaterialPropertyBlock();
            ApplyVisuals(_phase, 0.0f);
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            // Guards against OnEnable never having run, in which case there is nothing to
            // unsubscribe.
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        private void HandleTick()
        {
            if (isServer && ProximityGate.IsObserved(transform.position, 64.0f))
            {
                ServerTick(_ticker.TickDelta);
            }

            // Runs on every peer, server included, so visuals follow the latest phase and progress
            // whether or not the server cycle advanced this tick.
            ApplyVisuals(_phase, _phaseProgress);
        }

        private void ServerTick(float delta)
        {
            // Arming is settled first, so a trap that wakes this tick already has its flash set
            // and is held by the check below.
            ServerTickArming(delta);

            // An asleep trap holds its cycle still. A flash counts as asleep, so nothing can fire while
            // the wake-up is still showing.
            if (_armed == false || _armingFlash > 0.0f)
            {
                Network_phase = _cycle.Phase;
                Network_phaseProgress = _cycle.PhaseProgress;
                return;
            }

            // Triggering and ticking happen in the same pass, so the tick that starts a telegraph
            // also counts its first delta.
            if (_cycle.CanTrigger && AnyVictimInside())
            {
                _cycle.TryTrigger();
                _struckThisFiring.Clear();
            }

            if (_cycle.Tick(delta))
            {
                ServerStrike();
            }

            // Pushed every server tick; setting an unchanged value leaves the field clean, so only
            // real changes replicate.
            Network_phase = _cycle.Phase;
            Network_phaseProgress = _cycle.PhaseProgress;
        }

        /// <summary>
        /// Resolves whether this trap should be asleep, and starts the flash at the moment it wakes.
        /// </summary>
        private void ServerTickArming(float delta)
        {
            if (_armingFlash > 0.0f)
            {
                // For example, a 1.5 s flash at 0.5 s ticks reaches zero on the third tick, and
                // Max stops it from going negative.
                this.Network_armingFlash = Mathf.Max(0.0f, _armingFlash - delta);
            }

            bool shouldBeArmed = TrapArmingRule.IsArmed(_armMode, RaidAlert.ExtractionStarted, RaidAlert.LootLeaving);

            if (shouldBeArmed == _armed)
            {
                return;
            }

            // Going to sleep only clears the flag; ServerTick then holds the cycle wherever it
            // stood.
            this.Network_armed = shouldBeArmed;

            if (shouldBeArmed)
            {
                // Start from rest as well: without this a trap bedded down mid-telegraph would fire
                // the instant it woke.
                this.Network_armingFlash = GameConfigProvider.Current.Traps.TelegraphSeconds;
                _cycle.Rearm();
            }
        }

        private void ServerStrike()
        {
            int count = OverlapVictims();

            int index;

            for (index = 0; index < count; index++)
            {
                // Looking in parents maps several colliders of one character to the same target,
                // which the set below then deduplicates.
                IDamageable characterDamageable = _overlapBuffer[index].GetComponentInParent<IDamageable>();

                if (characterDamageable == null || characterDamageable.IsAlive == false)
                {
                    continue;
                }

                // The target is recorded before the BaseDefences check, so one that is ignored
                // stays skipped for the rest of this firing.
                if (_struckThisFiring.Add(characterDamageable) == false)
                {
                    continue;
                }

                if (BaseDefences.ServerIgnores(_overlapBuffer[index].gameObject, transform.position))
                {
                    continue;
                }

                characterDamageable.ApplyDamage(new DamageInfo(_combat.TrapDamage, DamageSource.Trap, -1));
            }
        }

        private bool AnyVictimInside()
        {
            // Unlike ServerStrike, this does not consult BaseDefences, so a target that the strike
            // would ignore can still start the cycle.
            int count = OverlapVictims();

            int index;

            for (index = 0; index < count; index++)
            {
                IDamageable damageable = _overlapBuffer[index].GetComponentInParent<IDamageable>();

                if (damageable != null && damageable.IsAlive)
                {
                    return true;
                }
            }

            return false;
        }

        private int OverlapVictims()
        {
            // The query takes half extents, so the default 3×2×3 size gives 1.5×1×1.5. The box is
            // centred one metre above the object in local space and rotated with it. At most 32
            // colliders fit in the buffer per query.
            return Physics.OverlapBoxNonAlloc(transform.TransformPoint(_volumeOffset), _volumeSize * 0.5f, _overlapBuffer,
                transform.rotation, _victimMask, QueryTriggerInteraction.Ignore);
        }

        private void OnPhaseReplicated(TrapPhase previous, TrapPhase current)
        {
            // Progress is reset to zero at the start of each new phase; the next tick then applies
            // the replicated progress.
            ApplyVisuals(current, 0.0f);
        }

        private void OnArmedReplicated(bool previous, bool current)
        {
            // A dormant trap waking up is announced, so players learn that it has just become dangerous.
            if (current && previous == false)
            {
                RaidHud.ShowMessage("Something just woke up.");
            }

            // The armed flag changes the resting tint between idle and dormant, so the tile is
            // redrawn right away.
            ApplyVisuals(_phase, _phaseProgress);
        }

        private void ApplyVisuals(TrapPhase phase, float progress)
        {
            if (_spikes != null)
            {
                float upness;

                switch (phase)
                {
                    case TrapPhase.Telegraphing:
                        // Telegraphing lifts the spikes only 35% of the way. At progress 0.5
                        // upness is 0.175, giving y = -0.9 + 1.25 × 0.175 ≈ -0.68 with the default
                        // heights.
                        upness = Mathf.Lerp(0.0f, 0.35f, progress);
                        break;
                    case TrapPhase.Striking:
                        upness = 1.0f;
                        break;
                    case TrapPhase.Cooldown:
                        // Cooldown lowers the spikes from fully out; at progress 0.5 they sit
                        // halfway, at y ≈ -0.275.
                        upness = Mathf.Lerp(1.0f, 0.0f, progress);
                        break;
                    default:
                        upness = 0.0f;
                        break;
                }

                Vector3 localSpikePosition = _spikes.localPosition;
                localSpikePosition.y = Mathf.Lerp(_spikesDownY, _spikesUpY, upness);
                _spikes.localPosition = localSpikePosition;
            }

            if (_warningRenderer == null)
            {
                return;
            }

            Color tint;

            switch (phase)
            {
                case TrapPhase.Telegraphing:
                    tint = _warningColour;
                    break;
                case TrapPhase.Striking:
                    tint = _lethalColour;
                    break;
                default:
                    // Asleep reads darker than awake, so a builder can tell the sleeping traps apart at a glance.
                    tint = _armed ? _idleColour : _dormantColour;
                    break;
            }

            // The wake-up flash overrides every phase tint, matching the time ServerTick keeps the
            // cycle held.
            if (_armingFlash > 0.0f)
            {
                tint = _warningColour;
            }

            _warningRenderer.GetPropertyBlock(_propertyBlock);
            // Both colour names are set so the tint shows whichever of them the renderer's shader
            // reads.
            _propertyBlock.SetColor("_BaseColor", tint);
            _propertyBlock.SetColor("_Color", tint);
            _warningRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(1.0f, 0.5f, 0.0f, 0.35f);
            // Draws the same box the overlap query uses; DrawCube takes the full size, whereas the
            // query takes half extents.
            Gizmos.matrix = Matrix4x4.TRS(transform.TransformPoint(_volumeOffset), transform.rotation, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, _volumeSize);
        }
    }
}
