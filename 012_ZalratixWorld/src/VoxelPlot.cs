using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Dense grid of a battleship base, chunked for meshing, dirty tracking and
    /// (later) per-chunk replication.
    ///
    /// Pure C# (no UnityEngine.Object) so the edit/destruction rules can be unit
    /// tested without a scene. The M2.0 _DevBases are a handful of tall, plot-sized
    /// and mostly empty, so dense storage beats a 32^3-chunked sparse world here; an
    /// IChunkSource abstraction can be put back when M2.1 wants it.
    /// </summary>
    public sealed class VoxelPlot : IVoxelSource
    {
        /// <summary>
        /// Flat array of every chunk, built once in the constructor and never resized; index order
        /// comes from ChunkIndex.
        /// </summary>
        readonly VoxelChunk[] _chunks;

        public Vector3Int SizeInVoxels { get; }
        public int ChunkSize { get; }
        public Vector3Int ChunkCount { get; }

        public VoxelPlot(Vector3Int sizeInVoxels, int chunkSize)
        {
            if (sizeInVoxels.x <= 0 || sizeInVoxels.y <= 0 || sizeInVoxels.z <= 0)
                throw new ArgumentOutOfRangeException(nameof(sizeInVoxels), "Plot size must be positive on every axis.");
            if (chunkSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(chunkSize), "Chunk size must be positive.");

            SizeInVoxels = sizeInVoxels;
            ChunkSize = chunkSize;
            // Ceiling division so a partial last chunk still exists: a 70-voxel axis with chunk
            // size 32 gives 3 chunks, the last holding only 6 real voxels.
            ChunkCount = new Vector3Int(CeilDiv(sizeInVoxels.x, chunkSize), CeilDiv(sizeInVoxels.y, chunkSize), CeilDiv(sizeInVoxels.z, chunkSize));

            _chunks = new VoxelChunk[ChunkCount.x * ChunkCount.y * ChunkCount.z];
            // Every slot is filled here, so later lookups through _chunks never see a null chunk.
            for (int z = 0; z < ChunkCount.z; z++)
            for (int y = 0; y < ChunkCount.y; y++)
            for (int x = 0; x < ChunkCount.x; x++)
                _chunks[ChunkIndex(x, y, z)] = new VoxelChunk(new Vector3Int(x, y, z), chunkSize);
        }

        public IReadOnlyList<VoxelChunk> Chunks => _chunks;

        public bool Contains(int x, int y, int z) =>
            x >= 0 && y >= 0 && z >= 0 && x < SizeInVoxels.x && y < SizeInVoxels.y && z < SizeInVoxels.z;

        public bool Contains(Vector3Int voxel) => Contains(voxel.x, voxel.y, voxel.z);

        public VoxelType GetVoxel(int x, int y, int z)
        {
            // Reads outside the plot answer Empty instead of throwing, so meshers and burn scans
            // can probe past the edges freely.
            if (!Contains(x, y, z)) return VoxelType.Empty;
            VoxelChunk chunk = ChunkAtVoxel(x, y, z);
            Vector3Int origin = chunk.OriginInVoxels;
            return chunk.GetLocal(x - origin.x, y - origin.y, z - origin.z);
        }

        public VoxelType GetVoxel(Vector3Int voxel) => GetVoxel(voxel.x, voxel.y, voxel.z);

        /// <summary>Sets one voxel, marks its chunk dirty (and a neighbour when the
        /// edit lands on a chunk border so that slice of the seam re-meshes too).</summary>
        public bool SetVoxel(int x, int y, int z, VoxelType type)
        {
            if (!Contains(x, y, z)) return false;

            VoxelChunk chunk = ChunkAtVoxel(x, y, z);
            int localX = x - chunk.OriginInVoxels.x;
            int localY = y - chunk.OriginInVoxels.y;
            int localZ = z - chunk.OriginInVoxels.z;

            // SetLocal returning false is taken to mean nothing changed, so no neighbour gets
            // dirtied and callers can count real changes.
            if (!chunk.SetLocal(localX, localY, localZ, type))
                return false;

            // A voxel on a chunk face also shapes the neighbour's mesh across that face, so the
            // neighbour must re-mesh too.
            DirtyBorderNeighbours(chunk, localX, localY, localZ);
            return true;
        }

        public bool SetVoxel(Vector3Int voxel, VoxelType type) => SetVoxel(voxel.x, voxel.y, voxel.z, type);

        /// <summary>Fills the inclusive box [min, max] (clamped to the plot).
        /// Returns how many voxels actually changed.</summary>
        public int FillBox(Vector3Int min, Vector3Int max, VoxelType type)
        {
            // Corners may arrive in either order; sorting them first makes the clamp below work on
            // a proper box.
            Vector3Int lo = Vector3Int.Min(min, max);
            Vector3Int hi = Vector3Int.Max(min, max);
            lo = Vector3Int.Max(lo, Vector3Int.zero);
            // If the box lies wholly outside the plot, lo ends above hi on some axis and the loops
            // run zero times, returning 0.
            hi = Vector3Int.Min(hi, SizeInVoxels - Vector3Int.one);

            int changed = 0;
            for (int z = lo.z; z <= hi.z; z++)
            for (int y = lo.y; y <= hi.y; y++)
            for (int x = lo.x; x <= hi.x; x++)
                if (SetVoxel(x, y, z, type)) changed++;

            return changed;
        }

        /// <summary>
        /// M2.0 destruction: removes Flammable voxels within a sphere (in voxel
        /// units) around <paramref name="centre"/>. Solid, Decorative and resource
        /// building-blocks are never touched. Optionally reports what was removed
        /// so callers can spawn embers / collider pieces.
        /// </summary>
        public int BurnFlammable(Vector3Int centre, int radius, List<Vector3Int> removed = null)
        {
            // A negative radius is treated as 0, which still tests the centre voxel itself.
            radius = Mathf.Max(0, radius);
            int renamed = 0;
            // Adding half a voxel rounds the sphere outward; with radius 1 the limit is 2.25, so
            // the 6 face neighbours (distance 1) are in and the edge diagonals (distance 2) are in
            // too, while corners (distance 3) are out.
            float radiusSq = (radius + 0.5f) * (radius + 0.5f);

            for (int x = centre.x - radius; x <= centre.x + radius; x++)
            for (int y = centre.y - radius; y <= centre.y + radius; y++)
            for (int z = centre.z - radius; z <= centre.z + radius; z++)
            {
                float dx = x - centre.x;
                float dy = y - centre.y;
                float dz = z - centre.z;
                // The loops sweep the bounding cube; this test trims it to the sphere.
                if (dx * dx + dy * dy + dz * dz > radiusSq) continue;
                if (GetVoxel(x, y, z) != VoxelType.Flammable) continue;

                // Only voxels actually changed are counted and reported, so the count and the
                // removed list always match.
                if (!SetVoxel(x, y, z, VoxelType.Empty)) continue;
                renamed++;
                removed?.Add(new Vector3Int(x, y, z));
            }

            return renamed;
        }

        /// <summary>
        /// This scans the full cube with no sphere test, so it can report flammable voxels in
        /// corners that BurnFlammable would not remove.
        /// </summary>
        public bool HasFlammableNear(Vector3Int centre, int radius)
        {
            radius = Mathf.Max(0, radius);
            for (int x = centre.x - radius; x <= centre.x + radius; x++)
            for (int y = centre.y - radius; y <= centre.y + radius; y++)
            for (int z = centre.z - radius; z <= centre.z + radius; z++)
                if (GetVoxel(x, y, z) == VoxelType.Flammable) return true;
            return false;
        }

        public void Clear()
        {
            for (int i = 0; i < _chunks.Length; i++)
                _chunks[i].Clear();
        }

        /// <summary>
        /// Plain integer division assumes non-negative input; callers must check Contains first, as
        /// GetVoxel and SetVoxel do.
        /// </summary>
        public VoxelChunk ChunkAtVoxel(int x, int y, int z) =>
            _chunks[ChunkIndex(x / ChunkSize, y / ChunkSize, z / ChunkSize)];

        /// <summary>
        /// Out-of-range chunk coordinates give null, which DirtyBorderNeighbours relies on at the
        /// plot's outer faces.
        /// </summary>
        public VoxelChunk ChunkAt(int cx, int cy, int cz) =>
            cx < 0 || cy < 0 || cz < 0 || cx >= ChunkCount.x || cy >= ChunkCount.y || cz >= ChunkCount.z
                ? null
                : _chunks[ChunkIndex(cx, cy, cz)];

        /// <summary>
        /// This is lazy, so dirty flags changed during enumeration affect what is yielded; callers
        /// that mesh should snapshot the result first.
        /// </summary>
        public IEnumerable<VoxelChunk> DirtyChunks()
        {
            for (int i = 0; i < _chunks.Length; i++)
            {
                if (_chunks[i].IsDirty) yield return _chunks[i];
            }
        }

        public void MarkAllDirty()
        {
            for (int i = 0; i < _chunks.Length; i++)
                _chunks[i].MarkDirty();
        }

        void DirtyBorderNeighbours(VoxelChunk chunk, int localX, int localY, int localZ)
        {
            int max = ChunkSize - 1;
            Vector3Int c = chunk.ChunkCoord;

            if (localX == 0) ChunkAt(c.x - 1, c.y, c.z)?.MarkDirty();
            if (localX == max) ChunkAt(c.x + 1, c.y, c.z)?.MarkDirty();
            if (localY == 0) ChunkAt(c.x, c.y - 1, c.z)?.MarkDirty();
            if (localY == max) ChunkAt(c.x, c.y + 1, c.z)?.MarkDirty();
            if (localZ == 0) ChunkAt(c.x, c.y, c.z - 1)?.MarkDirty();
            if (localZ == max) ChunkAt(c.x, c.y, c.z + 1)?.MarkDirty();
        }

        /// <summary>
        /// X varies fastest, then Y, then Z, matching the constructor's fill order.
        /// </summary>
        int ChunkIndex(int cx, int cy, int cz) => cx + ChunkCount.x * (cy + ChunkCount.y * cz);

        static int CeilDiv(int value, int divisor) => (value + divisor - 1) / divisor;
    }
}
