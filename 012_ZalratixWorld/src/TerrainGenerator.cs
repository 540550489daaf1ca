using System;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.World
{
    /// <summary>
    /// Procedural terrain. A pure function: seed + position -> voxel. No state, no allocation,
    /// no UnityEngine.Random — so the same seed produces the same world on every machine, which
    /// is what lets a client generate terrain locally instead of downloading it.
    /// </summary>
    public sealed class TerrainGenerator
    {
        // Salted marks, so a cluster's placement and colour stay independent of one another.
        private const int NodeSeedSalt = 0x51ED;
        private const int NodeKindSalt = 0x4B1D;

        private readonly WorldSettings _settings;
        private readonly int _seed;

        public TerrainGenerator(WorldSettings settings, int seedOverride = 0)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            // Zero means "no override" here, so zero can never be chosen as an override seed.
            _seed = seedOverride != 0 ? seedOverride : settings.Seed;
        }

        public int Seed => _seed;
        public WorldSettings Settings => _settings;

        /// <summary>
        /// Surface height in voxels for a world column: the base height, raised or lowered
        /// by the noise around its midpoint. Clamped to [1, height-2] so there is always a
        /// floor and air above.
        /// </summary>
        public int SurfaceHeight(int x, int z)
        {
            float n = WorldNoise.Fractal2D(x, z, _seed, _settings.TerrainOctaves, _settings.TerrainFrequency);

            // Noise in [0,1] is mapped to [-amp, amp]. E.g. n=0.75 with amplitude 8 gives +4.
            int height = Mathf.RoundToInt((n - 0.5f) * 2f * _settings.TerrainAmplitude);
            return Mathf.Clamp(_settings.BaseHeight + height, 1, _settings.HeightInVoxels - 2);
        }

        public VoxelType GenerateVoxel(int x, int y, int z)
        {
            if (y < 0 || y >= _settings.HeightInVoxels)
            {
                return VoxelType.Empty;
            }

            int surface = SurfaceHeight(x, z);
            if (y >= surface)
            {
                return VoxelType.Empty;
            }
            if (y == 0)
            {
                return VoxelType.Solid;       // bedrock floor
            }

            // Nodes are checked first: where a cluster claims a voxel, it wins over the ground.
            VoxelType node = NodeAt(x, y, z, surface);
            if (node != VoxelType.Empty)
            {
                return node;
            }

            return GroundAt(y, surface);
        }

        /// <summary>
        /// The ground at a height in a column: grass on top, soil below it, solid rock beneath.
        /// </summary>
        private VoxelType GroundAt(int y, int surface)
        {
            if (y == surface - 1)
            {
                return VoxelType.Grass;
            }
            // With surface 10 and SoilDepth 3, y=9 is grass, y=6..8 is soil and y≤5 is rock.
            return y < surface - 1 - _settings.SoilDepth ? VoxelType.Solid : VoxelType.Soil;
        }

        /// <summary>Fill a chunk in place. The hot path for streaming.</summary>
        public void Fill(VoxelChunk chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException(nameof(chunk));
            }

            int n = chunk.Size;
            Vector3Int origin = chunk.OriginInVoxels;
            for (int z = 0; z < n; z++)
            {
                int wz = origin.z + z;
                for (int x = 0; x < n; x++)
                {
                    int wx = origin.x + x;
                    int surface = SurfaceHeight(wx, wz);
                    for (int y = 0; y < n; y++)
                    {
                        int wy = origin.y + y;
                        // Must match GenerateVoxel exactly, or chunk fill and single-voxel queries
                        // would disagree.
                        if (wy >= _settings.HeightInVoxels || wy >= surface)
                        {
                            // Safe because solid voxels only ever sit below the surface, so the
                            // rest of this column in the chunk is empty. Those voxels are left at
                            // their current value, not written.
                            break;      // above the surface the rest of the column is air
                        }
                        VoxelType type;
                        if (wy == 0)
                        {
                            type = VoxelType.Solid;
                        }
                        else
                        {
                            VoxelType node = NodeAt(wx, wy, wz, surface);
                            type = node != VoxelType.Empty ? node : GroundAt(wy, surface);
                        }
                        chunk.SetLocal(x, y, z, type);
                    }
                }
            }
        }

        /// <summary>
        /// Node seams, placed per-cluster rather than per-voxel.
        ///
        /// The world is divided into cells of one cluster-extent; each cell rolls once for
        /// whether it holds a cluster, and where. Because the roll is a pure function of the
        /// cell coordinates, a cluster that straddles a chunk boundary is generated identically
        /// from either side — which is the property the procedural world rests on.
        ///
        /// A cluster is a sphere sunk into the rock below the soil, and only ever fills
        /// voxels under the surface.
        /// </summary>
        private VoxelType NodeAt(int x, int y, int z, int surface)
        {
            if (_settings.NodeClusterCount <= 0)
            {
                return VoxelType.Empty;
            }

            // Layers 0 and 1 are never nodes, which keeps the bedrock floor and the layer above it
            // intact.
            if (y >= surface || y <= 1)
            {
                return VoxelType.Empty;
            }

            int radius = _settings.NodeClusterRadius;
            // Cells are four radii wide, e.g. radius 3 gives 12-voxel cells, so one cluster covers
            // a fixed part of its cell.
            int cell = radius * 4;

            // Floor division keeps negative coordinates in the correct cell: -1 with cell 12 is
            // cell -1, not 0.
            int cx = FloorDiv(x, cell);
            int cz = FloorDiv(z, cell);

            // Expected clusters-per-cell is _settings.NodeClusterCount spread over the cell
            // grid of the whole world.
            int cellsEachAxis = Mathf.Max(1, _settings.SizeInChunks * _settings.ChunkSize / cell);
            int totalCells = cellsEachAxis * cellsEachAxis;
            // The per-cell chance in thousandths. E.g. 20 clusters over 100 cells gives 200, a 20%
            // chance per cell.
            int thousandths = Mathf.Clamp(
                Mathf.RoundToInt((float)_settings.NodeClusterCount / (float)totalCells * 1000f), 0, 1000);

            if (WorldNoise.Range(cx, 0, cz, _seed + NodeSeedSalt, 1000) >= thousandths)
            {
                return VoxelType.Empty;
            }

            // The centre is placed within its own cell; both offsets depend only on the cell.
            int centerX = cx * cell + WorldNoise.Range(cx, 1, cz, _seed + NodeSeedSalt, cell);
            int centerZ = cz * cell + WorldNoise.Range(cx, 2, cz, _seed + NodeSeedSalt, cell);

            // The cluster sits in the rock below the soil, sunk a random depth under its top.
            int rockTop = RockTop(SurfaceHeight(centerX, centerZ));
            // Never below y=2, so a cluster cannot be centred in the protected bottom layers.
            int centerY = Mathf.Max(2, rockTop
                - WorldNoise.Range(cx, 3, cz, _seed + NodeSeedSalt, radius));

            int dx = x - centerX;
            int dy = y - centerY;
            int dz = z - centerZ;
            if (dx * dx + dy * dy + dz * dz > radius * radius)
            {
                return VoxelType.Empty;
            }

            // Mostly empty inside so the node is a cluster of veins, not a solid block.
            int occupancy = Mathf.Clamp(
                _settings.NodesPerCluster * 100 / Mathf.Max(1, (radius * radius * radius) / 2),
                1, 100);
            if (WorldNoise.Range(x, y, z, _seed + NodeSeedSalt, 100) >= occupancy)
            {
                return VoxelType.Empty;
            }

            // The colour follows the *cell*, not the voxel — so a cluster is one kind of node
            // you can work, not a mix, which is what makes them re-findable.
            return WorldNoise.Range(cx, 0, cz, _seed + NodeKindSalt, 2) != 0
                ? VoxelType.ResourceCrafting
                : VoxelType.ResourceBuilding;
        }

        /// <summary>
        /// Where a column's solid rock ends and its soil begins — below the grass and the
        /// soil under it. Clusters are placed from it.
        /// </summary>
        private int RockTop(int surface)
        {
            return surface - 1 - _settings.SoilDepth;
        }

        private static int FloorDiv(int value, int divisor)
        {
            int q = value / divisor;
            // C# division truncates toward zero; this subtracts one whenever the signs differ and
            // there is a remainder, e.g. -7/4 gives -2.
            return (value % divisor != 0 && (value < 0) != (divisor < 0)) ? q - 1 : q;
        }
    }
}
