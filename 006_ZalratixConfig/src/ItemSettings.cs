/*
 * Holds the power and timing of the fly scroll, parachute, fire items and item use, with no
 * setters. Each getter floors its value at zero, so a negative number in the asset reads as 0
 * while the field keeps it.
 */
using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Consumable and mobility tuning (M3-T8, T9, T10, T13). Charges live on the
    /// inventory items; these are the power and the duration, tuned apart.
    /// </summary>
    [Serializable]
    public sealed class ItemSettings
    {
        [Header("Fly scroll (M3-T10)")]
        [Tooltip("Seconds of flight one use grants.")]
        [SerializeField] private float _flySeconds = 2f;

        [Tooltip("Metres per second the raider climbs while holding jump in flight.")]
        [SerializeField] private float _flyClimbSpeed = 5f;

        [Header("Parachute (M3-T8)")]
        [Tooltip("Seconds a deployed parachute stays open. Landing closes it early.")]
        [SerializeField] private float _parachuteSeconds = 8f;

        [Header("Fire (M3-T11 to T13)")]
        [Tooltip("Radius, in voxels, of flammable geometry a fireball clears.")]
        [SerializeField] private int _fireballBurnRadius = 2;

        [Tooltip("Radius, in voxels, a torch clears. Small: it is the cheap, hands-on answer.")]
        [SerializeField] private int _torchBurnRadius = 1;

        [Tooltip("How far in front of the raider a torch reaches, in metres.")]
        [SerializeField] private float _torchRange = 2.5f;

        [Tooltip("Damage a fireball deals to anything caught in its blast.")]
        [SerializeField] private float _fireballDamage = 30f;

        [Header("Use")]
        [Tooltip("Seconds between item uses, so one click cannot spend a whole stack.")]
        [SerializeField] private float _useCooldown = 0.4f;

        public float FlySeconds { get { return Mathf.Max(0f, _flySeconds); } }
        public float FlyClimbSpeed { get { return Mathf.Max(0f, _flyClimbSpeed); } }
        public float ParachuteSeconds { get { return Mathf.Max(0f, _parachuteSeconds); } }
        /// <summary>
        /// The int radii use Mathf.Max(0, ...) so they stay integers, and a stored negative radius
        /// reads as 0.
        /// </summary>
        public int FireballBurnRadius { get { return Mathf.Max(0, _fireballBurnRadius); } }
        public int TorchBurnRadius { get { return Mathf.Max(0, _torchBurnRadius); } }
        public float TorchRange { get { return Mathf.Max(0f, _torchRange); } }
        public float FireballDamage { get { return Mathf.Max(0f, _fireballDamage); } }
        public float UseCooldown { get { return Mathf.Max(0f, _useCooldown); } }
    }
}
