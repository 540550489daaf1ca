namespace Zalratix.Items
{
    /// <summary>What kind of item something is.</summary>
    public enum ItemCategory
    {
        /// <summary>
        /// The order sets each value's number; appending keeps existing numbers stable.
        /// </summary>
        Weapon,
        Armour,
        Consumable,
        Utility
    }
}
