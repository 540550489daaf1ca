/*
 * Holds the settings for a degraded link and converts them to and from text. TryParse splits the
 * text on commas, then splits each pair at its first '=', so "name=a=b" names the profile "a=b".
 * Every key except "name" needs a number of 0 or more, and the parse stops at the first bad pair.
 * ToString writes the same keys back in a fixed order. IsClean tells a caller whether anything
 * would be degraded at all.
 */
using System;
using System.Globalization;
using System.Text;

namespace Zalratix.Net
{
    /// <summary>
    /// What a degraded connection is made of: latency, jitter and loss each way, and a recurring
    /// outage. Read from <c>-netprofile=</c> as comma-separated <c>key=value</c> pairs, the keys
    /// being the ones the profile is logged under, for example
    /// <c>-netprofile=name=lossy,up_lat_ms=80,down_lat_ms=80,up_jitter_ms=20,down_jitter_ms=20,up_loss_pct=5,down_loss_pct=5,outage_s=2,outage_every_s=30,seed=7</c>.
    /// A key left out is 0 (the name is "custom", the seed 1).
    /// </summary>
    public sealed class NetworkProfile
    {
        /// <summary>
        /// The name defaults to "custom" and the seed to 1; every other figure starts at 0, so a
        /// key left out means no degradation of that kind.
        /// </summary>
        public string Name { get; private set; } = "custom";
        public float UpLatencyMs { get; private set; }
        public float UpJitterMs { get; private set; }
        public float UpLossPercent { get; private set; }
        public float DownLatencyMs { get; private set; }
        public float DownJitterMs { get; private set; }
        public float DownLossPercent { get; private set; }
        public float OutageSeconds { get; private set; }
        public float OutageEverySeconds { get; private set; }
        public int Seed { get; private set; } = 1;

        /// <summary>True when nothing would be degraded, so the link can pass straight through.</summary>
        public bool IsClean =>
            UpLatencyMs <= 0f && UpJitterMs <= 0f && UpLossPercent <= 0f
            && DownLatencyMs <= 0f && DownJitterMs <= 0f && DownLossPercent <= 0f
            && (OutageSeconds <= 0f || OutageEverySeconds <= 0f);

        /// <summary>Reads a profile; on failure <paramref name="error"/> says which pair was wrong.</summary>
        public static bool TryParse(string text, out NetworkProfile profile, out string error)
        {
            profile = null;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "the profile is empty";
                return false;
            }

            var parsed = new NetworkProfile();
            // A trailing comma produces an empty pair, which has no '=' and fails the parse.
            foreach (string pair in text.Split(','))
            {
                int equals = pair.IndexOf('=');
                // The key is lowercased, so "UP_LAT_MS" matches. A pair with no '=' keeps its raw
                // text only to fill the error message.
                string key = equals < 0 ? pair.Trim() : pair.Substring(0, equals).Trim().ToLowerInvariant();
                string value = equals < 0 ? string.Empty : pair.Substring(equals + 1).Trim();
                if (equals < 0 || value.Length == 0)
                {
                    error = $"'{pair}' is not key=value";
                    return false;
                }

                // The name is taken as written, with no number check and no lowercasing.
                if (key == "name")
                {
                    parsed.Name = value;
                    continue;
                }

                // NumberStyles.Float with the invariant culture accepts "1e2" as 100 and needs '.'
                // as the decimal point. A negative number is refused here, before the key itself
                // is checked.
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float number) || number < 0f)
                {
                    error = $"'{key}' needs a number of 0 or more, not '{value}'";
                    return false;
                }

                // A key given twice keeps its last value.
                switch (key)
                {
                    case "up_lat_ms": parsed.UpLatencyMs = number; break;
                    case "up_jitter_ms": parsed.UpJitterMs = number; break;
                    case "up_loss_pct": parsed.UpLossPercent = number; break;
                    case "down_lat_ms": parsed.DownLatencyMs = number; break;
                    case "down_jitter_ms": parsed.DownJitterMs = number; break;
                    case "down_loss_pct": parsed.DownLossPercent = number; break;
                    case "outage_s": parsed.OutageSeconds = number; break;
                    case "outage_every_s": parsed.OutageEverySeconds = number; break;
                    // The cast truncates the fraction, so seed=7.9 gives 7.
                    case "seed": parsed.Seed = (int)number; break;
                    default:
                        error = $"unknown key '{key}'";
                        return false;
                }
            }

            profile = parsed;
            return true;
        }

        /// <summary>The profile in the form TryParse reads.</summary>
        public override string ToString()
        {
            // Name comes first, then the same keys TryParse reads, each written with the invariant
            // culture.
            var text = new StringBuilder("name=").Append(Name);
            Append(text, "up_lat_ms", UpLatencyMs);
            Append(text, "up_jitter_ms", UpJitterMs);
            Append(text, "up_loss_pct", UpLossPercent);
            Append(text, "down_lat_ms", DownLatencyMs);
            Append(text, "down_jitter_ms", DownJitterMs);
            Append(text, "down_loss_pct", DownLossPercent);
            Append(text, "outage_s", OutageSeconds);
            Append(text, "outage_every_s", OutageEverySeconds);
            return Append(text, "seed", Seed).ToString();
        }

        private static StringBuilder Append(StringBuilder text, string key, float value) =>
            text.Append(',').Append(key).Append('=').Append(value.ToString(CultureInfo.InvariantCulture));
    }
}
