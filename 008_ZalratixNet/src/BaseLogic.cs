using System.Collections.Generic;
using UnityEngine;
using Zalratix.BuildMode;
using Zalratix.Traps;

namespace Zalratix.Net
{
    // The whole logic of one base, and nothing about that base that is networked.
    //
    // Every instance runs the same code, so there is no second copy of these rules to fall
    // out of step with the first. What differs between instances is only the source of the
    // base's state: the server builds it from the assembled pieces and reads their sensors,
    // while a client rebuilds an equal graph from the same snapshot the server sends and is
    // *driven* there instead of simulating. Being driven rather than simulating is what
    // keeps a rendered base and its logic from disagreeing when a frame is missed.
    // One object per base, keyed by its claim id; it has no reason to know how many other
    // bases exist.
    public sealed class BaseLogic
    {
        public int ClaimId { get; }

        public BaseLogic(int claimId)
        {
            ClaimId = claimId;
        }

        private readonly LogicGraph _graph = new LogicGraph();
        private readonly List<int> _nodeIds = new List<int>();
        private readonly Dictionary<int, ILogicSensor> _sensors = new Dictionary<int, ILogicSensor>();
        private readonly Dictionary<int, ILogicActuator> _actuators = new Dictionary<int, ILogicActuator>();
        private IBasePieceLookup _pieces;

        // The aligned base's world position.
        public Vector3 Origin { get; set; }

        public int NodeCount { get { return _graph.NodeCount; } }
        public int LinkCount { get { return _graph.LinkCount; } }
        public IReadOnlyList<int> NodeIds { get { return _nodeIds; } }

        public void Configure(float timerSeconds, float sequenceResetSeconds)
        {
            _graph.TimerSeconds = timerSeconds;
            _graph.SequenceResetSeconds = sequenceResetSeconds;
        }

        // Replaces the whole graph from a plan. This is the path for both the server, which
        // builds from the assembled pieces, and a client, which builds from the authoritative
        // plan it received. Rebuilding rather than patching is what guarantees the two agree.
        public void Rebuild(BasePlan plan, IBasePieceLookup pieces)
        {
            // Every cache is cleared alongside the graph, so stale sensor or actuator handles from
            // the old plan never survive a rebuild.
            _graph.Clear();
            _sensors.Clear();
            _actuators.Clear();
            _nodeIds.Clear();
            _pieces = pieces;
            if (plan == null) return;

            for (int i = 0; i < plan.Count; i++)
            {
                int id = plan.IdAt(i);
                var definition = plan.DefinitionOfId(id);
                // Non-wirable or unknown pieces get no node, so wires to them fail in Connect
                // below and only log a warning.
                if (definition == null || !definition.IsWirable) continue;

                _graph.AddNode(id, definition.LogicKind);
                _nodeIds.Add(id);

                if (definition.HasSetting)
                {
                    // The plan's setting is narrowed to float seconds for the node.
                    _graph.SetNodeSeconds(id, (float)plan.SettingOfId(id));
                }
            }

            // Nodes are all added before any wire, so a link may point forward in plan order.
            for (int i = 0; i < plan.LinkCount; i++)
            {
                var link = plan.Links[i];
                if (!_graph.Connect(link.FromId, link.ToId, link.ToPort))
                {
                    Debug.LogWarning($"[Zalratix] Wire {link.FromId}->{link.ToId} refers to a piece that " +
                        "is not a logic node; it will do nothing.");
                }
            }

            // Reset after wiring gives server and client the same starting state from the same
            // plan.
            _graph.Reset();
        }

        // Steps the whole base forward by one tick. delta is seconds, not ticks, so the same
        // call works whatever rate the network runs at.
        public void Tick(float delta)
        {
            for (int i = 0; i < _nodeIds.Count; i++)
            {
                int id = _nodeIds[i];
                var sensor = SensorFor(id);
                if (sensor != null)
                {
                    // Sensors are read before the graph steps, so this tick's outputs reflect this
                    // tick's inputs. Nodes without a sensor keep whatever source they had.
                    _graph.SetSource(id, sensor.Sense(delta));
                }
            }

            _graph.Tick(delta);
        }

        // Appends, to the lists, which of this base's own nodes are driving their device now. The
        // server's broadcast collects across every base with this, so there is one message per tick
        // however many bases are on the box. Reading OutputOf after Tick gives effective drive:
        // whatever input a node is actually given, its product is what an actuator should follow.
        public void CollectActive(List<int> claimIds, List<int> nodeIds)
        {
            for (int i = 0; i < _nodeIds.Count; i++)
            {
                // Call after Tick; before it this reports the previous tick's outputs.
                if (!_graph.OutputOf(_nodeIds[i])) continue;
                claimIds.Add(ClaimId);
                nodeIds.Add(_nodeIds[i]);
            }
        }

        // Applies the set of active actuator nodes IN THIS BASE.
        //
        // Takes the node ids, not the claim: within one base a node id is its own identity. A set
        // kept per base is what lets two bases both have an actuator numbered 7 without one's door
        // following the other's node.
        public void ApplyActive(HashSet<int> activeNodeIds)
        {
            for (int i = 0; i < _nodeIds.Count; i++)
            {
                int nodeId = _nodeIds[i];
                var actuator = ActuatorFor(nodeId);
                if (actuator == null) continue;

                // A null set means nothing is active, so every actuator is released.
                bool driven = activeNodeIds != null && activeNodeIds.Contains(nodeId);
                actuator.SetDriven(driven);
            }
        }

        // Whether this node is driving its device this tick, for the diagnostics presentation.
        // Reading OutputOf after Tick gives effective drive: whatever input a node is actually
        // given, its product is what an actuator should follow.
        public bool OutputOf(int nodeId)
        {
            return _graph.OutputOf(nodeId);
        }

        private ILogicSensor SensorFor(int id)
        {
            // Cache only a real answer; a null lookup from before the pieces existed
            // must not be remembered as "this node has no sensor".
            if (_sensors.TryGetValue(id, out var cached) && cached != null) return cached;
            var found = _pieces?.SensorFor(id);
            _sensors[id] = found;
            return found;
        }

        private ILogicActuator ActuatorFor(int id)
        {
            // Same rule as SensorFor: a null is stored but looked up again next time, so an
            // actuator assembled later is still found.
            if (_actuators.TryGetValue(id, out var cached) && cached != null) return cached;
            var found = _pieces?.ActuatorFor(id);
            _actuators[id] = found;
            return found;
        }
    }
}
