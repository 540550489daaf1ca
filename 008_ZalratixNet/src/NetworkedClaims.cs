using System.Collections.Generic;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.Session;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Claims, served by the headless server the same way the inventory is.
    ///
    /// The part that has to be server-side rather than client-side is the chest: a chest
    /// reads and writes a GameObject's inventory, and that only means something if there
    /// is one thing that owns the answer. So claiming is asking the server, and the server
    /// spawns a networked chest when it agrees. The client's own mirror of the claim has no GameObject at all.
    ///
    /// Scene object, not a singleton — it needs a NetworkedChestPrefab, and that reference
    /// belongs to the scene.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Mirror.NetworkIdentity))]
    public sealed class NetworkedClaims : Mirror.NetworkBehaviour
    {
        /// <summary>
        /// Set by the latest Awake; OnDestroy clears it only while it still points here, so a
        /// replacement that woke first keeps its reference.
        /// </summary>
        public static NetworkedClaims Instance { get; private set; }

        /// <summary>
        /// What the whole server agreed, copied down to the client.
        ///
        /// A SyncList rather than a broadcast event, because a claim is not a moment — it
        /// is a thing standing on the ground, and the next player in the same cell should
        /// see that one too. An event reports a change; this holds the state, so a player
        /// who connects late is told exactly like one who had been there the whole time.
        ///
        /// It carries the owner's NAME rather than the registry's own records. The server's
        /// ClaimRecord points at a chest that was spawned on the server and does not exist
        /// here, so it cannot be what HUD code keys its labels by.
        /// </summary>
        readonly Mirror.SyncList<ClaimRecord> _replicated = new Mirror.SyncList<ClaimRecord>();

        /// <summary>Everyone seen claiming, so a loaded claim's chest can be named.</summary>
        readonly Dictionary<string, string> _ownerNames = new Dictionary<string, string>();

        /// <summary>
        /// The base chest. Also registered as a NetworkedPrefab, because a networked spawn
        /// is silent if the prefab is missing from that list rather than loud about it.
        /// </summary>
        [Tooltip("The base chest spawned at a claim's centre. Also registered in the network manager's spawnable list — a prefab missing from that list fails silently.")]
        [SerializeField] GameObject _chestPrefab;

        ClaimSettings _settings;
        StreamedWorldBehaviour _world;

        /// <summary>The claims the server has agreed, keyed by id. Authoritative on the server only.</summary>
        public ClaimRegistry Registry { get; private set; }

        void Awake()
        {
            Instance = this;
            _settings = GameConfigProvider.Current.Claims;
            _world = FindFirstObjectByType<StreamedWorldBehaviour>();

            var world = GameConfigProvider.Current.World.SizeInVoxels;
            // Built on every peer, but only the server fills it through load and TryPlace; on a
            // client it stays empty and queries go through _replicated instead.
            Registry = new ClaimRegistry(_settings.SizeInVoxels, world);
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        /// <summary>The claims are loaded when the network starts, because that is when the spawned chests exist to receive them.</summary>
        public override void OnStartServer()
        {
            base.OnStartServer();

            // Loaded into the registry BEFORE the claims are published, so the
            // replicated list below is the loaded state rather than a copy of
            // nothing taken a frame too soon.
            if (ClaimStore.LoadInto(Registry, "claims"))
            {
                // Logged only when LoadInto reports that it loaded something. An empty registry
                // still gets published below.
                Debug.Log($"[Zalratix] Loaded {Registry.Count} claim(s).");
            }

            // Publishing comes before the chest spawns, so clients hold the records by the time
            // the chests arrive.
            PublishAll();
            ServerSpawnLoadedChests();

            // Structures next, because a foundation placed on claimed ground is the
            // same kind of thing as a claim — it needs the finding the walls will too.
            NetworkedBases.Instance?.ServerLoadPlans();
        }

        /// <summary>
        /// Writes the registry to disk. Server only, because the server is the only thing
        /// that decides a claim happened — the client's mirror of one has no chest behind it.
        /// </summary>
        [Mirror.Server]
        public void Save()
        {
            if (!Mirror.NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.NetworkedClaims::Save()' called when server was not active"); return; }

            // A null or empty result from ClaimStore.Save means nothing was written, so there is
            // nothing to log.
            if (!string.IsNullOrEmpty(ClaimStore.Save(Registry, "claims")))
            {
                Debug.Log($"[Zalratix] Claims saved ({Registry.Count}).");
            }
        }

        /// <summary>
        /// Ask the server to claim the ground under a world position.
        /// authority = false for the same reason every other command here is.
        /// </summary>
        [Mirror.Command(requiresAuthority = false)]
        public void CmdPlaceChest(Vector3 worldPosition, Mirror.NetworkConnectionToClient sender = null)
        {
            // Mirror supplies sender for a command that arrives from a client. A direct call
            // leaves it null, and there is no connection to answer, so it is ignored.
            if (sender == null) return;

            string playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            string displayName = BuildVersionAuthenticator.DisplayNameOf(sender);
            // Checked before the registry is touched, so a connection without an id never reaches
            // TryPlace.
            if (string.IsNullOrEmpty(playerId))
            {
                TargetRefused(sender, ClaimRegistry.Explain(ClaimRefusal.NoOwner));
                return;
            }

            // With no streamed world, one voxel is taken as one world unit, so (3.4, 0.6, 7.2)
            // becomes voxel (3, 1, 7).
            Vector3Int origin = _world != null ? _world.WorldToVoxel(worldPosition) : Vector3Int.RoundToInt(worldPosition);
            var claim = Registry.TryPlace(playerId, origin, out ClaimRefusal refusal);
            if (claim == null)
            {
                TargetRefused(sender, ClaimRegistry.Explain(refusal));
                Debug.Log($"[Zalratix] Refused a claim for {displayName} at {origin}: {refusal}.");
                Diagnostics.Log.Info("claim", "claim.refused", Diagnostics.LogField.Tag("player", playerId), Diagnostics.LogField.Tag("reason", refusal.ToString()), Diagnostics.LogField.Tag("at", $"{origin.x}:{origin.y}:{origin.z}"));
                return;
            }

            // Remembered before the record and chest are made, so a later publish in this session
            // can name this owner.
            _ownerNames[playerId] = displayName;
            // Adding to the SyncList is what sends the claim to every client, including ones that
            // join later.
            _replicated.Add(ToRecord(claim, displayName));

            ServerSpawnChest(claim, displayName);

            // Written now rather than on quit, for the same reason the inventory is:
            // a crash that could cost someone their claimed wall is the one that loses it.
            Save();
            SessionDebrief.Count("claims placed", 1);

            Debug.Log($"[Zalratix] {displayName} claimed ground at {origin} (claim {claim.Id}).");
            Diagnostics.Log.Info("claim", "claim.placed", Diagnostics.LogField.Number("claim", claim.Id), Diagnostics.LogField.Tag("player", playerId), Diagnostics.LogField.Tag("at", $"{origin.x}:{origin.y}:{origin.z}"));
            TargetClaimed(sender, claim.Id);
        }

        [Mirror.TargetRpc]
        void TargetRefused(Mirror.NetworkConnection target, string reason)
        {
            RaidHud.ShowMessage(reason);
        }

        [Mirror.TargetRpc]
        void TargetClaimed(Mirror.NetworkConnection target, int claimId)
        {
            RaidHud.ShowMessage("Ground claimed. This is your base site.");
        }

        /// <summary>
        /// A claim as it travels: small, plain, and carrying the owner's name rather than
        /// the registry's record, because the labels are drawn here and this is all here has.
        /// </summary>
        public struct ClaimRecord
        {
            public int Id;
            public string OwnerId;
            /// <summary>The name to show — never empty, so the HUD does not need its own fallback.</summary>
            public string OwnerName;
            public int X;
            public int Y;
            public int Z;
        }

        // -- Queries ---------------------

        /// <summary>Voxel under a world position — the floor the claims and builds are keyed by.</summary>
        public Vector3Int VoxelOf(Vector3 worldPosition)
        {
            return _world != null ? _world.WorldToVoxel(worldPosition) : Vector3Int.RoundToInt(worldPosition);
        }

        /// <summary>
        /// Whose ground this is, by the name they logged in with — or null if nobody
        /// has claimed it. For the hover tag: "Null's Base Chest" over the wall.
        /// </summary>
        public string OwnerNameAt(Vector3 worldPosition)
        {
            Vector3Int voxel = _world != null
                ? _world.WorldToVoxel(worldPosition)
                : Vector3Int.RoundToInt(worldPosition);

            // Linear scan with the first match winning. If volumes overlap, the earlier record
            // answers.
            for (int i = 0; i < _replicated.Count; i++)
            {
                var r = _replicated[i];
                var volume = Claims.Claim.VolumeAround(new Vector3Int(r.X, r.Y, r.Z), _settings.SizeInVoxels);
                if (volume.Contains(voxel))
                {
                    // Catches a record with an empty name. Records from ToRecord already carry a
                    // fallback.
                    return string.IsNullOrEmpty(r.OwnerName) ? "someone" : r.OwnerName;
                }
            }

            return null;
        }

        /// <summary>True when the player standing at this world position owns the claim they are on.</summary>
        public bool IsOwnedByLocalPlayer(Vector3 worldPosition)
        {
            return TryGetClaimAt(worldPosition, out _, out _, out bool ownedByMe) && ownedByMe;
        }

        /// <summary>
        /// What claim covers a world position, answered from the replicated records —
        /// which the client can read, unlike the server's registry.
        /// </summary>
        public bool TryGetClaimAt(
            Vector3 worldPosition, out int claimId, out BoundsInt volume, out bool ownedByMe)
        {
            claimId = 0;
            volume = default;
            ownedByMe = false;

            Vector3Int voxel = VoxelOf(worldPosition);
            // Compared by id with an ordinal match, not by display name, because two players can
            // share a name.
            string me = Session.PlayerIdentity.Id;

            for (int i = 0; i < _replicated.Count; i++)
            {
                var r = _replicated[i];
                BoundsInt v = Zalratix.Claims.Claim.VolumeAround(new Vector3Int(r.X, r.Y, r.Z), _settings.SizeInVoxels);
                if (v.Contains(voxel))
                {
                    claimId = r.Id;
                    volume = v;
                    ownedByMe = string.Equals(r.OwnerId, me, System.StringComparison.Ordinal);
                    return true;
                }
            }

            return false;
        }

        /// <summary>Where a claim's volume runs back to, for converting voxels to world.</summary>
        public bool TryGetVolume(int claimId, out BoundsInt volume)
        {
            volume = default;
            for (int i = 0; i < _replicated.Count; i++)
            {
                if (_replicated[i].Id == claimId)
                {
                    Vector3Int c = new Vector3Int(_replicated[i].X, _replicated[i].Y, _replicated[i].Z);
                    volume = Zalratix.Claims.Claim.VolumeAround(c, _settings.SizeInVoxels);
                    return true;
                }
            }
            return false;
        }

        /// <summary>A claim volume's corner in world space, for anchoring its chest.</summary>
        public Vector3 VolumeOriginWorld(BoundsInt volume)
        {
            float s = _world != null ? _world.VoxelSize : 1f;
            // Corner only, with no half-voxel offset. xMin 10 with a voxel size of 0.5 gives x =
            // 5.
            return new Vector3(volume.xMin, volume.yMin, volume.zMin) * s;
        }

        // -- Where a wiped player comes back ---

        /// <summary>
        /// Server-only, because it asks the registry, which only the server has.
        /// </summary>
        [Mirror.Server]
        public bool TryGetRespawn(string playerId, Vector3 diedAt, out Vector3 respawn)
        {
            if (!Mirror.NetworkServer.active)
            {
                Debug.LogWarning("[Server] function 'System.Boolean Zalratix.Net.NetworkedClaims::TryGetRespawn(System.String,UnityEngine.Vector3,UnityEngine.Vector3&)' called when server was not active"); respawn = default;
                return default;
            }

            // Zeroed before any lookup, so every false return leaves respawn at the origin.
            respawn = Vector3.zero;

            Vector3Int diedVoxel = _world != null ? _world.WorldToVoxel(diedAt) : Vector3Int.RoundToInt(diedAt);
            var claim = Registry.NearestTo(diedVoxel, playerId);
            // Null when this player holds no claim. The caller then has to pick a spawn of its
            // own.
            if (claim == null) return false;

            // Height is sampled two voxels along +x, the same column the respawn x uses below, not
            // the chest's column.
            int surface = _world != null ? _world.World.SurfaceHeight(claim.CentreVoxel.x + 2, claim.CentreVoxel.z) : claim.CentreVoxel.y;
            float s = _world != null ? _world.VoxelSize : 1f;

            // On the ground beside the chest, not above it — inside a voxel is a wall.
            respawn = new Vector3(
                (claim.CentreVoxel.x + 2.5f) * s,
                surface * s + _settings.RespawnClearance,
                (claim.CentreVoxel.z + 0.5f) * s);
            return true;
        }

        /// <summary>
        /// Spawn the claim's chest. Server only — the NetworkServer.Spawn is what makes
        /// it exist for everyone; spawning it on the client too is how duplicates happen.
        /// </summary>
        [Mirror.Server]
        void ServerSpawnChest(Claims.Claim claim, string ownerName)
        {
            if (!Mirror.NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.NetworkedClaims::ServerSpawnChest(Zalratix.Claims.Claim,System.String)' called when server was not active"); return; }

            if (_chestPrefab == null)
            {
                Debug.LogError("[Zalratix] NetworkedClaims has no chest prefab, so claiming ground leaves nothing to store anything in. Run Zalratix ▸ M4 ▸ Build Open-World Scene.");
                return;
            }

            Vector3 position = ChestPosition(claim);

            var chest = Instantiate(_chestPrefab, position, Quaternion.identity);
            chest.name = $"Base Chest (claim {claim.Id})";
            // Spawn is what puts the chest on every client. Instantiate alone leaves it on the
            // server only.
            Mirror.NetworkServer.Spawn(chest);

            var networked = chest.GetComponent<NetworkedChest>();
            // Binding is skipped when the prefab carries no NetworkedChest. The chest still
            // exists, but it is unbound.
            networked?.ServerBind(claim.Id, ownerName);
        }

        /// <summary>
        /// Spawn a chest for a claim that belongs to a scenario, not a player.
        ///
        /// Server only, and that is not optional: an unguarded call from a level
        /// script would spawn a network object on whichever build happened to run
        /// it, which is exactly the kind of thing that is invisibly different
        /// between the editor and the server.
        /// </summary>
        [Mirror.Server]
        public NetworkedChest ServerSpawnScenarioChest(Claims.Claim claim)
        {
            if (!Mirror.NetworkServer.active) { Debug.LogWarning("[Server] function 'Zalratix.Net.NetworkedChest Zalratix.Net.NetworkedClaims::ServerSpawnScenarioChest(Zalratix.Claims.Claim)' called when server was not active"); return default; }
            // Checked after the server guard, so a client call warns even when the claim is null.
            if (claim == null) return null;

            // Replicated too, so clients see the scenario's claim like any other.
            _replicated.Add(ToRecord(claim, "the scenario"));
            ServerSpawnChest(claim, "the scenario");
            // Looked up by id after spawning. It returns whatever ForClaim holds for that id.
            return NetworkedChest.ForClaim(claim.Id);
        }

        /// <summary>Above the middle of the footprint, on the terrain surface there.</summary>
        Vector3 ChestPosition(Claims.Claim claim)
        {
            float s = _world != null ? _world.VoxelSize : 1f;
            int surface = _world != null ? _world.World.SurfaceHeight(claim.CentreVoxel.x, claim.CentreVoxel.z) : claim.CentreVoxel.y;

            return new Vector3(
                (claim.CentreVoxel.x + 0.5f) * s,
                surface * s + 0.5f,
                (claim.CentreVoxel.z + 0.5f) * s);
        }

        /// <summary>
        /// Re-create the chests for claims loaded from disk, because the spawned
        /// objects do not survive a restart and a claim with no chest is ground
        /// that can be disputed but not held.
        /// </summary>
        [Mirror.Server]
        void ServerSpawnLoadedChests()
        {
            if (!Mirror.NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.NetworkedClaims::ServerSpawnLoadedChests()' called when server was not active"); return; }

            for (int i = 0; i < Registry.All.Count; i++)
            {
                var claim = Registry.All[i];
                // The name is null for any owner not in _ownerNames. The chest gets the same
                // fallback the record is given in ToRecord.
                _ownerNames.TryGetValue(claim.OwnerId, out string ownerName);
                ServerSpawnChest(claim, ToRecord(claim, ownerName).OwnerName);
            }
        }

        /// <summary>The replicated list, rebuilt from the registry. Server only.</summary>
        [Mirror.Server]
        void PublishAll()
        {
            if (!Mirror.NetworkServer.active) { Debug.LogWarning("[Server] function 'System.Void Zalratix.Net.NetworkedClaims::PublishAll()' called when server was not active"); return; }

            // Cleared first so a second publish rebuilds the list instead of appending duplicates.
            _replicated.Clear();
            for (int i = 0; i < Registry.All.Count; i++)
            {
                var claim = Registry.All[i];
                _ownerNames.TryGetValue(claim.OwnerId, out string ownerName);
                _replicated.Add(ToRecord(claim, ownerName));
            }
        }

        static ClaimRecord ToRecord(Claims.Claim claim, string ownerName)
        {
            return new ClaimRecord
            {
                Id = claim.Id,
                OwnerId = claim.OwnerId,
                OwnerName = string.IsNullOrEmpty(ownerName) ? "another raider" : ownerName,
                X = claim.CentreVoxel.x,
                Y = claim.CentreVoxel.y,
                Z = claim.CentreVoxel.z,
            };
        }
    }
}
