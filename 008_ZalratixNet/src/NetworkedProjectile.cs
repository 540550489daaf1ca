using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Zalratix.Combat;
using Zalratix.Config;

namespace Zalratix.Net
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    /// <summary>
    /// The network-real replacement for the old local <c>Projectile</c>: spawn,
    /// it flies, it damages. The projectile is an entity the SERVER owns and
    /// moves; clients mirror it. Movement is deterministic and tick-driven —
    /// position is a pure function of age since spawn (origin + direction x
    /// speed x age), stepped per tick through NetworkTicker — so a
    /// projectile is only ever spawned server-side (origin / direction /
    /// shooter SyncVars) and the clients just render it at the same
    /// ticks. No per-frame position replication.
    ///
    /// Flight is a sphere CAST between the previous and current tick position,
    /// not the old Update-rate overlap sphere: a fast (or rocket) projectile can
    /// no longer tunnel past a target or wall in one step. The hit
    /// is the server's authority: the server applies the damage to whatever
    /// IDamageable it struck.
    ///
    /// A projectile may carry a voxel BURN (incendiary): on impact the server
    /// burns a radius via VoxelBurns. A projectile may also carry an area BLAST
    /// (artillery shell): on impact the server ALSO damages every combatant
    /// within the blast radius (falloff-free flat damage, first-hit-wins per
    /// entity). Both ride impact-time SyncVars the spawn owner sets via
    /// ServerConfigure.
    /// </summary>
    public sealed class NetworkedProjectile : NetworkBehaviour
    {
        [Tooltip("Layers the projectile can hit.")]
        [SerializeField] private LayerMask _hitMask = ~0;

        // origin / direction are snapshotted at configure time — the projectile
        // flies in a straight line regardless of later shooter movement, which
        // matches the old local behaviour.
        [SyncVar] private Vector3 _origin;
        [SyncVar] private Vector3 _direction = Vector3.forward;
        [SyncVar] private int _shooterId = -1;
        // Per-shot damage override; < 0 means CombatSettings.RangedDamage.
        [SyncVar] private float _damage = -1f;
        [SyncVar] private DamageSource _source = DamageSource.Ranged;
        // Voxel burn radius carried by incendiary rounds (0 = ordinary round).
        // Burned server-side on impact.
        [SyncVar] private int _burnRadius;
        // Area-damage radius in WORLD UNITS carried by artillery shells (0 =
        // direct hit only). Damages every combatant within it on impact.
        [SyncVar] private float _blastRadius;

        private CombatSettings _combat;
        private GameObject _shooter;
        private float _age;            // seconds since spawn
        private bool _spent;

        private NetworkTicker _ticker;

        private void Awake()
        {
            // Combat settings are read in Awake so speed, radius and lifetime are ready before the
            // first tick.
            _combat = GameConfigProvider.Current.Combat;
        }

        /// <summary>Server-side spawn config. Called right after the spawner
        /// instantiates the prefab, before NetworkServer.Spawn.</summary>
        public void ServerConfigure(Vector3 origin, Vector3 direction,
            int shooterId, GameObject shooter, float damage = -1f,
            DamageSource source = DamageSource.Ranged, int burnRadius = 0,
            float blastRadius = 0f)
        {
            _origin = origin;
            // The direction is normalised so speed alone sets distance per second; a zero vector
            // stays zero and the round then never leaves its origin.
            _direction = direction.normalized;
            _shooterId = shooterId;
            _shooter = shooter;
            _damage = damage;
            _source = source;
            // Negative radii are clamped to 0, which turns the burn or blast off.
            _burnRadius = Mathf.Max(0, burnRadius);
            _blastRadius = Mathf.Max(0f, blastRadius);
            // Visual snap to the spawn pose; clients recompute the flight from
            // the synced origin/direction.
            transform.position = origin;
        }

        private void OnEnable()
        {
            // Every peer flies the projectile the same way, server and clients
            // alike — server hit detection and client visuals follow one motion
            // so the fired streak / blast lines up with where the round lands.
            _ticker = NetworkTicker.Instance;
            // The ticker is read once on enable; clients and server both subscribe, but only the
            // server goes on to test for hits.
            _ticker.Ticked += StepFlight;
        }

        private void OnDisable()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= StepFlight;
            }
        }

        private void StepFlight()
        {
            // Guards against a tick arriving after destruction is requested but before the
            // component is disabled.
            if (_spent)
            {
                return; // already despawned
            }

            float age0 = _age;
            _age += _ticker.TickDelta;

            // Positions come from age, not from adding to the last position, so every peer that
            // has counted the same ticks draws the round at the same spot. With speed 50 and a
            // tick delta of 0.02, the round at age 0.1 sits 5 units from origin.
            Vector3 from = PositionAt(age0);
            Vector3 to = PositionAt(_age);
            transform.position = to;

            if (!isServer)
            {
                // Clients only present.
                return;
            }

            // The lifetime check runs before the sweep, so the round never tests for hits on the
            // tick it expires; that last stretch of path goes unchecked.
            if (_age >= _combat.ProjectileLifetime)
            {
                // Projectiles never auto-respawn — they only despawn on impact
                // or timeout.
                ServerDespawn();
                return;
            }

            ServerSweep(from, to);
        }

        private Vector3 PositionAt(float age)
        {
            return _origin + _direction * (_combat.RangedProjectileSpeed * age);
        }

        private void ServerSweep(Vector3 from, Vector3 to)
        {
            Vector3 delta = to - from;
            float distance = delta.magnitude;
            // A zero-length step would divide by zero when normalising the cast direction below.
            if (distance <= 0f)
            {
                return; // no movement this tick
            }
            if (!Physics.SphereCast(from, _combat.ProjectileRadius,
                    delta / distance, out RaycastHit hit, distance, _hitMask,
                    QueryTriggerInteraction.Ignore))
            {
                return; // clear flight this tick
            }

            // The shooter can stand in the cast's path at launch; a hit on any of its own
            // colliders is skipped and the round keeps flying, since nothing here marks it spent.
            if (_shooter != null && hit.transform.IsChildOf(_shooter.transform))
            {
                return;
            }

            // A negative per-shot damage falls back to the configured ranged damage; zero counts
            // as an override and deals zero.
            float damage = _damage >= 0f ? _damage : _combat.RangedDamage;
            var damageable = hit.collider.GetComponentInParent<IDamageable>();
            if (damageable != null && damageable.IsAlive)
            {
                var info = new DamageInfo(damage, _source, _shooterId);
                damageable.ApplyDamage(info);
            }

            // Burn and blast fire at the impact point even when the struck collider has no
            // IDamageable, as with terrain or walls.
            ServerExplode(hit.point, damage, damageable);
            ServerDespawn();
        }

        /// <summary>Server-side impact payload: the incendiary burn and
        /// the artillery blast. The direct hit is excluded from the blast
        /// so it is never damaged twice by one impact.</summary>
        private void ServerExplode(Vector3 point, float damage, IDamageable directHit)
        {
            if (_burnRadius > 0)
            {
                VoxelBurns.ServerBurn(point, _burnRadius);
            }

            if (_blastRadius <= 0f)
            {
                return;
            }

            Collider[] overlapping = Physics.OverlapSphere(point, _blastRadius,
                _hitMask, QueryTriggerInteraction.Ignore);
            // Each combatant takes blast damage at most once per impact, even
            // when several of its colliders lie inside the radius.
            var hitThisImpact = new HashSet<IDamageable>();
            if (directHit != null)
            {
                // The direct hit is recorded whether or not it was still alive, so a target killed
                // by the direct hit never takes blast damage from the same impact.
                hitThisImpact.Add(directHit);
            }
            for (int i = 0; i < overlapping.Length; i++)
            {
                var damageable = overlapping[i].GetComponentInParent<IDamageable>();
                // HashSet.Add returns false for a combatant already recorded, so the direct hit
                // and combatants with several colliders in the sphere are damaged once.
                if (damageable != null && damageable.IsAlive && hitThisImpact.Add(damageable))
                {
                    var info = new DamageInfo(damage, _source, _shooterId);
                    damageable.ApplyDamage(info);
                }
            }
        }

        private void ServerDespawn()
        {
            // Timeout and impact both route here, and NetworkServer.Destroy must run only once per
            // object.
            if (_spent)
            {
                return; // one impact only
            }

            _spent = true;
            NetworkServer.Destroy(gameObject);
        }
    }
}
