using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;
using Zalratix.BuildMode;
using Zalratix.Claims;
using Zalratix.World;

namespace Zalratix.Net
{
    /// <summary>
    /// <para>
    /// Makes claim bases visible in the shared world.
    /// </para>
    ///
    /// <para>
    /// This replicates each claim's plan — one short JSON string per claim — and every client
    /// assembles it, so the same bases stand in the same places for everyone.
    /// </para>
    ///
    /// <para>
    /// Plans are authored on a client and carried to the server in a Command, which checks
    /// the sender owns the claim, settles the building cost against the claim's chest and
    /// stores the plan.
    /// </para>
    ///
    /// <para>
    /// Assembly works off the <c>OnChange</c> hook rather than overriding
    /// <c>OnDeserialize</c>: a client rebuilds a claim's geometry each time its plan changes,
    /// and tears it down each time the plan is gone. A plan whose claim volume is not known
    /// yet queues the rebuild until the claim appears.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class NetworkedBases : NetworkBehaviour
    {
        /// <summary>The palette. Both halves of a base — the plan and the pieces — come from it.</summary>
        [Tooltip("The palette. Both halves of a base — the plan and the pieces — come from it.")]
        [SerializeField] private ComponentRegistry _registry;

        /// <summary>
        /// Material set the assembler skins pieces with. May be empty; pieces then keep their
        /// prefab's own material.
        /// </summary>
        [Tooltip("Material set the assembler skins pieces with. May be empty; pieces then keep their prefab's own material.")]
        [SerializeField] private SurfaceMaterialSet _materialSet;

        public static NetworkedBases Instance { get; private set; }

        /// <summary>
        /// _plans is the only replicated state. _bases is per machine, and _costs is filled only by
        /// the server paths.
        /// </summary>
        private readonly SyncDictionary<int, string> _plans = new SyncDictionary<int, string>();
        private readonly Dictionary<int, ClaimBase> _bases = new Dictionary<int, ClaimBase>();
        private readonly Dictionary<int, int> _costs = new Dictionary<int, int>();

        /// <summary>
        /// A claim whose rendering is handed over to the local <see cref="BuildUI"/> (the owner
        /// editing their own base), or 0 for none.
        /// </summary>
        private int _suppressedClaim;

        private PlacementGrid _grid;
        private NetworkTicker _ticker;
        private bool _waitingForClaims;

        private sealed class ClaimBase
        {
            public GameObject Root;
            public BaseAssembler Assembler;
            public BasePlan Plan;
            public string Json;
        }

        /// <summary>Bases currently standing in the world (diagnostics and tests).</summary>
        public int AssembledCount => _bases.Count;

        /// <summary>
        /// Raised whenever a claim's base is assembled or rebuilt — once per change of its
        /// plan. A change of plan swaps geometry the claim's collider grid was built from;
        /// without this, combat keeps resolving against blocks that are gone.
        /// </summary>
        public event Action<int, BasePlan, BaseAssembler> BaseAssembled;

        /// <summary>Raised whenever a claim's base is unassembled: its plan was removed, or the claim is being edited locally.</summary>
        public event Action<int> BaseRemoved;

        /// <summary>
        /// Re-announces every assembled base, for subscribers that attach after assembly —
        /// by which point <see cref="BaseAssembled"/> has already gone by.
        /// </summary>
        public void RepublishAssembled()
        {
            // Suppressed claims have no entry in _bases, so they are not re-announced.
            foreach (var pair in _bases)
            {
                BaseAssembled?.Invoke(pair.Key, pair.Value.Plan, pair.Value.Assembler);
            }
        }

        // ------------------------------------------------------------------
        // Lifecycle
        // ------------------------------------------------------------------

        private void Awake()
        {
            Instance = this;

            var build = Zalratix.Config.GameConfigProvider.Current.Build;
            var plot = Zalratix.Config.GameConfigProvider.Current.Plot;
            // The plot size is converted from plot voxels to build cells. Thirty-two voxels of 0.5
            // on a grid of 1 gives 16 cells. Max keeps each axis at least one cell.
            var plotVoxels = new Vector3Int(
                Mathf.Max(1, Mathf.RoundToInt(plot.SizeInVoxels.x * plot.VoxelSize / build.GridSize)),
                Mathf.Max(1, Mathf.RoundToInt(plot.SizeInVoxels.y * plot.VoxelSize / build.GridSize)),
                Mathf.Max(1, Mathf.RoundToInt(plot.SizeInVoxels.z * plot.VoxelSize / build.GridSize)));
            _grid = new PlacementGrid(build.GridSize, plotVoxels);
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // ------------------------------------------------------------------
        // Server
        // ------------------------------------------------------------------

        /// <summary>
        /// Loads any saved bases from disk for every known claim, so that plans can be handed
        /// to clients that join later.
        /// </summary>
        [Server]
        public void ServerLoadPlans()
        {
            var claims = NetworkedClaims.Instance?.Registry;
            if (claims == null)
            {
                return;
            }

            for (var i = 0; i < claims.All.Count; i++)
            {
                var claim = claims.All[i];
                var data = BasePlanStore.Load(NameFor(claim.Id));
                if (data != null)
                {
                    var json = JsonUtility.ToJson(data);
                    _plans[claim.Id] = json;
                    // Cost is derived by parsing the stored JSON. An unreadable record counts as
                    // zero toward the next save's charge.
                    _costs[claim.Id] = CostOf(json);
                }
            }

            if (_plans.Count > 0)
            {
                Debug.Log($"[Zalratix] Loaded {_plans.Count} claim base(s).");
            }

            RefreshAll();
        }

        // ------------------------------------------------------------------
        // Client
        // ------------------------------------------------------------------

        public override void OnStartClient()
        {
            base.OnStartClient();
            _plans.OnChange += HandlePlansChanged;

            // The state synced before this client subscribed: build what is already there.
            RefreshAll();
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            _plans.OnChange -= HandlePlansChanged;
        }

        private void HandlePlansChanged(SyncIDictionary<int, string>.Operation op, int claimId, string json)
        {
            // The operation and key are ignored and every plan is re-applied. Apply skips
            // unchanged JSON, so untouched claims cost one string compare.
            RefreshAll();
        }

        /// <summary>
        /// A plan can arrive before its claim volume does. Retry on each tick while that is
        /// outstanding.
        /// </summary>
        private void Start()
        {
            RefreshAll();
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            // The ticker may already be destroyed during teardown, in which case there is nothing
            // to unsubscribe from.
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        private void HandleTick()
        {
            if (_waitingForClaims)
            {
                RefreshAll();
            }
        }

        // ------------------------------------------------------------------
        // Command — build and repair
        // ------------------------------------------------------------------

        /// <summary>
        /// Stores a base for a claim the sender owns. The server re-bills the building
        /// resource — what this command carries is a request, not authority.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdSaveBase(int claimId, string json, NetworkConnectionToClient sender = null)
        {
            // requiresAuthority is false, so any client can call this. Ownership is checked below
            // against the sender's player id.
            if (sender == null || string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            var claim = NetworkedClaims.Instance?.Registry?.Find(claimId);
            if (claim == null || !claim.IsOwnedBy(playerId))
            {
                TargetTold(sender, "That is not your claim.");
                return;
            }

            var plan = new BasePlan(_grid, _registry, null);
            if (!BasePlanStore.LoadFromJson(json, plan))
            {
                TargetTold(sender, "That base could not be read.");
                return;
            }

            // A claim with no recorded cost is charged as if it had nothing built before, so a
            // first save bills the whole plan.
            var previousCost = _costs.TryGetValue(claimId, out var cost) ? cost : 0;
            var chest = NetworkedChest.ForClaim(claimId);
            // The chest is charged before anything is stored, so a refused charge leaves the old
            // plan and cost in place. A claim without a chest saves without any charge.
            if (chest != null && !chest.ServerChargeBuild(previousCost, plan.TotalBuildCost))
            {
                TargetTold(sender, $"Your chest cannot cover {plan.TotalBuildCost} building resource. " + "Bank more, or build something smaller.");
                return;
            }

            // Clients receive the plan as the server re-serialised it from the parsed plan, not
            // the string the client sent.
            var stored = BasePlanStore.ToJson(NameFor(claimId), plan);
            _costs[claimId] = plan.TotalBuildCost;
            _plans[claimId] = stored;
            BasePlanStore.Save(NameFor(claimId), plan);
            SessionDebrief.Count("bases saved", 1);
            TargetTold(sender, $"Base saved — {plan.Count} piece(s), {plan.TotalBuildCost} building resource.");
            // The server refreshes here as well, so its own _bases, which ServerObjectFor reads,
            // reflect the saved plan.
            RefreshAll();
        }

        /// <summary>
        /// Server reason the sender was refused (or confirmation of a save), delivered only
        /// to them.
        /// </summary>
        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            RaidHud.ShowMessage(message);
        }

        [Server]
        public void ServerInstallBase(int claimId, BasePlan plan)
        {
            if (plan == null)
            {
                return;
            }

            _costs[claimId] = plan.TotalBuildCost;
            // Unlike CmdSaveBase, this path neither charges a chest nor writes to disk.
            _plans[claimId] = BasePlanStore.ToJson(NameFor(claimId), plan);
            RefreshAll();
        }

        // ------------------------------------------------------------------
        // Queries
        // ------------------------------------------------------------------

        /// <summary>
        /// The local assembled object of the piece with this id, or null where no base holds
        /// it.
        /// </summary>
        public GameObject ServerObjectFor(int claimId, int pieceId)
        {
            return _bases.TryGetValue(claimId, out var cb) ? cb.Assembler.ObjectForId(pieceId) : null;
        }

        /// <summary>The placement grid every base uses. Client Build Mode previews against it.</summary>
        public PlacementGrid Grid => _grid;

        /// <summary>The palette the plans are forged from.</summary>
        public ComponentRegistry Registry => _registry;

        /// <summary>
        /// JSON of a claim's replicated plan, or an empty string when none has arrived. A
        /// client in Build Mode saves a modified base back through <see cref="CmdSaveBase"/>,
        /// so it needs the plan as it currently stands.
        /// </summary>
        public string PlanJsonFor(int claimId)
        {
            return _plans.TryGetValue(claimId, out var json) ? json : string.Empty;
        }

        /// <summary>
        /// Called locally by <see cref="BuildUI"/> when Build Mode opens or closes over a
        /// claim: the owner edits their own base directly, so rendering it twice would leave
        /// two copies — the assembled one and the session that shares its world position.
        /// </summary>
        public void SetLocallyEdited(int claimId, bool editing)
        {
            // Only one claim can be suppressed. Closing Build Mode clears it whatever claimId is
            // passed.
            _suppressedClaim = editing ? claimId : 0;
            RefreshAll();
        }

        // ------------------------------------------------------------------
        // Assembly
        // ------------------------------------------------------------------

        private void RefreshAll()
        {
            if (_registry == null || NetworkedClaims.Instance == null)
            {
                return;
            }

            // Any Apply that finds no claim volume sets this again, so ticks keep retrying only
            // while a plan is waiting.
            _waitingForClaims = false;

            // The suppressed claim is removed here and again in the sweep below, which is harmless
            // because Remove ignores claims that have no base.
            foreach (var pair in _plans)
            {
                if (pair.Key == _suppressedClaim)
                {
                    Remove(pair.Key);
                    continue;
                }

                Apply(pair.Key, pair.Value);
            }

            // A plan that disappeared — normally because its claim was released — tears down.
            var gone = new List<int>();
            // Removals are collected first because removing from _bases while enumerating it would
            // throw.
            foreach (var pair in _bases)
            {
                if (!_plans.ContainsKey(pair.Key) || pair.Key == _suppressedClaim)
                {
                    gone.Add(pair.Key);
                }
            }
            for (var i = 0; i < gone.Count; i++)
            {
                Remove(gone[i]);
            }
        }

        private void Apply(int claimId, string json)
        {
            if (!NetworkedClaims.Instance.TryGetVolume(claimId, out var volume))
            {
                // The claim has not arrived yet; try again on the next tick rather than
                // assembling a base out of thin air where no claim exists.
                _waitingForClaims = true;
                return;
            }

            if (!_bases.TryGetValue(claimId, out var cb))
            {
                var root = new GameObject($"Base (claim {claimId})");
                root.transform.SetParent(transform, false);
                root.transform.position = NetworkedClaims.Instance.VolumeOriginWorld(volume);

                var assembler = root.AddComponent<BaseAssembler>();
                root.AddComponent<NetworkedBaseAssembly>();
                assembler.MaterialSet = _materialSet;
                assembler.Initialise(_registry, _grid, root.transform);

                cb = new ClaimBase
                {
                    Root = root,
                    Assembler = assembler,
                    Plan = new BasePlan(_grid, _registry, null)
                };
                _bases[claimId] = cb;
            }

            // Rebuild only when the plan actually changed. OnChange also fires for our own
            // command round-trip, and rebuilding an unchanged base would spawn and destroy
            // hundreds of pieces for nothing.
            if (cb.Json == json)
            {
                return;
            }

            cb.Json = json;
            // The plan object is reused across changes, so it is cleared before the new JSON is
            // loaded into it.
            cb.Plan.Clear();
            BasePlanStore.LoadFromJson(json, cb.Plan);
            cb.Assembler.Rebuild(cb.Plan);
            // This fires after Rebuild, so subscribers see the new geometry.
            BaseAssembled?.Invoke(claimId, cb.Plan, cb.Assembler);
        }

        private void Remove(int claimId)
        {
            if (!_bases.TryGetValue(claimId, out var cb))
            {
                return;
            }
            // Destroy takes effect only at the end of the frame, so the assembler is cleared first
            // to take the pieces down now.
            cb.Assembler.Clear();
            Destroy(cb.Root);
            _bases.Remove(claimId);
            // This fires after the entry is removed, so AssembledCount already excludes the claim.
            BaseRemoved?.Invoke(claimId);
        }

        /// <summary>The base-store record name for a claim.</summary>
        public static string NameFor(int claimId) => $"claim-{claimId}";

        public int CostOf(string json)
        {
            var plan = new BasePlan(_grid, _registry, null);
            if (!BasePlanStore.LoadFromJson(json, plan))
            {
                return 0;
            }
            return plan.TotalBuildCost;
        }
    }
}
