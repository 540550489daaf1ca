using Zalratix.Config;
using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>
    ///     Data authored as a .asset file under Content/, never code
    ///     (PRODUCT_PRINCIPLES.md §6) — same convention as GameSettings,
    ///     WeaponDefinition, and BlockDefinition.
    ///
    ///     <para>Footprint is in the pack's own cell units, not world metres:
    ///     a compartmentalised pack "solves" a weapon/torch conflict simply by
    ///     fitting the pair, with no second system about which equipped piece
    ///     wins — PRODUCT_PRINCIPLES.md §9.1. That means footprint is a
    ///     tuning decision made against the pack's cell count and whatever
    ///     else gets added later, not just against the neighbouring item.</para>
    /// </summary>
    [CreateAssetMenu(fileName = "Item", menuName = "Zalratix/Item", order = 30)]
    public sealed class ItemDefinition : ScriptableObject
    {
        /// <summary>
        /// This is also the registry key; a second definition sharing an id cannot be found through
        /// Find.
        /// </summary>
        [Tooltip("Stable identifier written into saved loadouts. Renaming this breaks saves.")]
        [SerializeField] string _id = "item";

        [Tooltip("Name shown on the item and in its tooltip.")]
        [SerializeField] string _displayName = "Item";

        [TextArea]
        [Tooltip("One line for the hover tooltip; the inspection window shows the whole thing.")]
        [SerializeField] string _description = string.Empty;

        [SerializeField] ItemCategory _category = ItemCategory.Utility;

        [Tooltip("Footprint in pack cells, before rotation. This is the packing " +
                 "puzzle — a bulky tool that solves a lot should cost the room it is worth.")]
        [SerializeField] Vector2Int _footprint = Vector2Int.one;

        [Tooltip("Whether this item may be turned to fit. Almost everything should be.")]
        [SerializeField] bool _rotatable = true;

        [Header("Use")]
        [SerializeField] ItemEffect _effect;

        [SerializeField] UseBudgetKind _budgetKind = UseBudgetKind.Charges;

        [Tooltip("Where the starting budget comes from. Explicit reads the number below.")]
        [SerializeField] UseBudgetSource _budgetSource;

        [Tooltip("Starting charges or durability when the source is Explicit.")]
        [SerializeField] int _explicitBudget = 1;

        [Header("Presentation")]
        [Tooltip("Flat greybox colour for the pack icon.")]
        [SerializeField] Color _colour = new Color(0.55f, 0.58f, 0.62f);

        [Tooltip("Crafting resource this item costs to make (M4-E5). Zero means it cannot be crafted — which is what the two resources themselves are.")]
        [SerializeField] int _craftCost;

        public string Id => _id;
        /// <summary>
        /// Falls back to the id when no display name is authored.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(_displayName) ? _id : _displayName;
        public string Description => _description;
        public ItemCategory Category => _category;
        /// <summary>
        /// At least one cell each way, so an authored 0 or negative size still takes a cell: (0, 3)
        /// reads as (1, 3).
        /// </summary>
        public Vector2Int Footprint => Vector2Int.Max(_footprint, Vector2Int.one);
        public bool Rotatable => _rotatable;
        public ItemEffect Effect => _effect;
        public UseBudgetKind BudgetKind => _budgetKind;
        public UseBudgetSource BudgetSource => _budgetSource;
        public Color Colour => _colour;
        /// <summary>
        /// Negative authored costs read as 0.
        /// </summary>
        public int CraftCost => Mathf.Max(0, _craftCost);
        /// <summary>
        /// Reads the raw field, but agrees with CraftCost because both treat anything at or below 0
        /// as uncraftable.
        /// </summary>
        public bool IsCraftable => _craftCost > 0;

        /// <summary>
        ///     False for the resources themselves and any other pure material:
        ///     they occupy pack space and can be dropped, but to use one is
        ///     meaningless, so the player's item use refuses it like an
        ///     empty slot.
        /// </summary>
        public bool IsUsable => _effect != ItemEffect.None;

        /// <summary>
        ///     Starting budget for a newly granted instance of this item.
        ///     <paramref name="inventory"/> may be null, in which case explicit
        ///     values are used — EditMode tests need this without a full
        ///     GameSettings fixture.
        /// </summary>
        public int StartingBudget(InventorySettings inventory)
        {
            // 0 means no budget: ItemInstance treats MaxUses of 0 as unlimited.
            if (_budgetKind == UseBudgetKind.Unlimited) return 0;

            // Settings values are returned as they are, without the floor of 1 the explicit path
            // gets, so a 0 there makes the instance unlimited.
            if (inventory != null && _budgetSource != UseBudgetSource.Explicit)
            {
                switch (_budgetSource)
                {
                    case UseBudgetSource.SwordDurability: return inventory.SwordDurability;
                    case UseBudgetSource.BowDurability: return inventory.BowDurability;
                    case UseBudgetSource.ArmourDurability: return inventory.ArmorDurability;
                    case UseBudgetSource.TorchCharges: return inventory.TorchCharges;
                    case UseBudgetSource.FireballWandCharges: return inventory.FireballWandCharges;
                    case UseBudgetSource.ParachuteCharges: return inventory.ParachuteCharges;
                    case UseBudgetSource.JumpBootsCharges: return inventory.JumpBootsCharges;
                    case UseBudgetSource.FlyScrollCharges: return inventory.FlyScrollCharges;
                }
            }
            // Reached for Explicit, for null settings, and for any source without a case above.
            // The floor of 1 keeps an explicit budget from reading as unlimited.
            return Mathf.Max(1, _explicitBudget);
        }

        public ItemInstance CreateInstance(int instanceId, InventorySettings inventory)
        {
            // Footprint and budget are copied into the instance now, so later edits to this asset
            // do not change copies that already exist.
            return new ItemInstance(instanceId, _id, Footprint, StartingBudget(inventory), _budgetKind);
        }

        public void Configure(
            string id,
            string displayName,
            string description,
            ItemCategory category,
            Vector2Int footprint,
            ItemEffect effect,
            UseBudgetKind budgetKind,
            UseBudgetSource budgetSource,
            int explicitBudget,
            Color colour,
            bool rotatable = true,
            int craftCost = 0)
        {
            // Stores raw values; the clamps live in the getters, so a zero footprint or negative
            // cost passed here is corrected on read, not on write.
            _craftCost = craftCost;
            _id = id;
            _displayName = displayName;
            _description = description;
            _category = category;
            _footprint = footprint;
            _effect = effect;
            _budgetKind = budgetKind;
            _budgetSource = budgetSource;
            _explicitBudget = explicitBudget;
            _colour = colour;
            _rotatable = rotatable;
        }
    }
}
