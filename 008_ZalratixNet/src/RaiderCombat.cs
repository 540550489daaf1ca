/*
 * Turns the local raider's mouse clicks into server commands for melee swings and bow shots, and
 * resolves both on the server. Update sends a command only when the raider is alive, the inventory
 * is closed, the view is first person and the cursor is locked. On the server, each command checks
 * life and cooldown, then spends weapon durability through the inventory, starts the cooldown, and
 * either sphere-casts for the closest living damageable or spawns a configured projectile.
 * Cooldowns count down on NetworkTicker ticks, not on frames. Every client raises Swung through an
 * RPC for each accepted swing.
 */
using System;
using Zalratix.Combat;
using Zalratix.Config;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// Server-authoritative melee and ranged combat (M2-T4). Fire button inputs are
    /// commands; the server performs the hit tests and applies the shared
    /// <see cref="CombatSettings"/>. Projectiles the bow spawns carry the owner's
    /// connection id so their hits attribute damage to the right raider. A melee swing
    /// wears the sword; a shot wears the bow; without a working weapon there is no attack.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkedRaider))]
    public sealed class RaiderCombat : NetworkBehaviour
    {
        /// <summary>
        /// ~0 sets every bit, so all layers are hit by default.
        /// </summary>
        [Tooltip("Layers melee and projectiles can hit.")]
        [SerializeField] private LayerMask _hitMask = ~0;

        [Tooltip("Projectile spawned by the bow. Must be registered as a spawnable prefab.")]
        [SerializeField] private NetworkedProjectile _projectilePrefab;

        [Header("Items (M3-T2)")]
        [Tooltip("Item id worn down by a melee swing. Empty disables the durability check.")]
        [SerializeField] private string _meleeItemId = "sword";
        [Tooltip("Item id worn down by a shot. Empty disables the durability check.")]
        [SerializeField] private string _rangedItemId = "bow";

        /// <summary>
        /// Raised on every client for each swing that passes the cooldown and durability checks,
        /// whether or not it hits anything.
        /// </summary>
        public event Action Swung;

        private NetworkedRaider _raider;
        private NetworkedHealth _health;
        private NetworkedInventory _inventory;
        private CombatSettings _combat;
        private NetworkTicker _ticker;
        /// <summary>
        /// Seconds left before the next attack of each kind; zero means ready.
        /// </summary>
        private float _meleeCooldownRemaining;
        private float _rangedCooldownRemaining;

        private void Awake()
        {
            _raider = GetComponent<NetworkedRaider>();
            _health = GetComponent<NetworkedHealth>();
            _inventory = GetComponent<NetworkedInventory>();
            // The combat settings are captured once, in Awake.
            _combat = GameConfigProvider.Current.Combat;
        }

        private void OnEnable()
        {
            // This requires a NetworkTicker instance to exist whenever the component is enabled.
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

        private void HandleTick()
        {
            TickCooldowns(_ticker.TickDelta);
        }

        private void Update()
        {
            if (!isLocalPlayer || _health == null || !_health.IsAlive)
            {
                return;
            }

            // Tab is a free cursor: stray clicks then lock the pointer, not fire
            // a weapon at whatever the stale aim ray happens to cross.
            if (InventoryHud.IsOpen)
            {
                return;
            }

            // Attacks only in first person.
            if (!Zalratix.Session.PlayerModeState.IsFirstPerson)
            {
                return;
            }

            Mouse mouse = Mouse.current;
            if (mouse == null || Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                CmdSwingMelee();
            }
            // Both buttons can fire in the same frame, which sends both commands.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                CmdFireRanged();
            }
        }

        private void TickCooldowns(float delta)
        {
            // Clamped at zero. A 0.5 cooldown with 0.2-second ticks goes 0.3, then 0.1, then 0.
            _meleeCooldownRemaining = Mathf.Max(0f, _meleeCooldownRemaining - delta);
            _rangedCooldownRemaining = Mathf.Max(0f, _rangedCooldownRemaining - delta);
        }

        [TargetRpc]
        private void TargetNoWeapon(NetworkConnectionToClient target, string spokenName)
        {
            RaidHud.ShowMessage("You have no working " + spokenName + ".");
        }

        [Command]
        private void CmdSwingMelee()
        {
            // The cooldown is enforced here on the server, so client clicks during a cooldown are
            // dropped.
            if (!ServerCanAct() || _meleeCooldownRemaining > 0f)
            {
                return;
            }
            // Durability is checked before the cooldown starts, so a failed weapon check leaves
            // the raider free to retry at once.
            if (!ServerSpendWeapon(_meleeItemId, "sword"))
            {
                return;
            }

            _meleeCooldownRemaining = _combat.MeleeCooldown;
            RpcSwung();

            // The sweep radius is a quarter of the reach. With a MeleeRange of 2, the sphere has
            // radius 0.5.
            float radius = _combat.MeleeRange * 0.25f;
            IDamageable target = ServerFindTarget(_combat.MeleeRange, radius);
            // With no target the swing still costs durability and starts the cooldown.
            target?.ApplyDamage(
                new DamageInfo(_combat.MeleeDamage, DamageSource.Melee, ConnectionId));
        }

        [ClientRpc]
        private void RpcSwung()
        {
            Swung?.Invoke();
        }

        private IDamageable ServerFindTarget(float range, float radius)
        {
            RaycastHit[] hits = Physics.SphereCastAll(
                _raider.AimOrigin, radius, _raider.AimDirection,
                range, _hitMask, QueryTriggerInteraction.Ignore);

            IDamageable closest = null;
            float closestDistance = float.MaxValue;

            for (int i = 0; i < hits.Length; i++)
            {
                RaycastHit hit = hits[i];
                // The raider's own colliders are ignored so a swing never hits its owner.
                if (hit.transform.IsChildOf(transform))
                {
                    continue;
                }

                // Searching parents lets a hit on a child collider reach the IDamageable on its
                // root.
                IDamageable damageable = hit.collider.GetComponentInParent<IDamageable>();
                if (damageable == null || !damageable.IsAlive)
                {
                    continue;
                }

                // Only the nearest living damageable along the sweep is returned, so a swing
                // damages at most one target.
                if (hit.distance < closestDistance)
                {
                    closestDistance = hit.distance;
                    closest = damageable;
                }
            }

            return closest;
        }

        [Command]
        private void CmdFireRanged()
        {
            if (!ServerCanAct() || _rangedCooldownRemaining > 0f)
            {
                return;
            }
            if (_projectilePrefab == null)
            {
                Debug.LogError("[Zalratix] RaiderCombat has no projectile prefab assigned.");
                return;
            }
            if (!ServerSpendWeapon(_rangedItemId, "bow"))
            {
                return;
            }

            _rangedCooldownRemaining = _combat.RangedCooldown;

            // The projectile starts half a unit ahead of the aim origin, along the aim direction.
            Vector3 spawn = _raider.AimOrigin + _raider.AimDirection * 0.5f;
            NetworkedProjectile projectile = Instantiate(
                _projectilePrefab,
                spawn,
                Quaternion.LookRotation(_raider.AimDirection));
            // The shooter's connection id and game object go to the projectile along with its
            // start point and direction.
            projectile.ServerConfigure(
                spawn,
                _raider.AimDirection,
                ConnectionId,
                gameObject,
                damage: -1f);
            // Spawning replicates the projectile to clients, which is why the prefab must be
            // registered.
            NetworkServer.Spawn(projectile.gameObject);
        }

        /// <summary>
        /// Gives -1 when the server has no client connection for this object.
        /// </summary>
        private int ConnectionId => connectionToClient == null ? -1 : connectionToClient.connectionId;

        // A raider without health, or one that is alive, may act.
        private bool ServerCanAct()
        {
            return _health == null || _health.IsAlive;
        }

        // Each attack spends one durability point of the weapon's item.
        private bool ServerSpendWeapon(string itemId, string spokenName)
        {
            // With no inventory or an empty item id, the attack goes ahead without any wear.
            if (_inventory == null || string.IsNullOrEmpty(itemId))
            {
                return true;
            }
            if (_inventory.ServerWear(itemId))
            {
                return true;
            }

            // Only the owning client is told, using the weapon's spoken name, for example "You
            // have no working bow."
            TargetNoWeapon(connectionToClient, spokenName);
            return false;
        }
    }
}
