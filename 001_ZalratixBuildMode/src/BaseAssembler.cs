using System.Collections.Generic;
using Zalratix.Traps;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Turns a <see cref="BasePlan"/> into prefabs on the assembler (M2.1-T2).
    ///
    /// Rebuilds are diffs, not wipes. A piece whose id is unchanged keeps its game object
    /// across every rebuild; only pieces that left the plan are destroyed.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BaseAssembler : MonoBehaviour
    {
        [Tooltip("Parent for everything spawned. Left empty, pieces are parented to this object.")]
        [SerializeField] private Transform _container;

        /// <summary>
        /// Plan id to body and the component it was last synced from; a null body still counts
        /// here, which is why SpawnedCount can exceed LiveCount.
        /// </summary>
        private readonly Dictionary<int, Live> _live = new Dictionary<int, Live>();
        private readonly List<int> _scratchIds = new List<int>();
        private readonly HashSet<int> _surviving = new HashSet<int>();
        /// <summary>
        /// Reverse of _live for hit tests; only entries with a real body are added, and Despawn
        /// removes them.
        /// </summary>
        private readonly Dictionary<Transform, int> _idByRoot = new Dictionary<Transform, int>();

        [Tooltip("M2.1-T5: optional look for placed pieces, by surface role. Leave empty and " +
                 "every piece keeps its own prefab material.")]
        [SerializeField] private SurfaceMaterialSet _materialSet;

        private ComponentRegistry _registry;
        private PlacementGrid _grid;
        private Transform _plotRoot;

        public int SpawnedCount => _live.Count;

        /// <summary>The look applied to freshly spawned pieces. May be null.</summary>
        public SurfaceMaterialSet MaterialSet
        {
            get { return _materialSet; }
            set { _materialSet = value; }
        }

        /// <summary>
        /// How many placed pieces are actually standing. Equals <see cref="SpawnedCount"/>
        /// except for components whose prefab was missing or whose body has been destroyed.
        /// </summary>
        public int LiveCount
        {
            get
            {
                int live = 0;
                foreach (Live entry in _live.Values)
                {
                    // Unity's overloaded null check, so a body destroyed elsewhere stops counting
                    // even though its entry remains.
                    if (entry.Object != null)
                    {
                        live++;
                    }
                }

                return live;
            }
        }

        /// <summary>
        /// Runs on every spawned piece right after its prefab is instantiated and set up —
        /// the seam through which other layers attach without this class knowing about them.
        /// </summary>
        public System.Action<GameObject> AfterSpawn { get; set; }

        /// <summary>Runs just before an object whose definition is gone gets destroyed.</summary>
        public System.Action<GameObject> BeforeDespawn { get; set; }

        public void Initialise(ComponentRegistry registry, PlacementGrid grid, Transform plotRoot)
        {
            _registry = registry;
            _grid = grid;
            // Both fall back to this object, so PoseOf and Spawn never see a null parent after
            // Initialise.
            _plotRoot = plotRoot != null ? plotRoot : transform;

            if (_container == null)
            {
                _container = transform;
            }
        }

        /// <summary>
        /// Make the world match the plan. Pieces removed since the last call are destroyed;
        /// everything else is left untouched.
        /// </summary>
        public void Rebuild(BasePlan plan)
        {
            // Missing setup or plan is treated as an empty plan: every live piece is despawned.
            if (plan == null || _registry == null || _grid == null)
            {
                Clear();
                return;
            }

            // Snapshot the keys: despawning mutates the dictionary.
            _scratchIds.Clear();
            // Snapshot taken before syncing, so pieces spawned during this pass are never
            // considered for removal.
            foreach (int id in _live.Keys)
            {
                _scratchIds.Add(id);
            }

            _surviving.Clear();

            for (int i = 0; i < plan.Count; i++)
            {
                int id = plan.IdAt(i);
                // Ids are collected before syncing; any old id not seen here is despawned after
                // the loop.
                _surviving.Add(id);

                SyncOne(id, plan.Components[i]);
            }

            for (int i = 0; i < _scratchIds.Count; i++)
            {
                if (!_surviving.Contains(_scratchIds[i]))
                {
                    Despawn(_scratchIds[i]);
                }
            }
        }

        /// <summary>The game object for a plan id, or null if that piece has no prefab body.</summary>
        public GameObject ObjectForId(int id)
        {
            return _live.TryGetValue(id, out Live entry) ? entry.Object : null;
        }

        /// <summary>
        /// The plan id of the piece whose body this transform belongs to, or 0. Spawned
        /// pieces are remembered by their root transform; the walk up makes the answer hold
        /// for any collider on a prefab with children.
        /// </summary>
        public int IdForTransform(Transform hit)
        {
            for (Transform current = hit; current != null; current = current.parent)
            {
                // The first ancestor that is a spawned root wins; a transform outside every piece
                // walks to the scene root and yields 0.
                if (_idByRoot.TryGetValue(current, out int id))
                {
                    return id;
                }
            }

            return 0;
        }

        /// <summary>Forget every piece regardless of the plan (e.g. when leaving build mode).</summary>
        public void Clear()
        {
            _scratchIds.Clear();
            foreach (int id in _live.Keys)
            {
                _scratchIds.Add(id);
            }

            for (int i = 0; i < _scratchIds.Count; i++)
            {
                Despawn(_scratchIds[i]);
            }

            // Safety: a GameObject destroyed outside Despawn must not read as live, and must
            // not leave a stale root mapping behind (the map is cleared wholesale either way).
            _live.Clear();
            _idByRoot.Clear();
        }

        /// <summary>
        /// World position and rotation for a placement.
        ///
        /// Prefabs author their mesh centred on the local origin, so the footprint is what
        /// grounds them: a multi-cell piece is shifted by half of its extra cells so it
        /// spans those cells rather than straddling the one the player asked for.
        /// </summary>
        public void PoseOf(PlacedComponent component, ComponentDefinition definition,
                           out Vector3 position, out Quaternion rotation)
        {
            // Cell's lower corner in plot-local space; offsets below are added on top.
            Vector3 local = _grid.ToLocalPosition(component.Cell);
            // The footprint is rotated first, so a 2x1 turned once offsets along z instead of x.
            Vector3Int footprint = PlacementGrid.RotateFootprint(definition.Footprint,
                                                                 component.QuarterTurns);

            // Half of (footprint - 1) cells: zero for a 1x1, half a cell for a double.
            local.x += (footprint.x - 1) * 0.5f * _grid.CellSize;
            // Example: footprint 3 with cell size 2 shifts by (3 - 1) * 0.5 * 2 = 2 units.
            local.z += (footprint.z - 1) * 0.5f * _grid.CellSize;
            local.y += definition.HeightOffset;

            position = _plotRoot.TransformPoint(local);
            // The plot's rotation applies first, so quarter turns stay relative to the plot, not
            // the world.
            rotation = _plotRoot.rotation *
                       Quaternion.Euler(0f, component.QuarterTurns * 90f, 0f);
        }

        private void SyncOne(int id, PlacedComponent component)
        {
            if (!_live.TryGetValue(id, out Live existing))
            {
                Spawn(id, component);
                return;
            }

            if (Matches(existing.Component, component))
            {
                return;
            }

            // Same id, different make: the player swapped the piece, not moved it, so a
            // swap always reseats like a fresh spawn.
            if (existing.Component.ComponentId != component.ComponentId)
            {
                Despawn(id);
                Spawn(id, component);
                return;
            }

            ComponentDefinition definition = _registry.Find(component.ComponentId);
            // A piece with no body, or whose definition has since disappeared, just records the
            // new data without moving anything. A moved or re-set body takes the new setting too.
            if (definition != null && existing.Object != null)
            {
                PoseOf(component, definition, out Vector3 position, out Quaternion rotation);
                existing.Object.transform.SetPositionAndRotation(position, rotation);
                existing.Object.name = NameFor(definition, component);
                if (definition.HasSetting)
                {
                    existing.Object.GetComponentInChildren<IConfigurablePiece>(true)
                            ?.SetSetting(definition.ResolveSetting(component.Setting));
                }
            }

            existing.Component = component;
            // Live is a struct, so the modified copy must be written back into the dictionary.
            _live[id] = existing;
        }

        private void Spawn(int id, PlacedComponent component)
        {
            ComponentDefinition definition = _registry.Find(component.ComponentId);
            // A piece without a prefab still gets an entry, so it keeps its id and stays in
            // SpawnedCount.
            if (definition == null || definition.Prefab == null)
            {
                // No visual, but the piece is still part of the graph.
                _live[id] = new Live { Object = null, Component = component };
                return;
            }

            PoseOf(component, definition, out Vector3 position, out Quaternion rotation);

            // Parented under the container with the world pose from PoseOf.
            GameObject instance = Instantiate(definition.Prefab, position, rotation, _container);
            instance.name = NameFor(definition, component);

            // M2.1-T5: dress the fresh body for its surface role, if it has one.
            SurfaceMaterials.Apply(instance, _materialSet, definition.SurfaceRole);
            // Searches inactive children too, so a trap nested in a disabled child still gets its
            // arm mode.
            instance.GetComponentInChildren<IArmableTrap>(true)?.SetArmMode(definition.ArmMode);

            // M3.2: wirable bodies show the definition's logic kind.
            if (definition.IsWirable)
            {
                instance.GetComponentInChildren<ILogicKindVisual>(true)?.SetLogicKind(definition.LogicKind);
            }

            // M2.1-T6 / M3.1: the piece's stored setting, resolved by its definition.
            if (definition.HasSetting)
            {
                // A stored 0 is passed to ResolveSetting, which maps it to the definition's value.
                instance.GetComponentInChildren<IConfigurablePiece>(true)
                        ?.SetSetting(definition.ResolveSetting(component.Setting));
            }

            // Runtime wiring goes last so it sees the finished pose, collider and setting values.
            AfterSpawn?.Invoke(instance);

            // The null check reads the body after AfterSpawn, so a callback that destroyed it
            // leaves a null body, not a destroyed one.
            _live[id] = new Live { Object = instance != null ? instance : null, Component = component };

            if (instance != null)
            {
                // Only the root transform is registered; IdForTransform walks up to reach it.
                _idByRoot[instance.transform] = id;
            }
        }

        private void Despawn(int id)
        {
            if (!_live.TryGetValue(id, out Live existing))
            {
                return;
            }

            // Removed before the callback so a re-entrant Despawn of the same id returns early.
            _live.Remove(id);

            if (existing.Object == null)
            {
                return; // an invisible component, or one whose body is already gone
            }

            // Unmapped while the transform is still readable; after destruction it could not be
            // found.
            _idByRoot.Remove(existing.Object.transform);

            // Release runtime wiring before destroying.
            BeforeDespawn?.Invoke(existing.Object);

            // Checked again because BeforeDespawn may have destroyed the object.
            if (existing.Object == null)
            {
                // The callback destroyed it itself.
                return;
            }

            // Destroy is deferred and only valid in play mode; in the editor the object must go
            // immediately.
            if (Application.isPlaying)
            {
                Destroy(existing.Object);
            }
            else
            {
                DestroyImmediate(existing.Object);
            }
        }

        private static string NameFor(ComponentDefinition definition, PlacedComponent component)
        {
            // Example: "Wall @ (2, 0, 3)".
            return $"{definition.DisplayName} @ {component.Cell}";
        }

        private static bool Matches(PlacedComponent a, PlacedComponent b)
        {
            return a.ComponentId == b.ComponentId &&
                   a.Cell == b.Cell &&
                   a.QuarterTurns == b.QuarterTurns &&
                   a.Setting == b.Setting;
        }

        private struct Live
        {
            public GameObject Object;
            public PlacedComponent Component;
        }
    }
}
