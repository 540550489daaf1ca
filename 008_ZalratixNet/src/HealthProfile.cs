namespace Zalratix.Net
{
    /// <summary>Which config figure gives a body its maximum health.</summary>
    public enum HealthProfile
    {
        /// <summary>A raider: CombatSettings.MaxHealth.</summary>
        Player,
        /// <summary>An enemy: CombatSettings.EnemyHealth.</summary>
        Enemy
    }
}
