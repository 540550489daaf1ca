using System;
using System.Collections.Generic;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.Items;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The shared store a claim's owner keeps scavenged goods in, and where the resources spent
    /// on crafting, repairing and building are drawn from. It is registered against the claim
    /// it belongs to.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class NetworkedChest : NetworkBehaviour
    {
        // === Synchronised state ===

        [SyncVar] private int _claimId;
        [SyncVar] private string _ownerName = string.Empty;

        [SyncVar(hook = nameof(OnFullnessChanged))]
        private float _fullness;

        // === Presentation ===

        [Header("Presentation")]
        [SerializeField] private Renderer _bodyRenderer;
        [SerializeField] private Color _emptyColour = new Color(0.45f, 0.34f, 0.22f);
        [SerializeField] private Color _fullColour = new Color(0.85f, 0.68f, 0.32f);

        [Tooltip("How close an owner must stand to bank what they are carrying, in metres.")]
        [SerializeField] private float _reach = 3.5f;

        // === Server state ===

        private InventoryPack _contents;
        private int _nextInstanceId = 1;

        // The building resource held in the chest, synchronised so clients can show it.
        [SyncVar]
        private int _buildingResource;
        public int BuildingResourceAvailable => _buildingResource;

        private MaterialPropertyBlock _propertyBlock;

        public int ClaimId => _claimId;
        public float Reach => _reach;
        public string OwnerName => _ownerName;

        // === Registry ===

        private static readonly List<NetworkedChest> All = new List<NetworkedChest>();

        private void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();
            // Every chest joins the static registry on creation and leaves it on destruction, so
            // lookups only see live chests.
            All.Add(this);
            // This runs before any synchronised value arrives, so the body first shows the empty
            // colour, or the starting fullness on a host.
            ApplyVisual();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        /// <summary>The chest of the claim covering a world position, looked up through the registry.</summary>
        public static NetworkedChest NearestToClaimAt(Vector3 position)
        {
            var claim = NetworkedClaims.Instance?.Registry?.ClaimAt(
                NetworkedClaims.Instance.VoxelOf(position));
            if (claim == null) return null;

            // The first registered chest with the matching claim id is returned; if more than one
            // shares an id, later ones are never found.
            for (var i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].ClaimId == claim.Id) return All[i];
            return null;
        }

        /// <summary>
        /// The chest that holds a given claim's shared pool, looked up by id.
        ///
        /// Callers that already know which claim they care about ask for the chest with that id
        /// rather than working the claim out from a position.
        /// </summary>
        public static NetworkedChest ForClaim(int claimId)
        {
            for (var i = 0; i < All.Count; i++)
                if (All[i] != null && All[i].ClaimId == claimId) return All[i];
            return null;
        }

        public static NetworkedChest NearestInReach(Vector3 position)
        {
            NetworkedChest best = null;
            var bestSq = float.MaxValue;
            for (var i = 0; i < All.Count; i++)
            {
                var chest = All[i];
                if (chest == null) continue;
                var sq = (chest.transform.position - position).sqrMagnitude;
                // A chest counts only when the position lies within that chest's own reach; among
                // those, the strictly closest wins, and the earlier registry entry wins a tie.
                if (sq > chest._reach * chest._reach || sq >= bestSq) continue;
                bestSq = sq;
                best = chest;
            }
            return best;
        }

        // === Server ===

        [Server]
        public void ServerBind(int claimId, string ownerName)
        {
            _claimId = claimId;
            _ownerName = ownerName ?? string.Empty;

            var settings = GameConfigProvider.Current.Inventory;
            _contents = new InventoryPack(settings.ChestWidth, settings.ChestHeight);

            // When nothing is stored for this claim, the id counter stays at its starting value
            // and the chest begins empty.
            if (ChestStore.LoadInto(claimId, _contents, out var nextId))
            {
                _nextInstanceId = nextId;
                Debug.Log(
                    $"[Zalratix] Chest for claim {claimId} loaded with {_contents.Count} item(s).");
            }

            // Fullness and the building total are worked out once after loading so clients see the
            // stored state straight away.
            ServerUpdateFullness();
        }

        /// <summary>
        /// Moves everything the caller is carrying into the chest. This is how a player banks
        /// what they scavenge so it is kept.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdDepositAll(NetworkConnectionToClient sender = null)
        {
            if (sender?.identity == null || _contents == null) return;

            var playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            var claim = NetworkedClaims.Instance?.Registry?.ClaimAt(
                NetworkedClaims.Instance.VoxelOf(transform.position));

            // Ownership is judged from the claim under the chest's position, not from the stored
            // claim id.
            if (claim == null || !claim.IsOwnedBy(playerId))
            {
                TargetTold(sender, "This is not your chest.");
                return;
            }

            // The reach check is done on the server from the player's own position, so a client
            // cannot bank from a distance.
            if ((sender.identity.transform.position - transform.position).sqrMagnitude >
                _reach * _reach) return;

            var inventory = sender.identity.GetComponent<NetworkedInventory>();
            if (inventory == null) return;

            // Each new stack placed in the chest draws the next instance id from this counter; the
            // counter is saved with the contents so ids keep increasing across reloads.
            var moved = inventory.ServerDepositInto(_contents, () => _nextInstanceId++);
            if (moved <= 0)
            {
                TargetTold(sender, "Nothing to bank.");
                return;
            }

            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);
            TargetTold(sender, $"Banked {moved} item(s).");
        }

        /// <summary>
        /// Makes one item. The cost comes out of the chest's crafting resource, so a base with
        /// nothing in it cannot produce anything.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdCraft(string definitionId, NetworkConnectionToClient sender = null)
        {
            if (!ServerOwnerAtChest(sender, out var inventory)) return;

            var definition = inventory.Registry != null
                ? inventory.Registry.Find(definitionId) : null;

            var available = _contents.CountOf("resource_crafting");
            var refusal = CraftingRules.CanCraft(definition, available);
            if (refusal != CraftRefusal.None)
            {
                TargetTold(sender, CraftingRules.Explain(refusal, definition?.DisplayName ?? definitionId));
                return;
            }

            // The item is granted before the cost is taken, so a full inventory refuses the craft
            // without spending anything from the chest.
            if (!inventory.ServerTryGrant(definition, out var grantRefusal))
            {
                TargetTold(sender, grantRefusal);
                return;
            }

            // CanCraft has already checked the available amount, so the result of this consume is
            // not checked again here.
            _contents.TryConsume("resource_crafting", definition.CraftCost);
            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);

            TargetTold(sender, $"Made {definition.DisplayName} for {definition.CraftCost} crafting resource.");
        }

        /// <summary>
        /// Spends a fraction of an item's crafting cost to bring a worn piece back to full.
        /// Repair draws from the same crafting resource as crafting.
        /// </summary>
        [Command(requiresAuthority = false)]
        public void CmdRepair(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerOwnerAtChest(sender, out var inventory)) return;

            // An item that has worn out is destroyed; tell the player and refresh their listing.
            if (inventory.ServerFindWorn(instanceId))
            {
                TargetTold(sender, "Worn out and destroyed.");
                inventory.ServerPushInventory();
                return;
            }

            if (!inventory.ServerTryGetCarried(instanceId, out var instance, out var definition)) return;

            var fraction = GameConfigProvider.Current.Inventory.RepairCostFraction;
            var available = _contents.CountOf("resource_crafting");

            var refusal = CraftingRules.CanRepair(
                definition, instance, fraction, available, out var cost);

            if (refusal != CraftRefusal.None)
            {
                TargetTold(sender, CraftingRules.Explain(refusal, definition?.DisplayName ?? "That"));
                return;
            }

            // Durability is restored before the resource is consumed, so a failed restore costs
            // nothing.
            if (!inventory.ServerRestoreDurability(instanceId)) return;

            _contents.TryConsume("resource_crafting", cost);
            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);

            TargetTold(sender, $"Repaired {definition.DisplayName} for {cost} crafting resource.");
        }

        [Server]
        private bool ServerOwnerAtChest(NetworkConnectionToClient sender, out NetworkedInventory inventory)
        {
            inventory = null;
            if (sender?.identity == null || _contents == null) return false;

            // Distance is checked before ownership, so a player out of reach gets no message even
            // if it is not their chest.
            var offset = sender.identity.transform.position - transform.position;
            if (offset.sqrMagnitude > _reach * _reach) return false;

            var playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            var claim = NetworkedClaims.Instance?.Registry?.ClaimAt(
                NetworkedClaims.Instance.VoxelOf(transform.position));

            if (claim == null || !claim.IsOwnedBy(playerId))
            {
                TargetTold(sender, "This is not your chest.");
                return false;
            }

            inventory = sender.identity.GetComponent<NetworkedInventory>();
            return inventory != null;
        }

        // === Server: bookkeeping ===

        public InventoryPack ServerContents => _contents;

        /// <summary>
        /// Puts a resource into the chest directly, rather than as goods deposited by a player.
        ///
        /// Resolved by id rather than carrying the definition, so any caller that knows the id
        /// can seed the chest.
        /// </summary>
        [Server]
        public void ServerSeedResource(string definitionId, int units)
        {
            if (_contents == null || units <= 0) return;

            // The definition is resolved through whichever inventory is found first in the scene;
            // with none present the seed does nothing.
            var source = UnityEngine.Object.FindFirstObjectByType<NetworkedInventory>();
            var definition = source?.Registry != null ? source.Registry.Find(definitionId) : null;
            if (definition == null) return;

            var settings = GameConfigProvider.Current.Inventory;
            // Each new stack holds one unit with the configured resource stack size as its limit;
            // TryAddToStacks spreads the requested units from there.
            var instance = definition.CreateInstance(0, settings);
            instance.MaxStack = settings.ResourceStackSize;
            instance.StackCount = 1;

            // Unlike a refund, seeding does not save, so the caller has to call ServerSave for the
            // seeded units to persist.
            _contents.TryAddToStacks(instance, units, () => _nextInstanceId++);
            ServerUpdateFullness();
        }

        /// <summary>
        /// The raid hook: after a raid has taken from this chest, refreshes its state and writes
        /// it out so the loss is kept.
        /// </summary>
        [Server]
        public void ServerAfterRaidTake()
        {
            // The raid has already changed the contents, so this only refreshes the synchronised
            // state and saves.
            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);
        }

        [Server]
        public void ServerSave()
        {
            if (_contents != null) ChestStore.Save(_claimId, _contents, _nextInstanceId);
        }

        [Server]
        private void ServerUpdateFullness()
        {
            if (_contents == null) return;
            var capacity = _contents.Width * _contents.Height;
            // Fullness counts occupied cells, not units: a 10 by 6 chest with 15 free cells reads
            // 1 - 15/60 = 0.75, whatever is stacked in those cells. A zero-sized chest reads 0
            // rather than dividing by zero.
            _fullness = capacity <= 0 ? 0f : 1f - (float)_contents.FreeCells / capacity;

            // The building total is refreshed alongside fullness, so every path that changes the
            // contents and calls this keeps the synchronised count current.
            _buildingResource = _contents.CountOf("resource_building");
        }

        // === Server: pooled current-life resources ===

        /// <summary>
        /// Debits (positive delta) or credits (negative delta) the chest's building resource when
        /// a structure is placed or removed.
        ///
        /// Returns true if the debit succeeded or the delta was a credit.
        /// </summary>
        [Server]
        public bool ServerChargeBuild(int previousTotal, int newTotal)
        {
            if (_contents == null) return false;

            var delta = newTotal - previousTotal;
            // A zero delta counts as success; a negative delta is refunded as its magnitude, so a
            // removal that lowers the total from 12 to 9 credits 3 units, and the call always
            // returns true in both cases.
            if (delta <= 0) { if (delta < 0) ServerRefund(-delta); return true; }

            // A debit is all or nothing through TryConsume; when the chest holds too little,
            // nothing is saved or refreshed and the caller is told the placement cannot be paid
            // for.
            if (!_contents.TryConsume("resource_building", delta)) return false;

            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);
            return true;
        }

        /// <summary>Credits the chest with building resource.</summary>
        [Server]
        private void ServerRefund(int units)
        {
            // If the building resource definition cannot be found, the refund is dropped without
            // an error.
            var def = ResourceDefinitionFor("resource_building");
            if (def == null || units <= 0) return;

            var settings = GameConfigProvider.Current.Inventory;
            var instance = def.CreateInstance(0, settings);
            instance.MaxStack = settings.ResourceStackSize;
            instance.StackCount = 1;

            _contents.TryAddToStacks(instance, units, () => _nextInstanceId++);
            ServerUpdateFullness();
            ChestStore.Save(_claimId, _contents, _nextInstanceId);
        }

        /// <summary>Looks up a resource ItemDefinition by ID from the world NetworkedInventory.</summary>
        private ItemDefinition ResourceDefinitionFor(string id)
        {
            var inv = UnityEngine.Object.FindFirstObjectByType<NetworkedInventory>();
            return inv?.Registry != null ? inv.Registry.Find(id) : null;
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            // This runs on the target client only, so the message appears for the player who
            // acted.
            RaidHud.ShowMessage(message);
        }

        // === Client ===

        private void OnFullnessChanged(float previous, float current)
        {
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_bodyRenderer == null) return;
            // Both colour property names are set so the tint applies whichever of the two the
            // body's shader uses.
            var colour = Color.Lerp(_emptyColour, _fullColour, Mathf.Clamp01(_fullness));
            // A property block tints this renderer alone without creating a per-chest material
            // copy.
            _bodyRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _bodyRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
