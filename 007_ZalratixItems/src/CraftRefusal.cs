namespace Zalratix.Items
{
    /// <summary>Why a craft or repair was refused.</summary>
    public enum CraftRefusal
    {
        /// <summary>
        /// None means the craft was not refused, and is the default.
        /// </summary>
        None,
        NotCraftable,
        NotEnoughResource,
        NotYourClaim,
        NoRoom,
        NothingToRepair
    }
}
