using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Every change made to the world since it was generated.  The seed plus this diff is
    /// the whole of a world.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Two collections, deliberately.  <c>_voxels</c> is the current answer for "what is
    /// at this voxel" and is bounded by how much of the world has been <i>changed</i>, not
    /// by how long anyone has been playing.  <c>_pending</c> is the list of changes that
    /// have not yet been written anywhere — bounded by unsaved edits.
    /// </para>
    /// <para>
    /// <b>Nothing in this class touches the disk.</b>  The host drains
    /// <see cref="Pending"/> and decides what to do with it.
    /// </para>
    /// </remarks>
    public sealed class WorldDiff
    {
        /// <summary>
        /// Voxels per chunk along each axis; ChunkOf divides by it, so it is checked positive in
        /// the constructor.
        /// </summary>
        private readonly int _chunkSize;
        /// <summary>
        /// One entry per changed voxel, keyed by world coordinate; a voxel changed many times still
        /// holds one entry, the latest.
        /// </summary>
        private readonly Dictionary<Vector3Int, Entry> _voxels = new Dictionary<Vector3Int, Entry>();
        /// <summary>
        /// Voxels grouped by owning chunk so per-chunk queries never scan the whole diff.  A voxel
        /// is added once, when it first enters _voxels, and never removed except by Clear.
        /// </summary>
        private readonly Dictionary<Vector3Int, List<Vector3Int>> _byChunk = new Dictionary<Vector3Int, List<Vector3Int>>();
        /// <summary>
        /// Appended by Set only, never by Restore, so it holds exactly what has not yet reached
        /// storage.
        /// </summary>
        private readonly List<VoxelChange> _pending = new List<VoxelChange>();

        public WorldDiff(int chunkSize)
        {
            if (chunkSize <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(chunkSize), "Chunk size must be positive.");
            }
            _chunkSize = chunkSize;
        }

        /// <summary>
        /// How many voxels differ from the generated terrain.
        /// </summary>
        public int Count => _voxels.Count;

        public int ChunkSize => _chunkSize;

        /// <summary>
        /// The tick stamped onto changes made through <see cref="Set(Vector3Int, VoxelType)"/>.
        /// </summary>
        public long CurrentTick { get; set; }

        /// <summary>
        /// Every voxel that differs from generation, with the tick it was last changed at.
        /// </summary>
        public IEnumerable<VoxelChange> Changes
        {
            get
            {
                // Order follows the dictionary, not the order the changes happened; use Pending
                // when order matters.
                foreach (KeyValuePair<Vector3Int, Entry> entry in _voxels)
                {
                    yield return new VoxelChange
                    {
                        Voxel = entry.Key,
                        Type = entry.Value.Type,
                        Tick = entry.Value.Tick
                    };
                }
            }
        }

        /// <summary>
        /// Changes made since the last <see cref="ClearPending"/>, in the order they
        /// happened.  This is what a chunk store drains.
        /// </summary>
        public IReadOnlyList<VoxelChange> Pending => _pending;

        /// <summary>
        /// Records that a voxel has been changed.  Writing the type the diff already holds
        /// for that voxel records nothing.  Stamped with <see cref="CurrentTick"/>.
        /// </summary>
        public bool Set(Vector3Int voxel, VoxelType type)
        {
            return Set(voxel, type, CurrentTick);
        }

        /// <summary>
        /// Records a change made at an explicit tick, rather than the current one.
        /// </summary>
        public bool Set(Vector3Int voxel, VoxelType type, long tick)
        {
            // A no-op write also leaves Pending untouched, so repeating the same type never grows
            // the log.
            if (!Write(voxel, type, tick))
            {
                return false;
            }

            // Appended after Write succeeds, so Pending and _voxels agree on every change
            // recorded.
            _pending.Add(new VoxelChange { Voxel = voxel, Type = type, Tick = tick });
            return true;
        }

        /// <summary>
        /// Restores a change that is already durable: present in memory now, but nothing new
        /// to write.  This is how a chunk store hands back what it has on disk when a chunk is
        /// faulted in.
        /// </summary>
        public bool Restore(Vector3Int voxel, VoxelType type, long tick)
        {
            // Same bookkeeping as Set but nothing goes to Pending, so a chunk read back from disk
            // is not written out again at the next flush.
            return Write(voxel, type, tick);
        }

        private bool Write(Vector3Int voxel, VoxelType type, long tick)
        {
            // An entry can hold VoxelType.Empty; existence here means "differs from generation",
            // not "solid".
            bool existed = _voxels.TryGetValue(voxel, out Entry prior);

            // Writing a voxel the same type as this diff already holds changes nothing, in
            // particular it is not a new entry in the log.
            if (existed && prior.Type == type)
            {
                return false;
            }

            // The tick is overwritten along with the type, so TryGetChange reports when the voxel
            // last changed, not when it first did.
            _voxels[voxel] = new Entry { Type = type, Tick = tick };

            // Only a first-time voxel joins its chunk bucket; a later change to it must not add a
            // duplicate, or per-chunk counts would overstate.
            if (!existed)
            {
                Vector3Int chunk = ChunkOf(voxel);
                if (!_byChunk.TryGetValue(chunk, out List<Vector3Int> bucket))
                {
                    bucket = new List<Vector3Int>();
                    _byChunk.Add(chunk, bucket);
                }
                bucket.Add(voxel);
            }

            return true;
        }

        public void ClearPending()
        {
            _pending.Clear();
        }

        /// <summary>Returns true and the stored type if the voxel differs from generation.</summary>
        public bool TryGet(Vector3Int voxel, out VoxelType type)
        {
            if (_voxels.TryGetValue(voxel, out Entry entry))
            {
                type = entry.Type;
                return true;
            }

            // Empty on a miss says nothing about generated terrain; callers must check the return
            // value.
            type = VoxelType.Empty;
            return false;
        }

        /// <summary>The current change to a voxel and when it was made.</summary>
        public bool TryGetChange(Vector3Int voxel, out VoxelType type, out long tick)
        {
            if (_voxels.TryGetValue(voxel, out Entry entry))
            {
                type = entry.Type;
                tick = entry.Tick;
                return true;
            }

            type = VoxelType.Empty;
            tick = 0L;
            return false;
        }

        /// <summary>True if this chunk has any changes recorded against it.</summary>
        public bool TouchesChunk(Vector3Int chunkCoord)
        {
            // The bucket count check matters only if an empty bucket exists; Write never creates
            // one without adding to it.
            return _byChunk.TryGetValue(chunkCoord, out List<Vector3Int> bucket) && bucket.Count > 0;
        }

        /// <summary>How many changes land in a given chunk.</summary>
        public int CountInChunk(Vector3Int chunkCoord)
        {
            return _byChunk.TryGetValue(chunkCoord, out List<Vector3Int> bucket) ? bucket.Count : 0;
        }

        /// <summary>The changes that land in one chunk.</summary>
        public IEnumerable<VoxelChange> ChangesInChunk(Vector3Int chunkCoord)
        {
            if (!_byChunk.TryGetValue(chunkCoord, out List<Vector3Int> bucket))
            {
                yield break;
            }

            for (int i = 0; i < bucket.Count; i++)
            {
                Vector3Int voxel = bucket[i];
                // Every bucket voxel is also in _voxels by construction; the lookup fetches its
                // current type and tick.
                if (_voxels.TryGetValue(voxel, out Entry entry))
                {
                    yield return new VoxelChange { Voxel = voxel, Type = entry.Type, Tick = entry.Tick };
                }
            }
        }

        /// <summary>
        /// Applies every recorded change that belongs to a chunk.
        /// </summary>
        public void ApplyTo(VoxelChunk chunk)
        {
            if (chunk == null || !_byChunk.TryGetValue(chunk.ChunkCoord, out List<Vector3Int> bucket))
            {
                return;
            }

            // Bucket holds world coordinates; subtracting the chunk origin gives local indices
            // 0..chunkSize-1.
            Vector3Int origin = chunk.OriginInVoxels;
            for (int i = 0; i < bucket.Count; i++)
            {
                Vector3Int voxel = bucket[i];
                if (_voxels.TryGetValue(voxel, out Entry entry))
                {
                    chunk.SetLocal(voxel.x - origin.x, voxel.y - origin.y, voxel.z - origin.z, entry.Type);
                }
            }
        }

        public void Clear()
        {
            _voxels.Clear();
            _byChunk.Clear();
            _pending.Clear();
        }

        /// <summary>World voxel coordinate to owning chunk coordinate.</summary>
        public Vector3Int ChunkOf(Vector3Int voxel)
        {
            // Floor division rather than C# truncation, so negative coordinates land in the chunk
            // below zero: with chunk size 16, voxel -1 is in chunk -1, not 0.
            return new Vector3Int(FloorDiv(voxel.x, _chunkSize), FloorDiv(voxel.y, _chunkSize), FloorDiv(voxel.z, _chunkSize));
        }

        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor;
            // C# division truncates toward zero; step down one when there is a remainder and the
            // signs differ.  Example: -1 / 16 is 0 with remainder -1, so the result is -1.
            return (value % divisor != 0 && (value < 0) != (divisor < 0)) ? q - 1 : q;
        }

        /// <summary>A voxel's current value together with when it was changed.</summary>
        private struct Entry
        {
            public VoxelType Type;
            public long Tick;
        }
    }
}
