using System.Collections.Generic;
using Zalratix.BuildMode;
using Zalratix.Config;
using Zalratix.Traps;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The server-side host for every base's logic: their switches, relays, delays and
    /// memory cells, and the outputs they feed.
    /// </summary>
    /// <remarks>
    /// One host for every base. Each base keeps its own logic, keyed by claim id, so one
    /// base's switches never drive another's doors. The plot is claim 0 and follows the
    /// build-mode controller. Other claims follow NetworkedBases.
    ///
    /// The server ticks the logic for bases near a player. Clients get only the set of active
    /// nodes, and only when it changes.
    /// </remarks>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class LogicRuntime : NetworkBehaviour
    {
        private readonly Dictionary<int, BaseLogic> _bases = new Dictionary<int, BaseLogic>();
        private readonly List<int> _activeClaims = new List<int>();
        private readonly List<int> _activeNodes = new List<int>();
        /// <summary>
        /// Holds claim and node packed into one long by KeyOf, so the same node id in two bases
        /// stays distinct.
        /// </summary>
        private readonly HashSet<long> _lastActive = new HashSet<long>();
        /// <summary>
        /// Reused scratch set so ApplyActive does not allocate per base per push.
        /// </summary>
        private readonly HashSet<int> _perBase = new HashSet<int>();

        /// <summary>The plot is claim 0. Every other claim has its own id.</summary>
        private const int PlotClaimId = 0;

        private BuildModeController _buildMode;
        private BaseAssembler _plotAssembler;
        private NetworkedBases _claimBases;
        private NetworkTicker _ticker;
        private float _timerSeconds;
        private float _sequenceResetSeconds;

        public int NodeCount
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<int, BaseLogic> entry in _bases) n += entry.Value.NodeCount;
                return n;
            }
        }

        public int LinkCount
        {
            get
            {
                int n = 0;
                foreach (KeyValuePair<int, BaseLogic> entry in _bases) n += entry.Value.LinkCount;
                return n;
            }
        }

        /// <summary>How many bases carry wiring the host is running.</summary>
        public int BaseCount { get { return _bases.Count; } }

        public bool ServerOutputOf(int claimId, int nodeId)
        {
            BaseLogic logic;
            return _bases.TryGetValue(claimId, out logic) && logic.OutputOf(nodeId);
        }

        private void Awake()
        {
            TrapSettings settings = GameConfigProvider.Current.Traps;
            _timerSeconds = settings.TimedDoorOpenSeconds;
            _sequenceResetSeconds = settings.SequenceResetSeconds;
            _buildMode = FindFirstObjectByType<BuildModeController>();
            _claimBases = FindFirstObjectByType<NetworkedBases>();
            _plotAssembler = _buildMode != null ? _buildMode.Assembler : null;
            if (_buildMode != null) _buildMode.PlanRebuilt += HandlePlotRebuilt;
            if (_claimBases != null)
            {
                _claimBases.BaseAssembled += HandleClaimBaseAssembled;
                _claimBases.BaseRemoved += HandleClaimBaseRemoved;
            }
        }

        private void OnDestroy()
        {
            if (_buildMode != null) _buildMode.PlanRebuilt -= HandlePlotRebuilt;
            if (_claimBases == null) return;
            _claimBases.BaseAssembled -= HandleClaimBaseAssembled;
            _claimBases.BaseRemoved -= HandleClaimBaseRemoved;
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            if (_ticker != null) _ticker.Ticked -= HandleTick;
        }

        private void Start()
        {
            // Catch up on the plot and any bases assembled before this component subscribed.
            if (_buildMode?.Plan != null) HandlePlotRebuilt(_buildMode.Plan);
            // Asks the bases to raise BaseAssembled again so claims built before this subscribed
            // are picked up.
            _claimBases?.RepublishAssembled();
        }

        private void HandlePlotRebuilt(BasePlan plan)
        {
            BaseLogic logic = BaseFor(PlotClaimId);
            // Origin is what the proximity check measures from; without an assembler the host's
            // own position stands in.
            logic.Origin = _plotAssembler != null ? _plotAssembler.transform.position : transform.position;
            logic.Rebuild(plan, new AssembledPieceLookup(_plotAssembler));
            // Forced because a rebuild can change node ids, so a set that looks unchanged may no
            // longer mean the same outputs.
            PushOutputs(force: true);
        }

        private void HandleClaimBaseAssembled(int claimId, BasePlan plan, BaseAssembler assembler)
        {
            // Claim 0 is the plot, which this component already follows through build mode.
            if (claimId == PlotClaimId) return;

            BaseLogic logic = BaseFor(claimId);
            logic.Origin = assembler != null ? assembler.transform.position : transform.position;
            logic.Rebuild(plan, new AssembledPieceLookup(assembler));
            PushOutputs(force: true);
        }

        private void HandleClaimBaseRemoved(int claimId)
        {
            // An unknown claim changes nothing, so there is nothing to push.
            if (!_bases.Remove(claimId)) return;
            PushOutputs(force: true);
        }

        private BaseLogic BaseFor(int claimId)
        {
            BaseLogic existing;
            if (_bases.TryGetValue(claimId, out existing)) return existing;

            BaseLogic created = new BaseLogic(claimId);
            // Timer settings are read once in Awake; a config change afterwards only reaches bases
            // created later, and not even those.
            created.Configure(_timerSeconds, _sequenceResetSeconds);
            _bases[claimId] = created;
            return created;
        }

        private void HandleTick()
        {
            if (!isServer) return;

            bool anyObserved = false;
            foreach (KeyValuePair<int, BaseLogic> entry in _bases)
            {
                BaseLogic logic = entry.Value;
                // A base nobody is near is not ticked.
                if (!ProximityGate.IsObserved(logic.Origin, 64f)) continue;

                logic.Tick(_ticker.TickDelta);
                anyObserved = true;
            }

            // With no base ticked nothing could have changed, so the comparison is skipped too.
            if (anyObserved) PushOutputs(force: false);
        }

        private void PushOutputs(bool force)
        {
            if (!isServer) return;

            _activeClaims.Clear();
            // CollectActive must add to both lists in step: index i of each list together names
            // one active node.
            _activeNodes.Clear();
            foreach (KeyValuePair<int, BaseLogic> entry in _bases)
            {
                entry.Value.CollectActive(_activeClaims, _activeNodes);
            }

            // Only sent when the set differs from last time, unless a rebuild or removal
            // forces a push.
            if (!force && SameAsLast()) return;

            RememberActive();
            ApplyActive();
            RpcSetActive(_activeClaims.ToArray(), _activeNodes.ToArray());
        }

        private static long KeyOf(int claimId, int nodeId)
        {
            // The node id goes through uint so a negative id does not sign-extend and overwrite
            // the claim bits. Claim 2, node 5 packs as 0x0000000200000005.
            return ((long)claimId << 32) | (uint)nodeId;
        }

        private bool SameAsLast()
        {
            // The counts are compared first; with equal counts and every current key already
            // present, the sets are equal.
            if (_activeNodes.Count != _lastActive.Count) return false;
            for (int i = 0; i < _activeNodes.Count; i++)
            {
                if (!_lastActive.Contains(KeyOf(_activeClaims[i], _activeNodes[i]))) return false;
            }
            return true;
        }

        private void RememberActive()
        {
            _lastActive.Clear();
            for (int i = 0; i < _activeNodes.Count; i++) _lastActive.Add(KeyOf(_activeClaims[i], _activeNodes[i]));
        }

        [ClientRpc]
        private void RpcSetActive(int[] claimIds, int[] nodeIds)
        {
            // The server already applied the set in PushOutputs, and on a host the same call would
            // run twice.
            if (isServer) return;

            // The whole set replaces the old one, so a node missing from the message turns off.
            _lastActive.Clear();
            if (claimIds != null && nodeIds != null)
            {
                // Mismatched arrays are cut to the shorter length rather than rejected.
                int count = claimIds.Length < nodeIds.Length ? claimIds.Length : nodeIds.Length;
                for (int i = 0; i < count; i++) _lastActive.Add(KeyOf(claimIds[i], nodeIds[i]));
            }
            ApplyActive();
        }

        private void ApplyActive()
        {
            foreach (KeyValuePair<int, BaseLogic> entry in _bases)
            {
                _perBase.Clear();
                foreach (long key in _lastActive)
                {
                    // The upper 32 bits hold the claim and the lower 32 the node; each base gets
                    // only its own nodes.
                    if ((int)(key >> 32) == entry.Key) _perBase.Add((int)(key & 0xFFFFFFFFL));
                }
                entry.Value.ApplyActive(_perBase);
            }
        }
    }
}
