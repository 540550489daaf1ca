using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// The backing store a world keeps its changes in.
    /// </summary>
    /// <remarks>
    /// The World layer sees this interface and a host hands it a store, so the core itself
    /// has no path to storage I/O.
    /// </remarks>
    public interface IChunkHistory
    {
        /// <summary>
        /// True if this chunk's stored changes have already been brought into the world's
        /// diff.  Once true, nothing may be restored <i>from</i> storage into it: the diff's
        /// current values are newer, and a restore would silently overwrite them.
        /// </summary>
        bool IsLoaded(Vector3Int chunkCoord);

        /// <summary>
        /// Restores one chunk's stored changes into the world's diff: nothing where the chunk
        /// has no changes, and the most recent change wherever it has them.
        /// </summary>
        void Load(Vector3Int chunkCoord, VoxelType[] generated, WorldDiff diff);

        /// <summary>
        /// Writes everything <paramref name="world"/> has changed since the last flush.
        /// A chunk with nothing to write is not grown by this call.
        /// </summary>
        int Flush(VoxelWorld world);
    }
}
