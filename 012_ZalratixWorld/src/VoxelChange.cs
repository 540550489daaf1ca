/*
 * Pairs a voxel position with a voxel type and a long tick count.
 */
using UnityEngine;

namespace Zalratix.World
{
    public struct VoxelChange
    {
        public Vector3Int Voxel;
        public VoxelType Type;
        public long Tick;
    }
}
