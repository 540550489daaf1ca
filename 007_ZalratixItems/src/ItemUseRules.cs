using System.Collections.Generic;

namespace Zalratix.Items
{
    /// <summary>
    /// Both entry points run the same gate then the same spend-and-store tail; a change to how a
    /// spent item is removed or kept belongs in both.
    /// </summary>
    public static class ItemUseRules
    {
        /// <summary>
        /// Validate the request and, if it stands, spend the item. This is the whole decision
        /// of whether using an item works; the caller only applies the effect when
        /// <see cref="ItemUseOutcome.Used"/> comes back.
        ///
        /// <paramref name="cooldownElapsed"/> is passed in rather than read here, which keeps
        /// the clock out of this method and the method testable.
        /// </summary>
        public static ItemUseResult Use(InventoryPack pack, int instanceId, ItemEffect effect, bool cooldownElapsed)
        {
            // A null pack is reported as a missing item rather than thrown, so the caller gets one
            // refusal path for both.
            if (pack == null || !pack.TryGet(instanceId, out var item))
                return ItemUseResult.Refused(ItemUseOutcome.NoSuchItem, instanceId);
            // Checks run in this order, so an item that is unusable, spent and on cooldown at once
            // reports NotUsable, and a spent one never reports OnCooldown.
            if (effect == ItemEffect.None)
                return ItemUseResult.Refused(ItemUseOutcome.NotUsable, instanceId);
            if (item.IsSpent)
                return ItemUseResult.Refused(ItemUseOutcome.Spent, instanceId);
            if (!cooldownElapsed)
                return ItemUseResult.Refused(ItemUseOutcome.OnCooldown, instanceId);

            // The pack is not touched until every check has passed, so a refused use leaves the
            // item exactly as it was.
            var after = item.Spent();
            var result = new ItemUseResult
            {
                Outcome = ItemUseOutcome.Used,
                Effect = effect,
                InstanceId = instanceId,
                UsesRemaining = after.UsesRemaining
            };

            // A spent item that disappears is removed and reported as Removed; one that stays is
            // written back and reported as Broke, never both.
            if (after.IsSpent && after.DisappearsWhenSpent)
            {
                pack.Remove(instanceId);
                result.Removed = true;
                return result;
            }

            // The spent copy has to be written back, or the pack keeps the old use count.
            pack.Update(after);
            result.Broke = after.IsSpent;
            return result;
        }

        /// <summary>
        /// The same decision for an item that *wears* — a weapon taking a hit, say — rather
        /// than one that is *used*. There is no effect and no cooldown: the item is spent by
        /// <paramref name="amount"/>, and when it is done it is either removed from the pack
        /// (if it disappears when spent) or kept and reported as broken.
        /// </summary>
        public static ItemUseResult Wear(InventoryPack pack, int instanceId, int amount = 1)
        {
            // Wear skips the effect and cooldown checks, so any carried item that is not already
            // spent can be worn down.
            if (pack == null || !pack.TryGet(instanceId, out var item))
                return ItemUseResult.Refused(ItemUseOutcome.NoSuchItem, instanceId);
            if (item.IsSpent)
                return ItemUseResult.Refused(ItemUseOutcome.Spent, instanceId);

            // The amount is handed to Spent as given; what zero or a negative amount does is up to
            // ItemInstance.
            var after = item.Spent(amount);
            var result = new ItemUseResult
            {
                Outcome = ItemUseOutcome.Used,
                Effect = ItemEffect.None,
                InstanceId = instanceId,
                UsesRemaining = after.UsesRemaining
            };

            if (after.IsSpent && after.DisappearsWhenSpent)
            {
                pack.Remove(instanceId);
                result.Removed = true;
                return result;
            }

            pack.Update(after);
            result.Broke = after.IsSpent;
            return result;
        }

        /// <summary>A word for the outcome, for the chat line a failed use produces.</summary>
        public static string Explain(ItemUseOutcome outcome, string itemName)
        {
            // Used and any other outcome give an empty string, so a caller can skip the chat line
            // when it is empty.
            switch (outcome)
            {
                case ItemUseOutcome.NoSuchItem: return "You are not carrying that.";
                case ItemUseOutcome.NotUsable: return itemName + " does nothing on its own.";
                case ItemUseOutcome.Spent: return itemName + " is spent.";
                case ItemUseOutcome.OnCooldown: return "Not yet.";
                default: return string.Empty;
            }
        }
    }
}
