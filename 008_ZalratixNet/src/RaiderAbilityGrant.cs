using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>An ability granted to a raider.</summary>
    public enum RaiderAbilityKind
    {
        /// <summary>
        /// Kinds without a doc comment here are timed abilities built through Timed.
        /// </summary>
        Inverted,
        Phased,
        /// <summary>A one-shot velocity impulse.</summary>
        Launch
    }

    /// <summary>
    /// One ability granted to a raider: either timed, or a one-shot launch.
    /// </summary>
    public struct RaiderAbilityGrant
    {
        /// <summary>The ability granted.</summary>
        public RaiderAbilityKind Kind;

        /// <summary>How long a timed ability lasts.</summary>
        public float Seconds;

        /// <summary>The launch velocity for <see cref="RaiderAbilityKind.Launch"/>.</summary>
        public Vector3 Velocity;

        /// <summary>Whether a launch keeps the raider's current momentum.</summary>
        public bool KeepMomentum;

        /// <summary>An ability that lasts the given number of seconds.</summary>
        public static RaiderAbilityGrant Timed(RaiderAbilityKind kind, float seconds)
        {
            // Velocity and KeepMomentum stay at their defaults and mean nothing for timed kinds.
            return new RaiderAbilityGrant { Kind = kind, Seconds = seconds };
        }

        /// <summary>
        /// A one-shot launch with the given velocity; <paramref name="keepMomentum"/> keeps
        /// the raider's current momentum.
        /// </summary>
        public static RaiderAbilityGrant Launch(Vector3 velocity, bool keepMomentum = false)
        {
            // Seconds stays zero, since a launch is one-shot and not timed.
            return new RaiderAbilityGrant
            {
                Kind = RaiderAbilityKind.Launch,
                Velocity = velocity,
                KeepMomentum = keepMomentum,
            };
        }
    }
}
