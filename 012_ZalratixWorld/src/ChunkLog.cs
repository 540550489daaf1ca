using System;
using System.Collections.Generic;

namespace Zalratix.World
{
    /// <summary>One chunk's authored-edit history: an ordered list of records, each a snapshot or an edit.</summary>
    public sealed class ChunkLog
    {
        /// <summary>One decoded log line.</summary>
        public struct Entry
        {
            public long Tick;
            /// <summary>Voxel index within the chunk.</summary>
            public int Index;
            public VoxelType Type;
            /// <summary>Set for a snapshot, null for a single-voxel edit.</summary>
            public VoxelType[] Voxels;
        }

        private readonly List<Entry> _entries = new List<Entry>();

        public ChunkLog(int voxelsPerChunk)
        {
            VoxelsPerChunk = voxelsPerChunk;
        }

        public int VoxelsPerChunk { get; }

        public IReadOnlyList<Entry> Entries => _entries;

        /// <summary>Edit records currently held.</summary>
        public int RecordCount { get; private set; }

        /// <summary>Snapshot records currently held.</summary>
        public int SnapshotCount { get; private set; }

        /// <summary>True if the tail line had no terminating newline; it was ignored.</summary>
        public bool TruncatedTail { get; set; }

        /// <summary>Lines that failed to parse.</summary>
        public int MalformedLines { get; set; }

        /// <summary>The newest record tick, or 0 for an empty log.</summary>
        public long NewestTick => _entries.Count > 0 ? _entries[_entries.Count - 1].Tick : 0L;

        public void AddRecord(long tick, int index, VoxelType type)
        {
            // Index and type are stored unchecked here; ReplayInto skips out-of-range indices.
            _entries.Add(new Entry { Tick = tick, Index = index, Type = type });
            RecordCount++;
        }

        public void AddSnapshot(long tick, VoxelType[] voxels)
        {
            // The array is kept by reference, so changing it later changes what replays.
            _entries.Add(new Entry { Tick = tick, Voxels = voxels });
            SnapshotCount++;
        }

        /// <summary>
        /// Folds the records, in order, onto <paramref name="voxels"/>. A snapshot replaces the whole buffer; an
        /// edit applies one voxel. <paramref name="upToTick"/> stops the fold at the first record newer than it.
        /// <paramref name="ticks"/>, when supplied, is overwritten with the tick each voxel was last changed at.
        /// </summary>
        public void ReplayInto(VoxelType[] voxels, long[] ticks = null, long upToTick = long.MaxValue)
        {
            // A buffer of the wrong length is left untouched rather than partly written.
            if (voxels == null || voxels.Length != VoxelsPerChunk) return;
            // A ticks buffer of the wrong length is dropped, so the voxels still replay without
            // tick tracking.
            if (ticks != null && ticks.Length != VoxelsPerChunk) ticks = null;

            for (int i = 0; i < _entries.Count; i++)
            {
                Entry entry = _entries[i];
                // The fold stops at the first newer tick, which assumes entries are in tick order;
                // older entries after it are never applied.
                if (entry.Tick > upToTick) break;

                if (entry.Voxels != null)
                {
                    // A snapshot overwrites every voxel, so any edit before it no longer affects
                    // the result.
                    Array.Copy(entry.Voxels, voxels, voxels.Length);
                    if (ticks != null)
                        for (int t = 0; t < ticks.Length; t++) ticks[t] = entry.Tick;
                }
                else if (entry.Index >= 0 && entry.Index < voxels.Length)
                {
                    voxels[entry.Index] = entry.Type;
                    if (ticks != null) ticks[entry.Index] = entry.Tick;
                }
            }
        }

        /// <summary>
        /// Returns the entries from the oldest of the <paramref name="snapshotsToKeep"/> newest snapshots onward
        /// (an empty list if the log holds no snapshot). The log itself is not changed.
        /// </summary>
        public List<Entry> Retain(int snapshotsToKeep)
        {
            var dropped = new List<Entry>();
            // Zero or a negative count returns an empty list.
            if (snapshotsToKeep <= 0) return dropped;

            int snapshots = 0;
            // If no snapshot is found, cut stays at Count and the result is empty.
            int cut = _entries.Count;
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].Voxels == null) continue;
                snapshots++;
                cut = i;
                // With fewer snapshots than asked for, cut ends at the oldest snapshot found.
                if (snapshots >= snapshotsToKeep) break;
            }

            for (int i = cut; i < _entries.Count; i++) dropped.Add(_entries[i]);
            return dropped;
        }
    }
}
