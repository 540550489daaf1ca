namespace Zalratix.Combat
{
    /// <summary>
    /// The minimal contract for anything that can be hit by a <see cref="DamageInfo"/>.
    /// </summary>
    public interface IDamageable
    {
        /// <summary>True while HP is above zero.</summary>
        bool IsAlive { get; }

        /// <summary>
        /// Apply incoming damage. Returns the actual amount applied after
        /// resistances/mitigation so callers can drive feedback (damage numbers,
        /// hurt flashes) without re-querying the target.
        /// </summary>
        float ApplyDamage(DamageInfo damage);
    }
}
