using System.Collections.Generic;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.Items
{
    /// <summary>
    /// Everything a character is carrying: the on-body pack, the hotbar above it, and the
    /// bigger stash. This is the single thing a loadout is saved as.
    ///
    /// The hotbar does not have its own item store. It is a run of *slots* that point at
    /// instances living in the backpack, by instance id (0 — an empty slot).
    /// </summary>
    public sealed class RaiderLoadout
    {
        /// <summary>Hotbar width.</summary>
        public const int HotbarSlots = 10;

        /// <summary>
        /// Slots hold instance ids, and 0 means empty, which is why ids are minted from 1.
        /// </summary>
        private readonly int[] _hotbar = new int[HotbarSlots];
        private int _nextInstanceId = 1;

        public RaiderLoadout(InventorySettings settings)
        {
            // A null settings gets default pack and stash sizes rather than failing.
            settings ??= new InventorySettings();
            Pack = new InventoryPack(settings.PackWidth, settings.PackHeight);
            Stash = new InventoryPack(settings.StashWidth, settings.StashHeight);
        }

        /// <summary>The backpack. Moving items between it and the stash goes through
        /// <see cref="Stow"/> and <see cref="Carry"/> below.</summary>
        public InventoryPack Pack { get; }

        public InventoryPack Stash { get; }

        /// <summary>A fresh instance id, counting up from 1.</summary>
        public int NextInstanceId() => _nextInstanceId++;

        /// <summary>
        /// Make the id counter stop above anything a loaded save already owns, so a
        /// restored item and a newly found one never share an id. Call after every
        /// <c>Load</c> — <see cref="LoadoutStore.LoadInto"/> does.
        /// </summary>
        public void ReserveIdsAbove(int highestSeen)
        {
            // The counter only ever moves up, so calling this with a lower id does nothing.
            if (highestSeen >= _nextInstanceId)
                _nextInstanceId = highestSeen + 1;
        }

        /// <summary>
        /// Create a new instance of <paramref name="definition"/> and put it in the stash.
        /// </summary>
        public bool TryAcquire(ItemDefinition definition, InventorySettings settings, out ItemInstance created)
        {
            created = default;
            if (definition == null) return false;
            // An id is taken even when the stash then refuses the item, so a refused acquire
            // leaves a gap in the ids.
            var instance = definition.CreateInstance(NextInstanceId(), settings);
            if (Stash.TryAdd(instance, definition.Rotatable) != PackResult.Placed) return false;
            created = instance;
            return true;
        }

        /// <summary>Move an item from the stash onto the body, into the first free spot.</summary>
        public PackResult Carry(int instanceId, bool rotatable = true)
        {
            if (!Stash.TryGet(instanceId, out var item)) return PackResult.UnknownItem;
            // The spot is found before the item leaves the stash, so NoRoom leaves it where it
            // was.
            if (!Pack.TryFindSpot(item.Footprint, rotatable, out var cell, out var rotated))
                return PackResult.NoRoom;
            // Cell and rotation are set on the item before placing, so they match where it went.
            Stash.Remove(instanceId);
            item.Cell = cell;
            item.Rotated = rotated;
            var result = Pack.TryPlace(item, cell, rotated);
            return result;
        }

        /// <summary>
        /// Carry an item to a <i>chosen</i> cell rather than the first free one. The drop is
        /// cleanly accepted or refused.
        /// </summary>
        public PackResult CarryTo(int instanceId, Vector2Int cell, bool rotated)
        {
            if (!Stash.TryGet(instanceId, out var item)) return PackResult.UnknownItem;
            // Check fit before leaving the stash, so a bad drop puts nothing anywhere.
            var fit = Pack.CanPlace(item.Footprint, cell, rotated);
            if (fit != PackResult.Placed) return fit;
            Stash.Remove(instanceId);
            return Pack.TryPlace(item, cell, rotated);
        }

        /// <summary>Move an item from the body back into the stash. Removing it from the
        /// hotbar too is not done here; the caller is responsible for that.</summary>
        public PackResult Stow(int instanceId, bool rotatable = true)
        {
            // The item's cell and rotation are kept from its spot in the pack so that a refused
            // stow can put it back.
            if (!Pack.TryRemove(instanceId, out var item)) return PackResult.UnknownItem;
            var result = Stash.TryAdd(item, rotatable);
            if (result != PackResult.Placed)
                Pack.TryPlace(item, item.Cell, item.Rotated); // put it back rather than lose it
            return result;
        }

        // ------------------------------------------------------------------ hotbar

        /// <summary>Which instance sits in each slot, by instance id (0 = empty), as a
        /// read-only view of the live slots.</summary>
        public IReadOnlyList<int> Hotbar => _hotbar;

        /// <summary>Assign an instance to a slot. 0 clears the slot. The instance has to be in
        /// the backpack, and is cleared from any other slot it already occupies.</summary>
        public bool AssignHotbar(int slot, int instanceId)
        {
            if (slot < 0 || slot >= HotbarSlots) return false;
            // An empty slot can always be set, but any other id has to be in the backpack, not the
            // stash.
            if (instanceId != 0 && !Pack.TryGet(instanceId, out _)) return false;
            // Clearing the id's old slot keeps each instance in at most one slot; reassigning to
            // the same slot just clears and sets it again.
            if (instanceId != 0)
                for (int i = 0; i < _hotbar.Length; i++)
                    if (_hotbar[i] == instanceId) _hotbar[i] = 0;
            _hotbar[slot] = instanceId;
            return true;
        }

        /// <summary>First empty hotbar slot, or -1 when the bar is full.</summary>
        public int FirstFreeHotbarSlot()
        {
            for (int i = 0; i < _hotbar.Length; i++)
                if (_hotbar[i] == 0) return i;
            return -1;
        }

        /// <summary>Which slot holds an instance, or -1.</summary>
        public int HotbarSlotOf(int instanceId)
        {
            if (instanceId == 0) return -1;
            for (int i = 0; i < _hotbar.Length; i++)
                if (_hotbar[i] == instanceId) return i;
            return -1;
        }

        /// <summary>
        /// Out-of-range slots read as empty instead of throwing.
        /// </summary>
        public int HotbarAt(int slot) => slot < 0 || slot >= _hotbar.Length ? 0 : _hotbar[slot];

        /// <summary>Drop hotbar assignments whose instance is no longer carried. Returns
        /// whether anything changed, so a caller can skip rewriting an unchanged save.</summary>
        public bool PruneHotbar()
        {
            bool changed = false;
            for (int i = 0; i < _hotbar.Length; i++)
            {
                // Stowed or removed items leave their slot pointing at nothing until this runs.
                if (_hotbar[i] != 0 && !Pack.TryGet(_hotbar[i], out _))
                {
                    _hotbar[i] = 0;
                    changed = true;
                }
            }
            return changed;
        }

        /// <summary>Set every slot from a saved list, discarding anything the pack no longer
        /// holds. A list shorter than <see cref="HotbarSlots"/> fills the front and leaves
        /// the rest empty.</summary>
        public void LoadHotbar(IEnumerable<int> slots)
        {
            // The bar is cleared first, so a shorter or null list leaves no slot from before.
            System.Array.Clear(_hotbar, 0, _hotbar.Length);
            if (slots == null) return;
            int i = 0;
            foreach (var id in slots)
            {
                // Entries past the tenth are dropped without notice.
                if (i >= _hotbar.Length) break;
                _hotbar[i++] = id;
            }
            // Pruning after filling removes saved ids that the loaded pack no longer holds.
            PruneHotbar();
        }

        /// <summary>Everything in the pack, then everything in the stash.</summary>
        public IEnumerable<ItemInstance> AllItems()
        {
            for (int i = 0; i < Pack.Count; i++) yield return Pack.Items[i];
            for (int i = 0; i < Stash.Count; i++) yield return Stash.Items[i];
        }

        /// <summary>Empty both packs and the hotbar. Does not reset the id counter, so ids
        /// stay unique across a cleared-and-reloaded loadout.</summary>
        public void Clear()
        {
            // The id counter is kept, so ids from before the clear are not reissued.
            Pack.Clear();
            Stash.Clear();
            System.Array.Clear(_hotbar, 0, _hotbar.Length);
        }
    }
}
