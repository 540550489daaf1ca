using Zalratix.Config;
using Zalratix.Session;
using Zalratix.World;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Design mode: switches the player into a designer camera placing preset
    /// components on the grid. Exiting saves.
    /// </summary>
    /// <remarks>
    /// The mode switch happens in one call, so listeners of
    /// <see cref="BuildModeChanged"/> see the new mode on the same frame.
    ///
    /// On startup the saved base is loaded from its file
    /// (<see cref="BasePlanStore"/>) when enabled; otherwise the shipped default
    /// base is used, if one is assigned.
    /// </remarks>
    [DefaultExecutionOrder(100)]
    [DisallowMultipleComponent]
    public sealed class BuildModeController : MonoBehaviour
    {
        [Header("Wiring")]
        [SerializeField] private ComponentRegistry _registry;
        [SerializeField] private VoxelPlotBehaviour _plot;
        [SerializeField] private DesignerCamera _designerCamera;
        [SerializeField] private PlacementController _placement;
        [SerializeField] private BaseAssembler _assembler;

        /// <summary>Draws the wires between pieces. Purely cosmetic — no colliders.</summary>
        [Tooltip("M3-T17: draws the wires between pieces. Purely cosmetic — no colliders.")]
        [SerializeField] private LinkVisualiser _links;

        /// <summary>Base used when nothing has been saved yet.</summary>
        [Tooltip("Base used when nothing has been saved yet. M2.1-T3 moved the test plot's walls and platforms out of terrain and into palette pieces, so they live here — without it a fresh machine gets an empty lot.")]
        [SerializeField] private TextAsset _defaultBase;

        [Header("Save")]
        [Tooltip("File name this base is saved under.")]
        [SerializeField] private string _baseName = "MyBase";

        [Tooltip("Load the saved base on startup, so a session continues where the last left off.")]
        [SerializeField] private bool _loadOnStart = true;

        private BasePlan _plan;
        private PlacementGrid _grid;
        private BuildSettings _settings;
        private Transform _buildRoot;
        private Bounds _claimBounds;

        public bool IsBuilding { get; private set; }
        public BasePlan Plan => _plan;
        public ComponentRegistry Registry => _registry;
        public PlacementController Placement => _placement;
        public BaseAssembler Assembler => _assembler;
        public string BaseName => _baseName;

        public event System.Action<bool> BuildModeChanged;

        private void Awake()
        {
            // The shared player mode is reset before anything else so that no state left over from
            // an earlier scene survives. Start then sets it to fighting.
            PlayerModeState.Reset();

            _settings = GameConfigProvider.Current.Build;
            _ownBaseName = _baseName;

            if (_plot == null)
            {
                _plot = FindFirstObjectByType<VoxelPlotBehaviour>();
            }

            // The grid covers the plot's volume, measured in build cells.
            PlotSettings plotSettings = GameConfigProvider.Current.Plot;
            // Each axis is the plot's size in world units divided by the cell size, rounded, and
            // never below one cell. For example, 64 voxels of 0.25 on a 1-unit grid gives 16
            // cells.
            Vector3Int size = new Vector3Int(
                Mathf.Max(1, Mathf.RoundToInt(plotSettings.SizeInVoxels.x * plotSettings.VoxelSize / _settings.GridSize)),
                Mathf.Max(1, Mathf.RoundToInt(plotSettings.SizeInVoxels.y * plotSettings.VoxelSize / _settings.GridSize)),
                Mathf.Max(1, Mathf.RoundToInt(plotSettings.SizeInVoxels.z * plotSettings.VoxelSize / _settings.GridSize)));

            _grid = new PlacementGrid(_settings.GridSize, size);

            _plan = new BasePlan(_grid, _registry, null);

            // Pieces are built under a root of their own, laid on the plot, so binding to a claim
            // moves the pieces and never the plot.
            GameObject root = new GameObject("Build Root");
            root.transform.SetParent(transform, false);
            if (_plot != null)
            {
                root.transform.SetPositionAndRotation(_plot.transform.position, _plot.transform.rotation);
            }
            _buildRoot = root.transform;

            if (_assembler != null)
            {
                _assembler.Initialise(_registry, _grid, _buildRoot);
            }

            if (_links != null)
            {
                _links.Initialise(_assembler);
            }

            // Subscribed last, once the assembler and the wire view have been initialised, because
            // a change rebuilds them.
            _plan.Changed += HandlePlanChanged;
        }

        private void OnDestroy()
        {
            if (_plan != null)
            {
                _plan.Changed -= HandlePlanChanged;
            }
        }

        private void HandlePlanChanged()
        {
            _assembler?.Rebuild(_plan);
            _links?.Rebuild(_plan);
            PlanRebuilt?.Invoke(_plan);
        }

        /// <summary>Fires after the active plan has been assembled. Systems that
        /// derive something from a base rebuild here.</summary>
        public event System.Action<BasePlan> PlanRebuilt;

        private void Start()
        {
            LoadOwnBase();

            // Runs even when nothing loaded, so the scene and the derived systems start in step
            // with the plan. Loading may not raise Changed.
            HandlePlanChanged();
            // The game always starts in fighting mode; this also locks the cursor and hides the
            // designer camera.
            SetBuildMode(false);
        }

        private void LoadOwnBase()
        {
            // The local save comes first. The shipped base is used only when loading is disabled
            // or the save fails to load.
            if (_loadOnStart && BasePlanStore.LoadInto(_baseName, _plan))
            {
                Debug.Log("[Zalratix] Loaded saved base '" + _baseName + "' "
                    + $"({_plan.Count} piece(s), {_plan.LinkCount} wire(s)).");
            }
            else if (_defaultBase != null && BasePlanStore.LoadFromJson(_defaultBase.text, _plan))
            {
                Debug.Log("[Zalratix] Started from the shipped base "
                    + $"({_plan.Count} piece(s), {_plan.LinkCount} wire(s)).");
            }
        }

        private void Update()
        {
            if (!IsBuilding)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Tab both leaves build mode here and is listed in the help as playtest. Leaving saves
            // first.
            if (keyboard.escapeKey.wasPressedThisFrame || keyboard.tabKey.wasPressedThisFrame)
            {
                Exit();
            }

            if ((keyboard.leftCtrlKey.isPressed || keyboard.rightCtrlKey.isPressed) && keyboard.sKey.wasPressedThisFrame)
            {
                Save();
            }
        }

        // --- Claim backing ---

        /// <summary>Where building materials are drawn from — the claim's store in
        /// play, the endless one otherwise. Never null.</summary>
        public IBuildResourceLedger Resources
        {
            get => _plan == null ? UnlimitedResources.Instance : _plan.Resources;
            set
            {
                if (_plan != null)
                {
                    _plan.Resources = value ?? UnlimitedResources.Instance;
                }
            }
        }

        /// <summary>The claim being edited; 0 for the editor-only base.</summary>
        public int ClaimId { get; private set; }

        /// <summary>Where dug material goes — the claim's terrain while a claim is
        /// bound, null otherwise. Carried onto the placement controller at entry.</summary>
        public ITerrainEditor Terrain { get; set; }

        /// <summary>Raised with the claim id and the plan's JSON when a claim's base
        /// is saved; whoever owns the claim's storage handles it.</summary>
        public event System.Action<int, string> ClaimBaseSaveRequested;

        private string _boundPlan;

        /// <summary>The name this controller's own base is saved under, before any claim renames it.</summary>
        private string _ownBaseName;

        /// <summary>
        /// Re-targets the piece tools at a claim before build mode opens: the base is
        /// assembled at the claim's volume and seeded from the claim's stored plan.
        /// Ignored while build mode is open.
        /// </summary>
        /// <param name="startingPlan">The plan already stored for the claim; Revert
        /// goes back to it until the next save.</param>
        public void BindToClaim(int claimId, Vector3 volumeOriginWorld, string startingPlan,
            IBuildResourceLedger resources)
        {
            if (IsBuilding)
            {
                return;
            }

            // The bounds are centred half the grid's size past the origin, so they cover the whole
            // grid. A 16-cell axis with 1-unit cells starting at 0 spans 0 to 16, centred at 8.
            _claimBounds = new Bounds(
                volumeOriginWorld + (Vector3)_grid.SizeInCells * (_grid.CellSize * 0.5f),
                (Vector3)_grid.SizeInCells * _grid.CellSize);
            // A claim has its own storage, keyed by id.
            Retarget(claimId, $"claim-{claimId}", volumeOriginWorld, resources);
            _boundPlan = startingPlan;
            if (!string.IsNullOrWhiteSpace(startingPlan) && BasePlanStore.LoadFromJson(startingPlan, _plan))
            {
                Debug.Log($"[Zalratix] Editing claim {claimId}'s base "
                    + $"({_plan.Count} piece(s)).");
            }

            // Assemble the claim's pieces and rebuild whatever derives from them.
            HandlePlanChanged();
        }

        /// <summary>
        /// Re-targets the piece tools at this controller's own base after a claim: its own name, on
        /// the plot, with no budget, loaded as on start. Ignored while build mode is open or when
        /// no claim is bound.
        /// </summary>
        public void BindToOwnBase()
        {
            if (IsBuilding || ClaimId == 0)
            {
                return;
            }

            Retarget(0, _ownBaseName, _plot != null ? _plot.transform.position : transform.position, null);
            LoadOwnBase();
            HandlePlanChanged();
        }

        /// <summary>Points the piece tools at a base: its id, save name, origin and ledger, with an
        /// empty plan for the caller to load.</summary>
        private void Retarget(int claimId, string baseName, Vector3 origin, IBuildResourceLedger resources)
        {
            ClaimId = claimId;
            _baseName = baseName;
            // Moving the root moves every assembled piece, because the assembler builds under it.
            _buildRoot.position = origin;
            _assembler?.Initialise(_registry, _grid, _buildRoot);
            _links?.Initialise(_assembler);
            // Cleared before the new ledger and plan are applied, so no pieces from the previous
            // base carry over into the next.
            _plan.Clear();
            _plan.Resources = resources ?? UnlimitedResources.Instance;
        }

        /// <summary>Explicit entry into build mode. Idempotent.</summary>
        public void Enter()
        {
            if (IsBuilding)
            {
                return;
            }

            SetBuildMode(true);
        }

        /// <summary>Explicit exit from build mode. Saves the base first, so leaving
        /// never loses placed pieces. Idempotent.</summary>
        public void Exit()
        {
            if (!IsBuilding)
            {
                return;
            }

            Save();
            SetBuildMode(false);
        }

        public void Save()
        {
            // A claim saves only when someone has subscribed to handle it. With no handler, it
            // falls through to a local file named after the claim.
            if (ClaimId != 0 && ClaimBaseSaveRequested != null)
            {
                // What is saved is what Revert goes back to.
                _boundPlan = BasePlanStore.ToJson(_baseName, _plan);
                ClaimBaseSaveRequested(ClaimId, _boundPlan);
                BuildHud.ShowMessage(
                    $"Saving — {_plan.Count} piece(s), {_plan.LinkCount} wire(s), "
                    + $"{_plan.TotalBuildCost} building resource.");
                return;
            }

            bool saved = BasePlanStore.Save(_baseName, _plan) != null;
            BuildHud.ShowMessage(saved
                ? $"Saved '{_baseName}' — {_plan.Count} piece(s), {_plan.LinkCount} wire(s), "
                  + $"{_plan.TotalBuildCost} building resource."
                : "Could not save '" + _baseName + "'.");
        }

        /// <summary>Drop everything placed since the last save.</summary>
        public void Revert()
        {
            // A claim's base is its stored plan, not a slot on this disk — reverting
            // one goes back to the plan it was bound with, or last saved.
            if (ClaimId != 0)
            {
                // Clearing first means an empty or unreadable bound plan reverts to an empty base.
                _plan.Clear();
                BasePlanStore.LoadFromJson(_boundPlan, _plan);
            }
            else if (!BasePlanStore.LoadInto(_baseName, _plan))
            {
                _plan.Clear();
            }

            HandlePlanChanged();
            BuildHud.ShowMessage("Reverted to the last save of '" + _baseName + "'.");
        }

        private void SetBuildMode(bool building)
        {
            IsBuilding = building;
            // The shared mode is set before the camera and cursor change and before listeners are
            // told, so they all read the new mode.
            PlayerModeState.Set(building ? PlayerMode.Build : PlayerMode.FirstPerson);

            if (_designerCamera != null)
            {
                _designerCamera.gameObject.SetActive(building);
                if (building)
                {
                    // Frame the claim's volume while bound to a claim or when there is no plot,
                    // otherwise the plot.
                    _designerCamera.Initialise(_plot != null && ClaimId == 0 ? _plot.WorldBounds : _claimBounds);
                }
            }

            if (_placement != null)
            {
                if (building)
                {
                    Camera camera = _designerCamera != null ? _designerCamera.GetComponent<Camera>() : Camera.main;
                    // Placement is re-initialised on every entry, so it picks up a plan, root or
                    // camera changed by BindToClaim since the last entry.
                    _placement.Initialise(_registry, _plan, _grid, _assembler, camera, _buildRoot);
                    // Digging goes to the bound claim's terrain, if any.
                    _placement.Terrain = Terrain;
                }

                _placement.enabled = building;
            }

            // The designer camera needs a free cursor; play mode locks it.
            Cursor.lockState = building ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = building;

            BuildModeChanged?.Invoke(building);
        }
    }
}
