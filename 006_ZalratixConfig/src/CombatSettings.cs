/*
 * Holds the combat numbers for the raider, enemies, projectiles, traps and death as serialized
 * private fields, whose initializers are the defaults. Unity can fill them from an asset or the
 * inspector, and other code reads them through getter-only properties. Each getter returns its
 * field as stored, with no clamping. Only the three damage values can be changed from code, and
 * each of those setters floors its input at zero.
 */
using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Combat tuning for M3-T6. Melee and ranged are deliberately distinct so the
    /// two get tuned and balanced apart.
    /// </summary>
    [Serializable]
    public sealed class CombatSettings
    {
        [SerializeField] private float _maxHealth = 100f;
        [SerializeField] private float _meleeDamage = 25f;
        [SerializeField] private float _meleeRange = 2.2f;
        [SerializeField] private float _meleeCooldown = 0.6f;
        [SerializeField] private float _rangedDamage = 35f;
        [SerializeField] private float _rangedProjectileSpeed = 30f;
        /// <summary>
        /// The Range attribute limits only the inspector slider to 0–0.95, so full immunity cannot
        /// be dialled in there. A value stored by other means is not bounded by it, and
        /// ArmorMitigation returns whatever is stored.
        /// </summary>
        [Tooltip("Fraction of incoming damage removed by equipped armour (0 = none, 1 = immune).")]
        [Range(0f, 0.95f)]
        [SerializeField] private float _armorMitigation = 0.3f;
        [Tooltip("Seconds between ranged shots.")]
        [SerializeField] private float _rangedCooldown = 0.9f;
        [Tooltip("Seconds a projectile lives before giving up.")]
        [SerializeField] private float _projectileLifetime = 4f;
        [Tooltip("Radius of a projectile's hit sweep, in metres.")]
        [SerializeField] private float _projectileRadius = 0.12f;

        [Header("Enemies")]
        [SerializeField] private float _enemyDamage = 15f;
        [SerializeField] private float _enemyHealth = 60f;
        [Tooltip("How far an enemy can notice a raider, in metres.")]
        [SerializeField] private float _enemyDetectionRange = 14f;
        /// <summary>
        /// With the defaults a raider is first noticed within 14 m, but once noticed stays the
        /// target until past 20 m. A raider walking between 14 and 20 m is therefore not newly
        /// picked up, but also not dropped.
        /// </summary>
        [Tooltip("How far a raider must get before the enemy gives up. Larger than detection, so it does not flicker.")]
        [SerializeField] private float _enemyLoseTargetRange = 20f;
        [Tooltip("How close the enemy must be to swing.")]
        [SerializeField] private float _enemyAttackRange = 2.2f;
        /// <summary>
        /// At the defaults a ranged guard can engage from 12 m, more than five times the 2.2 m
        /// reach of EnemyAttackRange.
        /// </summary>
        [Tooltip("How far a ranged guard will shoot from (M3-T21). Larger than the melee range on purpose: the two guard types are meant to force very different positioning.")]
        [SerializeField] private float _enemyRangedAttackRange = 12f;
        [SerializeField] private float _enemyAttackCooldown = 1.4f;
        [SerializeField] private float _enemyMoveSpeed = 3.2f;
        [Tooltip("Seconds before a killed enemy returns to its post.")]
        [SerializeField] private float _enemyRespawnDelay = 15f;

        [Header("Traps and death")]
        [SerializeField] private float _trapDamage = 40f;
        [Tooltip("Seconds before a dead raider respawns at the base entrance.")]
        [SerializeField] private float _respawnDelay = 2f;

        public float MaxHealth { get { return _maxHealth; } }
        public float MeleeDamage { get { return _meleeDamage; } }
        /// <summary>
        /// Mathf.Max(0f, value) turns a negative request into zero, so SetMeleeDamage(-5) stores 0
        /// while SetMeleeDamage(30) stores 30. The same rule holds in SetRangedDamage and
        /// SetTrapDamage.
        /// </summary>
        public void SetMeleeDamage(float value) { _meleeDamage = Mathf.Max(0f, value); }
        public float MeleeRange { get { return _meleeRange; } }
        public float MeleeCooldown { get { return _meleeCooldown; } }
        public float RangedDamage { get { return _rangedDamage; } }
        public void SetRangedDamage(float value) { _rangedDamage = Mathf.Max(0f, value); }
        public float RangedProjectileSpeed { get { return _rangedProjectileSpeed; } }
        public float ArmorMitigation { get { return _armorMitigation; } }
        public float RangedCooldown { get { return _rangedCooldown; } }
        public float ProjectileLifetime { get { return _projectileLifetime; } }
        public float ProjectileRadius { get { return _projectileRadius; } }
        public float EnemyDamage { get { return _enemyDamage; } }
        public float EnemyHealth { get { return _enemyHealth; } }
        public float EnemyDetectionRange { get { return _enemyDetectionRange; } }
        public float EnemyLoseTargetRange { get { return _enemyLoseTargetRange; } }
        public float EnemyAttackRange { get { return _enemyAttackRange; } }
        public float EnemyRangedAttackRange { get { return _enemyRangedAttackRange; } }
        public float EnemyAttackCooldown { get { return _enemyAttackCooldown; } }
        public float EnemyMoveSpeed { get { return _enemyMoveSpeed; } }
        public float EnemyRespawnDelay { get { return _enemyRespawnDelay; } }
        public float TrapDamage { get { return _trapDamage; } }
        public void SetTrapDamage(float value) { _trapDamage = Mathf.Max(0f, value); }
        /// <summary>
        /// This is the raider's delay, separate from EnemyRespawnDelay; at the defaults a raider is
        /// back in 2 s while a killed enemy takes 15 s.
        /// </summary>
        public float RespawnDelay { get { return _respawnDelay; } }
    }
}
