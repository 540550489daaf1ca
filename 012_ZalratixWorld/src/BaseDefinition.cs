using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>A rectangular region of voxels.</summary>
    /// <remarks><see cref="Max"/> is inclusive on every axis.</remarks>
    [System.Serializable]
    public struct VoxelBox
    {
        [Tooltip("Inclusive minimum corner, in voxels.")]
        public Vector3Int Min;

        [Tooltip("Inclusive maximum corner, in voxels.")]
        public Vector3Int Max;

        public VoxelType Type;

        public VoxelBox(Vector3Int min, Vector3Int max, VoxelType type)
        {
            Min = min;
            Max = max;
            Type = type;
        }
    }

    /// <summary>Author-time, savable description of a base.</summary>
    /// <remarks>
    /// <para>The description is a list of boxes applied in order (later boxes override earlier ones): a wall is
    /// "fill the outer box solid, then clear its interior" — two boxes.</para>
    /// <para>Applying clears the plot first and then writes every box.</para>
    /// </remarks>
    [CreateAssetMenu(fileName = "BaseDefinition", menuName = "Zalratix/Base Definition", order = 10)]
    public sealed class BaseDefinition : ScriptableObject
    {
        [Tooltip("Applied in order — a later box overwrites the voxels of an earlier one.")]
        [SerializeField] private List<VoxelBox> _boxes = new List<VoxelBox>();

        [Tooltip("Voxel cell a raider spawns in when entering this base.")]
        [SerializeField] private Vector3Int _entranceVoxel = new Vector3Int(2, 2, 2);

        public IReadOnlyList<VoxelBox> Boxes => _boxes;

        public Vector3Int EntranceVoxel => _entranceVoxel;

        /// <summary>World-local position a raider's root transform should take for this base.</summary>
        /// <remarks>Centered on the entrance voxel horizontally, at the voxel's lower face.</remarks>
        public Vector3 SpawnPositionLocal(float voxelSize)
        {
            // Example: entrance (2,2,2) with voxelSize 0.5 gives (1.25, 1, 1.25), the centre of
            // the cell's floor.
            return new Vector3(_entranceVoxel.x + 0.5f, _entranceVoxel.y, _entranceVoxel.z + 0.5f) * voxelSize;
        }

        /// <summary>Clears <paramref name="plot"/> and writes every box into it.</summary>
        public void ApplyTo(VoxelPlot plot)
        {
            // A null plot is ignored, not thrown on, so an unassigned definition leaves the plot
            // as it is.
            if (plot == null) return;

            // Clearing first means voxels outside every box end up empty, not left over from an
            // earlier base.
            plot.Clear();
            // Order matters here: a later box overwrites an earlier one, which is how a wall's
            // interior is cleared.
            for (int i = 0; i < _boxes.Count; i++)
            {
                VoxelBox box = _boxes[i];
                plot.FillBox(box.Min, box.Max, box.Type);
            }
        }

        /// <summary>Replaces the description in code.</summary>
        public void SetBoxes(IEnumerable<VoxelBox> boxes, Vector3Int entranceVoxel)
        {
            // A null sequence leaves an empty box list, so a later ApplyTo only clears the plot.
            _boxes.Clear();
            if (boxes != null) _boxes.AddRange(boxes);
            _entranceVoxel = entranceVoxel;
        }
    }
}
