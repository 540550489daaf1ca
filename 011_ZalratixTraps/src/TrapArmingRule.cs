using UnityEngine;

namespace Zalratix.Traps
{
    /// <summary>
    /// Placement-time arming: a trap may carry no wires, so the designer must
    /// be able to choose when it goes live at all.
    ///
    /// Pure on purpose. "Extraction has started this raid" and "the loot has
    /// left" are raid facts this layer cannot invent, so the caller feeds them
    /// in and this answers the one question the trap needs.
    /// </summary>
    public static class TrapArmingRule
    {
        /// <summary>
        /// Whether a trap is live for the given arm mode and raid facts.
        /// </summary>
        public static bool IsArmed(TrapArmMode mode, bool extractionStarted, bool lootLeaving)
        {
            // Always and any unknown mode fall to the default branch, so an unrecognised value
            // leaves the trap live.
            switch (mode)
            {
                case TrapArmMode.OnExtractionStart:
                    // Completion implies a start.
                    return extractionStarted || lootLeaving;
                // Loot leaving alone arms it; extraction starting without the loot leaving does
                // not.
                case TrapArmMode.OnExtractionComplete:
                    return lootLeaving;
                default:
                    return true;
            }
        }

        /// <summary>Player-facing phrasing for the hover/selection summary.</summary>
        public static string Describe(TrapArmMode mode)
        {
            // Wording must stay in step with IsArmed, including the default reading as always
            // armed.
            switch (mode)
            {
                case TrapArmMode.OnExtractionStart: return "arms when the cache is touched";
                case TrapArmMode.OnExtractionComplete: return "arms when the loot leaves";
                default: return "always armed";
            }
        }
    }
}
