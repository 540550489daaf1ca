using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// The full list of placeable pieces. This is the single source of truth the palette builds
    /// from, so a new piece only has to be added here to appear in build mode.
    /// </summary>
    [CreateAssetMenu(fileName = "ComponentRegistry", menuName = "Zalratix/Component Registry", order = 21)]
    public sealed class ComponentRegistry : ScriptableObject
    {
        [Tooltip("Every placeable piece, in palette order.")]
        [SerializeField]
        private List<ComponentDefinition> _components = new List<ComponentDefinition>();

        /// <summary>
        /// Built lazily on first Find and dropped whenever the list changes, so it never has to be
        /// kept in step by hand.
        /// </summary>
        private Dictionary<string, ComponentDefinition> _byId;

        public IReadOnlyList<ComponentDefinition> Components => _components;
        public int Count => _components.Count;

        /// <summary>Resolves a stable id to its definition, or null.</summary>
        public ComponentDefinition Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            // Rebuilds only if the index was cleared; repeated lookups reuse the dictionary.
            BuildIndex();
            return _byId.TryGetValue(id, out ComponentDefinition definition) ? definition : null;
        }

        public ComponentDefinition At(int index) =>
            index < 0 || index >= _components.Count ? null : _components[index];

        /// <summary>Replaces the list — used by tooling that authors the registry in code.</summary>
        public void SetComponents(IEnumerable<ComponentDefinition> components)
        {
            _components.Clear();
            if (components != null)
            {
                _components.AddRange(components);
            }

            // Cleared so the next Find rebuilds against the new list instead of returning stale
            // entries.
            _byId = null;
        }

        private void BuildIndex()
        {
            if (_byId != null)
            {
                return;
            }

            _byId = new Dictionary<string, ComponentDefinition>(_components.Count);
            for (int i = 0; i < _components.Count; i++)
            {
                ComponentDefinition definition = _components[i];
                // Null slots and blank ids are skipped; such pieces stay in the palette list but
                // cannot be found by id.
                if (definition == null || string.IsNullOrEmpty(definition.Id))
                {
                    continue;
                }

                if (_byId.ContainsKey(definition.Id))
                {
                    // Two pieces sharing an id would make saves ambiguous. Fail loudly.
                    Debug.LogError($"[Zalratix] Duplicate component id '{definition.Id}' in the registry; saved bases would load the wrong piece.");
                    // The first piece with a given id wins; later duplicates are left out of the
                    // index.
                    continue;
                }

                _byId.Add(definition.Id, definition);
            }
        }

        /// <summary>
        /// Inspector edits can change ids or order, so the cached index is discarded.
        /// </summary>
        private void OnValidate() => _byId = null;
    }
}
