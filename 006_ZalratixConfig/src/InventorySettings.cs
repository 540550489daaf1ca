/*
 * Holds inventory tuning: pack, stash and chest grid sizes in cells, resource stack size, starting
 * resources, repair cost fraction, and per-item durability and charges. Grid sizes, stack size,
 * starting amounts and the repair fraction are clamped in their getters as well as in their
 * setters. A bad value in a serialized asset is therefore corrected on read, while the stored
 * field keeps it. Durability and charge getters return the stored value as is.
 */
using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Pack geometry and item wear (M3-T1). The pack is deliberately small -
    /// survival is supposed to be about what to take, not what is convenient -
    /// and the numbers here are the knobs for that.
    /// </summary>
    [Serializable]
    public sealed class InventorySettings
    {
        [Header("The pack (M3-T1)")]
        [Tooltip("Pack width in cells. The packing puzzle is the point — keep it tight.")]
        [SerializeField] private int _packWidth = 8;

        [Tooltip("Pack height in cells.")]
        [SerializeField] private int _packHeight = 5;

        [Tooltip("Cells wide the pre-raid stash column is (M3-T6). Everything a raider owns but is not carrying sits here.")]
        [SerializeField] private int _stashWidth = 6;
        [SerializeField] private int _stashHeight = 8;

        [Header("Resources (M4-E1)")]
        [Tooltip("Units of a gathered resource that fit in one cell. The pack is the real limit on a haul, so this and the pack size together decide how much a trip home is worth — and how much a raider can carry off.")]
        [SerializeField] private int _resourceStackSize = 100;

        [Tooltip("Building resources a player starts with. Seeded generously on purpose: the first hour should be spent raiding, not grinding.")]
        [SerializeField] private int _startingBuildingResource = 400;

        [Tooltip("Crafting resources a player starts with.")]
        [SerializeField] private int _startingCraftingResource = 200;

        /// <summary>
        /// At the defaults the chest is 10 by 8, which is 80 cells, twice the 40 of the pack.
        /// </summary>
        [Tooltip("The base chest's grid. Bigger than the pack on purpose — a base is where a haul accumulates, and a store the size of a backpack would make every trip home end in throwing things away.")]
        [SerializeField] private int _chestWidth = 10;
        [SerializeField] private int _chestHeight = 8;

        /// <summary>
        /// Range bounds only the inspector slider. RepairCostFraction and SetRepairCostFraction
        /// apply Clamp01 themselves, so a stored 1.4 reads as 1 and a stored -0.2 reads as 0.
        /// </summary>
        [Tooltip("What repairing a fully broken item costs, as a fraction of making a new one (M4-E7). A partly worn item costs this scaled by the durability missing. Near 1.0 makes repair pointless; near 0 makes replacing pointless.")]
        [Range(0f, 1f)]
        [SerializeField] private float _repairCostFraction = 0.7f;

        [Header("Wear and charges")]
        [SerializeField] private int _swordDurability = 40;
        [SerializeField] private int _bowDurability = 30;
        [SerializeField] private int _armorDurability = 25;
        [SerializeField] private int _torchCharges = 3;
        [SerializeField] private int _fireballWandCharges = 4;
        [SerializeField] private int _parachuteCharges = 1;
        [SerializeField] private int _jumpBootsCharges = 5;
        [Tooltip("Uses in one fly scroll. Deliberately few — it overlaps the boots and the parachute, and the trade-off has to be a real one.")]
        [SerializeField] private int _flyScrollCharges = 2;

        /// <summary>
        /// Stack size floors at 1, so any stored 0 or negative still gives one unit per cell.
        /// </summary>
        public int ResourceStackSize { get { return Mathf.Max(1, _resourceStackSize); } }
        public void SetResourceStackSize(int value) { _resourceStackSize = Mathf.Max(1, value); }
        /// <summary>
        /// Starting amounts floor at 0 rather than 1: a player may start with nothing, but a
        /// negative balance is never returned.
        /// </summary>
        public int StartingBuildingResource { get { return Mathf.Max(0, _startingBuildingResource); } }
        public int StartingCraftingResource { get { return Mathf.Max(0, _startingCraftingResource); } }
        public float RepairCostFraction { get { return Mathf.Clamp01(_repairCostFraction); } }
        public void SetRepairCostFraction(float value) { _repairCostFraction = Mathf.Clamp01(value); }
        public int ChestWidth { get { return Mathf.Max(1, _chestWidth); } }
        public int ChestHeight { get { return Mathf.Max(1, _chestHeight); } }
        /// <summary>
        /// Grid sides floor at 1, so the smallest possible grid is one cell. For example, a stored
        /// width of 0 with height 5 reads as a 1 by 5 pack.
        /// </summary>
        public int PackWidth { get { return Mathf.Max(1, _packWidth); } }
        public int PackHeight { get { return Mathf.Max(1, _packHeight); } }
        public void SetPackWidth(int value) { _packWidth = Mathf.Max(1, value); }
        public void SetPackHeight(int value) { _packHeight = Mathf.Max(1, value); }
        public int StashWidth { get { return Mathf.Max(1, _stashWidth); } }
        public int StashHeight { get { return Mathf.Max(1, _stashHeight); } }
        /// <summary>
        /// These wear and charge values have no floor and no setter; a zero or negative value in
        /// the asset reaches callers unchanged.
        /// </summary>
        public int SwordDurability { get { return _swordDurability; } }
        public int BowDurability { get { return _bowDurability; } }
        public int ArmorDurability { get { return _armorDurability; } }
        public int TorchCharges { get { return _torchCharges; } }
        public int FireballWandCharges { get { return _fireballWandCharges; } }
        public int ParachuteCharges { get { return _parachuteCharges; } }
        public int JumpBootsCharges { get { return _jumpBootsCharges; } }
        public int FlyScrollCharges { get { return _flyScrollCharges; } }
    }
}
