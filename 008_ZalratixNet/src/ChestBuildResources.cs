using Zalratix.BuildMode;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>Prices building pieces against materials that were deposited into a benchmark chest
    /// instead of the builder's pack.
    ///
    /// It is a read-only ledger: it counts what is banked in the chest, and what the claim's stored base
    /// already paid for, and takes nothing out.</summary>
    public sealed class ChestBuildResources : IBuildResourceLedger
    {
        private readonly NetworkedChest _chest;
        private string _paidFor;
        private int _paid;

        public ChestBuildResources(NetworkedChest chest)
        {
            _chest = chest;
        }

        public int Available
        {
            // What the claim's stored base already paid for counts too: a save is charged only the
            // difference from it.
            get { return _chest != null ? _chest.BuildingResourceAvailable + Paid() : 0; }
        }

        private int Paid()
        {
            NetworkedBases bases = NetworkedBases.Instance;
            // Only reached through Available, which has already checked that _chest is not null.
            string json = bases != null ? bases.PlanJsonFor(_chest.ClaimId) : string.Empty;
            // Compared by reference, so CostOf runs only when PlanJsonFor hands back a different
            // string. The JSON itself is never compared.
            if (!ReferenceEquals(json, _paidFor))
            {
                _paidFor = json;
                _paid = bases != null ? bases.CostOf(json) : 0;
            }
            return _paid;
        }

        public bool CanAfford(int totalCost)
        {
            // Example: 40 banked and a stored base that cost 25 make 65 available, so a 60-cost
            // plan passes.
            return totalCost <= Available;
        }

        /// <summary>The ledger for a build point: the nearest benchmark chest on the local player's
        /// own claim, or unlimited resources when there is no such chest.</summary>
        public static IBuildResourceLedger For(Vector3 position)
        {
            NetworkedChest chest = NetworkedChest.NearestToClaimAt(position);
            // With no chest on the claim, building is not limited here at all.
            return chest != null ? (IBuildResourceLedger)new ChestBuildResources(chest) : UnlimitedResources.Instance;
        }
    }
}
