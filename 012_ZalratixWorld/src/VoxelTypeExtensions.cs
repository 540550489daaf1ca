namespace Zalratix.World
{
    public static class VoxelTypeExtensions
    {
        /// <summary>Number of possible voxel types (including Air), not real content slots.</summary>
        public const int Count = 8;

        /// <summary>
        /// Every type except Empty counts as opaque, including Decorative and resource nodes.
        /// </summary>
        public static bool IsOpaque(this VoxelType type) => type != VoxelType.Empty;

        /// <summary>True for voxels the raider burn/destruction step may replace with Empty.</summary>
        public static bool IsBurnable(this VoxelType type) => type == VoxelType.Flammable;

        /// <summary>
        /// Resource nodes are not burnable, so BurnFlammable never removes them.
        /// </summary>
        public static bool IsResourceNode(this VoxelType type) =>
            type == VoxelType.ResourceBuilding || type == VoxelType.ResourceCrafting;

        /// <summary>True for M2.1 generated terrain (grass cap, soil, or stone Solid).</summary>
        public static bool IsTerrain(this VoxelType type) =>
            type == VoxelType.Grass || type == VoxelType.Soil || type == VoxelType.Solid;
    }
}
