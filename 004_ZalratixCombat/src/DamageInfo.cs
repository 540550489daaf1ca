namespace Zalratix.Combat
{
    /// <summary>
    /// The genre of a single hit.
    /// </summary>
    public enum DamageSource
    {
        Unknown = 0,
        Melee = 1,
        Ranged = 2,
        Trap = 3,
        Enemy = 4,
        Fall = 5
    }

    /// <summary>
    /// An immutable payload passed to <see cref="IDamageable.ApplyDamage"/>.
    /// </summary>
    public readonly struct DamageInfo
    {
        /// <summary>Raw amount before resistances/mitigation are applied.</summary>
        public readonly float Amount;

        /// <summary>Where the hit came from.</summary>
        public readonly DamageSource Source;

        /// <summary>
        /// Optional instigator id. -1 when not applicable so
        /// non-player sources (traps, fall damage) stay distinguishable.
        /// </summary>
        public readonly int InstigatorId;

        /// <summary>
        /// Any negative id makes FromPlayer false, so the default of -1 marks traps, falls and
        /// other non-player hits without a separate flag.
        /// </summary>
        public DamageInfo(float amount, DamageSource source, int instigatorId = -1)
        {
            Amount = amount;
            Source = source;
            InstigatorId = instigatorId;
        }

        /// <summary>True when the damage can be attributed to a player.</summary>
        public bool FromPlayer => InstigatorId >= 0;

        /// <summary>
        /// Non-player hits print their instigator as -1.
        /// </summary>
        public override string ToString() => $"{Amount} {Source} from {InstigatorId}";
    }
}
