using System;
using System.Collections.Generic;
using UnityEngine;
using Zalratix.Config;

namespace Zalratix.Items
{
    /// <summary>
    /// Everything a save has to carry so that a kit comes back *the same kit*, and so that
    /// two items of the same kind are still two items afterwards.
    ///
    /// Deliberately a POCO with public fields: Unity's JsonUtility serialises public fields,
    /// not properties.
    /// </summary>
    [Serializable]
    public sealed class LoadoutData
    {
        /// <summary>Who this kit was saved to.</summary>
        public string OwnerName = "player";

        /// <summary>Format version of the save.</summary>
        public int FormatVersion = 2;

        /// <summary>Everything carried on the body.</summary>
        public List<ItemInstance> Carried = new List<ItemInstance>();

        /// <summary>The stash.</summary>
        public List<ItemInstance> Stashed = new List<ItemInstance>();

        /// <summary>
        /// The hotbar by instance id, not by list index. A stale id — an item no longer
        /// carried — is pruned on load rather than left to point at nothing.
        /// </summary>
        public List<int> Hotbar = new List<int>();
    }
}
