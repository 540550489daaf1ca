using System;
using System.Text;

namespace Zalratix.Diagnostics
{
    /// <summary>
    /// Text that may have originated with a player, and how it is made safe to write.
    ///
    /// <list type="bullet">
    /// <item>Newlines and other control characters become spaces, so one value cannot forge a
    /// second line.</item>
    /// <item>Values are capped at <see cref="MaxLength"/> characters.</item>
    /// <item>Doubled angle brackets are split, so player text cannot close or reopen the
    /// <see cref="Open"/> / <see cref="Close"/> delimiters.</item>
    /// </list>
    /// </summary>
    public static class UntrustedText
    {
        public const string Open = "<<PLAYER-TEXT>>";
        public const string Close = "<</PLAYER-TEXT>>";

        public const int MaxLength = 2000;
        public const string TruncationMark = "…[cut]";

        public static string Wrap(string value) => Open + Sanitise(value) + Close;

        /// <summary>
        /// Null and empty both become an empty string.
        /// </summary>
        public static string Sanitise(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // The cut is made before replacing characters, so at most MaxLength source characters
            // plus the mark are kept.
            bool truncated = value.Length > MaxLength;
            int take = truncated ? MaxLength : value.Length;
            var sb = new StringBuilder(take + 16);
            for (int i = 0; i < take; i++)
            {
                char c = value[i];
                // One line in, one line out: an embedded newline would otherwise forge whole lines.
                if (c == '\n' || c == '\r') sb.Append(' ');
                else if (char.IsControl(c)) sb.Append(' ');
                else sb.Append(c);
            }
            if (truncated) sb.Append(TruncationMark);
            var result = sb.ToString();
            // Run after truncation so the appended mark cannot rejoin a split delimiter.
            return BreakDelimiters(result);
        }

        private static string BreakDelimiters(string value)
        {
            if (value.IndexOf("<<", StringComparison.Ordinal) < 0 && value.IndexOf(">>", StringComparison.Ordinal) < 0)
                return value;
            // For example "<<PLAYER-TEXT>>" becomes "< <PLAYER-TEXT> >", which no longer matches
            // either delimiter.
            return value.Replace("<<", "< <").Replace(">>", "> >");
        }

        /// <summary>
        /// Whether a bare token is safe to write without quoting or markup: at most 64 letters,
        /// digits, and the punctuation . _ - : / +. It can contain no space, quote or control
        /// character, so it cannot make one line readable as two.
        /// </summary>
        public static bool IsSafeToken(string value)
        {
            // Empty and null count as safe, so Tag writes them bare.
            if (string.IsNullOrEmpty(value)) return true;
            if (value.Length > 64) return false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool ok = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                          (c >= '0' && c <= '9') || c == '.' || c == '_' || c == '-' ||
                          c == ':' || c == '/' || c == '+';
                if (!ok) return false;
            }
            return true;
        }
    }
}
