/*
 * Holds the game's tunable constants in one ScriptableObject asset, split into thirteen
 * serializable groups that the asset exposes through read-only properties. Most getters floor or
 * clamp the raw serialized value, so a zero or negative entry typed into the Inspector reaches
 * callers as the nearest usable number. Some getters return the value untouched, and each group's
 * comments say which. Derived values such as world extent, chunk count, stream radius in metres,
 * jump velocity and tick interval are recomputed from the fields on every read, so nothing is
 * cached. Two methods, ClaimSettings.SetSquareSize and WorldSettings.Configure, write serialized
 * fields at runtime, and the derived getters reflect those writes at once.
 */
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Single source of truth for tunable game constants.
    ///
    /// Values are loaded from one ScriptableObject instead of being scattered
    /// through MonoBehaviours.
    ///
    /// Grouped into nested serializable classes so the Inspector stays navigable
    /// as the feature set grows.
    /// </summary>
    [CreateAssetMenu(fileName = "GameConfig", menuName = "Zalratix/Game Config")]
    public sealed class GameConfig : ScriptableObject
    {
        /// <summary>
        /// The field initializers give every group a non-null instance holding the defaults below,
        /// so a newly created asset reads sensible values before anyone edits it.
        /// </summary>
        [SerializeField] private PlotSettings _plot = new PlotSettings();
        [SerializeField] private WorldSettings _world = new WorldSettings();
        [SerializeField] private ClaimSettings _claims = new ClaimSettings();
        [SerializeField] private MovementSettings _movement = new MovementSettings();
        [SerializeField] private NetworkSettings _network = new NetworkSettings();
        [SerializeField] private CombatSettings _combat = new CombatSettings();
        [SerializeField] private ExtractionSettings _extraction = new ExtractionSettings();
        [SerializeField] private LootSettings _loot = new LootSettings();
        [SerializeField] private InventorySettings _inventory = new InventorySettings();
        [SerializeField] private ItemSettings _items = new ItemSettings();
        [SerializeField] private TrapSettings _traps = new TrapSettings();
        [SerializeField] private SpatialSettings _spatial = new SpatialSettings();
        [SerializeField] private BuildSettings _build = new BuildSettings();

        /// <summary>
        /// These properties hand out the group instances themselves, so a change made through
        /// SetSquareSize or Configure is seen by every holder of this same GameConfig.
        /// </summary>
        public PlotSettings Plot { get { return _plot; } }
        public WorldSettings World { get { return _world; } }
        public ClaimSettings Claims { get { return _claims; } }
        public MovementSettings Movement { get { return _movement; } }
        public NetworkSettings Network { get { return _network; } }
        public CombatSettings Combat { get { return _combat; } }
        public ExtractionSettings Extraction { get { return _extraction; } }
        public LootSettings Loot { get { return _loot; } }
        public InventorySettings Inventory { get { return _inventory; } }
        public ItemSettings Items { get { return _items; } }
        public TrapSettings Traps { get { return _traps; } }
        public SpatialSettings Spatial { get { return _spatial; } }
        public BuildSettings Build { get { return _build; } }
    }

    /// <summary>
    /// Build mode tuning: the grid, the rotation step and the table's reach are
    /// designer data.
    /// </summary>
    [System.Serializable]
    public sealed class BuildSettings
    {
        /// <summary>
        /// The getter floors this at 0.05 m, so a grid size of 0 reads as 0.05 rather than reaching
        /// a caller as zero.
        /// </summary>
        [Tooltip("Placement grid size in metres. Should divide the voxel size cleanly.")]
        [SerializeField] private float _gridSize = 1f;

        [Tooltip("Degrees a piece turns per rotate input.")]
        [SerializeField] private float _rotationStep = 90f;

        [Tooltip("How close a raider must be to the architect's table to use it.")]
        [SerializeField] private float _tableInteractRange = 3f;

        [Header("Editing (M2.1)")]
        [Tooltip("Cells a piece shifts per nudge keypress. One cell is the point of the tool; raise it to rough things out faster.")]
        [SerializeField] private int _nudgeCells = 1;

        /// <summary>
        /// The getter floors this at 1 cell. The default of 2048 is, for example, a 32 × 32
        /// footprint two cells high, or 16 × 16 × 8.
        /// </summary>
        [Tooltip("Most cells one barrier drag may fill. A cap, not a target: it stops a stray drag from filling the whole plot and taking the budget with it.")]
        [SerializeField] private int _maxFillCells = 2048;

        [Tooltip("How far the mouse must move, in pixels, before it takes a nudged piece back off the keyboard. Too low and fine placement is impossible to hold.")]
        [SerializeField] private float _mouseRetakePixels = 8f;

        [Tooltip("Seconds the mouse must be held down before a click becomes a drag. A click shorter than this only selects — without it, picking something up moves it.")]
        [SerializeField] private float _grabDelaySeconds = 0.18f;

        [Tooltip("Pixels of upward mouse movement that add one cell of height to a barrier volume, once its footprint has been dragged out.")]
        [SerializeField] private float _heightPixelsPerCell = 28f;

        /// <summary>
        /// The floors keep each value usable. A rotation step of 0 reads as 1 degree, a nudge of 0
        /// reads as 1 cell, and a height rate of 0 reads as 1 pixel. TableInteractRange is the
        /// exception: it is returned raw, with no floor.
        /// </summary>
        public float GridSize { get { return Mathf.Max(0.05f, _gridSize); } }
        public float RotationStep { get { return Mathf.Max(1f, _rotationStep); } }
        public float TableInteractRange { get { return _tableInteractRange; } }
        public int NudgeCells { get { return Mathf.Max(1, _nudgeCells); } }
        public int MaxFillCells { get { return Mathf.Max(1, _maxFillCells); } }
        /// <summary>
        /// A negative retake distance or grab delay reads as 0. Unlike the other values here, zero
        /// is allowed for these two.
        /// </summary>
        public float MouseRetakePixels { get { return Mathf.Max(0f, _mouseRetakePixels); } }
        public float GrabDelaySeconds { get { return Mathf.Max(0f, _grabDelaySeconds); } }
        public float HeightPixelsPerCell { get { return Mathf.Max(1f, _heightPixelsPerCell); } }

        /// <summary>
        /// Unlike the editing values above, the camera values are returned exactly as serialized.
        /// They have no floor, and no check keeps each minimum below its maximum, so the min and
        /// max pairs must be kept in order by hand.
        /// </summary>
        [Header("Designer camera")]
        [SerializeField] private float _cameraPanSpeed = 18f;
        [SerializeField] private float _cameraZoomSpeed = 25f;
        [SerializeField] private float _cameraOrbitSpeed = 0.25f;
        [Tooltip("Closest and furthest the designer camera may sit from its focus point.")]
        [SerializeField] private float _cameraMinDistance = 6f;
        [SerializeField] private float _cameraMaxDistance = 70f;
        [Tooltip("Pitch limits for the designer camera, in degrees below horizontal.")]
        [SerializeField] private float _cameraMinPitch = 15f;
        [SerializeField] private float _cameraMaxPitch = 85f;

        public float CameraPanSpeed { get { return _cameraPanSpeed; } }
        public float CameraZoomSpeed { get { return _cameraZoomSpeed; } }
        public float CameraOrbitSpeed { get { return _cameraOrbitSpeed; } }
        public float CameraMinDistance { get { return _cameraMinDistance; } }
        public float CameraMaxDistance { get { return _cameraMaxDistance; } }
        public float CameraMinPitch { get { return _cameraMinPitch; } }
        public float CameraMaxPitch { get { return _cameraMaxPitch; } }
    }

    /// <summary>Claim sizing and permissions.</summary>
    [System.Serializable]
    public sealed class ClaimSettings
    {
        /// <summary>
        /// This has the same default as PlotSettings' size, but the two are separate fields.
        /// Nothing in this code keeps them equal when one is edited.
        /// </summary>
        [Tooltip("The volume a base chest claims, in voxels. The same 48 × 24 × 48 as the M0–M3 plot, so every build-mode system keeps working unchanged inside a claim.")]
        [SerializeField] private Vector3Int _sizeInVoxels = new Vector3Int(48, 24, 48);

        [Tooltip("Building resources a base chest costs to place. Charged from what the player carries; the resource economy itself is Workstream E.")]
        [SerializeField] private int _chestCost = 50;

        [Tooltip("Metres above the ground a player reappears at when respawning to a claim.")]
        [SerializeField] private float _respawnClearance = 1.5f;

        [Tooltip("How far outside a claim the 'you are entering X's ground' readout starts showing, in metres. A little early, so it is a warning rather than a surprise.")]
        [SerializeField] private float _readoutMargin = 8f;

        public Vector3Int SizeInVoxels
        {
            // Each axis is floored at 1 independently, so a serialized (0, 24, -3) reads as (1,
            // 24, 1).
            get { return new Vector3Int(Mathf.Max(1, _sizeInVoxels.x), Mathf.Max(1, _sizeInVoxels.y), Mathf.Max(1, _sizeInVoxels.z)); }
        }

        /// <summary>
        /// Replace one footprint edge, keeping the height.
        /// </summary>
        public void SetSquareSize(int value)
        {
            // The argument is floored before it is stored. SetSquareSize(0) therefore writes 1 to
            // both X and Z, and SetSquareSize(64) on the default turns 48 × 24 × 48 into 64 × 24 ×
            // 64.
            int v = Mathf.Max(1, value);
            // Y is copied from the raw field, not from the clamped getter. A bad stored height is
            // kept as it is and is only corrected when SizeInVoxels is read.
            _sizeInVoxels = new Vector3Int(v, _sizeInVoxels.y, v);
        }

        /// <summary>
        /// Zero is a valid cost, clearance or margin, so these floor at 0 rather than 1.
        /// </summary>
        public int ChestCost { get { return Mathf.Max(0, _chestCost); } }
        public float RespawnClearance { get { return Mathf.Max(0f, _respawnClearance); } }
        public float ReadoutMargin { get { return Mathf.Max(0f, _readoutMargin); } }
    }

    /// <summary>
    /// Plot sizing. Its voxel and chunk sizes are separate fields from the WorldSettings values of
    /// the same names.
    /// </summary>
    [System.Serializable]
    public sealed class PlotSettings
    {
        [Tooltip("Claim volume size in voxels (X = east/west, Y = up, Z = north/south).")]
        [SerializeField] private Vector3Int _sizeInVoxels = new Vector3Int(48, 24, 48);
        [Tooltip("World-space edge length of one voxel, in metres.")]
        [SerializeField] private float _voxelSize = 1f;
        [Tooltip("Edge length of one chunk in voxels. Re-meshing happens per chunk.")]
        [SerializeField] private int _chunkSize = 16;

        /// <summary>
        /// Returned raw, unlike ClaimSettings.SizeInVoxels, so a zero or negative axis stored in
        /// the asset reaches callers unchanged.
        /// </summary>
        public Vector3Int SizeInVoxels { get { return _sizeInVoxels; } }
        public float VoxelSize { get { return Mathf.Max(0.01f, _voxelSize); } }
        public int ChunkSize { get { return Mathf.Max(1, _chunkSize); } }
    }

    /// <summary>
    /// The whole world: terrain over the full extent, streamed in chunks around
    /// the players and generated from the seed, so the same seed gives the same
    /// world on every machine.
    /// </summary>
    [System.Serializable]
    public sealed class WorldSettings
    {
        [Header("Extent")]
        [Tooltip("World width and depth in chunks. 64 × 16-voxel chunks = 1024 m across.")]
        [SerializeField] private int _sizeInChunks = 64;
        [Tooltip("World height in voxels. Terrain sits well below this so there is sky to fall through.")]
        [SerializeField] private int _heightInVoxels = 96;
        [Tooltip("Edge length of one chunk in voxels. Streaming, meshing and diffing all work in these.")]
        [SerializeField] private int _chunkSize = 16;
        [Tooltip("World-space edge length of one voxel, in metres.")]
        [SerializeField] private float _voxelSize = 1f;

        /// <summary>World extent in chunks on X and Z.</summary>
        public int SizeInChunks { get { return Mathf.Max(1, _sizeInChunks); } }

        /// <summary>World height in voxels.</summary>
        public int HeightInVoxels { get { return Mathf.Max(1, _heightInVoxels); } }

        public int ChunkSize { get { return Mathf.Max(1, _chunkSize); } }
        public float VoxelSize { get { return Mathf.Max(0.01f, _voxelSize); } }

        /// <summary>World extent in voxels: X, Y (height), Z.</summary>
        public Vector3Int SizeInVoxels
        {
            get
            {
                // X and Z are whole chunks times the chunk edge. Y is the raw voxel height and is
                // not rounded up to a chunk boundary. The defaults give (1024, 96, 1024).
                return new Vector3Int(SizeInChunks * ChunkSize, HeightInVoxels, SizeInChunks * ChunkSize);
            }
        }

        /// <summary>Chunk grid dimensions in chunks.</summary>
        public Vector3Int ChunkCount
        {
            get
            {
                // Ceiling division, so a partial top layer still gets a chunk. The default (96 +
                // 15) / 16 is 6 exactly, while a height of 100 gives 115 / 16 = 7, with only 4
                // voxels used in the top layer.
                return new Vector3Int(SizeInChunks, (HeightInVoxels + ChunkSize - 1) / ChunkSize, SizeInChunks);
            }
        }

        [Header("Generation")]
        [Tooltip("Seed the whole world derives from. The same seed must produce the same world on every machine, so nothing here may use engine randomness.")]
        [SerializeField] private int _seed = 20260814;
        [Tooltip("Height of flat ground, in voxels. Terrain varies either side of this.")]
        [SerializeField] private int _baseHeight = 34;
        [Tooltip("Peak-to-trough variation added on top of the base height, in voxels.")]
        [SerializeField] private int _terrainAmplitude = 22;
        [Tooltip("How quickly the ground changes. Smaller = broader hills, larger = noisier.")]
        [SerializeField] private float _terrainFrequency = 0.008f;
        [Tooltip("Noise octaves. One biome, one noise stack, one pass — this is the whole stack.")]
        [SerializeField, Range(1, 6)] private int _terrainOctaves = 4;
        [Tooltip("Voxels of soil laid over stone before the surface block.")]
        [SerializeField] private int _soilDepth = 4;

        public int Seed { get { return _seed; } }
        /// <summary>
        /// Flat ground is kept at least one voxel above the bottom and below the top. With the
        /// default height of 96, any stored value lands in 1..95.
        /// </summary>
        public int BaseHeight { get { return Mathf.Clamp(_baseHeight, 1, HeightInVoxels - 1); } }
        public int TerrainAmplitude { get { return Mathf.Max(0, _terrainAmplitude); } }
        /// <summary>
        /// Floored at a tiny positive value instead of 0, so the frequency never reads as zero or
        /// negative.
        /// </summary>
        public float TerrainFrequency { get { return Mathf.Max(0.00001f, _terrainFrequency); } }
        /// <summary>
        /// Matches the Range attribute's slider bounds. The getter still bounds a serialized value
        /// that lies outside them.
        /// </summary>
        public int TerrainOctaves { get { return Mathf.Clamp(_terrainOctaves, 1, 6); } }
        public int SoilDepth { get { return Mathf.Max(0, _soilDepth); } }

        [Header("Streaming")]
        [Tooltip("Chunk radius around a player that must be resident and meshed. 8 chunks = 128 m, comfortably past the 100 m the soak criterion allows pop-in inside of.")]
        [SerializeField] private int _streamRadiusChunks = 8;
        [Tooltip("Extra chunks kept resident past the stream radius before being unloaded. Pure hysteresis: without it, standing on a chunk border thrashes load/unload.")]
        [SerializeField] private int _unloadPaddingChunks = 2;
        [Tooltip("Chunks built per simulation tick. A cap, not a target — it is what stops a teleport turning into a multi-second freeze while 300 chunks mesh at once.")]
        [SerializeField] private int _chunkBuildsPerTick = 6;

        public int StreamRadiusChunks { get { return Mathf.Max(1, _streamRadiusChunks); } }
        /// <summary>
        /// Padding may be 0, while the radius and per-tick cap floor at 1. For the same reason
        /// Configure's "keep" value for padding is -1 rather than 0.
        /// </summary>
        public int UnloadPaddingChunks { get { return Mathf.Max(0, _unloadPaddingChunks); } }
        public int ChunkBuildsPerTick { get { return Mathf.Max(1, _chunkBuildsPerTick); } }

        [Header("Resource nodes (M4-E2)")]
        [Tooltip("Node clusters in the world. Clusters, not scatter: finding one should be a small event, not a chore.")]
        [SerializeField] private int _nodeClusterCount = 220;
        [Tooltip("Radius of one cluster, in voxels.")]
        [SerializeField] private int _nodeClusterRadius = 7;
        [Tooltip("Nodes packed into one cluster.")]
        [SerializeField] private int _nodesPerCluster = 14;

        /// <summary>
        /// Zero clusters is a valid setting, while a cluster's radius and node count floor at 1.
        /// </summary>
        public int NodeClusterCount { get { return Mathf.Max(0, _nodeClusterCount); } }
        public int NodeClusterRadius { get { return Mathf.Max(1, _nodeClusterRadius); } }
        public int NodesPerCluster { get { return Mathf.Max(1, _nodesPerCluster); } }

        [Header("Digging (W5/W6)")]
        [Tooltip("Building-resource units one dug terrain voxel yields. Pegged so that one voxel dug pays for exactly one voxel of barrier — digging is meant to be a viable but inefficient way to earn building resource, so seams stay the efficient route and nobody profits from grinding tunnels. Flat across grass, soil and rock.")]
        [SerializeField] private int _digYieldPerVoxel = 1;

        [Tooltip("How far a raider can reach to dig, in metres.")]
        [SerializeField] private float _digReach = 5f;

        /// <summary>
        /// A yield of 0 is allowed. Reach floors at 0.5 m, so a reach of 0 or below still reads as
        /// a usable distance.
        /// </summary>
        public int DigYieldPerVoxel { get { return Mathf.Max(0, _digYieldPerVoxel); } }
        public float DigReach { get { return Mathf.Max(0.5f, _digReach); } }

        [Header("Persistence (W1/W2/W3)")]
        [Tooltip("Voxel changes in one chunk's log before it is replaced by a snapshot of that chunk's actual voxels. A heavily excavated chunk should cost what its contents cost, not what its history cost.")]
        [SerializeField] private int _chunkSnapshotThreshold = 512;

        [Tooltip("Snapshots kept per chunk. This is how far back in time a world can be rebuilt: one snapshot would mean nothing older than the last compaction is readable.")]
        [SerializeField] private int _chunkSnapshotRetention = 3;

        /// <summary>
        /// Both floor at 1, so a threshold of 0 never reads as zero and retention always keeps at
        /// least one snapshot.
        /// </summary>
        public int ChunkSnapshotThreshold { get { return Mathf.Max(1, _chunkSnapshotThreshold); } }
        public int ChunkSnapshotRetention { get { return Mathf.Max(1, _chunkSnapshotRetention); } }

        [Header("Spawn")]
        [Tooltip("Height above the ground the world spawn point sits, in metres.")]
        [SerializeField] private float _spawnClearance = 1.5f;

        /// <summary>
        /// A negative clearance reads as 0.
        /// </summary>
        public float SpawnClearance { get { return Mathf.Max(0f, _spawnClearance); } }

        /// <summary>
        /// Generation radius in metres, for the simulation's resident range.
        /// </summary>
        public float StreamRadiusMetres { get { return StreamRadiusChunks * ChunkSize * VoxelSize; } }

        /// <summary>
        /// Overrides the configured values. An argument left at its default keeps
        /// the configured value.
        /// </summary>
        public void Configure(
            int sizeInChunks = 0,
            int heightInVoxels = 0,
            int streamRadiusChunks = 0,
            int unloadPaddingChunks = -1,
            int chunkBuildsPerTick = 0,
            int seed = 0,
            int nodeClusterCount = -1,
            int chunkSnapshotThreshold = 0,
            int chunkSnapshotRetention = 0,
            int digYieldPerVoxel = -1)
        {
            // Fields whose getters floor at 1 use 0 as the "keep" value, so only a positive
            // argument writes. Fields where 0 is meaningful use -1 instead. Chunk size, voxel size
            // and terrain shape are never touched here, so a new extent is measured in the
            // existing chunk size.
            if (sizeInChunks > 0)
            {
                _sizeInChunks = sizeInChunks;
            }

            if (heightInVoxels > 0)
            {
                _heightInVoxels = heightInVoxels;
            }

            if (streamRadiusChunks > 0)
            {
                _streamRadiusChunks = streamRadiusChunks;
            }

            // Padding of 0 is a real setting, so only a negative argument keeps the configured
            // value.
            if (unloadPaddingChunks >= 0)
            {
                _unloadPaddingChunks = unloadPaddingChunks;
            }

            if (chunkBuildsPerTick > 0)
            {
                _chunkBuildsPerTick = chunkBuildsPerTick;
            }

            // Zero means "keep", so a seed of 0 can only come from the asset itself, never from
            // this call.
            if (seed != 0)
            {
                _seed = seed;
            }

            // A count of 0 turns node clusters off, so -1 is the sentinel for "keep".
            if (nodeClusterCount >= 0)
            {
                _nodeClusterCount = nodeClusterCount;
            }

            // The written values are raw. They still pass through the getters' floors when read,
            // although the `> 0` checks already keep these two at 1 or above.
            if (chunkSnapshotThreshold > 0)
            {
                _chunkSnapshotThreshold = chunkSnapshotThreshold;
            }

            if (chunkSnapshotRetention > 0)
            {
                _chunkSnapshotRetention = chunkSnapshotRetention;
            }

            // A yield of 0 is allowed, so only a negative argument leaves the configured yield in
            // place.
            if (digYieldPerVoxel >= 0)
            {
                _digYieldPerVoxel = digYieldPerVoxel;
            }
        }
    }

    [System.Serializable]
    public sealed class MovementSettings
    {
        /// <summary>
        /// Every movement value is returned exactly as serialized. Only JumpVelocity guards its
        /// inputs.
        /// </summary>
        [SerializeField] private float _walkSpeed = 4.5f;
        [SerializeField] private float _runSpeed = 7.5f;
        [Tooltip("Peak height of a standing jump, in metres.")]
        [SerializeField] private float _jumpHeight = 1.2f;
        [Tooltip("Multiplier applied to jump height while jump boots are equipped (M3).")]
        [SerializeField] private float _jumpBootsMultiplier = 5f;
        [Tooltip("Downward acceleration, metres per second squared (positive number).")]
        [SerializeField] private float _gravity = 24f;
        [Tooltip("Terminal fall speed, metres per second.")]
        [SerializeField] private float _maxFallSpeed = 55f;
        [Tooltip("Terminal fall speed while a parachute is deployed (M3).")]
        [SerializeField] private float _parachuteFallSpeed = 3f;

        [Tooltip("How much steering authority the raider has while airborne (0 = none, 1 = full).")]
        [SerializeField, Range(0f, 1f)] private float _airControl = 0.4f;

        [Tooltip("How fast ground movement reaches target speed, metres per second squared.")]
        [SerializeField] private float _groundAcceleration = 60f;

        [Tooltip("Small downward velocity held while grounded so the raider stays glued to slopes and steps.")]
        [SerializeField] private float _groundStickVelocity = 2f;

        [SerializeField] private float _capsuleHeight = 1.8f;
        [SerializeField] private float _capsuleRadius = 0.35f;

        /// <summary>
        /// Nothing here ties this to WorldSettings.VoxelSize. If the voxel size grows, this value
        /// has to be raised by hand to stay above it.
        /// </summary>
        [Tooltip("Maximum step height the raider walks up without jumping. Must stay above one voxel (M4): open-world terrain is a staircase of whole voxels, so anything below 1 m means a raider cannot walk up a gentle hill at all.")]
        [SerializeField] private float _stepOffset = 1.05f;
        [Tooltip("Steepest walkable slope, in degrees.")]
        [SerializeField] private float _slopeLimit = 50f;

        [Tooltip("Mouse look sensitivity, degrees per unit of mouse delta.")]
        [SerializeField] private float _lookSensitivity = 0.12f;
        [Tooltip("Vertical look clamp, in degrees from horizontal.")]
        [SerializeField] private float _lookPitchLimit = 89f;
        [Tooltip("Eye height above the capsule's feet, in metres.")]
        [SerializeField] private float _eyeHeight = 1.65f;

        public float WalkSpeed { get { return _walkSpeed; } }
        public float RunSpeed { get { return _runSpeed; } }
        public float JumpHeight { get { return _jumpHeight; } }
        public float JumpBootsMultiplier { get { return _jumpBootsMultiplier; } }
        public float Gravity { get { return _gravity; } }
        public float MaxFallSpeed { get { return _maxFallSpeed; } }
        public float ParachuteFallSpeed { get { return _parachuteFallSpeed; } }
        public float AirControl { get { return _airControl; } }
        public float GroundAcceleration { get { return _groundAcceleration; } }
        public float GroundStickVelocity { get { return _groundStickVelocity; } }
        public float CapsuleHeight { get { return _capsuleHeight; } }
        public float CapsuleRadius { get { return _capsuleRadius; } }
        public float StepOffset { get { return _stepOffset; } }
        public float SlopeLimit { get { return _slopeLimit; } }
        public float LookSensitivity { get { return _lookSensitivity; } }
        public float LookPitchLimit { get { return _lookPitchLimit; } }
        public float EyeHeight { get { return _eyeHeight; } }

        /// <summary>Launch velocity so the jump peaks at <see cref="JumpHeight"/> under current gravity.</summary>
        public float JumpVelocity
        {
            // Solves v² = 2gh for the launch speed. The defaults give √(2 × 24 × 1.2) = √57.6 ≈
            // 7.59 m/s. Gravity is floored at 0.01 and height at 0, so the square root never sees
            // a negative, and a height of 0 gives 0. JumpBootsMultiplier is not applied here.
            get { return Mathf.Sqrt(2f * Mathf.Max(0.01f, _gravity) * Mathf.Max(0f, _jumpHeight)); }
        }
    }

    [System.Serializable]
    public sealed class NetworkSettings
    {
        [Tooltip("Simulation ticks per second. Movement is simulated in fixed steps of 1/TickRate.")]
        [SerializeField] private int _tickRate = 30;
        [Tooltip("Default port for the local server.")]
        [SerializeField] private ushort _port = 7770;
        [Tooltip("Address a client connects to when joining a local session.")]
        [SerializeField] private string _defaultClientAddress = "127.0.0.1";

        [Tooltip("Position error (metres) the owning client tolerates before snapping to the server state.")]
        [SerializeField] private float _reconcileTolerance = 0.1f;
        [Tooltip("Position error (metres) above which the client hard-snaps instead of easing.")]
        [SerializeField] private float _reconcileSnapDistance = 2f;

        /// <summary>
        /// The getter does not clamp this. Read against RunSpeed as its tooltip says, the defaults
        /// give 7.5 × 1.5 = 11.25 m/s.
        /// </summary>
        [Tooltip("Multiplier on top of run speed that the server treats as an impossible move and rejects.")]
        [SerializeField] private float _serverSpeedTolerance = 1.5f;

        [Tooltip("Seconds the speed check averages over (W17). Per-tick checking refuses a laggy player whose inputs arrive bunched through no fault of their own; a window lets a burst through and still refuses sustained excess.")]
        [SerializeField] private float _serverSpeedWindowSeconds = 1f;

        [Tooltip("Input commands the server will process from one client in a single tick (anti flood).")]
        [SerializeField] private int _maxQueuedInputsPerTick = 5;

        [Tooltip("How quickly other players' bodies ease toward their replicated position (higher = snappier).")]
        [SerializeField] private float _remoteSmoothing = 18f;

        [Tooltip("Ticks of predicted input the owning client keeps for reconciliation.")]
        [SerializeField] private int _inputHistoryTicks = 64;

        public int TickRate { get { return Mathf.Max(1, _tickRate); } }
        /// <summary>
        /// Uses the floored TickRate, so the division never has a zero denominator.
        /// </summary>
        public float TickInterval { get { return 1f / TickRate; } }
        public ushort Port { get { return _port; } }
        public string DefaultClientAddress { get { return _defaultClientAddress; } }
        public float ReconcileTolerance { get { return _reconcileTolerance; } }
        public float ReconcileSnapDistance { get { return _reconcileSnapDistance; } }
        public float ServerSpeedTolerance { get { return _serverSpeedTolerance; } }
        /// <summary>
        /// Floored at 0.05 s, which is about 1.5 ticks at 30 Hz. The default of 1 s spans 30 ticks.
        /// </summary>
        public float ServerSpeedWindowSeconds { get { return Mathf.Max(0.05f, _serverSpeedWindowSeconds); } }
        /// <summary>
        /// At least one input per tick is always processed, so a stored 0 or negative value still
        /// lets a client move.
        /// </summary>
        public int MaxQueuedInputsPerTick { get { return Mathf.Max(1, _maxQueuedInputsPerTick); } }
        public float RemoteSmoothing { get { return _remoteSmoothing; } }
        /// <summary>
        /// Floored at 8 ticks. The default of 64 ticks covers about 2.1 s at 30 Hz.
        /// </summary>
        public int InputHistoryTicks { get { return Mathf.Max(8, _inputHistoryTicks); } }
    }
}
