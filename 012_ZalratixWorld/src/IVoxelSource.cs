/*
 * Declares a lookup that returns the voxel type at integer x, y, z coordinates.
 */
using UnityEngine;

namespace Zalratix.World
{
    public interface IVoxelSource
    {
        VoxelType GetVoxel(int x, int y, int z);
    }
}
