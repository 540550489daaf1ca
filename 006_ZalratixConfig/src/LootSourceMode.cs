namespace Zalratix.Config
{
    /// <summary>
    /// Where loot comes from.
    /// </summary>
    public enum LootSourceMode
    {
        /// <summary>
        /// Loot drawn from a stockpile that is at real stake.
        /// </summary>
        RealStakesStockpile,

        /// <summary>
        /// Bonus loot that the world generates.
        /// </summary>
        WorldGeneratedBonus,
    }
}
