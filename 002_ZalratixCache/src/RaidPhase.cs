namespace Zalratix.Cache
{
    /// <summary>
    /// Phases of a raid.
    /// </summary>
    public enum RaidPhase
    {
        /// <summary>
        /// Values are explicit so stored or serialized phases keep their meaning.
        /// </summary>
        NotStarted = 0,
        Infiltrating = 1,
        Escaping = 2,
        Complete = 3,
    }
}
