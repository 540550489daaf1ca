using System;
using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>
    ///     One copy of an item in a player's pack (PRODUCT_PRINCIPLES.md §9.1).
    ///
    ///     <para>Runtime state, not an asset — unlike ItemDefinition, which is
    ///     the shared authored data this points at via
    ///     <see cref="DefinitionId"/>. Two copies of the same torch are two
    ///     instances here (each with its own <see cref="InstanceId"/>,
    ///     position, and remaining uses) but one definition, so balance data
    ///     still lives in one place.</para>
    ///
    ///     <para>Footprint is in cell units, not world metres: a weapon and a
    ///     torch both having a cell size is what lets the compartmentalised
    ///     pack "solve" weapon-vs-tool conflicts simply by fitting them — no
    ///     second system needed for which one wins when both are equipped.</para>
    /// </summary>
    [Serializable]
    public struct ItemInstance
    {
        /// <summary>
        /// 0 is reserved: a raid offer with instance id 0 is read as a pooled material.
        /// </summary>
        public int InstanceId;
        public string DefinitionId;
        public Vector2Int Footprint;

        /// <summary>0 means not limited by uses at all; anything higher draws
        /// from <see cref="MaxUses"/> down to zero. UsesRemaining is only
        /// meaningful when MaxUses is above zero.</summary>
        public int UsesRemaining;
        /// <summary>
        /// 0 or less marks the copy as unlimited, whatever BudgetKind says.
        /// </summary>
        public int MaxUses;
        public UseBudgetKind BudgetKind;

        /// <summary>Bottom-left cell within the owning pack's grid.</summary>
        public Vector2Int Cell;
        public bool Rotated;

        // ---------------------------------------------------------------
        //  Stacking (M4-E6)
        //
        //  A stack is several copies of one item sharing one slot, so the
        //  materials a base is built from do not need a grid cell each.
        //
        //  It is also the only state that is not copy-safe to share: a stack
        //  is a count, and two copies of the count is a way of spending the
        //  same ore twice. Every copy that changes this must be a server one.
        // ---------------------------------------------------------------
        public int StackCount;
        /// <summary>
        /// 1 means not stackable. A default-constructed struct has 0 for both StackCount and
        /// MaxStack, unlike one made by the constructor.
        /// </summary>
        public int MaxStack;

        public ItemInstance(
            int instanceId,
            string definitionId,
            Vector2Int footprint,
            int startingBudget,
            UseBudgetKind budgetKind)
        {
            InstanceId = instanceId;
            DefinitionId = definitionId;
            // The same at-least-one-cell floor as ItemDefinition.Footprint.
            Footprint = Vector2Int.Max(footprint, Vector2Int.one);
            MaxUses = Mathf.Max(0, startingBudget);
            UsesRemaining = MaxUses;
            BudgetKind = budgetKind;
            Cell = Vector2Int.zero;
            Rotated = false;
            // New copies start as a single item that cannot stack.
            StackCount = 1;
            MaxStack = 1;
        }

        /// <summary>Whether more than one copy may share this slot.</summary>
        public bool IsStackable => MaxStack > 1;

        /// <summary>
        /// A non-stackable copy (1 of 1) always counts as full. Headroom example: MaxStack 20 with
        /// 17 held leaves 3.
        /// </summary>
        public bool IsFullStack => StackCount >= MaxStack;

        /// <summary>How many more copies would fit in this one.</summary>
        public int StackHeadroom => Mathf.Max(0, MaxStack - StackCount);

        /// <summary>
        ///     Whether <paramref name="other"/> may be added to this stack.
        ///
        ///     <para>Only stackable items of the same kind.</para>
        /// </summary>
        public bool CanMergeWith(in ItemInstance other)
        {
            // Room is not checked here, so a full stack can still match.
            if (!IsStackable || !other.IsStackable) return false;
            // Ordinal comparison, the same as the raid offer's capped-id match.
            if (!string.Equals(DefinitionId, other.DefinitionId, StringComparison.Ordinal)) return false;
            return true;
        }

        /// <summary>The footprint as it occupies the grid, accounting for rotation.</summary>
        public Vector2Int PlacedFootprint => Rotated
            ? new Vector2Int(Footprint.y, Footprint.x)
            : Footprint;

        /// <summary>What a footprint becomes through rotation, so <see cref="PlacedFootprint"/>
        /// and <see cref="InventoryPack.CanPlace"/> cannot disagree about it.</summary>
        public static Vector2Int FootprintAt(Vector2Int footprint, bool rotated)
        {
            // Swaps width and height: (1, 3) turned becomes (3, 1).
            return rotated ? new Vector2Int(footprint.y, footprint.x) : footprint;
        }

        /// <summary>
        /// Either condition makes the copy unlimited, which also keeps BudgetFraction from dividing
        /// by zero.
        /// </summary>
        public bool IsUnlimited => BudgetKind == UseBudgetKind.Unlimited || MaxUses <= 0;
        /// <summary>
        /// Unlimited copies are never spent, whatever UsesRemaining reads.
        /// </summary>
        public bool IsSpent => !IsUnlimited && UsesRemaining <= 0;

        /// <summary>0..1, for the budget bar next to durable gear in the pack
        /// UI; unlimited items always read as full.</summary>
        public float BudgetFraction => IsUnlimited ? 1f : Mathf.Clamp01((float)UsesRemaining / MaxUses);

        /// <summary>
        ///     Whether the pack removes this item once its budget runs out,
        ///     rather than keeping a broken copy around. Consumables do;
        ///     durable gear doesn't — its broken copy is exactly what §9.3's
        ///     repair station works on.
        /// </summary>
        public bool DisappearsWhenSpent => BudgetKind == UseBudgetKind.Charges;

        /// <summary>Returns a copy with this instance's budget reduced by
        /// <paramref name="amount"/>, clamped at zero. Unlimited instances are
        /// returned unchanged.</summary>
        public ItemInstance Spent(int amount = 1)
        {
            // Negative amounts count as 0, so this can only lower the budget, never refill it. It
            // returns a copy, so the caller must store the result.
            if (IsUnlimited) return this;
            ItemInstance copy = this;
            copy.UsesRemaining = Mathf.Max(0, UsesRemaining - Mathf.Max(0, amount));
            return copy;
        }

        /// <summary>
        /// For example "torch (2/5)", or just the id when unlimited.
        /// </summary>
        public override string ToString()
            => IsUnlimited
                ? DefinitionId
                : $"{DefinitionId} ({UsesRemaining}/{MaxUses})";
    }
}
