using System;
using System.Collections.Generic;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Lets a player dig terrain and resource nodes, with the server deciding
    /// what that earns.
    ///
    /// • A <b>resource node</b> pays <see cref="_yieldPerNode"/> of the
    ///   building resource, or of the crafting resource for the crafting node.
    /// • <b>Terrain</b> pays <see cref="WorldSettings.DigYieldPerVoxel"/> for
    ///   every voxel broken.
    ///
    /// The voxel world is authoritative on the server, so a dig has to be
    /// asked for: <see cref="CmdMine"/> and <see cref="CmdExcavate"/> run on
    /// the server, which checks reach and claims, pays the player, then tells
    /// every client the voxel changed.
    ///
    /// A late-joining client asks for every streamed chunk it sees arrive,
    /// <see cref="CmdRequestChunk"/>, and the server replies with the voxels
    /// that differ from the generated world.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed partial class VoxelMining : NetworkBehaviour
    {
        /// <summary>Resource paid for terrain and ordinary resource nodes.</summary>
        public const string BuildingResourceId = "resource_building";

        /// <summary>Resource paid for the crafting resource node.</summary>
        public const string CraftingResourceId = "resource_crafting";

        [Tooltip("Resource units one node voxel yields. Seams stay far and away the efficient route; a dug voxel is worth one block of wall and no more.")]
        [SerializeField] private int _yieldPerNode = 10;

        [Tooltip("How far the excavate tool can reach from the designer camera, in metres. Long enough to cross a claim, since the designer view sits outside the base looking in.")]
        [SerializeField] private float _digReach = 120f;

        private readonly HashSet<Vector3Int> _requestedChunks = new HashSet<Vector3Int>();

        /// <summary>Refusals in progress, one entry per player.</summary>
        private readonly Dictionary<string, RefusalRun> _refusals = new Dictionary<string, RefusalRun>();

        private StreamedWorldBehaviour _world;
        private WorldSettings _settings;

        /// <summary>
        /// How many log ticks may pass between refused attempts on the same
        /// claim for them to count as one run; see <see cref="NoteRefusal"/>.
        /// </summary>
        private const long RefusalQuietTicks = 300;

        /// <summary>Server's copy of what a player's refused dig run currently is.</summary>
        private sealed class RefusalRun
        {
            public int ClaimId;
            public long FirstTick;
            public long LastTick;
            public int Repeats;
        }

        public StreamedWorldBehaviour World => _world;

        public static VoxelMining Instance { get; private set; }

        private void Awake()
        {
            // The last VoxelMining to wake becomes Instance; OnDestroy clears it only while it
            // still points here.
            Instance = this;
            _world = UnityEngine.Object.FindFirstObjectByType<StreamedWorldBehaviour>();

            _settings = GameConfigProvider.Current.World;
        }

        private void OnEnable()
        {
            // Subscribes only if a world was found in Awake; OnDisable unsubscribes under the same
            // check.
            if (_world != null)
                _world.ChunkBecameResident += HandleChunkBecameResident;

            if (NetworkTicker.Instance != null)
                NetworkTicker.Instance.Ticked += FlushFinishedRefusals;
        }

        private void OnDisable()
        {
            if (_world != null)
                _world.ChunkBecameResident -= HandleChunkBecameResident;

            if (NetworkTicker.Instance != null)
                NetworkTicker.Instance.Ticked -= FlushFinishedRefusals;

            // Force-reports every open run, quiet or not, so counted repeats are not lost when the
            // component stops ticking.
            FlushRefusals(force: true);
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }

        /// <summary>
        /// The server's account of one refused dig. The first refusal of a run
        /// is logged at once; further refusals on the same claim within
        /// <see cref="RefusalQuietTicks"/> are only counted, and reported as
        /// one "dig.refused_repeatedly" line when the run ends.
        /// </summary>
        private void NoteRefusal(string playerId, int claimId, Vector3Int voxel)
        {
            long now = Log.Tick;
            // A run stays open while each refusal comes within RefusalQuietTicks of the previous
            // one, not of the first. Refusals at ticks 100, 350 and 640 form one run with Repeats
            // 2, so steady attempts can extend a run indefinitely.
            if (_refusals.TryGetValue(playerId, out RefusalRun run)
                && run.ClaimId == claimId
                && now - run.LastTick <= RefusalQuietTicks)
            {
                run.Repeats++;
                run.LastTick = now;
                return;
            }

            // A refusal on a different claim, or after a quiet spell, ends the
            // previous run before a new one starts.
            if (run != null) ReportRun(playerId, run);
            // A new run starts with Repeats 0, which ReportRun skips, because this first refusal
            // is logged right below.
            _refusals[playerId] = new RefusalRun { ClaimId = claimId, FirstTick = now, LastTick = now };
            Log.Info("claim", "dig.refused", LogField.Tag("player", playerId),
                LogField.Number("claim", claimId), LogField.Tag("at", $"{voxel.x}:{voxel.y}:{voxel.z}"));
        }

        /// <summary>Reports any run that has gone quiet, on every <see cref="NetworkTicker"/> tick.</summary>
        private void FlushFinishedRefusals() => FlushRefusals(force: false);

        private void FlushRefusals(bool force)
        {
            if (_refusals.Count == 0) return;
            long now = Log.Tick;
            List<string> finished = null;
            foreach (var pair in _refusals)
            {
                if (!force && now - pair.Value.LastTick <= RefusalQuietTicks) continue;
                ReportRun(pair.Key, pair.Value);
                (finished ??= new List<string>()).Add(pair.Key);
            }
            if (finished == null) return;
            // Removal happens after the loop because changing a Dictionary while enumerating it
            // throws.
            for (int i = 0; i < finished.Count; i++) _refusals.Remove(finished[i]);
        }

        private static void ReportRun(string playerId, RefusalRun run)
        {
            if (run.Repeats == 0) return;   // a single refusal was already logged
            Log.Info("claim", "dig.refused_repeatedly", LogField.Tag("player", playerId),
                LogField.Number("claim", run.ClaimId), LogField.Number("repeats", run.Repeats),
                LogField.Number("since_tick", run.FirstTick));
        }

        /// <summary>
        /// Gives <paramref name="units"/> of <paramref name="resourceId"/> to
        /// the player's stash or pack. Fails only when nothing at all could be
        /// taken; a partial payment succeeds and tells the player how much was
        /// left behind.
        /// </summary>
        private bool TryPay(NetworkedInventory inventory, NetworkConnectionToClient sender,
            string resourceId, int units, bool toStash)
        {
            // A zero or negative yield touches no inventory and still lets the dig go ahead.
            if (units <= 0) return true;
            int left = toStash
                ? inventory.ServerGiveResourceToStash(resourceId, units)
                : inventory.ServerGiveResource(resourceId, units);
            // Nothing was taken at all, so the dig is refused; a partial payment still counts as
            // paid and the surplus is lost.
            if (left >= units)
            {
                TargetTold(sender, toStash ? "Your stash is full." : "Your pack is full.");
                return false;
            }
            if (left > 0)
                TargetTold(sender, $"{(toStash ? "Stash" : "Pack")} full — {left} units left behind.");
            return true;
        }

        // ---- the dig ---------------------------------------------------

        /// <summary>
        /// Breaks the resource node or terrain voxel the caller is looking
        /// at, if it really is one and really is theirs to reach.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdMine(Vector3 eye, Vector3 direction, NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || _world == null) return;

            // Believe where the client says it is only to the extent of ~3 m.
            Vector3 senderPosition = sender.identity.transform.position;
            // Squared distances avoid a square root: an eye more than 3 m from the server's copy
            // of the player, 9 in squared metres, is ignored without a reply.
            if ((eye - senderPosition).sqrMagnitude > 3f * 3f) return;

            if (!TryFindDiggable(eye, direction, out Vector3Int voxel, out VoxelType type)) return;

            // Bedrock is decided by height alone, before claims or payment are looked at.
            if (VoxelWorld.IsBedrock(voxel.y))
            {
                TargetTold(sender, "That is the bedrock. Nothing gets through it.");
                return;
            }

            // The claims decide whether this player may edit the ground here.
            string playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            ClaimRegistry claims = NetworkedClaims.Instance?.Registry;
            Claim claim = claims?.ClaimAt(voxel);
            // With no claim registry there is no edit check, so digging is allowed anywhere.
            if (claims != null && !claims.CanEdit(playerId, voxel))
            {
                SessionDebrief.Count("digs refused (claimed ground)", 1);
                // Recorded as a run rather than logged per attempt; see NoteRefusal.
                NoteRefusal(playerId, claim?.Id ?? 0, voxel);
                TargetTold(sender, "This ground is claimed. You cannot dig here.");
                return;
            }

            NetworkedInventory inventory = sender.identity.GetComponent<NetworkedInventory>();
            if (inventory == null) return;

            bool isNode = type.IsResourceNode();
            // ResourceCrafting voxels pay the crafting resource; every other type pays the building
            // resource.
            string resourceId = type == VoxelType.ResourceCrafting ? CraftingResourceId : BuildingResourceId;
            int units = isNode ? _yieldPerNode : _settings.DigYieldPerVoxel;

            // Digging inside one's own claim pays into the stash, anywhere else into the pack.
            bool toStash = claim != null && claim.IsOwnedBy(playerId);
            if (!TryPay(inventory, sender, resourceId, units, toStash)) return;

            // Resource nodes are counted by units earned, terrain by voxels broken.
            SessionDebrief.Count(isNode ? "resources mined" : "voxels dug", isNode ? units : 1);
            // The voxel is cleared only after payment succeeds, so a dig refused for a full pack
            // or stash leaves the ground standing and can be retried.
            _world.SetVoxel(voxel, VoxelType.Empty);
            RpcVoxelChanged(voxel, (byte)VoxelType.Empty);
        }

        /// <summary>
        /// Breaks the given terrain or resource node voxel, if it lies inside
        /// the caller's own claim, and credits the resource for it.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdExcavate(Vector3Int voxel, NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || _world == null) return;

            string playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            Claim claim = NetworkedClaims.Instance?.Registry?.ClaimAt(voxel);
            // Without a claim registry no claim is found, so excavation is always refused.
            if (claim == null || !claim.IsOwnedBy(playerId))
            {
                TargetTold(sender, "You can only dig inside your own claim.");
                return;
            }

            if (VoxelWorld.IsBedrock(voxel.y))
            {
                TargetTold(sender, "That is the bedrock. Nothing gets through it.");
                return;
            }

            // Unloaded or already empty voxels are dropped without telling the player.
            if (!_world.World.TryGetLoadedVoxel(voxel.x, voxel.y, voxel.z, out VoxelType type)
                || type == VoxelType.Empty)
            {
                return;
            }

            // Anything the player built or placed is removed with the select
            // tool instead; only natural ground answers this.
            if (!type.IsTerrain() && !type.IsResourceNode())
            {
                TargetTold(sender, "That is not ground. Use the select tool to remove a piece.");
                return;
            }

            NetworkedInventory inventory = sender.identity.GetComponent<NetworkedInventory>();
            if (inventory == null) return;

            bool isNode = type.IsResourceNode();
            string resourceId = type == VoxelType.ResourceCrafting ? CraftingResourceId : BuildingResourceId;
            int units = isNode ? _yieldPerNode : _settings.DigYieldPerVoxel;

            // Always inside the player's own claim, so it always pays into the stash.
            if (!TryPay(inventory, sender, resourceId, units, true)) return;

            SessionDebrief.Count(isNode ? "resources mined" : "voxels dug", isNode ? units : 1);
            _world.SetVoxel(voxel, VoxelType.Empty);
            RpcVoxelChanged(voxel, (byte)VoxelType.Empty);
        }

        // ---- picking ---------------------------------------------------

        /// <summary>The terrain voxel or resource node the ray from the eye reaches, and its type.</summary>
        private bool TryFindDiggable(Vector3 eye, Vector3 direction, out Vector3Int voxel, out VoxelType type)
        {
            type = VoxelType.Empty;
            return TryPickTerrain(new Ray(eye, direction), _settings.DigReach, out voxel, out _)
                && _world.World.TryGetLoadedVoxel(voxel.x, voxel.y, voxel.z, out type);
        }

        /// <summary>
        /// Walks along the ray in half-voxel steps up to
        /// <see cref="_digReach"/> metres. The first loaded, non-air voxel
        /// ends the walk: it is picked if it is terrain or a resource node,
        /// otherwise nothing is picked.
        /// </summary>
        public bool TryPickTerrain(Ray ray, out Vector3Int voxel, out Vector3 centre) =>
            TryPickTerrain(ray, _digReach, out voxel, out centre);

        /// <summary>As the public <c>TryPickTerrain</c>, up to <paramref name="reach"/> metres.</summary>
        private bool TryPickTerrain(Ray ray, float reach, out Vector3Int voxel, out Vector3 centre)
        {
            voxel = Vector3Int.zero;
            centre = Vector3.zero;
            if (_world == null) return false;

            Vector3 direction = ray.direction.normalized;
            float voxelSize = _world.VoxelSize;
            // With voxelSize 1 and a 120 m reach this samples at most 241 points, each new voxel
            // seen at least once along the ray.
            float step = voxelSize * 0.5f;       // two steps per voxel: no corner skipping
            // An impossible x coordinate, so the first sample never matches it.
            Vector3Int last = new Vector3Int(int.MinValue, 0, 0);

            for (float distance = 0f; distance <= reach; distance += step)
            {
                Vector3Int here = _world.WorldToVoxel(ray.origin + direction * distance);
                // Consecutive samples in the same voxel are looked up only once.
                if (here == last) continue;
                last = here;
                if (!_world.World.TryGetLoadedVoxel(here.x, here.y, here.z, out VoxelType type) || type == VoxelType.Empty) continue;
                // A built piece in front stops the ray, so ground behind it cannot be picked
                // through it.
                if (!type.IsTerrain() && !type.IsResourceNode()) return false;
                voxel = here;
                // Voxel (2, 0, 3) at voxelSize 0.5 gives a centre of (1.25, 0.25, 1.75).
                centre = (here + Vector3.one * 0.5f) * voxelSize;
                return true;
            }
            return false;
        }

        // ---- chunk contents for late joiners ---------------------------

        /// <summary>
        /// Asked once per streamed chunk the client has just received; the
        /// server answers with every voxel in it that differs from the
        /// generated world, and does not answer at all for an unchanged chunk.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdRequestChunk(Vector3Int chunkCoord, NetworkConnectionToClient sender = null)
        {
            if (sender == null || _world?.World == null) return;

            VoxelWorld world = _world.World;
            if (!world.ContainsChunk(chunkCoord)) return;

            // For example, chunk (2, -1, 0) with ChunkSize 16 starts at voxel (32, -16, 0).
            Vector3Int origin = chunkCoord * world.ChunkSize;
            world.SampleVoxel(origin.x, origin.y, origin.z); // make sure the answer is complete

            // These are parallel lists; entry i of each describes the same change.
            var xs = new List<int>();
            var ys = new List<int>();
            var zs = new List<int>();
            var types = new List<byte>();
            foreach (VoxelChange change in world.Diff.ChangesInChunk(chunkCoord))
            {
                xs.Add(change.Voxel.x);
                ys.Add(change.Voxel.y);
                zs.Add(change.Voxel.z);
                types.Add((byte)change.Type);
            }
            // An unchanged chunk gets no reply at all, so the client hears nothing back for it.
            if (xs.Count == 0) return;

            TargetChunkChanges(sender, xs.ToArray(), ys.ToArray(), zs.ToArray(), types.ToArray());
        }

        [TargetRpc]
        private void TargetChunkChanges(NetworkConnection target, int[] xs, int[] ys, int[] zs, byte[] types)
        {
            // On a host the server already applied these voxels itself.
            if (isServer || _world == null) return;

            int differed = 0;
            for (int i = 0; i < xs.Length; i++)
            {
                var voxel = new Vector3Int(xs[i], ys[i], zs[i]);
                var type = (VoxelType)types[i];
                // Counts voxels where the client held its own, different change. The server's type
                // is applied regardless, so the server always wins.
                if (_world.World.Diff.TryGet(voxel, out VoxelType alreadyThere) && alreadyThere != type)
                    differed++;
                _world.SetVoxel(voxel, type);
            }

            // Nonzero means the client already held a different change for
            // these voxels than the server.
            if (differed > 0)
            {
                DiagnosticsHud.ReportDesync("world.voxel", LogField.Number("voxels", differed),
                    LogField.Number("in_message", xs.Length));
            }
        }

        private void HandleChunkBecameResident(Vector3Int chunkCoord)
        {
            // The host holds the authoritative world and needs no changes sent; a client that is
            // not ready yet cannot send commands.
            if (isServer || !NetworkClient.ready) return;
            // HashSet.Add returns false for a chunk already asked for, so each chunk is requested
            // at most once for the life of this component.
            if (!_requestedChunks.Add(chunkCoord)) return;

            CmdRequestChunk(chunkCoord);
        }

        // ---- apply -----------------------------------------------------

        [ClientRpc]
        private void RpcVoxelChanged(Vector3Int voxel, byte type)
        {
            // On a host the server already set this voxel in CmdMine or CmdExcavate.
            if (isServer || _world == null) return;
            _world.SetVoxel(voxel, (VoxelType)type);
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message) => RaidHud.ShowMessage(message);
    }
}
