using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Traps
{
    /// <summary>
    /// The wire layer's runtime evaluator.
    ///
    /// Each tick settles the combinational nodes to a fixed point (bounded
    /// passes), advances the stateful nodes (sequence latches and timers) on
    /// rising input edges, and settles again. Evaluation runs in node
    /// insertion order so results are order-stable.
    /// </summary>
    public sealed class LogicGraph
    {
        /// <summary>
        /// Output holds the settled value between ticks; Reset clears it, Clear drops the node
        /// entirely.
        /// </summary>
        private sealed class Node
        {
            public int Id;
            public LogicNodeKind Kind;
            public bool Output;

            // For Source: the sensed value, pushed in by the wiring site.
            public bool SensorValue;

            // Fan-in, gathered fresh every Settle pass. PreviousInputs is the
            // edge detector: stateful nodes act on the rising edge only, so a
            // held-high input advances nothing a second time.
            public bool[] Inputs = Array.Empty<bool>();
            public bool[] PreviousInputs = Array.Empty<bool>();

            // Which input ports are actually wired.
            public bool[] PortConnected = Array.Empty<bool>();

            // Sequence latch state: in-order progress, latch, and the reset
            // window that wipes partial progress when it runs out.
            public int SequenceProgress;
            public bool SequenceLatched;
            public float SequenceWindow;

            // Timer wire-output deadline.
            public float TimerRemaining;

            // Per-node length override (0 = the globals below).
            public float Seconds;

            // Number of distinct wired ports; AND and NOT evaluate over these.
            public int ConnectedPorts;
        }
        /// <summary>
        /// Duplicate triples are refused by Connect, so each link counts once in fan-in.
        /// </summary>
        private struct Link
        {
            public int FromId;
            public int ToId;
            public int ToPort;
        }

        /// <summary>
        /// Lookup by id; _ordered holds the same nodes in the order they were first added.
        /// </summary>
        private readonly Dictionary<int, Node> _nodes = new Dictionary<int, Node>();
        private readonly List<Link> _links = new List<Link>();

        // Insertion-ordered registry view, so evaluation order does not
        // depend on dictionary iteration order.
        private readonly List<Node> _ordered = new List<Node>();

        // Global defaults for timer and sequence lengths.
        private float _timerSeconds = 5f;
        private float _sequenceResetSeconds = 6f;

        /// <summary>
        /// Caps settling so a feedback loop such as a Not wired to itself cannot spin forever; past
        /// 16 passes outputs are left as they stand.
        /// </summary>
        private const int MaxSettlePasses = 16;

        public float TimerSeconds
        {
            get { return _timerSeconds; }
            set { _timerSeconds = Mathf.Max(0f, value); }
        }

        public float SequenceResetSeconds
        {
            get { return _sequenceResetSeconds; }
            set { _sequenceResetSeconds = Mathf.Max(0f, value); }
        }

        public int NodeCount { get { return _nodes.Count; } }
        public int LinkCount { get { return _links.Count; } }

        /// <summary>
        /// Re-adding an existing id only changes its kind, keeping links, ports, state and its
        /// place in evaluation order.
        /// </summary>
        public void AddNode(int id, LogicNodeKind kind)
        {
            Node node;
            if (_nodes.TryGetValue(id, out node))
            {
                node.Kind = kind;
                return;
            }
            node = new Node { Id = id, Kind = kind };
            _nodes.Add(id, node);
            _ordered.Add(node);
        }

        public bool HasNode(int id)
        {
            return _nodes.ContainsKey(id);
        }

        // Per-node override: 0 falls back to the matching global.
        public void SetNodeSeconds(int id, float seconds)
        {
            Node node;
            if (_nodes.TryGetValue(id, out node))
            {
                node.Seconds = Mathf.Max(0f, seconds);
            }
        }

        /// <summary>
        /// Unknown ids give 0. Example: a Sequence with Seconds 0 reports the global 6, a Timer 5,
        /// unless overridden.
        /// </summary>
        public float SecondsOf(int id)
        {
            Node node;
            if (!_nodes.TryGetValue(id, out node)) return 0f;
            if (node.Seconds > 0f) return node.Seconds;
            return node.Kind == LogicNodeKind.Sequence ? _sequenceResetSeconds : _timerSeconds;
        }

        /// <summary>
        /// Fails only when either end is missing; negative ports are clamped to 0, so port -3 wires
        /// port 0.
        /// </summary>
        public bool Connect(int fromId, int toId, int toPort)
        {
            Node target;
            if (!_nodes.ContainsKey(fromId) || !_nodes.TryGetValue(toId, out target))
            {
                return false;
            }
            toPort = Mathf.Max(0, toPort);
            for (int i = 0; i < _links.Count; i++)
            {
                Link link = _links[i];
                if (link.FromId == fromId && link.ToId == toId && link.ToPort == toPort)
                {
                    // Already connected.
                    return true;
                }
            }
            _links.Add(new Link { FromId = fromId, ToId = toId, ToPort = toPort });
            // Widens Inputs, PreviousInputs and PortConnected together, so all three always share
            // one length.
            EnsurePorts(target, toPort + 1);
            target.PortConnected[toPort] = true;
            // Connected port count = distinct connected port indices, not the
            // port array width, so unwired gaps are not counted.
            target.ConnectedPorts = 0;
            // Example: ports 0 and 3 wired gives an array width 4 but ConnectedPorts 2.
            for (int i = 0; i < target.PortConnected.Length; i++)
            {
                if (target.PortConnected[i]) target.ConnectedPorts++;
            }
            return true;
        }

        public void SetSource(int id, bool value)
        {
            Node node;
            if (_nodes.TryGetValue(id, out node))
            {
                node.SensorValue = value;
            }
        }

        public bool OutputOf(int id)
        {
            Node node;
            return _nodes.TryGetValue(id, out node) && node.Output;
        }

        public int SequenceProgressOf(int id)
        {
            Node node;
            if (!_nodes.TryGetValue(id, out node)) return 0;
            return node.SequenceProgress;
        }

        public int ConnectedPortsOf(int id)
        {
            Node node;
            if (!_nodes.TryGetValue(id, out node)) return 0;
            return node.ConnectedPorts;
        }

        /// <summary>
        /// Unlike Reset, this forgets nodes and links, not just runtime state; the global lengths
        /// are kept.
        /// </summary>
        public void Clear()
        {
            _nodes.Clear();
            _links.Clear();
            _ordered.Clear();
        }

        // Resets all runtime state of every node.
        public void Reset()
        {
            for (int i = 0; i < _ordered.Count; i++)
            {
                Node node = _ordered[i];
                node.Output = false;
                node.SequenceProgress = 0;
                node.SequenceLatched = false;
                node.SequenceWindow = 0f;
                node.TimerRemaining = 0f;
                Array.Clear(node.Inputs, 0, node.Inputs.Length);
                Array.Clear(node.PreviousInputs, 0, node.PreviousInputs.Length);
            }
        }

        // One gameplay-loop pass: settle combinational outputs, advance
        // stateful ones, then settle again.
        public void Tick(float delta)
        {
            // The first settle lets stateful nodes see current sensor-driven inputs; the second
            // spreads their new outputs this same tick.
            Settle();
            // Negative deltas are treated as 0 so timers and windows never run backwards.
            StepStateful(Mathf.Max(0f, delta));
            Settle();
        }

        /// <summary>
        /// Fan-in recomputed from connections and combinational outputs
        /// iterated to a fixed point, bounded by MaxSettlePasses.
        /// </summary>
        private void Settle()
        {
            for (int pass = 0; pass < MaxSettlePasses; pass++)
            {
                GatherInputs();
                bool changed = false;
                for (int i = 0; i < _ordered.Count; i++)
                {
                    Node node = _ordered[i];
                    bool next = CombinationalOutput(node);
                    if (next != node.Output)
                    {
                        node.Output = next;
                        changed = true;
                    }
                }
                // Fixed point reached: no output moved in a full pass.
                if (!changed) return;
            }
        }

        private void GatherInputs()
        {
            for (int i = 0; i < _ordered.Count; i++)
            {
                // Inputs are rebuilt from scratch, so a link whose source went low stops driving
                // its port.
                Array.Clear(_ordered[i].Inputs, 0, _ordered[i].Inputs.Length);
            }
            for (int i = 0; i < _links.Count; i++)
            {
                Link link = _links[i];
                Node source;
                Node target;
                if (_nodes.TryGetValue(link.FromId, out source) &&
                    _nodes.TryGetValue(link.ToId, out target) &&
                    source.Output)
                {
                    // Several links into one port OR together, since any high source sets it true.
                    target.Inputs[link.ToPort] = true;
                }
            }
        }

        private static bool CombinationalOutput(Node node)
        {
            switch (node.Kind)
            {
                case LogicNodeKind.Source:
                    return node.SensorValue;
                case LogicNodeKind.And:
                {
                    // Every connected port high — a gate with no inputs at
                    // all drives zero, never a vacuous TRUE.
                    if (node.ConnectedPorts == 0) return false;
                    for (int i = 0; i < node.Inputs.Length; i++)
                    {
                        // Unwired gap ports are skipped, so they never hold the gate low.
                        if (node.PortConnected[i] && !node.Inputs[i]) return false;
                    }
                    return true;
                }
                case LogicNodeKind.Or:
                case LogicNodeKind.Sink:
                {
                    // Only wired ports can be true here, so no PortConnected check is needed.
                    for (int i = 0; i < node.Inputs.Length; i++)
                    {
                        if (node.Inputs[i]) return true;
                    }
                    return false;
                }
                case LogicNodeKind.Not:
                {
                    // Only port 0 is read; an unwired Not drives low rather than high.
                    if (node.ConnectedPorts == 0) return false;
                    return !node.Inputs[0];
                }
                default:
                    // Sequence and Timer keep whatever StepStateful last set, so settling never
                    // changes them.
                    return node.Output; // stateful: driven by StepStateful
            }
        }

        private void StepStateful(float delta)
        {
            for (int i = 0; i < _ordered.Count; i++)
            {
                Node node = _ordered[i];
                switch (node.Kind)
                {
                    case LogicNodeKind.Sequence:
                        StepSequence(node, delta);
                        break;
                    case LogicNodeKind.Timer:
                        StepTimer(node, delta);
                        break;
                }
                // Done for every node, including combinational ones, so edge detection is always
                // against the previous tick's inputs.
                RememberInputs(node);
            }
        }

        private void StepSequence(Node node, float delta)
        {
            // Once latched, the sequence stays high.
            if (node.SequenceLatched)
            {
                node.Output = true;
                return;
            }
            // The reset window only runs while a sequence is in flight;
            // reaching zero wipes the progress.
            if (node.SequenceWindow > 0f)
            {
                // Example: window 0.5 with delta 0.7 clamps to 0 and then wipes progress this same
                // tick.
                node.SequenceWindow = Mathf.Max(0f, node.SequenceWindow - delta);
                if (node.SequenceWindow <= 0f && node.SequenceProgress > 0)
                {
                    node.SequenceProgress = 0;
                }
            }
            // Rising edges on connected ports only.
            int onlyRising = -1;
            int risingCount = 0;
            for (int i = 0; i < node.Inputs.Length; i++)
            {
                // A port counts only if wired, high now, and low last tick; a held input never
                // counts twice.
                if (!(node.PortConnected[i] && node.Inputs[i] && !PreviousInput(node, i))) continue;
                risingCount++;
                if (onlyRising < 0) onlyRising = i;
            }
            // Two ports rising on the same tick reset the sequence, so the
            // step never depends on port order.
            if (risingCount > 1)
            {
                node.SequenceProgress = 0;
                node.SequenceWindow = 0f;
                return;
            }
            if (onlyRising < 0) return;
            // Wired ports are expected in index order, so progress doubles as the place of the
            // next expected port among the wired ones; unwired gap ports are skipped.
            int port = 0;
            for (int i = 0; i < onlyRising; i++)
            {
                if (node.PortConnected[i]) port++;
            }
            if (port == node.SequenceProgress)
            {
                node.SequenceProgress++;
                // Each correct step refreshes the full window, so the limit is between steps, not
                // for the whole sequence.
                node.SequenceWindow = SecondsOf(node.Id);
            }
            else
            {
                // Off-order input: an edge on the first wired port restarts the
                // sequence with a fresh window, any other port resets it.
                node.SequenceProgress = port == 0 ? 1 : 0;
                // Example: progress 2, port 0 rises, then progress becomes 1 with a new window;
                // port 3 would give 0 and no window.
                node.SequenceWindow = node.SequenceProgress > 0 ? SecondsOf(node.Id) : 0f;
            }
            // Latches the tick the last connected port completes the sequence;
            // output stays true thereafter.
            if (node.ConnectedPorts > 0 && node.SequenceProgress >= node.ConnectedPorts)
            {
                // Latching makes the output stay high until Reset; StepSequence returns early from
                // then on.
                node.SequenceLatched = true;
                node.Output = true;
            }
        }

        /// <summary>
        /// Edges are taken on any port here, wired or not, and the first one found restarts the
        /// full length.
        /// </summary>
        private void StepTimer(Node node, float delta)
        {
            // Retrigger on any rising edge.
            for (int i = 0; i < node.Inputs.Length; i++)
            {
                if (node.Inputs[i] && !PreviousInput(node, i))
                {
                    // A retrigger while running restarts rather than adds. Example: 5 s length,
                    // retrigger at 2 s remaining gives 5 s again.
                    node.TimerRemaining = SecondsOf(node.Id);
                    break;
                }
            }
            if (node.TimerRemaining > 0f)
            {
                node.TimerRemaining = Mathf.Max(0f, node.TimerRemaining - delta);
            }
            // The decrement runs on the trigger tick too, so a 5 s timer with delta 0.1 reads 4.9
            // after it; a length of 0 never goes high.
            node.Output = node.TimerRemaining > 0f;
        }

        private static bool PreviousInput(Node node, int port)
        {
            // Out-of-range ports count as previously low, so the first high read is treated as a
            // rising edge.
            return port < node.PreviousInputs.Length && node.PreviousInputs[port];
        }

        private static void RememberInputs(Node node)
        {
            if (node.PreviousInputs.Length != node.Inputs.Length)
            {
                // Reallocated only when the width changed, to keep it matching Inputs for the copy
                // below.
                node.PreviousInputs = new bool[node.Inputs.Length];
            }
            Array.Copy(node.Inputs, node.PreviousInputs, node.Inputs.Length);
        }

        private static void EnsurePorts(Node node, int count)
        {
            if (node.Inputs.Length >= count) return;
            Array.Resize(ref node.Inputs, count);
            Array.Resize(ref node.PreviousInputs, count);
            Array.Resize(ref node.PortConnected, count);
        }
    }
}
