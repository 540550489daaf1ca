using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>
    ///     Pure rules for crafting and repairing (M4-E5), so the arithmetic is
    ///     testable without a network or a scene.
    ///
    ///     <para>Crafting and repairing are the same verb — turn resource into
    ///     a thing — so they share this file rather than each getting one.</para>
    /// </summary>
    public static class CraftingRules
    {
        /// <summary>
        ///     What may be made from a chest holding
        ///     <paramref name="craftingResourceAvailable"/> of crafting
        ///     resource. Checked against the whole chest rather than inside
        ///     the recipe, because the resource comes from both chests — the
        ///     two-chest rule of PRODUCT_PRINCIPLES.md §8 doesn't extend into
        ///     the crafting chest itself.
        /// </summary>
        public static CraftRefusal CanCraft(ItemDefinition definition, int craftingResourceAvailable)
        {
            // A definition with no cost is refused here, so the resource check below only ever
            // sees costs of 1 or more.
            if (definition == null || !definition.IsCraftable) return CraftRefusal.NotCraftable;
            // Exactly the cost is enough: 5 available for a cost of 5 is allowed.
            if (craftingResourceAvailable < definition.CraftCost) return CraftRefusal.NotEnoughResource;
            return CraftRefusal.None;
        }

        /// <summary>
        ///     What restoring one instance back to full costs, in crafting
        ///     resource. Zero means there is nothing to restore —
        ///     <paramref name="item"/> is unlimited, or already full — which
        ///     is a definitive "no", not a cost of nil.
        /// </summary>
        /// <remarks>
        ///     <paramref name="fullBreakFraction"/> is the single tunable for
        ///     this whole feature (PRODUCT_PRINCIPLES.md §14.3): what fraction
        ///     of the item's craft cost restoring a fully broken one costs.
        ///     The cost scales with how much is missing, and any repair that
        ///     is needed costs at least one.
        /// </remarks>
        public static int RepairCost(ItemDefinition definition, in ItemInstance item, float fullBreakFraction)
        {
            if (definition == null || !definition.IsCraftable) return 0;
            if (item.IsUnlimited) return 0;

            // BudgetFraction already reads 1 for unlimited items; the clamp guards against values
            // outside 0..1.
            float missing = 1f - Mathf.Clamp01(item.BudgetFraction);
            if (missing <= 0f) return 0;

            // Example: cost 10, fraction 0.5, a quarter of uses left gives 10 × 0.5 × 0.75 = 3.75,
            // which rounds to 4.
            float raw = definition.CraftCost * Mathf.Clamp01(fullBreakFraction) * missing;
            // A tiny wear such as 0.25 rounds to 0 and is raised to 1, so even a fraction of 0
            // costs 1. Mathf.RoundToInt sends exact halves to the even neighbour, so 2.5 costs 2.
            return Mathf.Max(1, Mathf.RoundToInt(raw));
        }

        /// <summary>
        ///     Whether <paramref name="item"/> can be repaired at all, given
        ///     what the chest holds; and what it would cost if so. Separate
        ///     from <see cref="CanCraft"/> because the two draw on the same
        ///     pool with the same error path, but repair also has a third
        ///     refusal — already full, nothing to do — that crafting never
        ///     sees.
        /// </summary>
        public static CraftRefusal CanRepair(
            ItemDefinition definition,
            in ItemInstance item,
            float fullBreakFraction,
            int craftingResourceAvailable,
            out int cost)
        {
            // Computed first so the out value is set on every path; it is 0 for anything refused
            // as not craftable.
            cost = RepairCost(definition, in item, fullBreakFraction);
            // This check is needed because RepairCost also returns 0 for a non-craftable item,
            // which would otherwise be reported as NothingToRepair.
            if (definition == null || !definition.IsCraftable) return CraftRefusal.NotCraftable;
            if (cost <= 0) return CraftRefusal.NothingToRepair;
            if (craftingResourceAvailable < cost) return CraftRefusal.NotEnoughResource;
            return CraftRefusal.None;
        }

        /// <summary>One sentence to show the player when their request is
        /// refused, so each failure tells them why.</summary>
        public static string Explain(CraftRefusal refusal, string what = "that")
        {
            switch (refusal)
            {
                // No refusal produces no sentence.
                case CraftRefusal.None: return string.Empty;
                case CraftRefusal.NotCraftable: return $"{what} cannot be made.";
                case CraftRefusal.NotEnoughResource: return "Not enough crafting resource in this chest.";
                case CraftRefusal.NotYourClaim: return "You can only craft and repair inside your own claim.";
                case CraftRefusal.NoRoom: return "No room for it.";
                case CraftRefusal.NothingToRepair: return $"{what} is not worn.";
                // Covers any value without its own case.
                default: return "You cannot do that.";
            }
        }
    }
}
