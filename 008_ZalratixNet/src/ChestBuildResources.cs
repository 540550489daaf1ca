using Zalratix.BuildMode;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>Prices building pieces against materials that were deposited into a benchmark chest
    /// instead of the builder's pack.
    ///
    /// It is a read-only ledger: it counts what is banked in the chest and takes nothing out.</summary>
    public sealed class ChestBuildResources : IBuildResourceLedger
    {
        private readonly NetworkedChest _chest;

        public ChestBuildResources(NetworkedChest chest)
        {
            _chest = chest;
        }

        public int Available
        {
            get { return _chest != null ? _chest.BuildingResourceAvailable : 0; }
        }

        public bool CanAfford(int totalCost)
        {
            return totalCost <= Available;
        }

        /// <summary>The ledger for a build point: the nearest benchmark chest on the local player's
        /// own claim, or unlimited resources when there is no such chest.</summary>
        public static IBuildResourceLedger For(Vector3 position)
        {
            NetworkedChest chest = NetworkedChest.NearestToClaimAt(position);
            return chest != null ? (IBuildResourceLedger)new ChestBuildResources(chest) : UnlimitedResources.Instance;
        }
    }
}
