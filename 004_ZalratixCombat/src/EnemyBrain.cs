using UnityEngine;

namespace Zalratix.Combat
{
    /// <summary>
    /// States an enemy brain can resolve to on a tick.
    /// </summary>
    public enum EnemyState
    {
        Idle = 0,
        Chasing = 1,
        Attacking = 2,
        Dead = 3
    }

    /// <summary>
    /// Snapshot of what an enemy perceives about its environment this tick.
    /// </summary>
    public struct EnemySenses
    {
        /// <summary>True when the tracked player is within perception range.</summary>
        public bool HasTarget;

        /// <summary>World distance from the enemy to its target.</summary>
        public float DistanceToTarget;

        /// <summary>True when a clear line exists between them.</summary>
        public bool HasLineOfSight;
    }

    /// <summary>
    /// A tiny, engine-agnostic state machine for rank-and-file enemies.
    ///
    /// Tick policy:
    /// - Idle     - no target or out of perception range.
    /// - Chasing  - target is in range but not close enough to attack.
    /// - Attacking - target within attack range; swings when off cooldown.
    /// - Dead     - terminal; set by <see cref="Kill"/>.
    ///
    /// Hysteresis: a chase continues until the target gets beyond the
    /// lose-target range, which prevents the enemy from flickering between
    /// Chasing and Idle when the player stands at the edge.
    /// </summary>
    public sealed class EnemyBrain
    {
        private readonly float _detectionRange;
        private readonly float _loseTargetRange;
        private readonly float _attackRange;
        private readonly float _attackCooldown;

        private float _cooldownRemaining;

        /// <param name="detectionRange">Distance at which an idle enemy spots the player.</param>
        /// <param name="loseTargetRange">Distance at which a chasing enemy gives up (>= detection).</param>
        /// <param name="attackRange">Distance at which it stops moving and swings.</param>
        /// <param name="attackCooldown">Seconds between consecutive swings.</param>
        public EnemyBrain(
            float detectionRange,
            float loseTargetRange,
            float attackRange,
            float attackCooldown)
        {
            // Negative inputs clamp to zero, so a zero detection range only spots a target at
            // distance exactly zero.
            _detectionRange = Mathf.Max(0f, detectionRange);
            // The lose range is raised to at least the detection range so the chase hysteresis
            // holds. With detection 10 and lose 6, both become 10.
            _loseTargetRange = Mathf.Max(loseTargetRange, _detectionRange);
            _attackRange = Mathf.Max(0f, attackRange);
            _attackCooldown = Mathf.Max(0f, attackCooldown);
        }

        /// <summary>Current resolved state.</summary>
        public EnemyState State { get; private set; }

        /// <summary>Remaining cooldown seconds on the attack timer, for UI/debugging.</summary>
        public float CooldownRemaining => _cooldownRemaining;

        /// <summary>True while the enemy should be commanded to close distance.</summary>
        public bool ShouldPursue => State == EnemyState.Chasing;

        /// <summary>True while the enemy is mid-engagement (either pursuing or swinging).</summary>
        public bool IsEngaged => State == EnemyState.Chasing || State == EnemyState.Attacking;

        /// <summary>
        /// Advance the brain by <paramref name="delta"/> seconds.
        ///
        /// Returns true when the tick resolved into an attack the caller should
        /// carry out.
        /// </summary>
        public bool Tick(EnemySenses senses, float delta)
        {
            // Checked before the cooldown update, so a dead brain's timer stays frozen and Tick
            // never swings until Revive.
            if (State == EnemyState.Dead)
            {
                return false;
            }

            // The cooldown drains on every live tick, even with no target, so time spent idle
            // counts toward the next swing.
            if (_cooldownRemaining > 0f)
            {
                _cooldownRemaining = Mathf.Max(0f, _cooldownRemaining - delta);
            }

            // Losing the target drops any live state straight to Idle, including Attacking.
            if (!senses.HasTarget)
            {
                State = EnemyState.Idle;
                return false;
            }

            switch (State)
            {
                case EnemyState.Idle:
                    // Line of sight is needed only to start a chase. Chasing and Attacking ignore
                    // it.
                    if (senses.DistanceToTarget <= _detectionRange && senses.HasLineOfSight)
                    {
                        State = EnemyState.Chasing;
                    }
                    // A state change takes effect on the next tick, so spotting a target never
                    // swings on the same tick.
                    return false;

                case EnemyState.Chasing:
                    if (senses.DistanceToTarget > _loseTargetRange)
                    {
                        State = EnemyState.Idle;
                        return false;
                    }
                    // Entering attack range only switches state. The first swing comes on a later
                    // tick.
                    if (senses.DistanceToTarget <= _attackRange)
                    {
                        State = EnemyState.Attacking;
                    }
                    return false;

                case EnemyState.Attacking:
                    if (senses.DistanceToTarget > _attackRange)
                    {
                        // A target that jumps past the lose range goes straight to Idle instead of
                        // passing through Chasing.
                        State = senses.DistanceToTarget > _loseTargetRange
                            ? EnemyState.Idle
                            : EnemyState.Chasing;
                        return false;
                    }
                    if (_cooldownRemaining > 0f)
                    {
                        return false;
                    }
                    // With a cooldown of 1.5 and a delta of 0.5, the timer reads 1.0, 0.5 and then
                    // 0 on the third tick, which swings again, so there is one swing per 1.5
                    // seconds.
                    _cooldownRemaining = _attackCooldown;
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>Mark the brain as permanently dead (e.g. health reached zero).</summary>
        public void Kill()
        {
            // Clearing the timer here, and again in Revive, means a revived enemy can swing on its
            // first tick in Attacking.
            State = EnemyState.Dead;
            _cooldownRemaining = 0f;
        }

        /// <summary>Clear the dead flag and return to idle.</summary>
        public void Revive()
        {
            State = EnemyState.Idle;
            _cooldownRemaining = 0f;
        }
    }
}
