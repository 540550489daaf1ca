namespace Zalratix.Items
{
    /// <summary>
    ///     What one use produced, for the action pipeline to log and for the
    ///     client to show feedback (items.use's event side: item.used /
    ///     item.spent). Ownership and spend already happened inside
    ///     <c>PlayerUtility.TryUseItem</c> by the time this
    ///     is read.
    /// </summary>
    public struct ItemUseResult
    {
        public ItemUseOutcome Outcome;
        public ItemEffect Effect;
        public int InstanceId;

        /// <summary>After this use; 0 for unlimited items, and for the copy
        /// that was just spent and removed.</summary>
        public int UsesRemaining;

        /// <summary>True when this use removed the item from the pack
        /// (consumable, charges budget, now empty).</summary>
        public bool Removed;

        /// <summary>True when the budget ran out but the item stays in the
        /// pack as a broken copy — repairable at the station rather than a
        /// pure per-unit cost (§9.3, M2-C10).</summary>
        public bool Broke;

        public bool Succeeded => Outcome == ItemUseOutcome.Used;

        /// <summary>
        /// Every refusal leaves UsesRemaining at 0 and Removed and Broke false.
        /// </summary>
        public static ItemUseResult Refused(ItemUseOutcome outcome, int instanceId)
            => new ItemUseResult { Outcome = outcome, Effect = ItemEffect.None, InstanceId = instanceId };
    }
}
