using Zalratix.World;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Targets and digs terrain voxels along a ray.
    /// </summary>
    public interface ITerrainEditor
    {
        /// <summary>
        /// The centre holds a value only when this returns true.
        /// </summary>
        bool TryTarget( Ray ray, out Vector3 voxelCentre );

        /// <summary>
        /// Takes the ray rather than a voxel, so the editor resolves its own dig target.
        /// </summary>
        void RequestDig( Ray ray );
    }

    /// <summary>Result of trying to place a piece onto the grid.</summary>
    public enum PlacementResult
    {
        Placed,
        /// <summary>
        /// The footprint would reach past the grid's bounds.
        /// </summary>
        OutsidePlot,
        /// <summary>A piece already occupies one of the cells it would need.</summary>
        Occupied,
        /// <summary>The builder is short the resources the cost asks for.</summary>
        NotEnoughResource,
        /// <summary>No catalogue entry for that kind.</summary>
        UnknownComponent
    }
}
