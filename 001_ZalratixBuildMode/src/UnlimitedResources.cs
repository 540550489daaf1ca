namespace Zalratix.BuildMode
{
    /// <summary>A resource ledger that never runs out.</summary>
    public sealed class UnlimitedResources : IBuildResourceLedger
    {
        /// <summary>The ledger build mode uses when the game has nothing better.</summary>
        public static readonly UnlimitedResources Instance = new UnlimitedResources();

        /// <summary>As much as anything could cost, since there is no claim to count it against.</summary>
        public int Available => int.MaxValue;

        /// <summary>Everything is affordable.</summary>
        public bool CanAfford(int totalCost) => true;
    }
}
