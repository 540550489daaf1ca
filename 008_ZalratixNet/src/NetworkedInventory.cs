using System;
using System.Collections.Generic;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Items;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// What a raider carries: the pack on the body, the stash left behind, and the hotbar over the
    /// pack, held as one <see cref="RaiderLoadout"/>. The server's copy is the real one; every
    /// change is made there, through the commands and Server* methods below, and the whole
    /// loadout is then sent to the owning client, whose copy the HUDs draw and nothing else
    /// changes.
    ///
    /// <para>The rules — what fits, what a use spends, what a repair costs — live in the item
    /// model (<see cref="InventoryPack"/>, <see cref="ItemUseRules"/>, <see cref="LoadoutStore"/>);
    /// this class only decides who may ask and carries the result across the network.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class NetworkedInventory : NetworkBehaviour
    {
        [Tooltip("Every item there is. Saved loadouts, the HUDs and crafting resolve definition ids through it, so the server and every client need the same one.")]
        [SerializeField] private ItemRegistry _registry;

        [Tooltip("Projectile a fireball is thrown as. Must be registered as a spawnable prefab.")]
        [SerializeField] private NetworkedProjectile _fireballPrefab;

        [Tooltip("The pile a dropped item is left in. Must also be in the network manager's spawnable list.")]
        [SerializeField] private GameObject _pilePrefab;

        private RaiderLoadout _loadout;
        private InventorySettings _settings;
        private ItemSettings _items;
        private NetworkedRaider _raider;
        private NetworkedHealth _health;

        // === Server state ===

        /// <summary>Whose loadout this is on disk; set when the server loads it.</summary>
        private string _ownerId;

        /// <summary>Server time before which another use is refused, so one click cannot spend a
        /// whole stack.</summary>
        private float _nextUseTime;

        // === Client-side view ===

        public InventoryPack Pack => _loadout.Pack;
        public InventoryPack Stash => _loadout.Stash;
        public IReadOnlyList<int> Hotbar => _loadout.Hotbar;
        public ItemRegistry Registry => _registry;

        /// <summary>Which hotbar slot holds an instance, or -1.</summary>
        public int HotbarSlotOf(int instanceId) => _loadout.HotbarSlotOf(instanceId);

        /// <summary>The definition an instance was made from, or null when the registry does not
        /// know it — an item deleted from the registry still draws, by its id.</summary>
        public ItemDefinition DefinitionFor(ItemInstance item) =>
            _registry != null ? _registry.Find(item.DefinitionId) : null;

        /// <summary>
        /// The key a slot is used with: the number row from 1 to 9 and then 0, so slot 9 is "0".
        /// </summary>
        public static string SlotKeyName(int slot)
        {
            if (slot < 0 || slot >= RaiderLoadout.HotbarSlots) return string.Empty;
            return ((slot + 1) % 10).ToString();
        }

        /// <summary>Units of a definition in the pack. The stash is not counted: it is what the
        /// raider left behind, not what they carry.</summary>
        public int CarriedCount(string definitionId) => _loadout.Pack.CountOf(definitionId);

        // === Lifecycle ===

        private void Awake()
        {
            var config = GameConfigProvider.Current;
            _settings = config.Inventory;
            _items = config.Items;
            // Built on every peer, so the HUDs always have a pack to draw, empty until the
            // server's first push arrives.
            _loadout = new RaiderLoadout(_settings);
            _raider = GetComponent<NetworkedRaider>();
            _health = GetComponent<NetworkedHealth>();
        }

        /// <summary>
        /// Loads the kit saved for the connection's player, or hands a new player the starting
        /// kit. Nothing is sent from here: the owning client has not spawned this object yet, so
        /// it asks for its copy from <see cref="OnStartLocalPlayer"/> instead.
        /// </summary>
        public override void OnStartServer()
        {
            base.OnStartServer();
            _ownerId = BuildVersionAuthenticator.PlayerIdOf(connectionToClient);
            if (!LoadoutStore.LoadInto(_ownerId, _loadout))
                LoadoutStore.GrantStartingKit(_loadout, _registry, _settings);
        }

        public override void OnStartLocalPlayer()
        {
            base.OnStartLocalPlayer();
            // On a host this object is the server's own, which already holds the loadout.
            if (!isServer) CmdRequestInventory();
        }

        // === Commands: the owner's HUD ===

        /// <summary>The owning client asking for its first copy. A push from OnStartServer would
        /// reach the client before the object does, and be dropped.</summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestInventory(NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            ServerPushInventory();
        }

        /// <summary>Uses whatever sits on a hotbar slot (keys 1-0).</summary>
        [Command(requiresAuthority = false)]
        public void CmdUseHotbarSlot(int slot, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            var instanceId = _loadout.HotbarAt(slot);
            if (instanceId == 0)
            {
                TargetTold(sender, "Nothing on key " + SlotKeyName(slot) + ".");
                return;
            }
            ServerUse(sender, instanceId);
        }

        [Command(requiresAuthority = false)]
        public void CmdUseItem(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            ServerUse(sender, instanceId);
        }

        /// <summary>Moves or turns an item within the pack.</summary>
        [Command(requiresAuthority = false)]
        public void CmdMoveItem(int instanceId, Vector2Int cell, bool rotated, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!_loadout.Pack.TryGet(instanceId, out var item)) return;
            // The HUD lets any item be turned; whether it may is the definition's to say.
            if (rotated != item.Rotated && !Rotatable(item))
            {
                TargetTold(sender, "That does not turn.");
                return;
            }
            if (ServerTold(sender, _loadout.Pack.TryMove(instanceId, cell, rotated), "your pack")) return;
            ServerPushInventory();
        }

        /// <summary>Takes an item from the stash into the first place the pack has room.</summary>
        [Command(requiresAuthority = false)]
        public void CmdCarry(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!_loadout.Stash.TryGet(instanceId, out var item)) return;
            if (ServerTold(sender, _loadout.Carry(instanceId, Rotatable(item)), "your pack")) return;
            ServerPushInventory();
        }

        /// <summary>Takes an item from the stash to the pack cell it was dropped on.</summary>
        [Command(requiresAuthority = false)]
        public void CmdCarryTo(int instanceId, Vector2Int cell, bool rotated, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!_loadout.Stash.TryGet(instanceId, out var item)) return;
            if (rotated && !Rotatable(item))
            {
                TargetTold(sender, "That does not turn.");
                return;
            }
            if (ServerTold(sender, _loadout.CarryTo(instanceId, cell, rotated), "your pack")) return;
            ServerPushInventory();
        }

        /// <summary>Puts a carried item back in the stash, and off the hotbar with it.</summary>
        [Command(requiresAuthority = false)]
        public void CmdStow(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!_loadout.Pack.TryGet(instanceId, out var item)) return;
            if (ServerTold(sender, _loadout.Stow(instanceId, Rotatable(item)), "your stash")) return;
            // Stow leaves the hotbar to its caller; only the pack can be on it.
            _loadout.PruneHotbar();
            ServerPushInventory();
        }

        /// <summary>Leaves an item, from the pack or the stash, in a pile where the raider
        /// stands, for anyone to pick up.</summary>
        [Command(requiresAuthority = false)]
        public void CmdDropItem(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            // Checked before the item is taken, so a missing prefab loses nothing.
            if (_pilePrefab == null)
            {
                Debug.LogError("[Zalratix] NetworkedInventory has no pile prefab, so nothing can be dropped.");
                return;
            }
            if (!ServerTryTake(instanceId, out var item)) return;

            var pile = Instantiate(_pilePrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            var ownerName = BuildVersionAuthenticator.DisplayNameOf(connectionToClient);
            pile.name = $"Dropped Pile ({ownerName})";
            NetworkServer.Spawn(pile);
            pile.GetComponent<DroppedPile>()?.ServerFill(ownerName, new[] { item });
            ServerPushInventory();
        }

        /// <summary>Gets rid of an item, from the pack or the stash, for good.</summary>
        [Command(requiresAuthority = false)]
        public void CmdDestroyItem(int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!ServerTryTake(instanceId, out var item)) return;
            TargetTold(sender, "Destroyed " + NameOf(item) + ".");
            ServerPushInventory();
        }

        /// <summary>Puts a carried item on a hotbar slot; instance id 0 clears the slot.</summary>
        [Command(requiresAuthority = false)]
        public void CmdAssignHotbar(int slot, int instanceId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            if (!_loadout.AssignHotbar(slot, instanceId))
            {
                TargetTold(sender, "Only what is in your pack can go on the hotbar.");
                return;
            }
            ServerPushInventory();
        }

        /// <summary>Test tooling: makes a new item into the stash, by the same fit rule as any
        /// other item arriving there.</summary>
        [Command(requiresAuthority = false)]
        public void CmdSpawnDebugItem(string definitionId, NetworkConnectionToClient sender = null)
        {
            if (!ServerFromOwner(sender)) return;
            var definition = _registry != null ? _registry.Find(definitionId) : null;
            if (definition == null) return;
            if (!_loadout.TryAcquire(definition, _settings, out _))
            {
                TargetTold(sender, "No room in your stash.");
                return;
            }
            Debug.Log($"[Zalratix] Debug item '{definitionId}' spawned for {_ownerId}.");
            ServerPushInventory();
        }

        // === Server: for other server code ===

        /// <summary>
        /// Pours units of a stackable resource into the pack, topping up stacks first. Returns
        /// the units that did NOT fit, 0 when all of them went in — the same as
        /// <see cref="InventoryPack.TryAddToStacks"/>.
        /// </summary>
        [Server]
        public int ServerGiveResource(string definitionId, int units) =>
            ServerGiveResourceTo(_loadout.Pack, definitionId, units);

        /// <summary>As <see cref="ServerGiveResource"/>, into the stash: what is dug inside one's
        /// own claim goes home rather than onto the back.</summary>
        [Server]
        public int ServerGiveResourceToStash(string definitionId, int units) =>
            ServerGiveResourceTo(_loadout.Stash, definitionId, units);

        /// <summary>
        /// Puts an item from somewhere else (a chest, a pile) into the pack, whole or not at all.
        /// It gets a fresh instance id here, because the id it had belonged to the place it came
        /// from and may already be one this loadout uses.
        /// </summary>
        [Server]
        public bool ServerTryCarry(ItemInstance item, out string reason)
        {
            reason = string.Empty;
            var copy = item;
            copy.InstanceId = _loadout.NextInstanceId();
            var result = _loadout.Pack.TryAdd(copy, Rotatable(item));
            if (result != PackResult.Placed)
            {
                reason = Explain(result, "your pack");
                return false;
            }
            ServerPushInventory();
            return true;
        }

        /// <summary>
        /// Banks everything in the pack into a chest, as much of each as fits; returns how many
        /// items (whole or part stacks) moved. Items take their new ids from the chest's counter.
        /// The loadout is saved straight away: the caller saves the chest, and a loadout left
        /// on disk as it was would bring the banked items back on the next join.
        /// </summary>
        [Server]
        public int ServerDepositInto(InventoryPack chest, Func<int> nextInstanceId)
        {
            if (chest == null || nextInstanceId == null) return 0;

            var moved = 0;
            // A copy, because the pack's list shrinks as items leave it.
            var carried = new List<ItemInstance>(_loadout.Pack.Items);
            foreach (var item in carried)
            {
                if (item.IsStackable)
                {
                    var left = chest.TryAddToStacks(item, item.StackCount, nextInstanceId);
                    if (left >= item.StackCount) continue;
                    moved++;
                    if (left <= 0)
                    {
                        _loadout.Pack.Remove(item.InstanceId);
                    }
                    else
                    {
                        var rest = item;
                        rest.StackCount = left;
                        _loadout.Pack.Update(rest);
                    }
                    continue;
                }

                // The spot is checked first so that a full chest does not use up its ids.
                var rotatable = Rotatable(item);
                if (!chest.TryFindSpot(item.Footprint, rotatable, out _, out _)) continue;
                var banked = item;
                banked.InstanceId = nextInstanceId();
                if (chest.TryAdd(banked, rotatable) != PackResult.Placed) continue;
                _loadout.Pack.Remove(item.InstanceId);
                moved++;
            }

            if (moved > 0)
            {
                _loadout.PruneHotbar();
                ServerPushInventory();
            }
            return moved;
        }

        /// <summary>Makes a new instance of an item into the pack — what the bench's crafting
        /// hands over. The refusal is the sentence to show the player.</summary>
        [Server]
        public bool ServerTryGrant(ItemDefinition definition, out string refusal)
        {
            refusal = string.Empty;
            if (definition == null)
            {
                refusal = CraftingRules.Explain(CraftRefusal.NotCraftable);
                return false;
            }
            var instance = definition.CreateInstance(_loadout.NextInstanceId(), _settings);
            if (_loadout.Pack.TryAdd(instance, definition.Rotatable) != PackResult.Placed)
            {
                refusal = CraftingRules.Explain(CraftRefusal.NoRoom, definition.DisplayName);
                return false;
            }
            ServerPushInventory();
            return true;
        }

        /// <summary>
        /// True, and the item removed, when a carried item has worn out and is of the kind that
        /// goes when spent (charges). Durable gear that is spent stays as a broken copy, which is
        /// what repair is for, so it is never destroyed here. The caller pushes the change.
        /// </summary>
        [Server]
        public bool ServerFindWorn(int instanceId)
        {
            if (!_loadout.Pack.TryGet(instanceId, out var item)) return false;
            if (!item.IsSpent || !item.DisappearsWhenSpent) return false;
            _loadout.Pack.Remove(instanceId);
            _loadout.PruneHotbar();
            return true;
        }

        /// <summary>A carried item and its definition (null when the registry does not know it).</summary>
        [Server]
        public bool ServerTryGetCarried(int instanceId, out ItemInstance instance, out ItemDefinition definition)
        {
            definition = null;
            if (!_loadout.Pack.TryGet(instanceId, out instance)) return false;
            definition = DefinitionFor(instance);
            return true;
        }

        /// <summary>Brings a carried item's uses back to full. The caller has already decided
        /// it may, and what it costs.</summary>
        [Server]
        public bool ServerRestoreDurability(int instanceId)
        {
            if (!_loadout.Pack.TryGet(instanceId, out var item) || item.IsUnlimited) return false;
            item.UsesRemaining = item.MaxUses;
            if (!_loadout.Pack.Update(item)) return false;
            ServerPushInventory();
            return true;
        }

        /// <summary>
        /// Wears one carried item of a definition by one use — a swing wears the sword, a shot the
        /// bow. False when nothing of it that still works is carried, which is the caller's cue
        /// to refuse the attack.
        /// </summary>
        [Server]
        public bool ServerWear(string definitionId)
        {
            var pack = _loadout.Pack;
            for (var i = 0; i < pack.Count; i++)
            {
                var item = pack.Items[i];
                if (item.IsSpent || !string.Equals(item.DefinitionId, definitionId, StringComparison.Ordinal)) continue;

                var result = ItemUseRules.Wear(pack, item.InstanceId);
                if (!result.Succeeded) return false;
                if (result.Removed) _loadout.PruneHotbar();
                if (result.Broke || result.Removed) ServerTellOwner("Your " + NameOf(item) + " broke.");
                ServerPushInventory();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Takes everything out of the pack and returns it: what a death leaves behind. The
        /// stash stays, being what the raider left at home.
        /// </summary>
        [Server]
        public List<ItemInstance> ServerEmptyPack()
        {
            var contents = new List<ItemInstance>(_loadout.Pack.Items);
            _loadout.Pack.Clear();
            _loadout.PruneHotbar();
            ServerPushInventory();
            return contents;
        }

        /// <summary>Writes the loadout to the player's save.</summary>
        [Server]
        public void ServerSaveLoadout()
        {
            // Only a loadout the server loaded has an owner to save it to.
            if (_ownerId == null) return;
            LoadoutStore.Save(_ownerId, _loadout);
        }

        /// <summary>
        /// Saves the loadout and sends it whole to the owning client, whose HUD draws from it. Call
        /// after every change; each Server* method here that changes something already does.
        /// </summary>
        [Server]
        public void ServerPushInventory()
        {
            ServerSaveLoadout();
            // On a host the owner's object is this one, so its HUD already reads the real loadout.
            if (connectionToClient == null || isLocalPlayer) return;
            var data = new LoadoutData { OwnerName = _ownerId ?? string.Empty };
            data.Carried.AddRange(_loadout.Pack.Items);
            data.Stashed.AddRange(_loadout.Stash.Items);
            data.Hotbar.AddRange(_loadout.Hotbar);
            TargetInventory(connectionToClient, JsonUtility.ToJson(data));
        }

        // === Server: internals ===

        /// <summary>
        /// Commands do not require authority, so anyone could address this object; only its owner
        /// may change what it holds.
        /// </summary>
        [Server]
        private bool ServerFromOwner(NetworkConnectionToClient sender) =>
            sender != null && sender == connectionToClient;

        [Server]
        private int ServerGiveResourceTo(InventoryPack pack, string definitionId, int units)
        {
            if (units <= 0) return 0;
            var definition = _registry != null ? _registry.Find(definitionId) : null;
            if (definition == null)
            {
                Debug.LogWarning($"[Zalratix] No item '{definitionId}' in the registry; nothing given.");
                return units;
            }

            // A one-unit template at the resource stack size, as every resource stack is made.
            var template = definition.CreateInstance(0, _settings);
            template.MaxStack = _settings.ResourceStackSize;
            template.StackCount = 1;
            var left = pack.TryAddToStacks(template, units, _loadout.NextInstanceId);
            if (left < units) ServerPushInventory();
            return left;
        }

        /// <summary>Removes an item from the pack or the stash, and the hotbar with it.</summary>
        [Server]
        private bool ServerTryTake(int instanceId, out ItemInstance item)
        {
            if (!_loadout.Pack.TryRemove(instanceId, out item) && !_loadout.Stash.TryRemove(instanceId, out item))
                return false;
            _loadout.PruneHotbar();
            return true;
        }

        /// <summary>
        /// One use of a carried item: <see cref="ItemUseRules.Use"/> decides and spends, then the
        /// effect runs. An effect that could do nothing here (no flammable block in reach, no
        /// fireball prefab, no body) is refused first, so it costs no charge.
        /// </summary>
        [Server]
        private void ServerUse(NetworkConnectionToClient sender, int instanceId)
        {
            // A downed raider does nothing, as with attacks.
            if (_health != null && !_health.IsAlive) return;

            var found = _loadout.Pack.TryGet(instanceId, out var item);
            var definition = found ? DefinitionFor(item) : null;
            var effect = definition != null ? definition.Effect : ItemEffect.None;
            var cooldownElapsed = Time.time >= _nextUseTime;

            // Only asked when the rules would let the use through, so their refusals keep their
            // order: a spent torch says it is spent, not that nothing is in reach.
            var torchAt = Vector3.zero;
            if (found && effect != ItemEffect.None && !item.IsSpent && cooldownElapsed)
            {
                var blocked = ServerEffectBlocked(effect, out torchAt);
                if (!string.IsNullOrEmpty(blocked))
                {
                    TargetTold(sender, blocked);
                    return;
                }
            }

            var result = ItemUseRules.Use(_loadout.Pack, instanceId, effect, cooldownElapsed);
            if (!result.Succeeded)
            {
                var name = found ? NameOf(item) : "That";
                TargetTold(sender, ItemUseRules.Explain(result.Outcome, name));
                return;
            }

            _nextUseTime = Time.time + _items.UseCooldown;
            ServerApplyEffect(effect, torchAt);
            if (result.Removed) _loadout.PruneHotbar();
            if (result.Broke) TargetTold(sender, NameOf(item) + " is spent.");
            ServerPushInventory();
        }

        /// <summary>Why an effect cannot work right now, or null; the torch's target comes out.</summary>
        [Server]
        private string ServerEffectBlocked(ItemEffect effect, out Vector3 torchAt)
        {
            torchAt = Vector3.zero;
            if (_raider == null) return "You cannot use that now.";
            switch (effect)
            {
                case ItemEffect.Fireball:
                    if (_fireballPrefab == null)
                    {
                        Debug.LogError("[Zalratix] NetworkedInventory has no fireball prefab assigned.");
                        return "You cannot use that now.";
                    }
                    return null;
                case ItemEffect.Torch:
                    return ServerFindTorchTarget(out torchAt) ? null : "Nothing flammable within reach.";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The first flammable voxel along the aim within the torch's reach. Walked in half-voxel
        /// steps, so a block is not stepped over.
        /// </summary>
        [Server]
        private bool ServerFindTorchTarget(out Vector3 point)
        {
            var origin = _raider.AimOrigin;
            var direction = _raider.AimDirection;
            var step = GameConfigProvider.Current.Plot.VoxelSize * 0.5f;
            for (var distance = step; distance <= _items.TorchRange; distance += step)
            {
                point = origin + direction * distance;
                if (VoxelBurns.HasFlammableNear(point, 0)) return true;
            }
            point = Vector3.zero;
            return false;
        }

        /// <summary>
        /// What a use does. Effects on the raider's body go through
        /// <see cref="NetworkedRaider.ServerGrantAbility"/>, which applies them on the server and
        /// on the owning client's predicted body alike.
        /// </summary>
        [Server]
        private void ServerApplyEffect(ItemEffect effect, Vector3 torchAt)
        {
            switch (effect)
            {
                case ItemEffect.Parachute:
                    _raider.ServerGrantAbility(RaiderAbilityGrant.Timed(RaiderAbilityKind.Inverted, _items.ParachuteSeconds));
                    break;
                case ItemEffect.Fly:
                    _raider.ServerGrantAbility(RaiderAbilityGrant.Timed(RaiderAbilityKind.Phased, _items.FlySeconds));
                    break;
                case ItemEffect.JumpBoots:
                    // v = sqrt(2 g h m): a jump's launch speed, scaled so it peaks the boots'
                    // multiple of a jump's height. Straight up, dropping any run-up.
                    var movement = GameConfigProvider.Current.Movement;
                    var speed = movement.JumpVelocity * Mathf.Sqrt(Mathf.Max(0f, movement.JumpBootsMultiplier));
                    _raider.ServerGrantAbility(RaiderAbilityGrant.Launch(Vector3.up * speed));
                    break;
                case ItemEffect.Fireball:
                    ServerThrowFireball();
                    break;
                case ItemEffect.Torch:
                    VoxelBurns.ServerBurn(torchAt, _items.TorchBurnRadius);
                    break;
            }
        }

        /// <summary>Spawned as the bow's shot is, carrying the fireball's damage, burn and a blast
        /// as wide as the burn.</summary>
        [Server]
        private void ServerThrowFireball()
        {
            var direction = _raider.AimDirection;
            // Half a unit along the aim, clear of the thrower's own colliders.
            var spawn = _raider.AimOrigin + direction * 0.5f;
            var projectile = Instantiate(_fireballPrefab, spawn, Quaternion.LookRotation(direction));
            projectile.ServerConfigure(
                spawn,
                direction,
                connectionToClient != null ? connectionToClient.connectionId : -1,
                gameObject,
                damage: _items.FireballDamage,
                source: DamageSource.Ranged,
                burnRadius: _items.FireballBurnRadius,
                blastRadius: _items.FireballBurnRadius * GameConfigProvider.Current.Plot.VoxelSize);
            // Spawned only once configured, so clients receive a fireball that is already set up.
            NetworkServer.Spawn(projectile.gameObject);
        }

        /// <summary>Tells the owner something from outside a command, where there is no sender.</summary>
        [Server]
        private void ServerTellOwner(string message)
        {
            if (connectionToClient != null) TargetTold(connectionToClient, message);
        }

        /// <summary>True, having told the player why, when a pack operation was refused.</summary>
        [Server]
        private bool ServerTold(NetworkConnectionToClient sender, PackResult result, string where)
        {
            if (result == PackResult.Placed) return false;
            TargetTold(sender, Explain(result, where));
            return true;
        }

        private static string Explain(PackResult result, string where)
        {
            switch (result)
            {
                case PackResult.NoRoom: return "No room in " + where + ".";
                case PackResult.Occupied: return "Something is already there.";
                case PackResult.OutsidePack: return "That does not fit there.";
                default: return "You cannot do that.";
            }
        }

        private bool Rotatable(ItemInstance item)
        {
            // An item the registry no longer knows may still be turned, as the packs assume.
            var definition = DefinitionFor(item);
            return definition == null || definition.Rotatable;
        }

        private string NameOf(ItemInstance item)
        {
            var definition = DefinitionFor(item);
            return definition != null ? definition.DisplayName : item.DefinitionId;
        }

        // === Client ===

        /// <summary>
        /// The server's loadout arriving at its owner, who replaces their copy with it. On a host
        /// the server's object is the client's, so there is nothing to copy.
        /// </summary>
        [TargetRpc]
        private void TargetInventory(NetworkConnection target, string json)
        {
            if (isServer) return;
            var data = JsonUtility.FromJson<LoadoutData>(json);
            if (data == null) return;
            // Pack and stash before the hotbar, which is pruned against the pack.
            _loadout.Pack.Load(data.Carried);
            _loadout.Stash.Load(data.Stashed);
            _loadout.LoadHotbar(data.Hotbar);
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            RaidHud.ShowMessage(message);
        }
    }
}
