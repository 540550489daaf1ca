/*
 * Holds trap, turret and logic-door tuning, read through getter-only properties. The three trap
 * timings and DoorOpenOffset return their stored values as is. The turret, timed door, sequence
 * and door speed getters clamp on read, each to its own lower bound.
 */
using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Trap timing for M3-T17. The telegraph has to be long enough for a raider to
    /// read and react, but short enough that a patient one still gets caught - so
    /// these are tuning, not constants.
    /// </summary>
    [Serializable]
    public sealed class TrapSettings
    {
        [Tooltip("Seconds of visible warning between being triggered and actually striking.")]
        [SerializeField] private float _telegraphSeconds = 0.6f;
        [Tooltip("Seconds the trap is lethal.")]
        [SerializeField] private float _strikeSeconds = 0.35f;
        [Tooltip("Seconds before the trap can be triggered again.")]
        [SerializeField] private float _cooldownSeconds = 1.8f;

        [Header("Boltshot turret (M3-T19)")]
        [Tooltip("How far the turret notices a raider, in metres.")]
        [SerializeField] private float _turretRange = 18f;
        [Tooltip("Seconds between bolts once it is firing.")]
        [SerializeField] private float _turretFireInterval = 1.6f;
        [Tooltip("Damage one bolt deals.")]
        [SerializeField] private float _turretDamage = 20f;

        [Header("Logic (M3-T18)")]
        [Tooltip("Seconds a timed door stays open once its input fires.")]
        [SerializeField] private float _timedDoorOpenSeconds = 5f;
        [Tooltip("Seconds a sequence lock allows between inputs before it resets. The window is what makes getting the order right a puzzle rather than an accident.")]
        [SerializeField] private float _sequenceResetSeconds = 6f;
        [Tooltip("How far a logic-driven door slides when it opens, in metres.")]
        [SerializeField] private Vector3 _doorOpenOffset = new Vector3(0f, 3.2f, 0f);
        [Tooltip("Metres per second a logic-driven door travels.")]
        [SerializeField] private float _doorSpeed = 4f;

        public float TelegraphSeconds { get { return _telegraphSeconds; } }
        public float StrikeSeconds { get { return _strikeSeconds; } }
        public float CooldownSeconds { get { return _cooldownSeconds; } }
        public float TurretRange { get { return Mathf.Max(0f, _turretRange); } }
        /// <summary>
        /// The 0.05 s floor keeps the interval above zero: a stored 0 reads as 0.05, which caps the
        /// turret at 20 bolts a second.
        /// </summary>
        public float TurretFireInterval { get { return Mathf.Max(0.05f, _turretFireInterval); } }
        public float TurretDamage { get { return Mathf.Max(0f, _turretDamage); } }
        public float TimedDoorOpenSeconds { get { return Mathf.Max(0f, _timedDoorOpenSeconds); } }
        public float SequenceResetSeconds { get { return Mathf.Max(0f, _sequenceResetSeconds); } }
        public Vector3 DoorOpenOffset { get { return _doorOpenOffset; } }
        /// <summary>
        /// DoorSpeed floors at 0.01 rather than 0, so a stored 0 still moves the door. At that
        /// speed the default 3.2 m offset would take 320 s.
        /// </summary>
        public float DoorSpeed { get { return Mathf.Max(0.01f, _doorSpeed); } }
    }
}
