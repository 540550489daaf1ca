namespace Zalratix.Items
{
    /// <summary>What an item does when you use it, as a value rather than a method.</summary>
    public enum ItemEffect
    {
        /// <summary>Nothing — an item that cannot be used on its own.</summary>
        None,
        /// <summary>
        /// The order sets each value's number, and None must stay first as the default.
        /// </summary>
        Parachute,
        JumpBoots,
        Fly,
        Fireball,
        Torch
    }
}
