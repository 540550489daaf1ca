namespace Zalratix.Items
{
    /// <summary>What an item does when you use it, as a value rather than a method.</summary>
    /// <remarks>
    ///     What using an item does, as a named behaviour.
    ///
    ///     <para>An item's data names one of these rather than containing code
    ///     (PRODUCT_PRINCIPLES.md §6): FireballLauncher already carries Weapon
    ///     and Projectile references as data, and a third kind of link —
    ///     behaviour — stays an enum until more than one consumer needs the
    ///     same switch, at which point it becomes a strategy reference.</para>
    /// </remarks>
    public enum ItemEffect
    {
        /// <summary>Nothing — an item that cannot be used on its own.</summary>
        /// <remarks>
        /// First, so an unset effect is None and the item is not usable. Unity stores enums by
        /// value, so do not reorder.
        /// The order sets each value's number, and None must stay first as the default.
        /// </remarks>
        None,
        Parachute,
        JumpBoots,
        Fly,
        Fireball,
        Torch
    }
}
