namespace Zalratix.Items
{
    /// <summary>Why a craft or repair was refused.</summary>
    /// <remarks>Why the crafting bench refused (M4-E5).</remarks>
    public enum CraftRefusal
    {
        /// <summary>
        /// None means the craft was not refused, and is the default.
        /// None comes first, so a default CraftRefusal means no refusal.
        /// </summary>
        None,

        NotCraftable,           // a resource has no recipe of its own

        NotEnoughResource,

        /// <summary>Crafting and repairing happen at a bench you can reach,
        /// which means your own claim (PRODUCT_PRINCIPLES.md §11, §14.3).</summary>
        NotYourClaim,

        NoRoom,
        NothingToRepair
    }
}
