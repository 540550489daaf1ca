/*
 * Lists voxel kinds, each stored in one byte; Empty is zero, so a default value reads as Empty.
 */
namespace Zalratix.World
{
    public enum VoxelType : byte
    {
        Empty               = 0,
        Solid               = 1,
        Flammable           = 2,
        Decorative          = 3,
        ResourceBuilding    = 4,
        ResourceCrafting    = 5,
        Grass               = 6,
        Soil                = 7,
    }
}
