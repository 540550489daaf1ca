using UnityEngine;

namespace Zalratix.Items
{
    public enum ItemUseOutcome
    {
        /// <summary>The item was used; the effect may be applied.</summary>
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
