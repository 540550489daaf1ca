namespace Zalratix.Traps
{
    /// <summary>
    /// A trap's internal cycle. Striking is the only lethal phase;
    /// telegraphing is the visible warning window before it.
    /// </summary>
    public enum TrapPhase
    {
        /// <summary>
        /// Default value, so a new TrapCycle starts idle and can be triggered.
        /// </summary>
        Idle,
        Telegraphing,
        /// <summary>
        /// IsLethal is true only here.
        /// </summary>
        Striking,
        Cooldown
    }
}
