namespace Zalratix.Items
{
    /// <summary>
    ///     Plain-language text for <see cref="ItemEffect"/> values.
    ///
    ///     <para>Kept beside the enum rather than on the definition, because
    ///     the same few sentences are needed by the tooltip, the inspection
    ///     window, and the status readout — and by an item that was deleted
    ///     from the registry, where there is no definition left to read.
    ///     Authored content may override <see cref="ItemDefinition.Description"/>;
    ///     this is what fills the room when it doesn't.</para>
    /// </summary>
    public static class ItemEffectInfo
    {
        /// <summary>
        /// None, and any value without a case, reads as "None".
        /// </summary>
        public static string Name(ItemEffect effect)
        {
            switch (effect)
            {
                case ItemEffect.Parachute: return "Parachute";
                case ItemEffect.JumpBoots: return "Jump Boots";
                case ItemEffect.Fly: return "Flight";
                case ItemEffect.Fireball: return "Fireball";
                case ItemEffect.Torch: return "Torch";
            }
            return "None";
        }

        public static string Summary(ItemEffect effect)
        {
            switch (effect)
            {
                case ItemEffect.Parachute: return "Slows your fall to a survivable speed while it is open.";
                case ItemEffect.JumpBoots: return "Throws you straight up, far higher than a jump.";
                case ItemEffect.Fly: return "Gravity stops affecting you and you can move freely in the air.";
                case ItemEffect.Fireball: return "Throws an exploding fireball that burns flammable blocks where it lands.";
                case ItemEffect.Torch: return "Burns away the flammable block directly in front of you.";
            }
            // Empty for None and for any value without a case.
            return string.Empty;
        }

        /// <summary>How it's controlled, for the things with controls to
        /// learn (M4-E7). Empty for an item you just use once.</summary>
        public static string Controls(ItemEffect effect)
        {
            // Jump Boots has no entry here, so it counts as a use-once item with no controls text.
            switch (effect)
            {
                case ItemEffect.Fly:
                    return "Hold JUMP to climb · release to hang in place · WASD to steer. " +
                           "You fall again the moment it runs out — watch the timer.";
                case ItemEffect.Parachute:
                    return "No input needed. It stays open while you fall and closes when you land.";
                case ItemEffect.Torch:
                    return "Face the block you want gone and stand close — it only reaches a couple of metres.";
                case ItemEffect.Fireball:
                    return "Aim where you want the blast. It explodes on whatever it hits first.";
            }
            return string.Empty;
        }

        /// <summary>
        /// Derived from the text, so adding a Controls entry is all it takes to make an effect
        /// report controls.
        /// </summary>
        public static bool HasControls(ItemEffect effect) => !string.IsNullOrEmpty(Controls(effect));

        /// <summary>Whether holding the item starts a countdown on its own —
        /// what the reminder timer (M2-C11) keys off instead of a special case
        /// per item.</summary>
        public static bool IsTimed(ItemEffect effect)
            => effect == ItemEffect.Parachute || effect == ItemEffect.Fly;
    }
}
