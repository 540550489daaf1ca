using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Items
{
    /// <summary>
    ///     The catalogue of every <see cref="ItemDefinition"/>, by
    ///     <see cref="ItemDefinition.Id"/> (PRODUCT_PRINCIPLES.md §9.1).
    ///
    ///     <para>Runtime state in a pack stores a definition's Id rather than
    ///     a direct asset reference, so a saved loadout can be resolved back
    ///     to the right definition in any session — the same role
    ///     BlockDefinition.Id already plays for the block placement system.</para>
    /// </summary>
    [CreateAssetMenu(fileName = "ItemRegistry", menuName = "Zalratix/Item Registry", order = 31)]
    public sealed class ItemRegistry : ScriptableObject
    {
        [Tooltip("Every item, in the order the debug and loadout screens list them.")]
        [SerializeField] List<ItemDefinition> _items = new List<ItemDefinition>();

        /// <summary>
        /// Built from _items on the first lookup and never serialized; anything that changes _items
        /// sets it back to null.
        /// </summary>
        Dictionary<string, ItemDefinition> _byId;

        public IReadOnlyList<ItemDefinition> Items => _items;
        public int Count => _items.Count;

        /// <summary>Null when no item with this id is registered.</summary>
        public ItemDefinition Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            BuildIndex();
            return _byId.TryGetValue(id, out ItemDefinition def) ? def : null;
        }

        public ItemDefinition At(int index)
        {
            if (index < 0 || index >= _items.Count) return null;
            return _items[index];
        }

        /// <summary>Tests only; real content is authored as .asset files in
        /// Content/ so saved loadouts' definition ids stay stable across
        /// sessions — same caveat as BlockRegistry.SetBlocks.</summary>
        public void SetItems(IEnumerable<ItemDefinition> items)
        {
            _items.Clear();
            if (items != null) _items.AddRange(items);
            // Forces a rebuild so Find sees the new list.
            _byId = null;
        }

        void BuildIndex()
        {
            if (_byId != null) return;

            _byId = new Dictionary<string, ItemDefinition>(_items.Count);
            for (int index = 0; index < _items.Count; index++)
            {
                ItemDefinition def = _items[index];
                // Null entries and entries without an id stay in Items but cannot be found by id.
                if (def == null || string.IsNullOrEmpty(def.Id)) continue;

                // The first definition with a given id wins; later duplicates are logged and
                // skipped.
                if (_byId.ContainsKey(def.Id))
                {
                    Debug.LogError(
                        $"[Zalratix] Duplicate item id '{def.Id}' in the registry; saved loadouts would restore the wrong item.");
                    continue;
                }
                _byId.Add(def.Id, def);
            }
        }

        void OnValidate()
        {
            // Inspector edits can change ids or the list, so the index is dropped and rebuilt on
            // the next lookup.
            _byId = null;
        }
    }
}
