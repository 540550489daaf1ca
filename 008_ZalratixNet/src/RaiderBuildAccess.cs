using Zalratix.BuildMode;
using Zalratix.RaiderController;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// The local raider's entry into build edit mode (M2-T5). Two doors: the
    /// architect's worktable, or their own claim chest. While building, the
    /// raider's camera, movement and combat are suspended.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkedRaider))]
    public sealed class RaiderBuildAccess : Mirror.NetworkBehaviour
    {
        private NetworkedRaider _raider;
        private RaiderView _viewComponent;
        private BuildModeController _buildMode;
        private ArchitectTable _table;
        private int _editingClaim;

        private void Awake()
        {
            _raider = GetComponent<NetworkedRaider>();
            _viewComponent = GetComponent<RaiderView>();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            if (!isLocalPlayer)
            {
                // Remote copies disable themselves, so Update and the build mode subscriptions run
                // only for the local raider.
                enabled = false;
                return;
            }

            _buildMode = FindFirstObjectByType<BuildModeController>();
            _table = FindFirstObjectByType<ArchitectTable>();
            if (_buildMode == null)
            {
                // With no build mode controller nothing is subscribed, and Update returns early
                // every frame.
                return;
            }

            _buildMode.BuildModeChanged += HandleBuildModeChanged;
            _buildMode.ClaimBaseSaveRequested += HandleClaimBaseSave;
        }

        private void OnDestroy()
        {
            // The same null check as in OnStartClient; when the controller was never found there
            // is nothing to unsubscribe.
            if (_buildMode == null)
            {
                return;
            }
            _buildMode.BuildModeChanged -= HandleBuildModeChanged;
            _buildMode.ClaimBaseSaveRequested -= HandleClaimBaseSave;
        }

        private void Update()
        {
            // Pressing T while already building is ignored here; leaving build mode is not handled
            // in this class.
            if (!isLocalPlayer || _buildMode == null || _buildMode.IsBuilding)
            {
                return;
            }

            // Not while the inventory is open.
            if (InventoryHud.IsOpen)
            {
                return;
            }

            var keyboard = Keyboard.current;
            if (keyboard == null || !keyboard.tKey.wasPressedThisFrame)
            {
                return;
            }

            // The table wins over a chest when the raider is in range of both.
            if (_table != null && _table.IsInRange(transform.position))
            {
                // Zero means no claim is being edited, so leaving table mode skips the release in
                // HandleBuildModeChanged.
                _editingClaim = 0;
                // No terrain editing at the table, which edits its own base again after a claim.
                _buildMode.Terrain = null;
                _buildMode.BindToOwnBase();
                _buildMode.Enter();
                return;
            }

            if (TryEnterAtChest())
            {
                return;
            }

            RaidHud.ShowMessage(_table != null
                ? "Stand at the architect's table, or at your own base chest, to build."
                : "Stand at your own base chest to build.");
        }

        // Building at a chest needs the local raider to own the claim the chest stands in.
        private bool TryEnterAtChest()
        {
            NetworkedChest chest = NetworkedChest.NearestInReach(transform.position);
            NetworkedClaims claims = NetworkedClaims.Instance;
            if (chest == null || claims == null)
            {
                return false;
            }

            if (!claims.TryGetClaimAt(chest.transform.position, out int claimId, out BoundsInt bounds, out bool ownedByLocal))
            {
                return false;
            }

            if (!ownedByLocal)
            {
                RaidHud.ShowMessage($"This is {chest.OwnerName}'s base. You cannot build here.");
                // Returns true even though build mode is not entered, so this specific refusal
                // replaces the general hint.
                return true;
            }

            // Without a bases registry the plan starts empty.
            string json = NetworkedBases.Instance != null
                ? NetworkedBases.Instance.PlanJsonFor(claimId)
                : string.Empty;

            // Set before Enter so that HandleBuildModeChanged can clear the locally edited mark on
            // exit.
            _editingClaim = claimId;
            _buildMode.Terrain = VoxelMining.Instance != null
                ? new ClaimTerrainEditor(VoxelMining.Instance, bounds)
                : null;
            _buildMode.BindToClaim(
                claimId,
                claims.VolumeOriginWorld(bounds),
                json,
                new ChestBuildResources(chest));

            // The claim is marked as edited locally while building.
            NetworkedBases.Instance?.SetLocallyEdited(claimId, true);
            _buildMode.Enter();
            return true;
        }

        private void HandleClaimBaseSave(int claimId, string json)
        {
            if (NetworkedBases.Instance != null)
            {
                NetworkedBases.Instance.CmdSaveBase(claimId, json);
            }
        }

        private void HandleBuildModeChanged(bool building)
        {
            // Every claim marked edited when building started is cleared here when building stops.
            if (!building && _editingClaim != 0)
            {
                // The session's own copy goes, so only the networked base stands there again.
                _buildMode.Assembler?.Clear();
                NetworkedBases.Instance?.SetLocallyEdited(_editingClaim, false);
                _editingClaim = 0;
            }

            if (_viewComponent != null)
            {
                // Build edit mode owns the camera's mouse: it orbits the preview
                // around the plan, not the player (M2-T8).
                _viewComponent.SetCameraActive(!building);
            }

            // The raider's own movement and input stay off for as long as build mode is active.
            _raider.SetInputEnabled(!building);

            // Mining swings and shots share the same mouse buttons and raycast aim;
            // they are no better mid-blueprint than locomotion (M2-T7).
            var combat = GetComponent<RaiderCombat>();
            if (combat != null)
            {
                // Turning combat off also runs its OnDisable, which detaches it from the tick, so
                // cooldowns freeze while building.
                combat.enabled = !building;
            }
        }

        public bool IsBuilding => _buildMode != null && _buildMode.IsBuilding;
        public bool CanUseTable => _table != null && _table.IsInRange(transform.position);
    }
}
