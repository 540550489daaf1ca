using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// A world's changes, stored per chunk.
    /// </summary>
    /// <remarks>
    /// <para>
    /// <b>Host-specific, deliberately.</b>  This is the one file in the World layer that
    /// does file I/O; the rest of the layer sees <see cref="IChunkHistory"/>.
    /// </para>
    /// <para>
    /// <b>Footprint.</b>  On disk, per chunk that has changed: at most
    /// <see cref="SnapshotRetention"/> snapshots, plus the record lines appended since the
    /// newest one, which a flush folds into a new snapshot once they reach
    /// <see cref="SnapshotThreshold"/>.  In memory, per chunk: the changes waiting for the
    /// next flush.
    /// </para>
    /// </remarks>
    public sealed class WorldStore : IChunkHistory
    {
        public const string ChunkFolderName = "c";
        public const string HeaderFileName = "world.json";
        public const string ChunkExtension = ".bcd";

        private readonly int _chunkSize;
        private readonly int _voxelsPerChunk;
        private readonly Dictionary<Vector3Int, ChunkState> _chunks = new Dictionary<Vector3Int, ChunkState>();
        /// <summary>
        /// Chunks whose disk state has been merged into the diff; never cleared, so a chunk loads
        /// at most once per store.
        /// </summary>
        private readonly HashSet<Vector3Int> _loaded = new HashSet<Vector3Int>();
        /// <summary>
        /// Chunks in the order they first gained pending work, so flushes write chunks in a stable
        /// order with no duplicates.
        /// </summary>
        private readonly List<Vector3Int> _flushOrder = new List<Vector3Int>();

        public WorldStore(string directory, int chunkSize, int snapshotThreshold, int snapshotRetention)
        {
            Directory = directory ?? throw new ArgumentNullException(nameof(directory));
            // Settings are clamped to at least 1 rather than rejected.
            _chunkSize = Mathf.Max(1, chunkSize);
            _voxelsPerChunk = _chunkSize * _chunkSize * _chunkSize;
            SnapshotThreshold = Mathf.Max(1, snapshotThreshold);
            SnapshotRetention = Mathf.Max(1, snapshotRetention);
        }

        /// <summary>The world directory this store owns.</summary>
        public string Directory { get; }

        public string ChunkDirectory => Path.Combine(Directory, ChunkFolderName);

        public int SnapshotThreshold { get; }
        public int SnapshotRetention { get; }

        /// <summary>Chunk logs read off disk.</summary>
        public int ChunksRead { get; private set; }

        /// <summary>Full snapshots written across every flush.</summary>
        public int SnapshotsWritten { get; private set; }

        /// <summary>Change records flushed, whether appended or folded into a snapshot.</summary>
        public int RecordsAppended { get; private set; }

        public bool IsLoaded(Vector3Int chunkCoord) => _loaded.Contains(chunkCoord);

        /// <summary>
        /// Merges a chunk's stored changes into the diff, once per chunk: generation first,
        /// then whatever the chunk's own file says over it.
        /// </summary>
        /// <param name="chunkCoord">The chunk.</param>
        /// <param name="generated">The chunk's voxels as generation produced them; null or any
        /// other length means "no generation", and every non-empty voxel is reported as a change.</param>
        /// <param name="diff">The live diff the changes are merged into.</param>
        public void Load(Vector3Int chunkCoord, VoxelType[] generated, WorldDiff diff)
        {
            // Once a chunk is in memory nothing may come off disk into it — the diff's
            // current values are newer, and splicing the file on top would silently
            // overwrite changes made since.
            if (!_loaded.Add(chunkCoord) || diff == null)
            {
                return;
            }

            ChunkLog log = ReadLog(chunkCoord);
            if (log == null)
            {
                // No file: a chunk that has never changed costs nothing on disk or here.
                return;
            }

            ChunkState state = StateOf(chunkCoord);
            // Seeds snapshot bookkeeping from disk so the threshold counts records written in
            // earlier sessions.
            state.Snapshots = log.SnapshotCount;
            state.RecordsSinceSnapshot = RecordsAfterLastSnapshot(log);
            // No tick cut: long.MaxValue replays every entry.
            ApplyLog(chunkCoord, log, generated, diff, long.MaxValue);
        }

        /// <summary>
        /// Materialises a chunk as it was at <paramref name="tick"/> — the rollback path.
        /// Reads the chunk's own file.
        /// </summary>
        public void LoadAt(Vector3Int chunkCoord, VoxelType[] generated, WorldDiff diff, long tick)
        {
            // Ignores _loaded on purpose: a rollback may read a chunk many times without changing
            // what is live.
            ChunkLog log = ReadLog(chunkCoord);
            if (log == null || diff == null)
            {
                return;
            }

            ApplyLog(chunkCoord, log, generated, diff, tick);
        }

        /// <summary>Replays a log onto a generated (or empty) chunk and reports what differs.</summary>
        private void ApplyLog(Vector3Int chunkCoord, ChunkLog log, VoxelType[] generated, WorldDiff diff, long upToTick)
        {
            if (log.Entries.Count == 0)
            {
                return;
            }

            // Without a generated array of the right size, replay starts from all Empty.
            VoxelType[] voxels = new VoxelType[_voxelsPerChunk];
            long[] ticks = new long[_voxelsPerChunk];
            if (generated != null && generated.Length == _voxelsPerChunk)
            {
                Array.Copy(generated, voxels, _voxelsPerChunk);
            }

            log.ReplayInto(voxels, ticks, upToTick);

            // Local index back to world coordinate: origin is chunk coordinate times chunk size.
            Vector3Int origin = chunkCoord * _chunkSize;
            for (int i = 0; i < _voxelsPerChunk; i++)
            {
                VoxelType generatedType = generated != null && generated.Length == _voxelsPerChunk
                    ? generated[i]
                    : VoxelType.Empty;
                // Only voxels differing from generation reach the diff, so a voxel edited then put
                // back costs nothing.
                if (voxels[i] != generatedType)
                {
                    // Restored, not set, and with the log's timestamps rather than new ones:
                    // these changes are already on disk.
                    diff.Restore(origin + LocalOf(i), voxels[i], ticks[i]);
                }
            }
        }

        /// <summary>Coordinates of every chunk this world has stored changes for.</summary>
        public IEnumerable<Vector3Int> StoredChunks()
        {
            string folder = ChunkDirectory;
            if (!System.IO.Directory.Exists(folder))
            {
                yield break;
            }

            foreach (string file in System.IO.Directory.GetFiles(folder, "*" + ChunkExtension))
            {
                // Files whose names do not parse as three integers are skipped, not reported.
                if (TryParseChunkName(Path.GetFileNameWithoutExtension(file), out Vector3Int coord))
                {
                    yield return coord;
                }
            }
        }

        private ChunkLog ReadLog(Vector3Int chunkCoord)
        {
            string path = PathOf(chunkCoord);
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                // Counted before decoding, so a file that then fails to decode still counts as
                // read.
                ChunksRead++;
                ChunkLog log = ChunkLogCodec.Decode(File.ReadAllText(path), _voxelsPerChunk);
                if (log.MalformedLines > 0)
                {
                    Debug.LogWarning(
                        $"[Zalratix] Chunk log {Path.GetFileName(path)} has " +
                        $"{log.MalformedLines} unreadable line(s); they were skipped.");
                }
                return log;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not read chunk log {path}: {exception.Message}");
                return null;
            }
        }

        /// <summary>Drains a diff's pending changes into the per-chunk buckets they belong to.</summary>
        public void Collect(WorldDiff diff)
        {
            if (diff == null)
            {
                return;
            }

            // A voxel changed twice since the last save appears twice, in order, so the
            // later change is written last.
            IReadOnlyList<VoxelChange> pending = diff.Pending;
            for (int i = 0; i < pending.Count; i++)
            {
                VoxelChange change = pending[i];
                Vector3Int chunk = diff.ChunkOf(change.Voxel);
                ChunkState state = StateOf(chunk);
                // The first pending change for a chunk queues it, so each chunk appears in
                // _flushOrder once.
                if (state.Pending.Count == 0)
                {
                    _flushOrder.Add(chunk);
                }
                state.Pending.Add(change);
            }

            // Cleared as soon as it is copied out; the changes now live only in these buckets
            // until Flush.
            diff.ClearPending();
        }

        /// <summary>Writes every chunk with pending work.</summary>
        /// <returns>Records flushed across all chunks, for the caller's own logging.</returns>
        public int Flush(VoxelWorld world)
        {
            if (world != null)
            {
                Collect(world.Diff);
            }

            if (_flushOrder.Count == 0)
            {
                return 0;
            }

            int appended = 0;
            int written = 0;
            try
            {
                // A failure in any chunk stops the loop; it and later chunks in the order stay
                // queued for the next flush.
                System.IO.Directory.CreateDirectory(ChunkDirectory);

                for (; written < _flushOrder.Count; written++)
                {
                    Vector3Int coord = _flushOrder[written];
                    if (!_chunks.TryGetValue(coord, out ChunkState state) || state.Pending.Count == 0)
                    {
                        continue;
                    }

                    appended += WriteChunk(coord, state, world);
                }
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not write world chunks: {exception.Message}");
                throw;
            }
            finally
            {
                // Only the chunks written leave the queue.
                for (int i = 0; i < written; i++)
                {
                    if (_chunks.TryGetValue(_flushOrder[i], out ChunkState state))
                    {
                        state.Pending.Clear();
                    }
                }
                _flushOrder.RemoveRange(0, written);
            }

            // Counts records handed to chunk writes, including out-of-chunk records that were
            // skipped.
            RecordsAppended += appended;
            return appended;
        }

        private int WriteChunk(Vector3Int coord, ChunkState state, VoxelWorld world)
        {
            int pending = state.Pending.Count;

            // The newest pending tick; a snapshot is written at it.
            long lastTick = state.Pending[pending - 1].Tick;

            // Snapshot whenever appending this flush would reach the threshold.  If the world
            // cannot sample the chunk, fall through to the append.
            if (state.RecordsSinceSnapshot + pending >= SnapshotThreshold
                && world != null
                && TrySnapshot(coord, state, world, lastTick))
            {
                // A snapshot stands in for every one of the pending records.
                return pending;
            }

            var builder = new System.Text.StringBuilder(pending * 16);
            Vector3Int origin = coord * _chunkSize;
            for (int i = 0; i < pending; i++)
            {
                VoxelChange change = state.Pending[i];
                // Voxels outside this chunk's bounds give -1 and are dropped from the append.
                int voxelIndex = IndexOf(change.Voxel - origin);
                if (voxelIndex < 0)
                {
                    continue;
                }
                builder.Append(ChunkLogCodec.EncodeRecord(change.Tick, voxelIndex, change.Type));
            }

            // One append per chunk per flush.
            File.AppendAllText(PathOf(coord), builder.ToString());
            // Counted by pending, not by what was written, so skipped records still move the
            // threshold.
            state.RecordsSinceSnapshot += pending;
            return pending;
        }

        /// <summary>
        /// Writes a chunk's whole state as a snapshot, placed at the newest pending
        /// change's tick, after every entry the chunk already has.  Older entries the
        /// retention policy no longer wants are dropped at the same time, so a chunk edited
        /// forever converges on a bounded log rather than growing without end.
        /// </summary>
        private bool TrySnapshot(Vector3Int coord, ChunkState state, VoxelWorld world, long tick)
        {
            VoxelType[] voxels = new VoxelType[_voxelsPerChunk];
            // The snapshot is the world's current chunk, not a replay of the pending records.
            if (!world.SampleChunkInto(coord, voxels))
            {
                return false;
            }

            string path = PathOf(coord);
            List<ChunkLog.Entry> entries = new List<ChunkLog.Entry>();
            if (File.Exists(path))
            {
                ChunkLog existing = ChunkLogCodec.Decode(File.ReadAllText(path), _voxelsPerChunk);
                // Without a snapshot every entry is kept; with one, retention minus one is kept so
                // adding this one reaches the retention limit.
                entries = existing.SnapshotCount == 0
                    ? new List<ChunkLog.Entry>(existing.Entries)
                    : existing.Retain(SnapshotRetention - 1);
            }
            entries.Add(new ChunkLog.Entry { Tick = tick, Voxels = voxels });

            // Rewritten whole via a temporary file, since older entries may be dropped; appending
            // could not do that.
            WriteAtomically(path, ChunkLogCodec.Encode(entries));
            state.Snapshots = CountSnapshots(entries);
            state.RecordsSinceSnapshot = 0;
            SnapshotsWritten++;
            return true;
        }

        private static int CountSnapshots(List<ChunkLog.Entry> entries)
        {
            int count = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].Voxels != null)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>Records an existing chunk's file carries after its newest snapshot.</summary>
        private static int RecordsAfterLastSnapshot(ChunkLog log)
        {
            int count = 0;
            IReadOnlyList<ChunkLog.Entry> entries = log.Entries;
            for (int i = entries.Count - 1; i >= 0; i--)
            {
                // Entries carrying Voxels are snapshots; records are counted back from the end
                // until one.
                if (entries[i].Voxels != null)
                {
                    break;
                }
                count++;
            }
            return count;
        }

        /// <summary>Write-then-replace, so a crash mid-write cannot destroy the file that
        /// was already there.</summary>
        public static void WriteAtomically(string path, string contents)
        {
            // The temporary file sits beside the target, so the replace stays on one volume.
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, contents);
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination; a first write falls back to Move.
                File.Replace(temporaryPath, path, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        public string PathOf(Vector3Int coord)
        {
            return Path.Combine(ChunkDirectory, NameOf(coord) + ChunkExtension);
        }

        /// <summary>Total bytes of everything in this store's directory.</summary>
        public long SizeOnDisk()
        {
            long total = 0;
            try
            {
                if (!System.IO.Directory.Exists(Directory))
                {
                    return 0;
                }
                foreach (string file in System.IO.Directory.GetFiles(Directory, "*", SearchOption.AllDirectories))
                {
                    // Metadata only: the chunk contents are never read to be measured.
                    total += new FileInfo(file).Length;
                }
            }
            catch (Exception)
            {
                // A store that cannot be enumerated reports what it counted so far.
            }
            return total;
        }

        private static string NameOf(Vector3Int coord) => $"{coord.x}_{coord.y}_{coord.z}";

        private static bool TryParseChunkName(string name, out Vector3Int coord)
        {
            coord = Vector3Int.zero;
            string[] parts = name.Split('_');
            // The assignment inside the comparison sets coord; the comparison itself is always
            // true.
            return parts.Length == 3
                && int.TryParse(parts[0], out int x)
                && int.TryParse(parts[1], out int y)
                && int.TryParse(parts[2], out int z)
                && (coord = new Vector3Int(x, y, z)) == new Vector3Int(x, y, z);
        }

        private ChunkState StateOf(Vector3Int coord)
        {
            if (!_chunks.TryGetValue(coord, out ChunkState state))
            {
                state = new ChunkState();
                _chunks.Add(coord, state);
            }
            return state;
        }

        private int IndexOf(Vector3Int local)
        {
            if (local.x < 0 || local.y < 0 || local.z < 0 ||
                local.x >= _chunkSize || local.y >= _chunkSize || local.z >= _chunkSize)
            {
                return -1;
            }
            // x varies fastest, then y, then z.  Example with size 16: (1, 2, 3) is 1 + 16 * (2 +
            // 16 * 3) = 801, and LocalOf reverses it.
            return local.x + _chunkSize * (local.y + _chunkSize * local.z);
        }

        private Vector3Int LocalOf(int index)
        {
            int x = index % _chunkSize;
            int y = (index / _chunkSize) % _chunkSize;
            int z = index / (_chunkSize * _chunkSize);
            return new Vector3Int(x, y, z);
        }

        /// <summary>Per-chunk bookkeeping: what to write at the next flush, and how
        /// much the chunk's log has grown since its last snapshot.</summary>
        private sealed class ChunkState
        {
            public int RecordsSinceSnapshot;
            public int Snapshots;
            public readonly List<VoxelChange> Pending = new List<VoxelChange>();
        }
    }
}
