using System;
using System.Globalization;

namespace Zalratix.Diagnostics
{
    /// <summary>
    /// Wall-clock stamping for diagnostic lines, with one switch that turns it off for every sink.
    /// </summary>
    public static class LogClock
    {
        /// <summary>Master switch. Stamps are to the second.</summary>
        public static bool Enabled { get; set; } = true;

        /// <summary>
        /// Returns an empty string when disabled; callers then skip the separating space.
        /// </summary>
        public static string StampNow()
        {
            if (!Enabled) return string.Empty;
            // UTC always, so that logs from different machines are comparable.
            return DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        }
    }
}
