using System;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Flags, readable by everyone, that say the raid has started being
    /// noticed: somebody has started extracting, or somebody is leaving
    /// with loot.
    /// </summary>
    public static class RaidAlert
    {
        /// <summary>Somebody has started extracting.</summary>
        public static bool ExtractionStarted { get; private set; }

        /// <summary>Somebody is out the door with loot.</summary>
        public static bool LootLeaving { get; private set; }

        public static event Action Changed;

        public static void ServerExtractionStarted()
        {
            // Keeps LootLeaving as it is; only Reset clears it.
            Set(started: true, leaving: LootLeaving);
        }

        public static void ServerLootLeaving()
        {
            // Loot leaving implies extraction has started.
            Set(started: true, leaving: true);
        }

        public static void Reset()
        {
            Set(started: false, leaving: false);
        }

        private static void Set(bool started, bool leaving)
        {
            // Changed fires only on a real change, so repeated calls raise nothing.
            if (ExtractionStarted == started && LootLeaving == leaving) return;
            ExtractionStarted = started;
            LootLeaving = leaving;
            Changed?.Invoke();
        }
    }
}
