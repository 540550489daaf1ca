using System;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// A fixed-size cubic block of voxels. Lightweight by design: it holds no GameObject, no
    /// renderer and no collider — those live on an optional adapter at the edge of the system,
    /// so the sim and the headless server can use a chunk without Unity's scene machinery.
    ///
    /// The backing store is a flat array of size³ entries rather than a sparse map, so a
    /// chunk has no per-voxel overhead.
    ///
    /// Not thread-safe: the chunk is meant to be written from one thread only.
    /// </summary>
    public sealed class VoxelChunk
    {
        private readonly VoxelType[] _voxels;

        public VoxelChunk(Vector3Int chunkCoord, int size)
        {
            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(size), "Chunk size must be positive.");
            }

            ChunkCoord = chunkCoord;
            Size = size;
            // OriginInVoxels is in voxel units, e.g. chunk (1,0,-2) with size 16 has its origin at
            // (16,0,-32).
            OriginInVoxels = chunkCoord * size;
            _voxels = new VoxelType[size * size * size];

            // A new chunk has never been meshed.
            IsDirty = true;
        }

        public Vector3Int ChunkCoord { get; }
        public Vector3Int OriginInVoxels { get; }
        public int Size { get; }

        /// <summary>True when every voxel is air — such chunks need no mesh and may be evicted.</summary>
        public bool IsEmpty => OpaqueCount == 0;

        public bool IsDirty { get; private set; }

        /// <summary>Count of non-air voxels. Maintained incrementally; never scanned.</summary>
        public int OpaqueCount { get; private set; }

        public VoxelType GetLocal(int x, int y, int z)
        {
            // Reads outside the chunk return Empty rather than throwing.
            if (!InRange(x, y, z))
            {
                return VoxelType.Empty;
            }
            return _voxels[Index(x, y, z)];
        }

        /// <summary>
        /// Set a local voxel. Returns true only if the value actually changed — callers use
        /// that to avoid spurious remeshes and replication events.
        /// </summary>
        public bool SetLocal(int x, int y, int z, VoxelType type)
        {
            if (!InRange(x, y, z))
            {
                return false;
            }

            int i = Index(x, y, z);
            VoxelType previous = _voxels[i];
            if (previous == type)
            {
                return false;
            }

            // OpaqueCount is adjusted on both the old and the new value, so it stays equal to the
            // number of opaque voxels without a scan.
            if (previous.IsOpaque())
            {
                OpaqueCount--;
            }
            if (type.IsOpaque())
            {
                OpaqueCount++;
            }

            _voxels[i] = type;
            IsDirty = true;
            return true;
        }

        /// <summary>
        /// Mark the chunk for remeshing without changing any voxel.
        /// </summary>
        public void MarkDirty() => IsDirty = true;

        public void ClearDirty() => IsDirty = false;

        /// <summary>
        /// Copies the chunk into a caller-owned array of the same length; any other array
        /// is left untouched.
        /// </summary>
        public void CopyTo(VoxelType[] into)
        {
            // A null array or one of the wrong length is ignored without any error.
            if (into != null && into.Length == _voxels.Length)
            {
                Array.Copy(_voxels, into, _voxels.Length);
            }
        }

        public void Clear()
        {
            Array.Clear(_voxels, 0, _voxels.Length);
            // Clearing sets every voxel to the enum's default value, and OpaqueCount is reset to
            // zero to match.
            OpaqueCount = 0;
            IsDirty = true;
        }

        private bool InRange(int x, int y, int z) =>
            x >= 0 && y >= 0 && z >= 0 && x < Size && y < Size && z < Size;

        /// <summary>
        /// X varies fastest, then y, then z, so each x row is stored contiguously.
        /// </summary>
        private int Index(int x, int y, int z) => x + Size * (y + Size * z);
    }
}
