/*
 * Builds or loads a voxel world when the component wakes, then streams chunks around registered
 * viewer transforms and meshes changed ones every frame while AutoStep is set. A step turns each
 * viewer into a chunk coordinate and asks the residency plan what to load and unload. It loads up
 * to the per-tick build budget, evicts only when budget is left over, and then remeshes every
 * dirty chunk into a ChunkView. Views are keyed by chunk coordinate and go back to a stack for
 * reuse on eviction or when the world is replaced. The material array built in Awake is handed to
 * every newly created view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.World
{
    [DisallowMultipleComponent]
    public sealed class StreamedWorldBehaviour : MonoBehaviour
    {
        [Header("Content")]
        [Tooltip("World name on disk. Left empty, the default world is used.")]
        [SerializeField] private string _worldName = "world";

        [Tooltip("Load a saved world on Awake, and create one if there is none.")]
        [SerializeField] private bool _loadOnAwake = true;

        [Tooltip("Override the config seed. Zero uses GameConfig's.")]
        [SerializeField] private int _seedOverride;

        public VoxelWorld World { get; private set; }
        public float VoxelSize => _settings != null ? _settings.VoxelSize : 1f;
        public double SimTime { get; set; }
        public int ResidentChunks => World?.ResidentChunkCount ?? 0;
        public int ChunksBuiltTotal => _chunksBuiltTotal;
        public int ChunksEvictedTotal => _chunksEvictedTotal;
        /// <summary>
        /// _rebuildScratch is emptied at the end of every rebuild, so outside a rebuild this rests
        /// on the load queue and the last step's build count. A step that loaded the final queued
        /// chunk still reads as unsettled until a later step loads none.
        /// </summary>
        public bool IsSettled => _residency.ToLoad.Count == 0 && _rebuildScratch.Count == 0 && _lastStepBuilds == 0;
        public bool AutoStep { get; set; } = true;
        /// <summary>
        /// Raised once for each chunk that EnsureResident returns non-null, during the load loop
        /// and before that chunk is meshed later in the same step.
        /// </summary>
        public event Action<Vector3Int> ChunkBecameResident;

        [Header("Materials (index = voxel type - 1)")]
        [SerializeField] private Material _solidMaterial;
        [SerializeField] private Material _flammableMaterial;
        [SerializeField] private Material _decorativeMaterial;
        [SerializeField] private Material _resourceBuildingMaterial;
        [SerializeField] private Material _resourceCraftingMaterial;
        [Tooltip("The one-voxel top layer you walk on.")]
        [SerializeField] private Material _grassMaterial;
        [Tooltip("Dirt between grass and stone — the brown in a terrace face.")]
        [SerializeField] private Material _soilMaterial;

        [Tooltip("Optional shared look. Any slot filled in here wins over the materials above. Left empty for the world on purpose: the set is shared with a claim's plot, where Decorative is signage rather than ground.")]
        [SerializeField] private SurfaceMaterialSet _materialSet;

        private WorldSettings _settings;
        private Material[] _materials;
        private readonly ChunkResidencyPlan _residency = new ChunkResidencyPlan();
        private readonly ChunkMeshData _meshData = new ChunkMeshData();
        private readonly Dictionary<Vector3Int, ChunkView> _views = new Dictionary<Vector3Int, ChunkView>();
        private readonly Stack<ChunkView> _viewPool = new Stack<ChunkView>();
        private readonly List<Transform> _viewers = new List<Transform>();
        private readonly List<Vector3Int> _viewerChunks = new List<Vector3Int>();
        private readonly List<VoxelChunk> _rebuildScratch = new List<VoxelChunk>();
        private Transform _chunkRoot;
        private int _chunksBuiltTotal;
        private int _chunksEvictedTotal;
        private int _lastStepBuilds;

        private void Awake()
        {
            _settings = GameConfigProvider.Current.World;
            // Slots are indexed through ChunkMeshData.SubMeshIndexOf, so Assign writes each type's
            // material where that type's sub-mesh will look for it.
            _materials = new Material[8];
            Assign(VoxelType.Solid, _solidMaterial);
            Assign(VoxelType.Flammable, _flammableMaterial);
            Assign(VoxelType.Decorative, _decorativeMaterial);
            Assign(VoxelType.ResourceBuilding, _resourceBuildingMaterial);
            Assign(VoxelType.ResourceCrafting, _resourceCraftingMaterial);
            Assign(VoxelType.Grass, _grassMaterial);
            Assign(VoxelType.Soil, _soilMaterial);
            // Slot 7 is filled directly rather than through Assign, so the material set is never
            // consulted for it; it takes soil when set and grass otherwise.
            _materials[7] = _soilMaterial != null ? _soilMaterial : _grassMaterial;
            // Runs after every assignment so that any slot still empty falls back to the Solid
            // material.
            FillMaterialGaps();

            var rootGameObject = new GameObject("Chunks");
            _chunkRoot = rootGameObject.transform;
            // Passing false keeps the new object's zero local position, so the root coincides with
            // this transform, which WorldToVoxel and VoxelToWorldCenter also measure from.
            _chunkRoot.SetParent(transform, false);

            if (_loadOnAwake)
            {
                LoadOrCreate();
            }
            else
            {
                // With loading off, a fresh world is generated from the override seed, or from the
                // config seed when that is zero.
                Create(_seedOverride);
            }
        }

        public void Create(int seed)
        {
            // Views must be released and the old world's chunks evicted before World is replaced;
            // on the very first call World is still null and only the view map is cleared.
            ReleaseAllViews();
            var generator = new TerrainGenerator(_settings, seed);
            World = new VoxelWorld(_settings, generator);
            SimTime = 0;
        }

        public void LoadOrCreate()
        {
            // Only a server process reads or writes a save; any other process generates terrain
            // locally from the same seed.
            if (!IsServerProcess())
            {
                Create(_seedOverride);
                return;
            }

            ReleaseAllViews();
            var opened = WorldPersistence.Open(_worldName, _settings, _seedOverride);
            World = opened.World;
            SimTime = opened.SimTime;

            if (opened.IsNew)
            {
                Debug.Log($"[Zalratix] No saved world '{_worldName}'; generated a fresh one from " +
                          $"seed {World.Seed}.");
            }
            else
            {
                Debug.Log($"[Zalratix] Opened world '{_worldName}': seed {World.Seed}, " +
                          $"tick {World.CurrentTick}" +
                          (opened.Migrated ? ", migrated from the old single-file format." : "."));
            }
        }

        public string Save()
        {
            // Returns null without touching disk when no world exists yet.
            return World != null ? WorldPersistence.Save(_worldName, World, SimTime) : null;
        }

        public long CurrentTick
        {
            get => World?.CurrentTick ?? 0;
            set { if (World != null) { World.CurrentTick = value; } }
        }

        /// <summary>
        /// The first argument starting with "-mode=" decides, compared without regard to case:
        /// "-mode=client" or "-MODE=Client" gives false, "-mode=server" gives true. With no such
        /// argument, such as a run from the editor, the process counts as a server.
        /// </summary>
        private static bool IsServerProcess()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("-mode=", StringComparison.OrdinalIgnoreCase))
                {
                    return !args[i].EndsWith("client", StringComparison.OrdinalIgnoreCase);
                }
            }

            return true;
        }

        public void AddViewer(Transform viewer)
        {
            // Null and already-registered viewers are ignored, so each transform contributes one
            // chunk coordinate per step.
            if (viewer != null && !_viewers.Contains(viewer))
            {
                _viewers.Add(viewer);
            }
        }

        public void RemoveViewer(Transform viewer)
        {
            _viewers.Remove(viewer);
        }

        private void Update()
        {
            if (AutoStep)
            {
                StreamStep();
            }
        }

        public void StreamStep()
        {
            if (World == null)
            {
                return;
            }

            CollectViewerChunks();
            _residency.Compute(_viewerChunks, World.ResidentCoords, World.ChunkCount,
                _settings.StreamRadiusChunks, _settings.UnloadPaddingChunks);

            _lastStepBuilds = 0;
            // Only loads that return non-null count against the budget, so coordinates where
            // EnsureResident returns null do not use it up.
            int budget = _settings.ChunkBuildsPerTick;

            IReadOnlyList<Vector3Int> toLoad = _residency.ToLoad;
            for (int i = 0; i < toLoad.Count && _lastStepBuilds < budget; i++)
            {
                if (World.EnsureResident(toLoad[i]) != null)
                {
                    _lastStepBuilds++;
                    ChunkBecameResident?.Invoke(toLoad[i]);
                }
            }

            // Eviction waits while loading is saturated. For example, with a budget of 4, a step
            // that loads 4 chunks evicts nothing, and its unloads are retried from the next step's
            // plan.
            if (_lastStepBuilds < budget)
            {
                EvictSurplus();
            }

            // Runs on every step regardless of the budget, so edits and freshly loaded chunks are
            // meshed in the same frame.
            RebuildDirtyChunks();
        }

        public int StreamUntilSettled(int maxSteps = 4096)
        {
            int steps = 0;
            while (steps < maxSteps)
            {
                StreamStep();
                steps++;
                // ToLoad was computed at the start of the step just run, so the loop stops after a
                // step whose plan was empty, not after the step that loaded the last chunk. The
                // return value counts that final step.
                if (_residency.ToLoad.Count == 0)
                {
                    break;
                }
            }

            return steps;
        }

        private void CollectViewerChunks()
        {
            _viewerChunks.Clear();
            // Walks backward so that RemoveAt on a destroyed viewer, which Unity reports as null,
            // does not skip the next entry.
            for (int i = _viewers.Count - 1; i >= 0; i--)
            {
                Transform viewer = _viewers[i];
                if (viewer == null)
                {
                    _viewers.RemoveAt(i);
                    continue;
                }
                _viewerChunks.Add(WorldToChunk(viewer.position));
            }
        }

        private void EvictSurplus()
        {
            IReadOnlyList<Vector3Int> toUnload = _residency.ToUnload;
            for (int i = 0; i < toUnload.Count; i++)
            {
                Vector3Int coord = toUnload[i];
                // The counter and the view release only happen when the world actually evicted the
                // chunk; otherwise its view stays mapped.
                if (World.Evict(coord))
                {
                    _chunksEvictedTotal++;
                    if (_views.TryGetValue(coord, out ChunkView view))
                    {
                        view.Release();
                        _views.Remove(coord);
                        // Pushed views are picked up again by ViewFor before any new one is
                        // created.
                        _viewPool.Push(view);
                    }
                }
            }
        }

        private void RebuildDirtyChunks()
        {
            // Dirty chunks are copied out first so that ClearDirty is never called while
            // DirtyChunks is still being enumerated.
            _rebuildScratch.Clear();
            foreach (VoxelChunk chunk in World.DirtyChunks())
            {
                _rebuildScratch.Add(chunk);
            }

            for (int i = 0; i < _rebuildScratch.Count; i++)
            {
                VoxelChunk chunk = _rebuildScratch[i];
                // _meshData is a single shared buffer, so each chunk's mesh has to be applied to
                // its view before the next chunk overwrites it.
                GreedyMesher.Build(World, chunk, _settings.VoxelSize, _meshData);
                ChunkView view = ViewFor(chunk);
                view.Apply(_meshData);
                // Cleared only after Apply, so a chunk leaves the dirty set once its new mesh is
                // on screen.
                chunk.ClearDirty();
                _chunksBuiltTotal++;
            }

            _rebuildScratch.Clear();
        }

        public Vector3Int WorldToChunk(Vector3 worldPosition)
        {
            Vector3Int voxel = WorldToVoxel(worldPosition);
            // Returns the zero coordinate when no world exists, which also lets viewers be
            // collected before a world is created.
            return World != null ? World.ChunkOf(voxel.x, voxel.y, voxel.z) : Vector3Int.zero;
        }

        public Vector3Int WorldToVoxel(Vector3 worldPosition)
        {
            // FloorToInt rather than truncation keeps negative positions in the right voxel. With
            // a voxel size of 0.5, local x 1.3 becomes 2.6 and then 2, while -0.2 becomes -0.4 and
            // then -1.
            Vector3 local = transform.InverseTransformPoint(worldPosition) / VoxelSize;
            return new Vector3Int(
                Mathf.FloorToInt(local.x),
                Mathf.FloorToInt(local.y),
                Mathf.FloorToInt(local.z));
        }

        public Vector3 VoxelToWorldCenter(Vector3Int voxel)
        {
            Vector3 local = ((Vector3)voxel + new Vector3(0.5f, 0.5f, 0.5f)) * VoxelSize;
            return transform.TransformPoint(local);
        }

        public Vector3 WorldSpawnPosition
        {
            get
            {
                Vector3Int size = _settings.SizeInVoxels;
                // Uses the middle column, so a 256-voxel-wide world spawns at column 128 and the
                // half-voxel offset centres the spawn on it. The clearance is added in world units
                // after the transform.
                int x = size.x / 2;
                int z = size.z / 2;
                int surface = World != null ? World.SurfaceHeight(x, z) : _settings.BaseHeight;
                Vector3 local = new Vector3(x + 0.5f, surface, z + 0.5f) * VoxelSize;
                return transform.TransformPoint(local) + Vector3.up * _settings.SpawnClearance;
            }
        }

        public bool SetVoxel(Vector3Int voxel, VoxelType type)
        {
            if (World == null || !World.SetVoxel(voxel, type))
            {
                return false;
            }
            // Remeshes straight away instead of waiting for the next StreamStep, so an edit shows
            // up even when AutoStep is off.
            RebuildDirtyChunks();
            return true;
        }

        private ChunkView ViewFor(VoxelChunk chunk)
        {
            // A chunk that already has a view keeps it; only a first mesh takes a view from the
            // pool or creates one.
            if (_views.TryGetValue(chunk.ChunkCoord, out ChunkView existing))
            {
                return existing;
            }

            string name = $"Chunk {chunk.ChunkCoord.x},{chunk.ChunkCoord.y},{chunk.ChunkCoord.z}";
            Vector3 originWorld = (Vector3)chunk.OriginInVoxels * VoxelSize;
            ChunkView view;
            if (_viewPool.Count > 0)
            {
                view = _viewPool.Pop();
                view.Reuse(name, originWorld);
            }
            else
            {
                view = ChunkView.Create(_chunkRoot, name, originWorld, _materials);
            }

            _views.Add(chunk.ChunkCoord, view);
            return view;
        }

        private void ReleaseAllViews()
        {
            foreach (KeyValuePair<Vector3Int, ChunkView> entry in _views)
            {
                // Pooled views are reused by ViewFor after the world is replaced, and
                // World?.EvictAll then drops the old world's chunks.
                entry.Value.Release();
                _viewPool.Push(entry.Value);
            }
            _views.Clear();
            World?.EvictAll();
        }

        private void Assign(VoxelType type, Material fallback)
        {
            // SurfaceMaterialSet.For(VoxelType) returns null for Grass and Soil, so those two
            // types always fall back to this component's own fields.
            Material fromSet = _materialSet != null ? _materialSet.For(type) : null;
            _materials[ChunkMeshData.SubMeshIndexOf(type)] = fromSet != null ? fromSet : fallback;
        }

        private void FillMaterialGaps()
        {
            // Without a Solid material there is nothing to fall back on, so any empty slots are
            // left null.
            Material floor = _materials[ChunkMeshData.SubMeshIndexOf(VoxelType.Solid)];
            if (floor == null)
            {
                return;
            }
            for (int i = 0; i < _materials.Length; i++)
            {
                if (_materials[i] == null)
                {
                    _materials[i] = floor;
                }
            }
        }

        [Header("Diagnostics")]
        [Tooltip("Draw the streaming state in the Game view. On by default: streaming's failure modes are invisible without it, and finding them by feel costs hours.")]
        [SerializeField] private bool _showDebugOverlay = true;

        private void OnGUI()
        {
            if (!_showDebugOverlay || World == null)
            {
                return;
            }

            // _viewerChunks is filled from the last viewer to the first, so entry 0 is the most
            // recently added viewer that is still alive.
            Vector3Int center = _viewerChunks.Count > 0 ? _viewerChunks[0] : Vector3Int.zero;
            string text =
                $"world  seed {World.Seed}   {_settings.SizeInChunks}²ch @ {_settings.ChunkSize}\n" +
                $"chunk  {center.x},{center.y},{center.z}   viewers {_viewers.Count}\n" +
                $"resident {World.ResidentChunkCount}   queued {_residency.ToLoad.Count}\n" +
                $"built {_chunksBuiltTotal}   evicted {_chunksEvictedTotal}\n" +
                $"diff {World.Diff.Count} voxel(s)";

            // The box is 88 pixels tall, anchored 8 pixels in from the left edge and 8 pixels
            // above the bottom of the screen.
            var rect = new Rect(8f, Screen.height - 96f, 320f, 88f);
            GUI.Box(rect, GUIContent.none);
            GUI.Label(new Rect(rect.x + 6f, rect.y + 4f, rect.width - 12f, rect.height - 8f), text);
        }
    }
}
