using System;
using System.Collections.Generic;
using Zalratix.Config;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// The slice of the voxel simulation that runs with no scene, no renderer
    /// and no MonoBehaviour: the store/restart round trip and chunk residency
    /// around a viewer.
    /// </summary>
    public sealed class WorldSim
    {
        private readonly WorldSettings _settings;
        private readonly string _worldName;

        private readonly ChunkResidencyPlan _residency = new ChunkResidencyPlan();

        // Reused every step, so computing residency allocates no new list.
        private readonly List<Vector3Int> _viewerChunks = new List<Vector3Int>();

        public WorldSim(WorldSettings settings, int seedOverride = 0, string worldName = null)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _worldName = worldName;

            // Thirty ticks a second.
            Clock = new SimClock(1f / 30f);

            // Without a name there is no store: no diff, no persistence, and Save returns 0.
            if (string.IsNullOrEmpty(worldName))
            {
                World = new VoxelWorld(settings,
                    new TerrainGenerator(settings, seedOverride), null, null);
                return;
            }

            WorldPersistence.Opened opened = WorldPersistence.Open(worldName, settings, seedOverride);
            World = opened.World;
            Store = opened.Store;
        }

        public VoxelWorld World { get; private set; }

        /// <summary>Null for an in-memory world, which has nowhere to save to.</summary>
        public WorldStore Store { get; private set; }

        public long Tick => World.CurrentTick;
        public SimClock Clock { get; }

        /// <summary>Chunk builds and drops since the sim started.</summary>
        public int ChunksLoaded { get; private set; }
        public int ChunksEvicted { get; private set; }

        /// <summary>The position residency is streamed around.</summary>
        public Vector3 ViewerPosition { get; private set; }

        public void SetViewerPosition(Vector3 position)
        {
            ViewerPosition = position;
        }

        public void Step()
        {
            // Residency first, so the viewer sees ground under them this tick.
            _viewerChunks.Clear();
            // Residency follows a single viewer only.
            _viewerChunks.Add(ChunkOf(ViewerPosition));

            _residency.Compute(
                _viewerChunks,
                World.ResidentCoords,
                World.ChunkCount,
                _settings.StreamRadiusChunks,
                _settings.UnloadPaddingChunks);

            // The budget is real work — building a chunk is generation — so it
            // is spent on loads and left unspent once none are wanted.
            int budget = _settings.ChunkBuildsPerTick;
            int loaded = 0;
            IReadOnlyList<Vector3Int> toLoad = _residency.ToLoad;
            for (int index = 0; index < toLoad.Count && loaded < budget; index++)
            {
                if (World.EnsureResident(toLoad[index]) != null)
                {
                    loaded++;
                    ChunksLoaded++;
                }
            }

            // Drops are not counted against the budget, but only happen on a
            // tick whose load work left room in it.
            if (loaded < budget)
            {
                IReadOnlyList<Vector3Int> toUnload = _residency.ToUnload;
                for (int index = 0; index < toUnload.Count; index++)
                {
                    if (World.Evict(toUnload[index]))
                    {
                        ChunksEvicted++;
                    }
                }
            }

            // Dirty bits are consumed here and read nowhere in-sim. Without
            // something draining them they accumulate forever, and a headless
            // run would grow that set every tick it lives.
            foreach (VoxelChunk chunk in World.DirtyChunks())
            {
                chunk.ClearDirty();
            }

            // Clock and world tick advance together, one per step.
            Clock.Step();
            World.CurrentTick++;
        }

        /// <summary>
        /// Step until every chunk near the viewer has loaded, bounded so a bug
        /// cannot spin forever. Returns the steps taken.
        /// </summary>
        public int StepUntilSettled(int maxSteps = 8192)
        {
            int steps = 0;
            while (steps < maxSteps)
            {
                Step();
                steps++;
                // Checked after the step, so at least one step always runs.
                if (_residency.ToLoad.Count == 0)
                {
                    break;
                }
            }
            return steps;
        }

        public int PendingChunkLoads => _residency.ToLoad.Count;

        /// <summary>
        /// True if the column from <paramref name="position"/> down to the first
        /// opaque voxel is loaded, so a body is not let down onto unbuilt terrain.
        /// </summary>
        public bool GroundIsLoadedUnder(Vector3 position)
        {
            Vector3Int voxel = VoxelOf(position);

            // Walk the column downward. The first opaque voxel loaded is the
            // ground; the first unloaded voxel before that means ground is
            // still pending and the body must wait.
            for (int y = voxel.y; y >= 0; y--)
            {
                if (!World.TryGetLoadedVoxel(voxel.x, y, voxel.z, out VoxelType type))
                {
                    return false;
                }
                if (type.IsOpaque())
                {
                    return true;
                }
            }
            return false; // fell off the bottom without finding ground
        }

        public bool IsStreamedWithin(Vector3 position, float metres)
        {
            Vector3Int centre = ChunkOf(position);
            float chunkMetres = _settings.ChunkSize * _settings.VoxelSize;
            // Floors to whole chunks, e.g. 40 m with 16 m chunks gives a radius of 2.
            int radius = Mathf.FloorToInt(metres / chunkMetres);

            for (int dz = -radius; dz <= radius; dz++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // A circle, not the square the nested loop covers.
                    if (dx * dx + dz * dz > radius * radius)
                    {
                        continue;
                    }

                    int x = centre.x + dx;
                    int z = centre.z + dz;
                    // Columns outside the world are skipped rather than counted as unloaded.
                    if (x < 0 || z < 0 || x >= World.ChunkCount.x || z >= World.ChunkCount.z)
                    {
                        continue;
                    }

                    // Every vertical chunk in the column must be resident, not just the viewer's
                    // layer.
                    for (int y = 0; y < World.ChunkCount.y; y++)
                    {
                        if (!World.IsResident(new Vector3Int(x, y, z)))
                        {
                            return false;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Simulate a restart: throw the loaded world away and rebuild it from
        /// the store or, without one, from a round trip through the save payload.
        /// </summary>
        public void RestartFromSave()
        {
            // Through the store, as a real restart reads it: the world comes
            // back by re-running generation and laying the stored diff over it,
            // never from a state captured out of the previous process.
            if (Store != null)
            {
                // Saves before reopening; without this, edits made since the last save would be
                // lost on restart.
                WorldPersistence.Save(_worldName, World, Clock.Elapsed);
                // Reopened with seed 0 regardless of the seed the sim was constructed with.
                WorldPersistence.Opened reopened = WorldPersistence.Open(_worldName, _settings, seedOverride: 0);
                World = reopened.World;
                Store = reopened.Store;
                return;
            }

            // No store, so round-trip in memory through the save payload — which
            // is also what proves that payload still carries everything a diff
            // does before a file ever holds it.
            WorldSaveData data = WorldPersistence.Capture(World, Clock.Elapsed);
            WorldDiff diff = new WorldDiff(_settings.ChunkSize);
            if (!WorldPersistence.Restore(data, diff))
            {
                throw new InvalidOperationException("The world would not round-trip through its save format.");
            }

            World = new VoxelWorld(
                _settings, new TerrainGenerator(_settings, data.Seed), diff, null)
            {
                CurrentTick = data.Tick,
            };
        }

        /// <summary>
        /// Flush the world's diff, then measure what the store holds on disk.
        /// </summary>
        public long Save()
        {
            if (Store == null)
            {
                return 0;
            }
            WorldPersistence.Save(_worldName, World, Clock.Elapsed);
            return Store.SizeOnDisk();
        }

        /// <summary>
        /// Remove whatever terrain or resource node is at a voxel: the sim's
        /// dig, short of inventory. Returns what was removed, or air.
        /// </summary>
        public VoxelType Dig(Vector3Int voxel)
        {
            VoxelType type = World.SampleVoxel(voxel.x, voxel.y, voxel.z);
            // Only terrain and resource nodes can be dug; anything else, such as placed items,
            // reports air and is left alone.
            if (type == VoxelType.Empty || (!type.IsTerrain() && !type.IsResourceNode()))
            {
                return VoxelType.Empty;
            }
            // A refused edit, such as at bedrock, also returns air.
            return World.SetVoxel(voxel, VoxelType.Empty) ? type : VoxelType.Empty;
        }

        /// <summary>
        /// The nearest resource node within reach of a position, removed.
        ///
        /// Scans cube shells outward rather than one box, so a node directly
        /// above or below counts as being in reach and nearer nodes win.
        /// </summary>
        public VoxelType MineNearestNode(Vector3 position, int reachVoxels, out Vector3Int mined)
        {
            Vector3Int centre = VoxelOf(position);
            mined = centre;

            for (int radius = 0; radius <= reachVoxels; radius++)
            {
                for (int dy = -radius; dy <= radius; dy++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        for (int dx = -radius; dx <= radius; dx++)
                        {
                            // Shell of the cube: only cells that are new at
                            // this radius, so nearer nodes win a tie.
                            if (Mathf.Max(Mathf.Abs(dx), Mathf.Max(Mathf.Abs(dy), Mathf.Abs(dz))) != radius)
                            {
                                continue;
                            }

                            int x = centre.x + dx;
                            int y = centre.y + dy;
                            int z = centre.z + dz;
                            VoxelType type = World.SampleVoxel(x, y, z);
                            if (!type.IsResourceNode())
                            {
                                continue;
                            }

                            // A node whose removal the world refuses is not mined; the search
                            // goes on to the next one.
                            if (!World.SetVoxel(x, y, z, VoxelType.Empty))
                            {
                                continue;
                            }
                            mined = new Vector3Int(x, y, z);
                            return type;
                        }
                    }
                }
            }
            // mined is left at the centre voxel when nothing is found.
            return VoxelType.Empty;
        }

        public Vector3Int ChunkOf(Vector3 position)
        {
            Vector3Int voxel = VoxelOf(position);
            return World.ChunkOf(voxel.x, voxel.y, voxel.z);
        }

        public Vector3Int VoxelOf(Vector3 position)
        {
            float voxelMetres = _settings.VoxelSize;
            return new Vector3Int(
                Mathf.FloorToInt(position.x / voxelMetres),
                Mathf.FloorToInt(position.y / voxelMetres),
                Mathf.FloorToInt(position.z / voxelMetres));
        }

        /// <summary>The generated surface at a world position, for standing and soak assertions.</summary>
        public Vector3 SurfacePoint(float x, float z)
        {
            int vx = Mathf.FloorToInt(x / _settings.VoxelSize);
            int vz = Mathf.FloorToInt(z / _settings.VoxelSize);
            int y = World.SurfaceHeight(vx, vz);
            // Returns the height at the surface boundary in metres, i.e. on top of the top solid
            // voxel.
            return new Vector3(x, y * _settings.VoxelSize, z);
        }
    }
}
