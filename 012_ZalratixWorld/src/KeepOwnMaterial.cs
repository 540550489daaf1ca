using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Opts a voxel plot out of <see cref="VoxelMaterialSwitcher"/>, so the plot keeps its authored material for
    /// good.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class KeepOwnMaterial : MonoBehaviour
    {
    }
}
