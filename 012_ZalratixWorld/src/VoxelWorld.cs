using System;
using System.Collections.Generic;
using Zalratix.Config;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// M2.1: the generated world. Pure C# (no UnityEngine.Object) so the terrain,
    /// WorldDiff and residency rules unit-test without a scene.
    ///
    /// A world voxel is one of three things:
    ///   1. A diff entry (a player edit) — replicated, survives eviction.
    ///   2. A resident plot chunk — instantiated terrain, mutable, meshed by the
    ///      behaviour's chunk views.
    ///   3. Generated terrain — a view over TerrainGenerator + the diff, queried
    ///      straight from the noise functions without instantiating the chunk.
    ///
    /// Y is never below <see cref="BedrockTopY"/> — the bedrock floor is an
    /// invariant the resolution code itself relies on, since only terrain below
    /// the local surface is synthesized. Edits on or below it are ignored, so
    /// being in Replace mode and clicking the floor is a harmless no-op.
    /// Storage across the whole-world (never culled) level is bounded by
    /// <see cref="EvictAll"/> — M6.3 territory-transfer resets.
    /// </summary>
    public sealed class VoxelWorld : IVoxelSource
    {
        /// <summary>Snapshot support for match persistence: the optional I/O layer
        /// consulted on residency. Null = fresh generation every residency.</summary>
        public IChunkHistory History { get; }

        /// <summary>Mirrors the diff's tick so chunks that materialize on a client
        /// after an edit can replay it with a sane timestamp.</summary>
        public long CurrentTick
        {
            get => _diff.CurrentTick;
            set => _diff.CurrentTick = value;
        }

        /// <summary>Y = 0 and everything below is the server-authored, unbreakable
        /// bedrock floor. The first solid stone sits at Y=1 (the generator bottoms
        /// out at globalTopY-3 >= 1 and carves caves only up to ~4 layers below the
        /// local surface), so a predicate on Y alone identifies bedrock exactly.
        /// Voxels above (Empty included) stay breakable under the usual rules.</summary>
        public const int BedrockTopY = 0;

        /// <summary>
        /// Empty Y, or anything below bedrock, is never written here: SetVoxel rejects bedrock
        /// before the diff is touched.
        /// </summary>
        readonly TerrainGenerator _terrain;
        readonly WorldDiff _diff;
        readonly WorldSettings _settings;

        // Shared sample scratch for chunk ensures/diff replay and non-resident
        // whole-chunk sampling. Carries no state between calls.
        readonly VoxelType[] _generatedScratch;
        /// <summary>
        /// Chunks are keyed by chunk coordinate. A chunk is present only between EnsureResident and
        /// Evict.
        /// </summary>
        readonly Dictionary<Vector3Int, VoxelChunk> _resident = new Dictionary<Vector3Int, VoxelChunk>();

        public VoxelWorld(WorldSettings settings, TerrainGenerator terrain = null, WorldDiff diff = null, IChunkHistory history = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // With no generator given, seed 0 is used.
            _terrain = terrain ?? new TerrainGenerator(settings, 0);
            _diff = diff ?? new WorldDiff(settings.ChunkSize);
            _generatedScratch = new VoxelType[settings.ChunkSize * settings.ChunkSize * settings.ChunkSize];
            History = history;
        }

        /// <summary>Fresh history binding for a base on spawn: a chunk materializing
        /// for the first time may still have persisted edits to come back to.</summary>
        void LoadHistory(Vector3Int coord, VoxelChunk generated)
        {
            // Each chunk's history loads at most once. The generated voxels are passed so the
            // history can merge persisted edits into the diff against them.
            if (History == null || History.IsLoaded(coord)) return;
            generated.CopyTo(_generatedScratch);
            History.Load(coord, _generatedScratch, _diff);
        }

        /// <summary>Unmaterialized chunks folded into the diff need their one-time
        /// history load too, or the first real residency over them would miss the
        /// persisted copy.</summary>
        void EnsureHistory(Vector3Int coord)
        {
            // Resident chunks already went through LoadHistory, so only non-resident,
            // not-yet-loaded chunks pay for a throwaway generation here.
            if (History == null || History.IsLoaded(coord) || _resident.ContainsKey(coord)) return;
            var scratch = new VoxelChunk(coord, ChunkSize);
            _terrain.Fill(scratch);
            LoadHistory(coord, scratch);
        }

        public Vector3Int SizeInVoxels => _settings.SizeInVoxels;
        public Vector3Int ChunkCount => _settings.ChunkCount;
        public int ChunkSize => _settings.ChunkSize;
        public int Seed => _terrain.Seed;

        /// <summary>Exposed for the baker/planner and for clients that sample the
        /// generated model into their mesh without instantiating chunks.</summary>
        public TerrainGenerator Terrain => _terrain;
        public WorldDiff Diff => _diff;
        public int ResidentChunkCount => _resident.Count;

        /// <summary>Resident (instantiated, meshable) plot chunks only — the baker
        /// bakes these as its input; generated-or-diffed voxels elsewhere are baked
        /// from the model directly.</summary>
        public IEnumerable<KeyValuePair<Vector3Int, VoxelChunk>> ResidentChunks => _resident;

        /// <summary>Every resident chunk coordinate, for reconciling against a
        /// streaming window's desired set.</summary>
        public ICollection<Vector3Int> ResidentCoords => _resident.Keys;

        public bool Contains(int x, int y, int z)
        {
            Vector3Int size = SizeInVoxels;
            return x >= 0 && y >= 0 && z >= 0 && x < size.x && y < size.y && z < size.z;
        }

        public bool ContainsChunk(Vector3Int coord)
        {
            Vector3Int count = ChunkCount;
            return coord.x >= 0 && coord.y >= 0 && coord.z >= 0
                && coord.x < count.x && coord.y < count.y && coord.z < count.z;
        }

        public bool IsResident(Vector3Int coord) => _resident.ContainsKey(coord);

        public Vector3Int ChunkOf(int x, int y, int z)
        {
            int size = ChunkSize;
            // Floor division keeps negative voxel coordinates in chunk -1 rather than 0, e.g. x =
            // -1 with size 32 gives chunk -1.
            return new Vector3Int(FloorDiv(x, size), FloorDiv(y, size), FloorDiv(z, size));
        }

        /// <summary>Materializes a chunk: generate, replay the diff, mark dirty.
        /// Returns null for coordinates outside the world. Callers must call
        /// <see cref="Evict"/> when the chunk leaves their window — residency is
        /// not cheap and is never implicit.</summary>
        public VoxelChunk EnsureResident(Vector3Int coord)
        {
            if (_resident.TryGetValue(coord, out VoxelChunk resident)) return resident;
            if (!ContainsChunk(coord)) return null;

            var chunk = new VoxelChunk(coord, ChunkSize);
            // The order matters: terrain first, then history, which may add diff entries, then the
            // diff replay. Replaying the diff before the history load would miss persisted edits.
            _terrain.Fill(chunk);
            LoadHistory(coord, chunk);
            _diff.ApplyTo(chunk);
            // A new chunk always needs meshing, even when nothing in it was edited.
            chunk.MarkDirty();
            _resident.Add(coord, chunk);
            return chunk;
        }

        /// <summary>Samples the authoritative field for one chunk without changing
        /// residency: a resident chunk is copied as is, otherwise generated voxels
        /// with the diff replayed. Reuses the caller's buffer; returns false for
        /// coordinates outside the world or a wrongly sized buffer.</summary>
        public bool SampleChunkInto(Vector3Int coord, VoxelType[] into)
        {
            // The buffer must be exactly ChunkSize cubed voxels; any other length is rejected
            // rather than partly filled.
            if (into == null || into.Length != _generatedScratch.Length || !ContainsChunk(coord))
                return false;

            if (!_resident.TryGetValue(coord, out VoxelChunk resident))
            {
                // A temporary chunk is used for sampling; it is never added to _resident, so
                // residency stays the same.
                resident = new VoxelChunk(coord, ChunkSize);
                _terrain.Fill(resident);
                LoadHistory(coord, resident);
                _diff.ApplyTo(resident);
            }

            resident.CopyTo(into);

            return true;
        }

        /// <summary>Drops a resident chunk. If its diff edits are already folded in
        /// (by design: edits diff directly and dirty resident chunks), only the
        /// mesh is discarded; callers that instantiated the chunk destroy the view.</summary>
        public bool Evict(Vector3Int coord) => _resident.Remove(coord);

        /// <summary>Drops every resident chunk. Edits are already in the authoritative
        /// diff, and a lazily instantiated chunk generates fresh on next touch, so
        /// this is safe wherever the base stops being one solo mine (M6.3 territory
        /// transfer deregistering the old team's plot is the motivating caller).</summary>
        public void EvictAll() => _resident.Clear();

        /// <summary>Voxel read from resident chunks (which already reflect diff
        /// edits). Outside the world or in a non-resident chunk returns Empty,
        /// matching <see cref="VoxelPlot.GetVoxel(int, int, int)"/>.</summary>
        public VoxelType GetVoxel(int x, int y, int z)
        {
            if (!Contains(x, y, z)) return VoxelType.Empty;

            Vector3Int coord = ChunkOf(x, y, z);
            // A non-resident chunk reads as Empty even where terrain exists; use SampleVoxel for
            // the true value.
            if (!_resident.TryGetValue(coord, out VoxelChunk chunk))
                return VoxelType.Empty;

            Vector3Int origin = chunk.OriginInVoxels;
            return chunk.GetLocal(x - origin.x, y - origin.y, z - origin.z);
        }

        public VoxelType GetVoxel(Vector3Int voxel) => GetVoxel(voxel.x, voxel.y, voxel.z);

        /// <summary>Authoritative read from already-resident chunks only. Unloaded
        /// regions return false with <see cref="VoxelType.Empty"/> instead of
        /// generating noise, so gameplay callers can enumerate residency separately.</summary>
        public bool TryGetLoadedVoxel(int x, int y, int z, out VoxelType type)
        {
            type = VoxelType.Empty;
            if (!Contains(x, y, z)) return false;

            Vector3Int coord = ChunkOf(x, y, z);
            if (!_resident.TryGetValue(coord, out VoxelChunk chunk))
                return false;

            Vector3Int origin = chunk.OriginInVoxels;
            type = chunk.GetLocal(x - origin.x, y - origin.y, z - origin.z);
            return true;
        }

        /// <summary>Always returns the authoritative answer for the world, resident
        /// chunks included: a resident chunk is derived from the same terrain
        /// generator and diff replay, so the two cannot disagree. This separation
        /// remains so baking and planning never instantiate chunks.</summary>
        public VoxelType SampleVoxel(int x, int y, int z)
        {
            if (!Contains(x, y, z)) return VoxelType.Empty;
            // Loading history first is required: it may add diff entries that the diff check below
            // must see.
            EnsureHistory(ChunkOf(x, y, z));

            if (_diff.TryGet(new Vector3Int(x, y, z), out VoxelType edited))
                return edited;

            // A resident marked-but-undiffed edit cannot exist: residency always
            // flows through the diff-applying path, so when diff has no entry the
            // resident state agrees with generation.
            return _terrain.GenerateVoxel(x, y, z);
        }

        /// <summary>Records an edit authoritatively: diff first (so eviction, sampling
        /// and generation all agree), then writes through resident storage and marks
        /// its chunk dirty. Bedrock — every voxel at or below
        /// <see cref="BedrockTopY"/> — is unbreakable: reported as unsuccessful
        /// without touching the diff, so CanEdit-style callers that ignore
        /// the return value stay correct.</summary>
        public bool SetVoxel(int x, int y, int z, VoxelType type)
        {
            // Bedrock and out-of-world edits leave the diff unchanged.
            if (!Contains(x, y, z) || IsBedrock(y)) return false;
            var voxel = new Vector3Int(x, y, z);
            // An edit that matches the current value is skipped, so it adds no diff entry and
            // dirties no chunk.
            if (SampleVoxel(x, y, z) == type) return false;

            // The diff is written first, so a chunk evicted later regenerates with this edit.
            _diff.Set(voxel, type);

            Vector3Int coord = ChunkOf(x, y, z);
            if (_resident.TryGetValue(coord, out VoxelChunk chunk))
            {
                Vector3Int origin = chunk.OriginInVoxels;
                int localX = x - origin.x, localY = y - origin.y, localZ = z - origin.z;
                // Only resident chunks are written. A non-resident chunk picks up the edit from
                // the diff when it becomes resident.
                chunk.SetLocal(localX, localY, localZ, type);
                DirtyBorderNeighbours(coord, localX, localY, localZ);
            }

            return true;
        }

        public bool SetVoxel(Vector3Int voxel, VoxelType type) => SetVoxel(voxel.x, voxel.y, voxel.z, type);

        /// <summary>True for the server-authored bedrock floor (every voxel at or
        /// below <see cref="BedrockTopY"/>). Pure Y predicate: same answer for
        /// every consumer — mining, destruction carver and protection overlay all
        /// route their edits through <see cref="SetVoxel(int, int, int, VoxelType)"/>.</summary>
        public static bool IsBedrock(int y) => y <= BedrockTopY;

        /// <summary>Resident chunks whose mesh is stale — the residency path's dirty
        /// chunks plus any edited via <see cref="SetVoxel(int, int, int, VoxelType)"/>. Mirrors
        /// <see cref="VoxelPlot.DirtyChunks"/> for the world-backed view.</summary>
        public IEnumerable<VoxelChunk> DirtyChunks()
        {
            foreach (KeyValuePair<Vector3Int, VoxelChunk> pair in _resident)
            {
                if (pair.Value.IsDirty) yield return pair.Value;
            }
        }

        /// <summary>Column evaluation: scans down from just above the local surface
        /// height for the first opaque voxel and returns it + 1 (the first empty Y
        /// above terrain). This is the generic form of the old flat
        /// baseline/heightSpan SurfaceY; it accounts for carved overhangs and
        /// hills, because it asks the same authoritative sample the simulation sees.</summary>
        public int SurfaceHeight(int x, int z)
        {
            int estimate = _terrain.SurfaceHeight(x, z);
            Vector3Int size = SizeInVoxels;
            // The scan starts 24 voxels above the generator's estimate, capped at the world top,
            // to catch opaque voxels edited in above the estimate.
            for (int y = Mathf.Min(size.y - 1, estimate + 24); y >= 0; y--)
            {
                if (SampleVoxel(x, y, z).IsOpaque()) return y + 1;
            }

            // Reached only if the whole column down to Y 0 is non-opaque, for example after edits.
            return BedrockTopY;
        }

        void DirtyBorderNeighbours(Vector3Int coord, int localX, int localY, int localZ)
        {
            int max = ChunkSize - 1;
            if (localX == 0) MarkDirty(coord + Vector3Int.left);
            if (localX == max) MarkDirty(coord + Vector3Int.right);
            if (localY == 0) MarkDirty(coord + Vector3Int.down);
            if (localY == max) MarkDirty(coord + Vector3Int.up);
            if (localZ == 0) MarkDirty(coord + new Vector3Int(0, 0, -1));
            if (localZ == max) MarkDirty(coord + new Vector3Int(0, 0, 1));
        }

        void MarkDirty(Vector3Int coord)
        {
            // Neighbours outside residency or outside the world are skipped; they mesh fresh when
            // they become resident.
            if (_resident.TryGetValue(coord, out VoxelChunk chunk)) chunk.MarkDirty();
        }

        static int FloorDiv(int value, int divisor)
        {
            int quotient = value / divisor;
            // C# division rounds toward zero, so the quotient is lowered by one when the signs
            // differ and there is a remainder. For example, -1 / 32 gives 0, which is corrected to
            // -1.
            return (value % divisor == 0 || (value < 0) == (divisor < 0)) ? quotient : quotient - 1;
        }
    }

}
