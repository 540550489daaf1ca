namespace Zalratix.Traps
{
    /// <summary>
    /// When a trap goes live. Chosen at placement time.
    /// </summary>
    public enum TrapArmMode
    {
        /// <summary>Live from placement — the default.</summary>
        Always,

        /// <summary>Live once extraction has started this raid.</summary>
        OnExtractionStart,

        /// <summary>Live from the moment the loot leaves the cache.</summary>
        OnExtractionComplete
    }
}
