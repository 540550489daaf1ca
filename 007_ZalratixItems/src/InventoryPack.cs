using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>A fixed-size grid of cells with items placed on it. Pure data — where and how a pack is
    /// <em>shown</em> is a UI concern.</summary>
    public sealed class InventoryPack
    {
        public int Width { get; }
        public int Height { get; }

        private readonly List<ItemInstance> _items = new List<ItemInstance>();

        /// <summary>Which item owns each cell (0 = free). Indexed <c>[y * Width + x]</c>. Kept in sync with
        /// <see cref="_items"/> so placement/removal never has to rescan the whole pack.</summary>
        private readonly int[] _occupancy;

        /// <summary>Fires after any mutation.</summary>
        public event Action Changed;

        public IReadOnlyList<ItemInstance> Items => _items;
        public int Count => _items.Count;

        public InventoryPack(int width, int height)
        {
            // Both dimensions are at least 1, so the occupancy array is never empty.
            Width = Mathf.Max(1, width);
            Height = Mathf.Max(1, height);
            _occupancy = new int[Width * Height];
        }

        public int FreeCells
        {
            get
            {
                var free = 0;
                // This scans every cell on each read, so it costs Width * Height.
                for (var i = 0; i < _occupancy.Length; i++)
                {
                    if (_occupancy[i] == 0) free++;
                }

                return free;
            }
        }

        /// <summary>The id of the item owning <paramref name="cell"/>, or <c>0</c> if it's free.</summary>
        public int IdAt(Vector2Int cell) => Contains(cell) ? _occupancy[Index(cell)] : 0;

        public int IndexOf(int instanceId)
        {
            for (var i = 0; i < _items.Count; i++)
            {
                if (_items[i].InstanceId == instanceId) return i;
            }

            return -1;
        }

        public bool TryGet(int instanceId, out ItemInstance item)
        {
            var index = IndexOf(instanceId);
            if (index < 0)
            {
                item = default;
                return false;
            }

            item = _items[index];
            return true;
        }

        public bool Contains(Vector2Int cell) =>
            cell.x >= 0 && cell.y >= 0 && cell.x < Width && cell.y < Height;

        /// <summary>Whether a footprint fits at <paramref name="cell"/> with the given rotation, ignoring the
        /// item with <paramref name="ignoreInstanceId"/> (so a drag can re-check the spot it's hovering over).</summary>
        public PackResult CanPlace(Vector2Int footprint, Vector2Int cell, bool rotated, int ignoreInstanceId = 0)
        {
            // Footprints are clamped to at least 1×1, so a zero or negative size still checks one
            // cell instead of passing trivially.
            var size = ItemInstance.FootprintAt(Vector2Int.Max(footprint, Vector2Int.one), rotated);
            // The bounds check must run before the loop, which indexes _occupancy directly. For
            // example, with Width 4, cell.x 3 and a width of 2, 3 + 2 > 4 gives OutsidePack.
            if (cell.x < 0 || cell.y < 0 || cell.x + size.x > Width || cell.y + size.y > Height)
            {
                return PackResult.OutsidePack;
            }

            for (var y = 0; y < size.y; y++)
            {
                for (var x = 0; x < size.x; x++)
                {
                    var owner = _occupancy[Index(new Vector2Int(cell.x + x, cell.y + y))];
                    // Cells hold instance ids and 0 means free, so instance ids are expected to be
                    // non-zero. An id of 0 would leave its cells looking free and would also match
                    // the default ignoreInstanceId.
                    if (owner != 0 && owner != ignoreInstanceId) return PackResult.Occupied;
                }
            }

            return PackResult.Placed;
        }

        /// <summary>Finds the first (row-major, unrotated-first) position a footprint fits, or <c>false</c>.
        /// Trying the unrotated orientation everywhere before any rotated one keeps the result predictable —
        /// the player sees normal-oriented items packed before the grid starts using sideways ones.</summary>
        public bool TryFindSpot(Vector2Int footprint, bool rotatable, out Vector2Int cell, out bool rotated)
        {
            var orientations = rotatable ? 2 : 1;
            for (var orientation = 0; orientation < orientations; orientation++)
            {
                var isRotated = orientation == 1;
                for (var y = 0; y < Height; y++)
                {
                    for (var x = 0; x < Width; x++)
                    {
                        var candidate = new Vector2Int(x, y);
                        if (CanPlace(footprint, candidate, isRotated) == PackResult.Placed)
                        {
                            cell = candidate;
                            rotated = isRotated;
                            return true;
                        }
                    }
                }
            }

            cell = default;
            rotated = false;
            return false;
        }

        /// <summary>Pours <paramref name="units"/> of a stackable item into the pack — topping up existing
        /// stacks of the same kind first, then opening new ones. Returns how many units did <b>not</b> fit (0 = all placed).</summary>
        public int TryAddToStacks(ItemInstance template, int units, Func<int> nextInstanceId)
        {
            // Units that cannot stack are all reported back as not placed, and so is a zero or
            // negative count.
            if (units <= 0 || !template.IsStackable) return units;

            var remaining = units;

            for (var i = 0; i < _items.Count && remaining > 0; i++)
            {
                var existing = _items[i];
                if (!existing.CanMergeWith(in template) || existing.IsFullStack) continue;

                // For example, 10 units into a stack with headroom 3 and MaxStack 5 gives 3 here,
                // then new stacks of 5 and 2, and returns 0.
                var add = Mathf.Min(existing.StackHeadroom, remaining);
                existing.StackCount += add;
                remaining -= add;
                _items[i] = existing; // struct copy-modify-write-back: the list owns the canonical value
            }

            while (remaining > 0)
            {
                var copy = template;
                copy.InstanceId = nextInstanceId();
                copy.StackCount = Mathf.Min(template.MaxStack, remaining);
                // Units left over stay in remaining and are returned to the caller. Stacks already
                // filled or added are kept.
                if (TryAdd(copy) != PackResult.Placed) break; // pack is full — leave the rest for the next pickup
                remaining -= copy.StackCount;
            }

            // Top-ups change existing items without raising Changed, so this covers them. It stays
            // silent when nothing went in.
            if (remaining != units) RaiseChanged();
            return remaining;
        }

        /// <summary>Total units of a definition held in the pack; a non-stackable item counts as one.</summary>
        public int CountOf(string definitionId)
        {
            var total = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                if (string.Equals(_items[i].DefinitionId, definitionId, StringComparison.Ordinal))
                {
                    total += _items[i].IsStackable ? _items[i].StackCount : 1;
                }
            }

            return total;
        }

        /// <summary>Takes <paramref name="units"/> of a definition out of the pack, newest items first, removing
        /// stacks that run empty. Takes nothing and returns <c>false</c> if there aren't enough units.</summary>
        public bool TryConsume(string definitionId, int units)
        {
            if (units <= 0) return true;
            // Checking the total first makes consumption all-or-nothing, so a short supply leaves
            // every stack untouched.
            if (CountOf(definitionId) < units) return false;

            var remaining = units;
            // This walks backwards so that removing an emptied stack at i does not shift the
            // entries still to be visited.
            for (var i = _items.Count - 1; i >= 0 && remaining > 0; i--)
            {
                var item = _items[i];
                if (!string.Equals(item.DefinitionId, definitionId, StringComparison.Ordinal)) continue;

                var take = Mathf.Min(item.StackCount, remaining);
                item.StackCount -= take;
                remaining -= take;
                if (item.StackCount <= 0)
                {
                    // TryRemove raises Changed for each emptied stack, in addition to the single
                    // raise at the end.
                    TryRemove(item.InstanceId, out _);
                }
                else
                {
                    _items[i] = item;
                }
            }

            RaiseChanged();
            return true;
        }

        /// <summary>Places <paramref name="item"/> at the first free spot, rotating it if that makes it fit.</summary>
        public PackResult TryAdd(ItemInstance item, bool rotatable = true)
        {
            // Without this check, two entries could share an id and one removal would clear cells
            // the other still uses.
            if (IndexOf(item.InstanceId) >= 0) return PackResult.Duplicate;
            if (!TryFindSpot(item.Footprint, rotatable, out var cell, out var rotated))
            {
                return PackResult.NoRoom;
            }

            item.Cell = cell;
            item.Rotated = rotated;
            _items.Add(item);
            Occupy(item, item.InstanceId);
            RaiseChanged();
            return PackResult.Placed;
        }

        /// <summary>Places <paramref name="item"/> at a specific cell/orientation, or reports why it can't.</summary>
        public PackResult TryPlace(ItemInstance item, Vector2Int cell, bool rotated)
        {
            if (IndexOf(item.InstanceId) >= 0) return PackResult.Duplicate;
            var result = CanPlace(item.Footprint, cell, rotated);
            if (result is not PackResult.Placed) return result;

            item.Cell = cell;
            item.Rotated = rotated;
            _items.Add(item);
            Occupy(item, item.InstanceId);
            RaiseChanged();
            return PackResult.Placed;
        }

        /// <summary>Moves an already-placed item. Ignores the item's own cells when checking the destination, so
        /// shifting it by a cell or two into space it half-overlaps still works.</summary>
        public PackResult TryMove(int instanceId, Vector2Int cell, bool rotated)
        {
            var index = IndexOf(instanceId);
            if (index < 0) return PackResult.UnknownItem;

            var item = _items[index];
            var result = CanPlace(item.Footprint, cell, rotated, instanceId);
            if (result is not PackResult.Placed) return result;

            // The old cells are freed while item.Cell still holds the old position. Updating Cell
            // first would leave the old cells marked with this id.
            Occupy(item, 0);
            item.Cell = cell;
            item.Rotated = rotated;
            _items[index] = item;
            Occupy(item, instanceId);
            RaiseChanged();
            return PackResult.Placed;
        }

        public bool Remove(int instanceId) => TryRemove(instanceId, out _);

        public bool TryRemove(int instanceId, out ItemInstance removed)
        {
            var index = IndexOf(instanceId);
            if (index < 0)
            {
                removed = default;
                return false;
            }

            removed = _items[index];
            Occupy(removed, 0);
            _items.RemoveAt(index);
            RaiseChanged();
            return true;
        }

        /// <summary>Replaces the stored copy of an item in place (e.g. its <see cref="ItemInstance.Charges"/>
        /// changed while it stays put). The new copy is expected to have the same id, cell and footprint.</summary>
        public bool Update(ItemInstance item)
        {
            var index = IndexOf(item.InstanceId);
            if (index < 0) return false;

            // Keep placement authority on the pack side: this can't silently relocate or resize an item.
            var existing = _items[index];
            item.Cell = existing.Cell;
            item.Rotated = existing.Rotated;
            item.Footprint = existing.Footprint;

            _items[index] = item;
            RaiseChanged();
            return true;
        }

        public void Clear()
        {
            // An already empty pack returns early without notifying listeners.
            if (_items.Count == 0) return;
            _items.Clear();
            Array.Clear(_occupancy, 0, _occupancy.Length);
            RaiseChanged();
        }

        /// <summary>Replaces the whole pack with a previously saved set of items, dropping (with a warning) any
        /// that no longer fit — layouts can shrink between builds, and losing a far corner of an inventory
        /// shouldn't also throw a save-load matching error.</summary>
        public void Load(IEnumerable<ItemInstance> items)
        {
            // Clearing happens without a notification. Each placement below raises Changed, and
            // the final raise also covers an empty or null input.
            _items.Clear();
            Array.Clear(_occupancy, 0, _occupancy.Length);

            if (items != null)
            {
                foreach (var item in items)
                {
                    // Restore it exactly where it sat before; fall back to any free spot if that cell is now
                    // taken or the pack is smaller than it was.
                    if (TryPlace(item, item.Cell, item.Rotated) == PackResult.Placed) continue;
                    // An item whose id was already loaded also fails here, since TryAdd rejects
                    // duplicate ids, so it is dropped with the same warning.
                    if (TryAdd(item) != PackResult.Placed)
                    {
                        Debug.LogWarning(
                            $"[Zalratix] Dropped '{item.DefinitionId}' while loading a pack: it no longer fits.");
                    }
                }
            }

            RaiseChanged();
        }

        private void Occupy(ItemInstance item, int value)
        {
            var size = item.PlacedFootprint;
            for (var y = 0; y < size.y; y++)
            {
                for (var x = 0; x < size.x; x++)
                {
                    var cell = new Vector2Int(item.Cell.x + x, item.Cell.y + y);
                    // Off-grid cells are skipped, so clearing or marking never indexes outside the
                    // array.
                    if (Contains(cell)) _occupancy[Index(cell)] = value;
                }
            }
        }

        /// <summary>
        /// Row-major layout: with Width 5, cell (2,3) maps to 3 * 5 + 2 = 17. There is no bounds
        /// check here, so callers check Contains or CanPlace first.
        /// </summary>
        private int Index(Vector2Int cell) => cell.y * Width + cell.x;

        private void RaiseChanged() => Changed?.Invoke();
    }
}
