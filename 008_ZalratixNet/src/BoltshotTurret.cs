/*
 * Runs an automated turret. On each network tick the server, when ProximityGate reports its
 * position observed within 64 units, resolves arming, picks the nearest visible living player in
 * range, aims, and advances a telegraph, strike and cooldown cycle whose strike spawns a bolt.
 * Phase, progress, aim, armed state and arming flash are SyncVars, so every instance colours the
 * warning renderer and turns the barrel from the same replicated values. A turret that becomes
 * armed holds for a telegraph-length flash before it can trigger.
 */
using UnityEngine;
using Mirror;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Traps;

namespace Zalratix.Net
{
    // Turret. Server owns: target selection, line of sight, timing, and firing.
    //
    // Aiming is authoritative and replicated so every client renders the barrel identically.
    //
    // DESIGN: the telegraph is the warning. Between shots it is a signal every raider can read.
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class BoltshotTurret : NetworkBehaviour, IArmableTrap
    {
        [Tooltip("Projectile fired. Must be registered as a spawnable prefab.")]
        [SerializeField] private NetworkedProjectile _boltPrefab;

        [Tooltip("The part that turns to face a raider. Left empty, this object turns.")]
        [SerializeField] private Transform _barrel;

        [Tooltip("Where a bolt leaves the barrel. Left empty, the barrel's own position is used.")]
        [SerializeField] private Transform _muzzle;

        [Tooltip("Layers that block line of sight.")]
        [SerializeField] private LayerMask _sightBlockers = ~0;

        [Header("Presentation")]
        [SerializeField] private Renderer _warningRenderer;
        [SerializeField] private Color _idleColour = new Color(0.40f, 0.42f, 0.46f);
        [SerializeField] private Color _warningColour = new Color(0.95f, 0.72f, 0.15f);
        [SerializeField] private Color _lethalColour = new Color(0.85f, 0.18f, 0.15f);
        [SerializeField] private Color _dormantColour = new Color(0.26f, 0.27f, 0.30f);

        /// <summary>
        /// The hook recolours a client as soon as the phase arrives, without waiting for its next
        /// tick.
        /// </summary>
        [SyncVar(hook = nameof(OnPhaseReplicated))] private TrapPhase _phase;
        [SyncVar] private float _phaseProgress;
        [SyncVar] private Vector3 _aimDirection = Vector3.forward;
        /// <summary>
        /// Starts true, so a turret that should be armed from the outset gets no arming flash; only
        /// a change from false to true starts one.
        /// </summary>
        [SyncVar(hook = nameof(OnArmedReplicated))] private bool _armed = true;
        /// <summary>
        /// Seconds left of the post-arming warning. While it is above zero, the server holds the
        /// cycle and ApplyVisuals shows the warning colour.
        /// </summary>
        [SyncVar] private float _armingFlash;

        private TrapArmMode _armMode;
        private TrapCycle _cycle;
        private TrapSettings _trapSettings;
        private CombatSettings _combat;
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;

        // Separate from the telegraph cycle so a turret can hold fire on target
        // after a shot rather than dropping out of the threat state.
        private float _fireCooldown;

        private void Awake()
        {
            GameConfig config = GameConfigProvider.Current;
            _trapSettings = config.Traps;
            _combat = config.Combat;
            _cycle = new TrapCycle(_trapSettings.TelegraphSeconds, _trapSettings.StrikeSeconds, _trapSettings.CooldownSeconds);
            _propertyBlock = new MaterialPropertyBlock();

            // Defaulting the barrel keeps MuzzlePosition and AimBarrel working when no separate
            // part is assigned.
            if (_barrel == null) _barrel = transform;
            ApplyVisuals(_phase);
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            if (_ticker != null) _ticker.Ticked -= HandleTick;
        }

        /// <summary>
        /// Arm or disarm this turret. Server calls this in response to raid mode changing.
        /// </summary>
        public void SetArmMode(TrapArmMode mode)
        {
            _armMode = mode;
            // Resolved as a tick would, so coming online still flashes and rearms the cycle.
            ServerTickArming(0f);
        }

        private void HandleTick()
        {
            // Only the server simulates, and only while observed; an unobserved turret keeps its
            // last replicated phase and aim.
            if (isServer && ProximityGate.IsObserved(transform.position, 64f))
            {
                ServerTick(_ticker.TickDelta);
            }

            // Barrel aim and colour follow the replicated state on every instance.
            ApplyVisuals(_phase);
            AimBarrel();
        }

        // ------------------------------------------------------------------
        // Server simulation
        // ------------------------------------------------------------------

        private void ServerTick(float delta)
        {
            // Arming is resolved first, so a turret that becomes disarmed this tick holds instead
            // of firing.
            ServerTickArming(delta);

            // The fire cooldown keeps counting down even while the turret is disarmed or flashing.
            _fireCooldown = Mathf.Max(0f, _fireCooldown - delta);

            if (!_armed || _armingFlash > 0f)
            {
                // Disarmed or still arming turrets hold their phase.
                _phase = _cycle.Phase;
                // The cycle is not ticked here, so a telegraph in progress freezes until the
                // turret is armed and the flash has ended.
                _phaseProgress = _cycle.PhaseProgress;
                return;
            }

            Vector3 targetPosition;
            NetworkedHealth target = ServerFindTarget(out targetPosition);

            if (target != null)
            {
                // Aim changes only when a target is found, so with nobody in range the barrel
                // keeps its last direction.
                _aimDirection = (targetPosition - MuzzlePosition).normalized;
            }

            // A trigger needs a target, a triggerable cycle and a spent fire cooldown. Once
            // triggered, the cycle still ticks to its strike if the target leaves, and the bolt
            // goes along the last aim.
            if (target != null && _cycle.CanTrigger && _fireCooldown <= 0f)
            {
                _cycle.TryTrigger();
            }

            bool strike = _cycle.Tick(delta);
            if (strike)
            {
                ServerFire();
            }

            _phase = _cycle.Phase;
            _phaseProgress = _cycle.PhaseProgress;
        }

        private void ServerTickArming(float delta)
        {
            if (_armingFlash > 0f)
            {
                _armingFlash = Mathf.Max(0f, _armingFlash - delta);
            }

            // Armed state comes from the arm mode plus the raid's extraction and loot flags, so it
            // can change on a tick with no SetArmMode call.
            bool shouldBeArmed = TrapArmingRule.IsArmed(_armMode,
                RaidAlert.ExtractionStarted, RaidAlert.LootLeaving);

            if (shouldBeArmed == _armed) return;

            _armed = shouldBeArmed;

            if (shouldBeArmed)
            {
                // A turret that has just come online telegraphs briefly rather
                // than shooting the raider it was left pointing at.
                _armingFlash = _trapSettings.TelegraphSeconds;
                _cycle.Rearm();
            }
        }

        private void ServerFire()
        {
            // The cooldown is set before the prefab check, so a turret without a prefab still
            // waits TurretFireInterval between attempts.
            _fireCooldown = _trapSettings.TurretFireInterval;

            if (_boltPrefab == null)
            {
                Debug.LogError("[Zalratix] Boltshot turret has no bolt prefab assigned.");
                return;
            }

            // Fire from the muzzle, slightly forward so the bolt does not start
            // overlapping its own turret.
            Vector3 spawnPosition = MuzzlePosition + _aimDirection * 0.4f;
            Quaternion rotation = Quaternion.LookRotation(_aimDirection);

            NetworkedProjectile bolt = Instantiate(_boltPrefab, spawnPosition, rotation);
            // ServerConfigure runs before NetworkServer.Spawn, so the bolt is set up before it is
            // spawned.
            bolt.ServerConfigure(
                spawnPosition,
                _aimDirection,
                shooterId: -1,
                shooter: gameObject,
                damage: _trapSettings.TurretDamage,
                source: DamageSource.Trap);
            NetworkServer.Spawn(bolt.gameObject);
        }

        private NetworkedHealth ServerFindTarget(out Vector3 position)
        {
            position = transform.position;
            NetworkedHealth best = null;
            // Starting at TurretRange admits only players in range, and each accepted candidate
            // shrinks the bound. For example, with a range of 18, visible players at 12 and 7
            // units leave the 7-unit one as the target.
            float bestDistance = _trapSettings.TurretRange;

            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                if (connection?.identity == null) continue;

                NetworkedHealth health = connection.identity.GetComponent<NetworkedHealth>();
                // A base's own defences spend their charges on the enemy, not on the owner and not on
                // an ally staying: an abandoned stronghold still shoots whoever turns up.
                if (health == null || !health.IsAlive || BaseDefences.ServerIgnores(connection.identity.gameObject, transform.position)) continue;

                // Aims 0.9 units above the body's origin rather than at its feet.
                Vector3 candidate = connection.identity.transform.position + Vector3.up * 0.9f;
                float distance = Vector3.Distance(MuzzlePosition, candidate);

                // Distance is checked before the raycast, so the sight test runs only for
                // candidates closer than the best so far.
                if (distance > bestDistance) continue;
                if (!ServerHasLineOfSight(candidate, distance, connection.identity.transform)) continue;

                bestDistance = distance;
                position = candidate;
                best = health;
            }

            return best;
        }

        private bool ServerHasLineOfSight(Vector3 target, float distance, Transform targetBody)
        {
            // A target practically at the muzzle counts as visible, which also avoids dividing by
            // a near-zero distance.
            if (distance <= 0.01f) return true;

            Vector3 direction = (target - MuzzlePosition) / distance;

            // Trigger colliders are ignored, so trigger volumes never block sight.
            if (!Physics.Raycast(MuzzlePosition, direction, out RaycastHit hit, distance, _sightBlockers, QueryTriggerInteraction.Ignore))
            {
                return true;
            }

            // Hitting our own geometry or the target's own body does not block the shot.
            return hit.transform.IsChildOf(transform) || hit.transform.IsChildOf(targetBody);
        }

        // ------------------------------------------------------------------
        // Presentation
        // ------------------------------------------------------------------

        private Vector3 MuzzlePosition
        {
            get { return _muzzle != null ? _muzzle.position : _barrel.position; }
        }

        private void AimBarrel()
        {
            // A near-zero aim vector is skipped because LookRotation cannot build a rotation from
            // it.
            if (_barrel == null || _aimDirection.sqrMagnitude < 0.0001f) return;

            Quaternion goal = Quaternion.LookRotation(_aimDirection);
            // The slerp fraction is 10 times Time.deltaTime, so the barrel closes part of the gap
            // on each call rather than snapping.
            _barrel.rotation = Quaternion.Slerp(_barrel.rotation, goal, 10f * Time.deltaTime);
        }

        private void OnPhaseReplicated(TrapPhase previous, TrapPhase current)
        {
            ApplyVisuals(current);
        }

        private void OnArmedReplicated(bool previous, bool current)
        {
            // Only a change from false to true shows the message.
            if (current && !previous)
            {
                RaidHud.ShowMessage("A turret just came online.");
            }

            ApplyVisuals(_phase);
        }

        private void ApplyVisuals(TrapPhase phase)
        {
            if (_warningRenderer == null) return;

            Color colour;
            switch (phase)
            {
                case TrapPhase.Telegraphing: colour = _warningColour; break;
                case TrapPhase.Striking: colour = _lethalColour; break;
                // Every other phase uses the idle colour when armed and the dormant colour when
                // not.
                default: colour = _armed ? _idleColour : _dormantColour; break;
            }

            // The arming flash overrides every phase colour.
            if (_armingFlash > 0f) colour = _warningColour;

            _warningRenderer.GetPropertyBlock(_propertyBlock);
            // Both _BaseColor and _Color are set, so the tint applies whichever colour property
            // the material's shader uses.
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _warningRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.9f, 0.4f, 0.2f, 0.25f);

            // Falls back to 18 units when no config is loaded.
            float range = GameConfigProvider.Current != null ? GameConfigProvider.Current.Traps.TurretRange : 18f;
            Gizmos.DrawWireSphere(transform.position, range);
        }
    }
}
