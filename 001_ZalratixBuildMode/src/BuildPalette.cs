using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// The hotbar's bookkeeping, kept apart from PlacementController: which pieces
    /// design mode can choose, how they are grouped, and which group the number row
    /// is showing.
    ///
    /// One tab per component category, each holding that category's pieces in
    /// registry order.
    /// </summary>
    public sealed class BuildPalette
    {
        /// <summary>The number row holds ten keys.</summary>
        public const int HotkeySlots = 10;

        private readonly List<Group> _groups = new List<Group>();

        public BuildPalette(ComponentRegistry registry)
        {
            // A null registry leaves the palette with no tabs; callers treat zero tabs as nothing
            // to show.
            if (registry == null)
            {
                return;
            }

            for (int index = 0; index < registry.Count; index++)
            {
                ComponentDefinition definition = registry.At(index);
                if (definition == null)
                {
                    continue;
                }

                GroupFor(definition.Category).RegistryIndices.Add(index);
            }
        }

        /// <summary>How many tabs the bar has — one per distinct category present.</summary>
        public int TabCount => _groups.Count;

        /// <summary>The tab the number row is currently showing.</summary>
        public int ActiveTab { get; private set; }

        /// <summary>What a tab stands for, so the screen can name it. Out-of-range
        /// tabs read as Structural.</summary>
        public ComponentCategory CategoryAt(int tab)
        {
            // Out of range falls back to a real category rather than throwing, because the HUD
            // labels tabs by index.
            return tab >= 0 && tab < _groups.Count ? _groups[tab].Category : ComponentCategory.Structural;
        }

        /// <summary>How many pieces the active tab holds.</summary>
        public int SlotCount => ActiveTab < _groups.Count ? _groups[ActiveTab].RegistryIndices.Count : 0;

        /// <summary>The registry index a slot selects, or -1 past the row's end.</summary>
        public int RegistryIndexAt(int slot)
        {
            if (ActiveTab >= _groups.Count)
            {
                return -1;
            }

            List<int> indices = _groups[ActiveTab].RegistryIndices;
            return slot >= 0 && slot < indices.Count ? indices[slot] : -1;
        }

        /// <summary>Moves the row to another tab, wrapping at either end.</summary>
        public void SetActiveTab(int tab)
        {
            if (_groups.Count == 0)
            {
                return;
            }

            // The double modulo keeps negative input in range. With 4 tabs, -1 becomes 3 and 5
            // becomes 1.
            ActiveTab = (tab % _groups.Count + _groups.Count) % _groups.Count;
        }

        /// <summary>Snaps to the tab holding the given component and reports where it
        /// sits there. -1 means the component is not in this palette at all.</summary>
        public int Follow(int registryIndex)
        {
            for (int tab = 0; tab < _groups.Count; tab++)
            {
                // The first tab holding the index wins. Each definition is added to exactly one
                // group, so there is never a second match.
                int slot = _groups[tab].RegistryIndices.IndexOf(registryIndex);
                if (slot >= 0)
                {
                    ActiveTab = tab;
                    return slot;
                }
            }

            return -1;
        }

        /// <summary>Which slot the component occupies in the active tab, or -1
        /// if it is not there.</summary>
        public int SlotOf(int registryIndex)
        {
            return ActiveTab < _groups.Count ? _groups[ActiveTab].RegistryIndices.IndexOf(registryIndex) : -1;
        }

        /// <summary>The tab's display name for a category.</summary>
        public static string LabelFor(ComponentCategory category)
        {
            switch (category)
            {
                case ComponentCategory.Structural: return "Structure";
                case ComponentCategory.Spatial:    return "Movement";
                case ComponentCategory.Logic:      return "Logic";
                case ComponentCategory.Trap:       return "Traps";
                default:                           return category.ToString();
            }
        }

        public static string KeyNameFor(int slot)
        {
            if (slot < 0 || slot >= HotkeySlots)
            {
                return string.Empty;
            }

            return slot == HotkeySlots - 1 ? "0" : (slot + 1).ToString();
        }

        private Group GroupFor(ComponentCategory category)
        {
            for (int index = 0; index < _groups.Count; index++)
            {
                if (_groups[index].Category == category)
                {
                    return _groups[index];
                }
            }

            // Appended in first-appearance order, so tabs follow the registry's order.
            Group group = new Group { Category = category };
            _groups.Add(group);
            return group;
        }

        /// <summary>One category's pieces, in registry order.</summary>
        private sealed class Group
        {
            public ComponentCategory Category;
            public readonly List<int> RegistryIndices = new List<int>();
        }
    }
}
