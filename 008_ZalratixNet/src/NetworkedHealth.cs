using System;
using Zalratix.Combat;
using Zalratix.Config;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A damageable networked entity (player or enemy). Server-authoritative (V-4): the server's
    /// <see cref="HealthPool"/> is truth, and Current is replicated with a SyncVar hook.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class NetworkedHealth : NetworkBehaviour, IDamageable
    {
        [Tooltip("Whether armour mitigation applies. M3 replaces this with a real equipped item.")]
        [SerializeField] private bool _armorEquipped = true;

        /// <summary>Fired on the server when damage was actually taken.</summary>
        public event Action<DamageInfo> ServerDamaged;

        /// <summary>Fired on the server when this entity's health reaches zero.</summary>
        public event Action<DamageInfo> ServerDied;

        /// <summary>Fired on every machine when the replicated health value changes (previous, current).</summary>
        public event Action<float, float> HealthChanged;

        [Tooltip("Which config block supplies maximum health.")]
        [SerializeField] private HealthProfile _profile;

        [SyncVar(hook = nameof(OnHealthReplicated))]
        private float _replicatedHealth;

        /// <summary>
        /// Starts at 1 rather than 0 so Fraction never divides by zero before the real maximum
        /// arrives.
        /// </summary>
        [SyncVar] private float _replicatedMaximum = 1f;

        private HealthPool _pool;

        /// <summary>Current health, replicated value on clients and authoritative value on the server.</summary>
        public float Current => _replicatedHealth;

        /// <summary>Maximum health.</summary>
        public float Maximum => _replicatedMaximum;

        /// <summary>Health fraction in [0, 1].</summary>
        public float Fraction => _replicatedMaximum > 0f ? Mathf.Clamp01(_replicatedHealth / _replicatedMaximum) : 0f;

        /// <summary>True while health remains.</summary>
        public bool IsAlive => _replicatedHealth > 0f;

        private void Awake()
        {
            CombatSettings combat = GameConfigProvider.Current.Combat;
            // Only the Enemy profile reads the enemy health figure; any other profile gets the
            // player maximum.
            float maximum = _profile == HealthProfile.Enemy ? combat.EnemyHealth : combat.MaxHealth;
            _pool = new HealthPool(maximum, combat.ArmorMitigation, _armorEquipped);
            // Seeded in Awake so Current and IsAlive already hold full health before the server
            // starts.
            _replicatedHealth = _pool.Current;
            _replicatedMaximum = _pool.Maximum;
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Pushed again at server start so the spawn message carries the pool's values.
            _replicatedMaximum = _pool.Maximum;
            _replicatedHealth = _pool.Current;
        }

        /// <summary>
        /// Server-side damage entry point. Mutates the authoritative pool and pushes the new value
        /// through the SyncVar. Returns health actually lost (0 if invulnerable or dead). No-op on client.
        /// </summary>
        public float ApplyDamage(DamageInfo damage)
        {
            if (!isServer)
            {
                Debug.LogWarning("[Zalratix] ApplyDamage called off the server; ignoring.");
                return 0f;
            }

            bool wasAlive = _pool.IsAlive;
            float lost = _pool.Apply(damage);
            // Nothing is synced or raised for a hit that takes no health, so listeners only ever
            // see real damage.
            if (lost <= 0f)
            {
                return 0f;
            }

            _replicatedHealth = _pool.Current;
            ServerDamaged?.Invoke(damage);
            // Checking that the entity was alive before the hit means ServerDied fires once per
            // death, not on every hit after it.
            if (wasAlive && !_pool.IsAlive)
            {
                ServerDied?.Invoke(damage);
            }
            return lost;
        }

        /// <summary>Server-only: restores health (respawn).</summary>
        public void ServerRevive()
        {
            if (!isServer)
            {
                return;
            }
            // Revive does not raise ServerDamaged or ServerDied; clients learn of it only through
            // HealthChanged.
            _pool.Reset();
            _replicatedHealth = _pool.Current;
        }

        /// <summary>Server-only (M3-T19): an equipped armour piece raises the mitigation of every
        /// hit for as long as it is worn, so gear actually surfaces in the numbers (GDD 6.3/6.4).</summary>
        public void ServerSetArmorEquipped(bool equipped)
        {
            if (!isServer)
            {
                return;
            }
            // Takes effect from the next hit on; health already lost is not recalculated.
            _pool.ArmorEquipped = equipped;
        }

        private void OnHealthReplicated(float previous, float current)
        {
            // This runs on clients when the value replicates; a host-side change may not invoke
            // the hook there.
            HealthChanged?.Invoke(previous, current);
        }
    }
}
