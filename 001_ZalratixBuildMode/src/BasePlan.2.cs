using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// The plan — an ordered list of placed components.
    /// </summary>
    public sealed class BasePlan
    {
        private readonly PlacementGrid _grid;
        private readonly ComponentRegistry _registry;

        /// <summary>
        /// This is a nesting counter. Changed fires only when the outermost batch ends.
        /// </summary>
        private int _batchDepth;
        private bool _changedDuringBatch;

        /// <summary>
        /// _components and _ids are parallel lists indexed alike. _occupancy maps each cell to a
        /// component index, and _indexById maps an id to its index. Both maps hold indices, so they
        /// must be rebuilt whenever an index shifts.
        /// </summary>
        private readonly List<PlacedComponent> _components = new List<PlacedComponent>();

        /// <summary> Stable id per index, parallel to <see cref="_components"/> so ids survive list mutation. </summary>
        private readonly List<int> _ids = new List<int>();

        private readonly Dictionary<Vector3Int, int> _occupancy = new Dictionary<Vector3Int, int>();
        private readonly Dictionary<int, int> _indexById = new Dictionary<int, int>();

        /// <summary> Wires between pieces, as ids. Empty while no port is wired. </summary>
        private readonly List<PlanLink> _links = new List<PlanLink>();

        /// <summary> Id issuer — monotonic, never reused between loads; Load restarts it. </summary>
        private int _nextId = 1;

        /// <summary>
        /// Source of funds. Defaults to unlimited so every plan that never sets
        /// this behaves exactly as it always has.
        /// </summary>
        public IBuildResourceLedger Resources { get; set; }

        /// <summary> What the current components cost to build. Updated on every change. </summary>
        public int TotalBuildCost { get; private set; }

        public IReadOnlyList<PlacedComponent> Components => _components;
        public int Count => _components.Count;
        public event Action Changed;

        public BasePlan(PlacementGrid grid, ComponentRegistry registry, IBuildResourceLedger resources = null)
        {
            _grid = grid ?? throw new ArgumentNullException(nameof(grid));
            // The registry may be null. Every lookup guards against that, so placement then
            // reports UnknownComponent.
            _registry = registry;
            // A null ledger becomes UnlimitedResources, so Resources is never null after
            // construction.
            Resources = resources ?? UnlimitedResources.Instance;
        }

        /// <summary> Stable id of the component at <paramref name="index"/>, or 0. </summary>
        public int IdAt(int index)
        {
            // Ids start at 1, so 0 never names a component.
            return (index >= 0 && index < _ids.Count) ? _ids[index] : 0;
        }

        /// <summary> Index of the component with the given id, or -1. </summary>
        public int IndexOfId(int id)
        {
            return _indexById.TryGetValue(id, out int index) ? index : -1;
        }

        /// <summary> The component with the given id, with its placement. False if it is gone. </summary>
        public bool TryGetById(int id, out PlacedComponent component)
        {
            int index = IndexOfId(id);
            if (index < 0) { component = default; return false; }
            component = _components[index];
            return true;
        }

        /// <summary> Whether <paramref name="componentId"/> fits at the given footprint cell with the given rotation. </summary>
        public PlacementResult CanPlace(string componentId, Vector3Int cell, int quarterTurns)
        {
            return Check(componentId, cell, quarterTurns, ignoreIndex: -1, chargeResources: true);
        }

        /// <summary>
        /// Whether an existing component could move to a new footprint cell/rotation. The occupancy test ignores
        /// the moving component's own cells, so nudging one piece by a single cell always succeeds. Resources
        /// are not charged — a move spends nothing the player did not already spend to build it.
        /// </summary>
        public PlacementResult CanMoveTo(int index, Vector3Int cell, int quarterTurns)
        {
            if (index < 0 || index >= _components.Count) return PlacementResult.UnknownComponent;
            return Check(_components[index].ComponentId, cell, quarterTurns, ignoreIndex: index, chargeResources: false);
        }

        private PlacementResult Check(string componentId, Vector3Int cell, int quarterTurns, int ignoreIndex, bool chargeResources)
        {
            ComponentDefinition definition = _registry != null ? _registry.Find(componentId) : null;
            if (definition == null) return PlacementResult.UnknownComponent;

            Vector3Int footprint = PlacementGrid.RotateFootprint(definition.Footprint, quarterTurns);
            if (!_grid.ContainsFootprint(cell, footprint)) return PlacementResult.OutsidePlot;

            foreach (Vector3Int offset in Cells(cell, footprint))
            {
                // Occupancy values are indices of at least 0, so an ignoreIndex of -1 excludes
                // nothing. A move passes its own index so its current cells don't block it.
                if (_occupancy.TryGetValue(offset, out int occupant) && occupant != ignoreIndex)
                    return PlacementResult.Occupied;
            }

            // This tests the running total plus the new piece, not the piece alone. With a total
            // of 40 and a cost of 15, it asks CanAfford(55).
            if (chargeResources && !Resources.CanAfford(TotalBuildCost + definition.BuildCost))
                return PlacementResult.NotEnoughResource;

            return PlacementResult.Placed;
        }

        public PlacementResult Place(string componentId, Vector3Int cell, int quarterTurns, int setting = 0)
        {
            // The rotation is normalised once here, so the value checked is the value stored.
            quarterTurns = PlacementGrid.NormaliseTurns(quarterTurns);

            PlacementResult result = CanPlace(componentId, cell, quarterTurns);
            if (result != PlacementResult.Placed) return result;

            // A Placed result from CanPlace implies the registry exists and knows this id, so Find
            // returns a definition here.
            ComponentDefinition definition = _registry.Find(componentId);

            TotalBuildCost += definition.BuildCost;

            // The index is read before Add, so it equals the new item's position in both parallel
            // lists.
            int index = _components.Count;
            _components.Add(new PlacedComponent(componentId, cell, quarterTurns, setting));
            _ids.Add(_nextId);
            _indexById[_nextId] = index;
            _nextId++;
            // Occupy must run after Add, because CellsOf reads _components[index].
            Occupy(index);
            RaiseChanged();
            return PlacementResult.Placed;
        }

        /// <summary>
        /// Place a component in every cell of the iterator, in order.
        /// Cells that cannot take it — an occupied cell or the edge of the
        /// plot — are skipped and reported; the run stops only when the
        /// resource pool is spent or the component is unknown.
        /// Returns how many were placed. Nothing already placed is undone.
        /// </summary>
        public int PlaceMany(string componentId, IEnumerable<Vector3Int> cells, int quarterTurns, out PlacementResult stoppedBy)
        {
            stoppedBy = PlacementResult.Placed;
            // A null sequence places nothing and leaves stoppedBy as Placed.
            if (cells == null) return 0;

            int placed = 0;

            BeginBatch();
            try
            {
                foreach (Vector3Int cell in cells)
                {
                    PlacementResult result = Place(componentId, cell, quarterTurns);
                    if (result == PlacementResult.Placed)
                    {
                        placed++;
                        continue;
                    }

                    // stoppedBy keeps the last skip reason even when later cells succeed, so a
                    // return value above 0 can come with Occupied.
                    if (result == PlacementResult.Occupied || result == PlacementResult.OutsidePlot)
                    {
                        stoppedBy = result;
                        continue;
                    }

                    stoppedBy = result;   // NotEnoughResource or UnknownComponent
                    break;
                }
            }
            finally
            {
                // One refresh for the whole run, even when it stops on a failure.
                EndBatch();
            }

            return placed;
        }

        /// <summary> Index of the component whose footprint covers the cell, or -1. </summary>
        public int IndexAt(Vector3Int cell)
        {
            return _occupancy.TryGetValue(cell, out int index) ? index : -1;
        }

        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= _components.Count) return false;

            ComponentDefinition definition = _registry != null ? _registry.Find(_components[index].ComponentId) : null;
            // If the definition is missing, nothing is subtracted. The floor at 0 keeps the total
            // from going negative.
            if (definition != null) TotalBuildCost = Mathf.Max(0, TotalBuildCost - definition.BuildCost);

            // A deleted piece takes its wiring with it — no link is ever left pointing at nothing.
            _links.RemoveAll(link => link.FromId == _ids[index] || link.ToId == _ids[index]);

            // The wires were removed above while _ids[index] still named this piece. After these
            // removals the slot holds a different id.
            _components.RemoveAt(index);
            _ids.RemoveAt(index);
            // Every later index drops by one. With three pieces, removing index 1 moves the last
            // piece from 2 to 1, so both maps are rebuilt.
            RebuildIndices();
            RaiseChanged();
            return true;
        }

        /// <summary> Remove by stable id — the safe form for callers holding a reference across edits. </summary>
        public bool RemoveId(int id)
        {
            return RemoveAt(IndexOfId(id));
        }

        /// <summary>
        /// Move a placed component to a new footprint cell and/or rotation. The component is replaced in its
        /// existing plan position (so its neighbours do not reorder) and every index is rebuilt. Nothing is
        /// refunded or charged — the piece is the same piece, it has simply been picked up and put down again.
        /// </summary>
        public PlacementResult MoveTo(int index, Vector3Int cell, int quarterTurns)
        {
            if (index < 0 || index >= _components.Count) return PlacementResult.UnknownComponent;

            quarterTurns = PlacementGrid.NormaliseTurns(quarterTurns);

            PlacementResult result = CanMoveTo(index, cell, quarterTurns);
            if (result != PlacementResult.Placed) return result;

            PlacedComponent previous = _components[index];
            // The id and setting carry over unchanged, so wires to this piece stay valid.
            _components[index] = new PlacedComponent(previous.ComponentId, cell, quarterTurns, previous.Setting);
            // A full rebuild also frees the old cells. Occupy alone would leave them marked.
            RebuildIndices();
            RaiseChanged();
            return PlacementResult.Placed;
        }

        /// <summary> Set the per-component setting, clamping to the component's range. False if no setting or unchanged. </summary>
        public bool SetSetting(int index, int value)
        {
            if (index < 0 || index >= _components.Count) return false;

            ComponentDefinition definition = _registry != null ? _registry.Find(_components[index].ComponentId) : null;
            if (definition == null || !definition.HasSetting) return false;

            // With a range of 0 to 10, a value of 14 becomes 10. If that equals the current
            // setting, nothing changes and no event fires.
            int clamped = Mathf.Clamp(value, definition.SettingMin, definition.SettingMax);
            PlacedComponent component = _components[index];
            if (component.Setting == clamped) return false;

            component.Setting = clamped;
            _components[index] = component;
            RaiseChanged();
            return true;
        }

        /// <summary> The component's setting, resolved through its definition. 0 without one. </summary>
        public int SettingOfId(int id)
        {
            int index = IndexOfId(id);
            if (index < 0) return 0;

            ComponentDefinition definition = DefinitionOfId(id);
            if (definition == null || !definition.HasSetting) return 0;

            // The stored raw value is passed through the definition, not returned directly.
            return definition.ResolveSetting(_components[index].Setting);
        }

        public void Clear()
        {
            _components.Clear();
            _ids.Clear();
            _occupancy.Clear();
            _indexById.Clear();
            _links.Clear();
            TotalBuildCost = 0;
            RaiseChanged();
        }

        public void Load(IEnumerable<PlacedComponent> components)
        {
            // The batch collapses every Place call's change notice into a single event at the end.
            BeginBatch();
            try
            {
                _components.Clear();
                _ids.Clear();
                _occupancy.Clear();
                _indexById.Clear();
                _links.Clear();
                // Ids restart from 1, so a loaded plan's ids follow its saved order whatever plan
                // it is loaded into: every peer that loads a base names its pieces alike.
                _nextId = 1;
                // The total restarts from 0, and each Place re-checks affordability cumulatively.
                // A saved layout that costs more than Resources allows loses its later pieces.
                TotalBuildCost = 0;

                if (components != null)
                {
                    foreach (PlacedComponent component in components)
                    {
                        // Re-validates on the way in, so a save from an older footprint
                        // table or a hand-edited file can never bring back an overlap.
                        if (Place(component.ComponentId, component.Cell, component.QuarterTurns, component.Setting) != PlacementResult.Placed)
                        {
                            Debug.LogWarning($"[Zalratix] Dropped '{component.ComponentId}' at {component.Cell} " +
                                             "while loading: it no longer fits.");
                        }
                    }
                }
            }
            finally
            {
                // This is forced because the clear above changed the plan even when nothing is
                // loaded back.
                EndBatch(forceChange: true);
            }
        }

        /// <summary> All footprint cells of the component at the given index. </summary>
        public IEnumerable<Vector3Int> CellsOf(int index)
        {
            // The body runs lazily, when the caller enumerates. An invalid index or unknown
            // definition yields an empty sequence.
            if (index < 0 || index >= _components.Count) yield break;

            PlacedComponent component = _components[index];
            ComponentDefinition definition = _registry != null ? _registry.Find(component.ComponentId) : null;
            if (definition == null) yield break;

            Vector3Int footprint = PlacementGrid.RotateFootprint(definition.Footprint, component.QuarterTurns);
            foreach (Vector3Int cell in Cells(component.Cell, footprint)) yield return cell;
        }

        // ---- Connections -------------------------------------------------------

        /// <summary> All wires, in the order they were made. </summary>
        public IReadOnlyList<PlanLink> Links => _links;

        public int LinkCount => _links.Count;

        /// <summary>
        /// Join an output port to an input port, both by stable id. An output may feed any number of inputs;
        /// an input takes exactly one.
        /// Ids (not indices) so a link survives the list reordering around it on every edit.
        /// </summary>
        public LinkResult AddLink(int fromId, int fromPort, int toId, int toPort)
        {
            // The checks run in a fixed order. A self-link is refused before the ids are looked
            // up.
            if (fromId == toId) return LinkResult.SelfLink;

            if (IndexOfId(fromId) < 0 || IndexOfId(toId) < 0) return LinkResult.UnknownPiece;

            if (fromPort < 0 || toPort < 0) return LinkResult.NoSuchPort;

            ComponentDefinition from = DefinitionOfId(fromId);
            ComponentDefinition to = DefinitionOfId(toId);
            if (from == null || to == null) return LinkResult.UnknownPiece;

            // Valid ports are 0 to Count - 1 on the output side of the source and the input side
            // of the target.
            if (fromPort >= from.OutputPorts.Count || toPort >= to.InputPorts.Count) return LinkResult.NoSuchPort;

            // The exact-duplicate test runs in the same pass as the taken-port test. A wire added
            // twice returns Linked without raising Changed, instead of PortTaken.
            for (int i = 0; i < _links.Count; i++)
            {
                PlanLink existing = _links[i];

                // The same wire again is a no-op treated as "already linked".
                if (existing.FromId == fromId && existing.FromPort == fromPort &&
                    existing.ToId == toId && existing.ToPort == toPort)
                {
                    return LinkResult.Linked;
                }

                // An input has one source. Refusing instead of replacing keeps a wire
                // the player meant to keep from being silently detached.
                if (existing.ToId == toId && existing.ToPort == toPort) return LinkResult.PortTaken;
            }

            _links.Add(new PlanLink(fromId, fromPort, toId, toPort));
            RaiseChanged();
            return LinkResult.Linked;
        }

        /// <summary> The first input port of a piece with no wire into it, or -1 if every input is wired. </summary>
        public int FirstFreeInputPort(int id)
        {
            ComponentDefinition definition = DefinitionOfId(id);
            if (definition == null) return -1;

            for (int port = 0; port < definition.InputPorts.Count; port++)
            {
                bool wired = false;
                // The scan stops at the first wire found on this port.
                for (int i = 0; i < _links.Count && !wired; i++)
                    wired = _links[i].ToId == id && _links[i].ToPort == port;

                if (!wired) return port;
            }

            return -1;
        }

        /// <summary> Remove the wire at the given list position. </summary>
        public bool RemoveLink(int index)
        {
            if (index < 0 || index >= _links.Count) return false;
            _links.RemoveAt(index);
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Remove every wire attached to a piece. Returns how many were removed.
        /// </summary>
        public int RemoveLinksInvolving(int id)
        {
            // Changed fires only when at least one wire was actually removed.
            int removed = _links.RemoveAll(link => link.FromId == id || link.ToId == id);
            if (removed > 0) RaiseChanged();
            return removed;
        }

        /// <summary> Every wire touching the given piece, input or output end. </summary>
        public IEnumerable<PlanLink> LinksInvolving(int id)
        {
            for (int i = 0; i < _links.Count; i++)
            {
                if (_links[i].FromId == id || _links[i].ToId == id) yield return _links[i];
            }
        }

        /// <summary> Definition of the piece with the given id, or null. </summary>
        public ComponentDefinition DefinitionOfId(int id)
        {
            int index = IndexOfId(id);
            return (index >= 0 && _registry != null) ? _registry.Find(_components[index].ComponentId) : null;
        }

        /// <summary> Replace the wiring wholesale — save load. Pieces are already in place; the links reference their ids. </summary>
        public void LoadLinks(IEnumerable<PlanLink> links)
        {
            // The pieces must already be loaded. AddLink checks both ids against the current plan,
            // so wires to absent pieces are dropped.
            _links.Clear();

            if (links != null)
            {
                foreach (PlanLink link in links)
                {
                    if (AddLink(link.FromId, link.FromPort, link.ToId, link.ToPort) != LinkResult.Linked)
                    {
                        Debug.LogWarning($"[Zalratix] Dropped a wire {link.FromId}->{link.ToId} " +
                                         "while loading: one end no longer exists.");
                    }
                }
            }

            // Raised even when no links are given, since the clear may have removed wires.
            RaiseChanged();
        }

        // ---- Private ----

        private void BeginBatch()
        {
            _batchDepth++;
        }

        private void EndBatch(bool forceChange = false)
        {
            // The depth is floored at 0, so an extra EndBatch cannot leave the counter negative.
            _batchDepth = Mathf.Max(0, _batchDepth - 1);
            // Inner batches return here. Only the outermost one reports.
            if (_batchDepth > 0) return;

            bool shouldNotify = _changedDuringBatch || forceChange;
            // The flag is cleared before invoking, so a handler starts with a clean state.
            _changedDuringBatch = false;
            if (shouldNotify) Changed?.Invoke();
        }

        private void RaiseChanged()
        {
            if (_batchDepth > 0)
            {
                _changedDuringBatch = true;
                return;
            }

            Changed?.Invoke();
        }

        private void Occupy(int index)
        {
            foreach (Vector3Int cell in CellsOf(index)) _occupancy[cell] = index;
        }

        private void RebuildIndices()
        {
            _occupancy.Clear();
            _indexById.Clear();
            for (int i = 0; i < _components.Count; i++)
            {
                _indexById[_ids[i]] = i;
                Occupy(i);
            }
        }

        private static IEnumerable<Vector3Int> Cells(Vector3Int origin, Vector3Int footprint)
        {
            // Every axis of the footprint must be positive, or no cells result. A footprint of
            // 2×1×3 yields 6 cells counted up from the origin.
            for (int x = 0; x < footprint.x; x++)
            for (int y = 0; y < footprint.y; y++)
            for (int z = 0; z < footprint.z; z++)
            {
                yield return new Vector3Int(origin.x + x, origin.y + y, origin.z + z);
            }
        }
    }
}
