using System.Collections.Generic;
using Zalratix.Config;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Marks a GameObject as a battleship base (one per team) and now hosts its
    /// voxel plot: on Awake the PlotSettings-sized plot is built, an optional
    /// BaseDefinition is stamped into it, and every chunk is meshed.
    ///
    /// This is the M2.9 seam — per-chunk mesh generation, dirty-chunk rebuild after
    /// a voxel edit, and a destruction entry point — with the real mesh coming from
    /// <see cref="GreedyMesher"/> and shared three-material greybox looks.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class VoxelPlotBehaviour : MonoBehaviour
    {
        /// <summary>
        /// With no definition assigned, Awake leaves the plot all Empty and EntranceSpawnPosition
        /// falls back to this transform's position.
        /// </summary>
        [Header("Content")]
        [Tooltip("Base definition to load on Awake. Leave empty to start from an all-air plot.")]
        [SerializeField] BaseDefinition _baseDefinition;

        [Header("Greybox materials (index = voxel type - 1)")]
        [Tooltip("Solid.")]
        [SerializeField] Material _solidMaterial;
        [Tooltip("Flammable — the only raid-destructible voxel.")]
        [SerializeField] Material _flammableMaterial;
        [Tooltip("Decorative / paint.")]
        [SerializeField] Material _decorativeMaterial;

        [Tooltip("M2.1-T5: optional shared look. Any slot filled in here wins over " +
                 "the three greybox materials above; empty slots fall back to them.")]
        [SerializeField] SurfaceMaterialSet _materialSet;

        // Indexed like ChunkMeshData's submeshes: by voxel type - 1.
        Material[] _materials;
        /// <summary>
        /// Each chunk keeps one view, created on first rebuild and reused afterwards.
        /// </summary>
        readonly Dictionary<VoxelChunk, ChunkView> _views = new Dictionary<VoxelChunk, ChunkView>();
        /// <summary>
        /// A single mesh buffer is shared by all rebuilds; each chunk's data is applied to its mesh
        /// before the next chunk is built.
        /// </summary>
        readonly ChunkMeshData _meshData = new ChunkMeshData();

        public VoxelPlot Plot { get; private set; }
        public float VoxelSize => _voxelSize;
        public BaseDefinition Definition => _baseDefinition;
        public Bounds WorldBounds
        {
            get
            {
                // Before Awake builds the plot, the bounds fall back to a unit cube.
                Vector3 size = Plot != null ? (Vector3)Plot.SizeInVoxels * _voxelSize : Vector3.one;
                return new Bounds(transform.TransformPoint(size * 0.5f), size);
            }
        }

        public Vector3 EntranceSpawnPosition =>
            _baseDefinition != null
                ? transform.TransformPoint(_baseDefinition.SpawnPositionLocal(_voxelSize))
                : transform.position;

        /// <summary>
        /// The default of 1 holds until Awake reads the configured voxel size; world and voxel
        /// conversions made before then use 1.
        /// </summary>
        float _voxelSize = 1f;

        void Awake()
        {
            // The voxel size must be read before any mesh is built or conversion runs, because
            // both use it.
            PlotSettings settings = GameConfigProvider.Current.Plot;
            _voxelSize = settings.VoxelSize;

            // One submesh per opaque voxel type, indexed by type (air unused).
            _materials = new Material[VoxelTypeExtensions.Count];
            // Each slot is resolved separately, so a shared set can override one type and leave
            // the others on their greybox material.
            _materials[ChunkMeshData.SubMeshIndexOf(VoxelType.Solid)] = Resolve(VoxelType.Solid, _solidMaterial);
            _materials[ChunkMeshData.SubMeshIndexOf(VoxelType.Flammable)] = Resolve(VoxelType.Flammable, _flammableMaterial);
            _materials[ChunkMeshData.SubMeshIndexOf(VoxelType.Decorative)] = Resolve(VoxelType.Decorative, _decorativeMaterial);
            // Any slot left unset (or filled with a 3-material set) falls back to
            // the base Solid material so the renderer is still fully covered.
            for (int i = 0; i < _materials.Length; i++)
            {
                // The array has a slot for every possible type, not just the three set above, so
                // unset slots are filled with Solid's material to keep the renderer's material
                // list complete.
                if (_materials[i] == null)
                    _materials[i] = _materials[ChunkMeshData.SubMeshIndexOf(VoxelType.Solid)];
            }

            Plot = new VoxelPlot(settings.SizeInVoxels, settings.ChunkSize);
            if (_baseDefinition != null)
                _baseDefinition.ApplyTo(Plot);

            // A new plot starts with no dirty chunks, so this pass only meshes what the base
            // definition stamped. An all-Empty plot gets no views until its first edit.
            RebuildDirtyChunks();
        }

        void OnDestroy()
        {
            // Meshes made at runtime outlive their objects, so each chunk's goes with the plot.
            foreach (ChunkView view in _views.Values) view.DestroyMesh();
        }

        /// <summary>Edits one voxel (used by the dev destruction helpers). Re-meshing
        /// happens via the dirty-chunk path, like a replicated edit would trigger.</summary>
        public bool SetVoxel(Vector3Int voxel, VoxelType type)
        {
            if (Plot == null || !Plot.SetVoxel(voxel, type)) return false;
            RebuildDirtyChunks();
            return true;
        }

        /// <summary>Burn timer fired: removes raider-damaged flammable voxels around a
        /// voxel and re-meshes. Returns how many voxels were destroyed.</summary>
        public int BurnFlammable(Vector3Int centreVoxel, int radius)
        {
            if (Plot == null) return 0;
            int destroyed = Plot.BurnFlammable(centreVoxel, radius);
            // If nothing burned, no chunk was dirtied, so the rebuild is skipped.
            if (destroyed > 0) RebuildDirtyChunks();
            return destroyed;
        }

        /// <summary>World-space variant used by the editor destruction test hook.</summary>
        public int BurnFlammableAt(Vector3 worldPosition, int radius) =>
            BurnFlammable(WorldToVoxel(worldPosition), radius);

        public bool HasFlammableNear(Vector3 worldPosition, int radius) =>
            Plot != null && Plot.HasFlammableNear(WorldToVoxel(worldPosition), radius);

        // Chunks marked dirty since the last rebuild. Reused (never reallocated) so
        // the per-edit path stays GC-free.
        readonly List<VoxelChunk> _rebuildScratch = new List<VoxelChunk>();

        public void RebuildDirtyChunks()
        {
            if (Plot == null) return;

            // Snapshot dirty chunks before meshing so edits during a rebuild queue
            // for the next pass instead of being lost.
            _rebuildScratch.Clear();
            // The list is filled before any meshing so chunks are not marked clean while
            // DirtyChunks is still being enumerated.
            foreach (VoxelChunk chunk in Plot.DirtyChunks())
                _rebuildScratch.Add(chunk);

            for (int i = 0; i < _rebuildScratch.Count; i++)
            {
                VoxelChunk dirty = _rebuildScratch[i];
                GreedyMesher.Build(Plot, dirty, _voxelSize, _meshData);

                ChunkView view = ViewFor(dirty);
                view.Apply(_meshData);
                // The dirty flag is cleared only after the mesh is applied, so a failure partway
                // through leaves the chunk queued for the next pass.
                dirty.ClearDirty();
            }
        }

        public Vector3Int WorldToVoxel(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition) / _voxelSize;
            // Flooring, not truncating, keeps points just below or behind the plot origin at -1
            // instead of 0.
            return new Vector3Int(Mathf.FloorToInt(local.x), Mathf.FloorToInt(local.y), Mathf.FloorToInt(local.z));
        }

        public Vector3 VoxelToWorldCenter(Vector3Int voxel)
        {
            // Adding half a voxel moves from the voxel's corner to its centre before scaling by
            // the voxel size.
            Vector3 local = ((Vector3)voxel + new Vector3(0.5f, 0.5f, 0.5f)) * _voxelSize;
            return transform.TransformPoint(local);
        }

        Material Resolve(VoxelType type, Material fallback)
        {
            Material shared = _materialSet != null ? _materialSet.For(type) : null;
            // The explicit null check is there so that a destroyed Unity material also falls back.
            return shared != null ? shared : fallback;
        }

        ChunkView ViewFor(VoxelChunk chunk)
        {
            if (_views.TryGetValue(chunk, out ChunkView view)) return view;

            // Each view is parented under this transform, so the plot's transform moves, rotates
            // and scales every chunk.
            view = ChunkView.Create(transform, chunk, _voxelSize, _materials);
            _views.Add(chunk, view);
            return view;
        }

        /// <summary>One mesh + filter + collider per plot chunk. M2.9 will parent
        /// these to the network-owned plot root; for now they live under the plot.</summary>
        sealed class ChunkView
        {
            readonly Mesh _mesh;
            readonly MeshFilter _filter;
            readonly MeshCollider _collider;

            ChunkView(Mesh mesh, MeshFilter filter, MeshCollider collider)
            {
                _mesh = mesh;
                _filter = filter;
                _collider = collider;
            }

            public static ChunkView Create(Transform parent, VoxelChunk chunk, float voxelSize, Material[] materials)
            {
                var go = new GameObject($"Chunk {chunk.ChunkCoord.x},{chunk.ChunkCoord.y},{chunk.ChunkCoord.z}");
                go.transform.SetParent(parent, false);
                // The chunk sits at its voxel origin times the voxel size, so mesh vertices stay
                // local to the chunk.
                go.transform.localPosition = (Vector3)chunk.OriginInVoxels * voxelSize;
                go.transform.localRotation = Quaternion.identity;
                go.transform.localScale = Vector3.one;

                var mesh = new Mesh { name = go.name };
                mesh.MarkDynamic();

                MeshFilter filter = go.AddComponent<MeshFilter>();
                filter.sharedMesh = mesh;

                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterials = materials;

                MeshCollider collider = go.AddComponent<MeshCollider>();
                return new ChunkView(mesh, filter, collider);
            }

            public void Apply(ChunkMeshData data)
            {
                data.ApplyTo(_mesh);
                _filter.sharedMesh = _mesh;

                // MeshCollider needs refreshing per rebuild (CONCERNS.md has the
                // cost note); an empty chunk just drops back to no collider.
                _collider.sharedMesh = null;
                if (!data.IsEmpty)
                    _collider.sharedMesh = _mesh;
            }

            public void DestroyMesh() => Destroy(_mesh);
        }
    }
}
