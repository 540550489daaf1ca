namespace Zalratix.Items
{
    /// <summary>What kind of use spends a held item's budget.</summary>
    public enum UseBudgetKind
    {
        /// <summary>No budget at all.</summary>
        Unlimited,

        /// <summary>Spent when the effect fires.</summary>
        Charges,

        /// <summary>Spent when the item wears.</summary>
        Durability
    }

    /// <summary>Where a held item's budget comes from.</summary>
    public enum UseBudgetSource
    {
        /// <summary>
        /// Entries are numbered in order, so adding new sources at the end keeps the numbers of
        /// existing ones.
        /// </summary>
        Explicit,
        SwordDurability,
        BowDurability,
        ArmourDurability,
        TorchCharges,
        FireballWandCharges,
        ParachuteCharges,
        JumpBootsCharges,
        FlyScrollCharges
    }
}
