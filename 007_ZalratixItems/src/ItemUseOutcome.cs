using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>A failure is part of the result rather than an exception, so
    /// one place owns the rule for what the inventory UI is allowed to
    /// attempt (PRODUCT_PRINCIPLES.md §9.1, items.use).</summary>
    public enum ItemUseOutcome
    {
        /// <summary>The item was used; the effect may be applied.</summary>
        /// <remarks>
        /// Used is the zero value, so a default ItemUseResult reads as succeeded; refusals must set
        /// Outcome, as Refused does.
        /// </remarks>
        Used,
        /// <summary>
        /// Also returned when the pack itself is null.
        /// </summary>
        NoSuchItem,
        /// <summary>Carried, but it has no effect on use.</summary>
        NotUsable,
        /// <summary>
        /// The item has no uses left but is still carried.
        /// </summary>
        Spent,
        /// <summary>The cooldown has not elapsed yet.</summary>
        OnCooldown
    }
}
