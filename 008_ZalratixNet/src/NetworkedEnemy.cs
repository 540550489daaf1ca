/*
 * A server-run enemy: on each network tick the server finds the nearest live player, checks line
 * of sight and passes those senses to the brain, which picks a state and says when to strike. The
 * server then moves the body and copies the brain's state into a replicated field, which clients
 * only use to tint a renderer. Death arrives through the health component's ServerDied event,
 * which freezes the body and starts a countdown. When the countdown runs out, the enemy is
 * teleported to its recorded post and its health and brain are revived. Whether a bolt prefab is
 * set decides both the brain's attack range and whether a strike deals direct damage or spawns a
 * projectile.
 */
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.RaiderController;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A wandering enemy (GDD 6.6): owns its own NetworkIdentity, is not tied to a connection, and is
    /// server-authoritative (V-4) — position, facing, state and health are all decided on the server.
    /// With <see cref="_boltPrefab"/> set it is a guard and attacks at range; leave it empty and the
    /// same body attacks in melee. The brain is the pure EnemyBrain; this class wires it to the
    /// controller and the replicated state. A dead enemy respawns at its post after EnemyRespawnDelay.
    /// </summary>
    [RequireComponent(typeof(CharacterController))]
    [RequireComponent(typeof(NetworkIdentity))]
    [RequireComponent(typeof(NetworkedHealth))]
    [DisallowMultipleComponent]
    public sealed class NetworkedEnemy : NetworkBehaviour
    {
        [Tooltip("Renderer tinted to show whether the guard has noticed anyone.")]
        [SerializeField] private Renderer _stateRenderer;
        /// <summary>
        /// The default of ~0 selects every layer, so any non-trigger collider blocks sight until
        /// the mask is narrowed.
        /// </summary>
        [Tooltip("Layers that block line of sight.")]
        [SerializeField] private LayerMask _sightBlockers = ~0;
        /// <summary>
        /// ApplyStateVisual shows Chasing and Attacking in the engaged colour and Dead in the dead
        /// colour; every other state uses the idle colour.
        /// </summary>
        [SerializeField] private Color _idleColour = new Color(0.35f, 0.42f, 0.35f);
        [SerializeField] private Color _engagedColour = new Color(0.8f, 0.3f, 0.25f);
        [SerializeField] private Color _deadColour = new Color(0.2f, 0.2f, 0.22f);

        [Header("Ranged (M3-T21)")]
        [Tooltip("Bolt this guard shoots. Leave empty for a melee guard — that one field is the "
                  + "whole difference between the two, so both share one brain and one body.")]
        [SerializeField] private NetworkedProjectile _boltPrefab;
        [Tooltip("Where a bolt leaves the guard. Left empty, its eye height is used.")]
        [SerializeField] private Transform _muzzle;

        /// <summary>
        /// Only the server writes this: at the end of each simulated tick, on death and on respawn.
        /// The hook recolours clients when the value changes.
        /// </summary>
        [SyncVar(hook = nameof(OnStateReplicated))]
        private EnemyState _replicatedState;

        private EnemyBrain _brain;
        private RaiderBody _body;
        private NetworkedHealth _health;
        private NetworkTicker _ticker;
        private CombatSettings _combat;
        private MovementSettings _movement;
        private MaterialPropertyBlock _propertyBlock;

        /// <summary>
        /// Respawn teleports here; it is recorded in Awake and recorded again in OnStartServer.
        /// </summary>
        private Vector3 _postPosition;
        /// <summary>
        /// Set to EnemyRespawnDelay on death and counted down only while the brain is Dead.
        /// </summary>
        private float _respawnCountdown;
        /// <summary>
        /// Kept between ticks, so an enemy that stops engaging keeps its last facing instead of
        /// snapping back.
        /// </summary>
        private float _facingYaw;

        private void Awake()
        {
            // Config is read once here, so settings stay fixed for this component's lifetime.
            GameConfig config = GameConfigProvider.Current;
            _combat = config.Combat;
            _movement = config.Movement;
            // The third range is the attack range: the ranged value when a bolt prefab is set,
            // otherwise the melee value.
            _brain = new EnemyBrain(
                _combat.EnemyDetectionRange, _combat.EnemyLoseTargetRange,
                _boltPrefab != null ? _combat.EnemyRangedAttackRange : _combat.EnemyAttackRange,
                _combat.EnemyAttackCooldown);
            _body = new RaiderBody(GetComponent<CharacterController>(), _movement, null);
            _body.ApplyCapsuleFromConfig();
            _health = GetComponent<NetworkedHealth>();
            _propertyBlock = new MaterialPropertyBlock();
            // Provisional post; OnStartServer overwrites it with the position the enemy has when
            // the server starts.
            _postPosition = transform.position;
            _facingYaw = transform.eulerAngles.y;
        }

        private void OnEnable()
        {
            // The ticker reference is kept so OnDisable unsubscribes from the same instance it
            // subscribed to.
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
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
            // Taken again here so any placement between Awake and server start becomes the post.
            _postPosition = transform.position;
            // Paired with the unsubscription in OnStopServer.
            _health.ServerDied += HandleServerDied;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _health.ServerDied -= HandleServerDied;
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Applies the state held at start, so the tint is right before any later change fires
            // the hook.
            ApplyStateVisual(_replicatedState);
        }

        // ------------------------------------------------------- Server simulation

        private void HandleTick()
        {
            // Clients receive the tick event too but run no simulation.
            if (!isServer)
            {
                return;
            }

            // M5-T49: skip the sense/attack/move/sync work for an enemy no player can see. A dead
            // one still counts down to its respawn.
            if (_brain.State != EnemyState.Dead && !ProximityGate.IsObserved(transform.position, 64f))
            {
                // An unobserved live enemy keeps its state, position and attack cooldown frozen
                // until the proximity check passes again.
                return;
            }

            float delta = _ticker.TickDelta;

            // Tested after the visibility gate, so a dead enemy counts down even when nobody is
            // near.
            if (_brain.State == EnemyState.Dead)
            {
                ServerTickRespawn(delta);
                return;
            }

            // With no target, distance stays float.MaxValue and the position is the enemy's own.
            NetworkedHealth target = ServerFindNearestRaider(out float distance, out Vector3 targetPosition);
            EnemySenses senses = new EnemySenses();
            senses.HasTarget = target != null;
            senses.DistanceToTarget = distance;
            // The raycast only runs when there is a target.
            senses.HasLineOfSight = target != null && ServerHasLineOfSight(targetPosition);

            // One Tick per simulation tick — it owns the attack cooldown.
            bool strike = _brain.Tick(senses, delta);

            // Movement runs every live tick, whether or not a strike happens.
            ServerMove(senses, targetPosition, delta);

            // A ranged strike needs line of sight but a melee strike does not. The target's
            // liveness is checked again before striking.
            if (strike && target != null && target.IsAlive && (_boltPrefab == null || senses.HasLineOfSight))
            {
                ServerStrike(target, targetPosition);
            }

            // Written last, so clients see the state after this tick's decisions.
            _replicatedState = _brain.State;
        }

        /// <summary>A hit with no bolt prefab is the original melee method; with one, a bolt travels
        /// to the target (M3-T21).</summary>
        private void ServerStrike(NetworkedHealth target, Vector3 targetPosition)
        {
            // Melee damage lands at once, with -1 passed as the third DamageInfo argument.
            if (_boltPrefab == null)
            {
                target.ApplyDamage(new DamageInfo(_combat.EnemyDamage, DamageSource.Enemy, -1));
                return;
            }

            // If no muzzle is set, the bolt starts at eye height above the enemy's feet.
            Vector3 origin = _muzzle != null ? _muzzle.position : transform.position + Vector3.up * _movement.EyeHeight;
            // Aims from the origin to the target's eye height. For a target on level ground with
            // no muzzle set, the aim is horizontal.
            Vector3 aim = (targetPosition + Vector3.up * _movement.EyeHeight - origin).normalized;
            origin += aim * 0.5f; // a step out, so the guard cannot shoot itself.
            NetworkedProjectile bolt = Instantiate(_boltPrefab, origin, Quaternion.LookRotation(aim));
            // Configured on the server before NetworkServer.Spawn replicates the bolt.
            bolt.ServerConfigure(
                origin, aim, -1, gameObject, _combat.EnemyDamage, DamageSource.Enemy,
                burnRadius: 0,
                blastRadius: 0f);
            NetworkServer.Spawn(bolt.gameObject);
        }

        private void ServerMove(EnemySenses senses, Vector3 targetPosition, float delta)
        {
            // The default input keeps the current facing with zero forward, so a non-engaged enemy
            // stands still but its body is still stepped.
            RaiderInput input = new RaiderInput { Yaw = _facingYaw };

            // Only face the target while actually engaging it. Facing it while Idle would just
            // snap the enemy to point at a player it has decided not to fight.
            if (_brain.IsEngaged && senses.HasTarget)
            {
                Vector3 toTarget = targetPosition - transform.position;
                toTarget.y = 0f;
                // Skips LookRotation when the target sits within 1 cm horizontally, because a zero
                // direction has no rotation.
                if (toTarget.sqrMagnitude > 0.0001f)
                {
                    _facingYaw = Quaternion.LookRotation(toTarget).eulerAngles.y;
                    input.Yaw = _facingYaw;
                    if (_brain.ShouldPursue)
                    {
                        // The forward fraction scales walk speed to the enemy's speed. With
                        // EnemyMoveSpeed 3 and WalkSpeed 4 it is 0.75; it is clamped at 1, and the
                        // Max guard avoids dividing by zero.
                        input.Forward = Mathf.Clamp01(_combat.EnemyMoveSpeed / Mathf.Max(0.01f, _movement.WalkSpeed));
                    }
                }
            }

            _body.Step(ref input, delta);
            // Rotation is set from the yaw after stepping, with pitch and roll zeroed.
            transform.rotation = Quaternion.Euler(0f, _facingYaw, 0f);
        }

        private void ServerTickRespawn(float delta)
        {
            _respawnCountdown -= delta;
            if (_respawnCountdown > 0f)
            {
                return;
            }

            // The body is placed and stopped before simulation resumes; health and brain are then
            // revived, and the new state is replicated.
            _body.Teleport(_postPosition);
            _body.StopAll();
            _body.SimulationEnabled = true;
            _health.ServerRevive();
            _brain.Revive();
            _replicatedState = _brain.State;
        }

        private void HandleServerDied(DamageInfo killer)
        {
            // Kills the brain and replicates Dead right away, then halts the body so it no longer
            // simulates until respawn.
            _brain.Kill();
            _replicatedState = EnemyState.Dead;
            _respawnCountdown = _combat.EnemyRespawnDelay;
            _body.StopAll();
            _body.SimulationEnabled = false;
        }

        // ----------------------------------------------------------------- Senses

        /// <summary>The closest live raider by authoritative server position, or null.</summary>
        private NetworkedHealth ServerFindNearestRaider(out float distance, out Vector3 position)
        {
            distance = float.MaxValue;
            position = transform.position;
            NetworkedHealth best = null;

            foreach (NetworkConnectionToClient connection in NetworkServer.connections.Values)
            {
                // Skips connections that have no player object.
                if (connection?.identity == null)
                {
                    continue;
                }

                NetworkedHealth health = connection.identity.GetComponent<NetworkedHealth>();
                if (health == null || !health.IsAlive)
                {
                    continue;
                }
                // M2-T32: a base wall screens an attacker inside it.
                if (BaseDefences.ServerIgnores(connection.identity.gameObject, transform.position))
                {
                    // A player screened by base defences is ignored, as if absent.
                    continue;
                }

                // Straight 3D distance, height included; on a tie the raider found first is kept.
                float d = Vector3.Distance(transform.position, connection.identity.transform.position);
                if (d < distance)
                {
                    distance = d;
                    position = connection.identity.transform.position;
                    best = health;
                }
            }

            return best;
        }

        /// <summary>Whether nothing on the blocking layers stands between the enemy's eye and the target's.</summary>
        private bool ServerHasLineOfSight(Vector3 targetPosition)
        {
            // Both ends are raised by the same eye height, so the ray runs from eye to eye.
            Vector3 from = transform.position + Vector3.up * _movement.EyeHeight;
            Vector3 to = targetPosition + Vector3.up * _movement.EyeHeight;
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // Points that nearly coincide count as visible, which also avoids dividing by a zero
            // length.
            if (distance <= 0.01f)
            {
                return true;
            }

            // Triggers are ignored; any blocker hit along the segment means no sight.
            return !Physics.Raycast(from, delta / distance, distance, _sightBlockers,
                                    QueryTriggerInteraction.Ignore);
        }

        // ------------------------------------------------------- Replicated visuals

        private void OnStateReplicated(EnemyState previous, EnemyState current)
        {
            ApplyStateVisual(current);
        }

        private void ApplyStateVisual(EnemyState state)
        {
            // With no renderer there is no visual, but the state is still replicated.
            if (_stateRenderer == null)
            {
                return;
            }

            Color colour = state switch
            {
                EnemyState.Chasing or EnemyState.Attacking => _engagedColour,
                EnemyState.Dead => _deadColour,
                _ => _idleColour,
            };

            // Uses a property block rather than the material, so the renderer's material is not
            // instanced. Both colour names are set so shaders using either name are tinted.
            _stateRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _stateRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
