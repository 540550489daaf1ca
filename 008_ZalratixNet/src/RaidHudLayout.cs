using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Where the raid HUD's bar and warning sit, anchored to the bottom of the screen rather
    /// than spelled out in pixels.
    /// </summary>
    public static class RaidHudLayout
    {
        public const float SlotSize = 52f;
        public const float SlotGap = 2f;

        public const float BottomMargin = 16f;
        public const float HealthBarWidth = 260f;
        public const float HealthBarHeight = 22f;

        /// <summary>Left edge shared by the top lines and the extraction bar.</summary>
        public const float MarginLeft = 16f;

        /// <summary>
        /// Where the first of the lines stacked under the connection state sits, just below
        /// the top edge.
        /// </summary>
        public const float StateTop = 16f;

        /// <summary>Top edge of the hotbar, found from the bottom rather than with a magic number.</summary>
        public static float HotbarTop => Screen.height - SlotSize - BottomMargin;

        /// <summary>
        /// The player's own HP, centred on top of their hotbar.
        /// </summary>
        public static Rect HealthBar =>
            new Rect(
                (Screen.width - HealthBarWidth) * 0.5f,
                HotbarTop - HealthBarHeight - 8f,
                HealthBarWidth,
                HealthBarHeight);

        /// <summary>
        /// The notice nobody is hosting, centred across the top of the view.
        /// </summary>
        public static Rect ConnectionWarning =>
            new Rect((Screen.width - 520f) * 0.5f, 16f, 520f, 44f);

        /// <summary>
        /// Where the loose pack's slot grid starts, given its height: below the raid lines,
        /// above the health bar. If the grid does not fit at its preferred top it is moved up
        /// to end above the bar, but never higher than a fixed minimum.
        /// </summary>
        public static float PackTop(float gridHeight)
        {
            // A 12 px gap is kept above the health bar. On 1080 px this gives 970.
            float floor = HealthBar.y - 12f;
            float preferred = 190f;

            // Example on 1080 px: a 700 px grid fits at 190, since it ends at 890. A 900 px grid
            // moves up to 70 but is held at 110, so it may then overlap the bar.
            if (preferred + gridHeight <= floor)
            {
                return preferred;
            }

            return Mathf.Max(110f, floor - gridHeight);
        }
    }
}
