/*
 * Holds bounce pad, one-way door and false floor tuning, read through getter-only properties with
 * no setters. Every getter except BouncePadForwardSpeed floors its value at zero on read.
 */
using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Spatial traversal tuning (M3-T14, T15, T16). Timing and launch power live
    /// here rather than in the prefab, so a layout can be retuned without
    /// rebaking it.
    /// </summary>
    [Serializable]
    public sealed class SpatialSettings
    {
        [Header("Bounce pad (M3-T16)")]
        [Tooltip("Upward launch speed, metres per second. Applied through the shared motor step so the server and the predicting client agree on where it throws you.")]
        [SerializeField] private float _bouncePadLaunchSpeed = 14f;

        [Tooltip("Speed added along the pad's facing, metres per second. Zero makes it a pure lift.")]
        [SerializeField] private float _bouncePadForwardSpeed = 4f;

        /// <summary>
        /// At the default 0.5 s, a raider who lands back on the same pad within half a second is
        /// not thrown again.
        /// </summary>
        [Tooltip("Seconds before the same pad can throw the same raider again.")]
        [SerializeField] private float _bouncePadRearmSeconds = 0.5f;

        [Header("One-way door (M3-T15)")]
        [Tooltip("How far from the door a raider is considered to be approaching it, in metres.")]
        [SerializeField] private float _oneWayDoorRange = 3f;

        [Header("False path (M3-T14)")]
        [Tooltip("Seconds a false floor holds after being stepped on. This is its telegraph — long enough to be a warning, short enough to still be a trap.")]
        [SerializeField] private float _falseFloorHoldSeconds = 0.5f;

        [Tooltip("Seconds before a collapsed false floor reforms.")]
        [SerializeField] private float _falseFloorResetSeconds = 4f;

        public float BouncePadLaunchSpeed { get { return Mathf.Max(0f, _bouncePadLaunchSpeed); } }
        /// <summary>
        /// Unlike its neighbours this getter has no floor, so a negative stored value reaches
        /// callers unchanged.
        /// </summary>
        public float BouncePadForwardSpeed { get { return _bouncePadForwardSpeed; } }
        public float BouncePadRearmSeconds { get { return Mathf.Max(0f, _bouncePadRearmSeconds); } }
        public float OneWayDoorRange { get { return Mathf.Max(0f, _oneWayDoorRange); } }
        public float FalseFloorHoldSeconds { get { return Mathf.Max(0f, _falseFloorHoldSeconds); } }
        public float FalseFloorResetSeconds { get { return Mathf.Max(0f, _falseFloorResetSeconds); } }
    }
}
