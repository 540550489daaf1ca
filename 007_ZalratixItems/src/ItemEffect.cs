namespace Zalratix.Items
{
    /// <summary>
    ///     What using an item does, as a named behaviour.
    ///
    ///     <para>An item's data names one of these rather than containing code
    ///     (PRODUCT_PRINCIPLES.md §6): FireballLauncher already carries Weapon
    ///     and Projectile references as data, and a third kind of link —
    ///     behaviour — stays an enum until more than one consumer needs the
    ///     same switch, at which point it becomes a strategy reference.</para>
    /// </summary>
    public enum ItemEffect
    {
        /// <summary>
        /// First, so an unset effect is None and the item is not usable. Unity stores enums by
        /// value, so do not reorder.
        /// </summary>
        None,
        Parachute,
        JumpBoots,
        Fly,
        Fireball,
        Torch,
    }
}
