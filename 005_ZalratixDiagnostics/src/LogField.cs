using System;
using System.Globalization;

namespace Zalratix.Diagnostics
{
    /// <summary>
    /// One key=value pair on a diagnostic line.
    ///
    /// <para>
    /// <list type="bullet">
    /// <item><see cref="Tag"/> — a key, enum name or identifier from code. A value outside the
    /// <see cref="UntrustedText.IsSafeToken"/> alphabet is sanitised, marked untrusted and counted
    /// as coerced.</item>
    /// <item><see cref="Text"/> — anything a player typed. It is always sanitised and written
    /// between the player-text delimiters.</item>
    /// </list>
    /// Numeric and flag constructors cover the common cases.
    /// </para>
    /// </summary>
    public readonly struct LogField
    {
        public string Name { get; }
        public string Value { get; }
        public bool IsUntrusted { get; }
        public bool WasCoerced { get; }

        /// <summary>
        /// Coerced implies untrusted; only Tag sets it.
        /// </summary>
        private LogField(string name, string value, bool untrusted, bool coerced = false)
        {
            Name = name;
            Value = value;
            IsUntrusted = untrusted;
            WasCoerced = coerced;
        }

        /// <summary>A key, a state name, or any other identifier from code.</summary>
        public static LogField Tag(string name, string value)
        {
            // A null or empty value is a safe token and is written as an empty bare value.
            if (UntrustedText.IsSafeToken(value)) return new LogField(name, value ?? string.Empty, false);
            // Not a safe token: written as untrusted text and counted.
            return new LogField(name, UntrustedText.Sanitise(value), true, coerced: true);
        }

        /// <summary>Anything that originated with a client or with a player's typing.</summary>
        public static LogField Text(string name, string value)
            => new LogField(name, UntrustedText.Sanitise(value), true);

        public static LogField Number(string name, long value)
            => new LogField(name, value.ToString(CultureInfo.InvariantCulture), false);

        /// <summary>
        /// At most two decimals; for example 3.14159 is written as 3.14 and 2.0 as 2.
        /// </summary>
        public static LogField Number(string name, double value)
            => new LogField(name, value.ToString("0.##", CultureInfo.InvariantCulture), false);

        public static LogField Flag(string name, bool value)
            => new LogField(name, value ? "yes" : "no", false);

        /// <summary>The exact text that is appended to a line.</summary>
        public override string ToString()
            => Name + "=" + (IsUntrusted ? UntrustedText.Open + Value + UntrustedText.Close : Value);
    }

    /// <summary>
    /// Masks personal paths from text about to leave a device.
    ///
    /// <para>
    /// Paths are replaced rather than deleted, so that the shape of the text survives while the
    /// user name in a profile path does not.
    /// </para>
    /// </summary>
    public static class PathScrubber
    {
        /// <summary>What a path is replaced with.</summary>
        public const string Replacement = "<path>";

        // Drive root, users segment, then the profile name up to a separator, whitespace or a quote.
        private static readonly System.Text.RegularExpressions.Regex WindowsUserPath =
            new System.Text.RegularExpressions.Regex(@"[A-Za-z]:\\+Users\\+[^\\/\s""']+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // /Users/<name> or /home/<name>.
        private static readonly System.Text.RegularExpressions.Regex UnixUserPath =
            new System.Text.RegularExpressions.Regex(@"/(?:Users|home)/[^/\s""']+",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        // Any other drive-rooted path, up to whitespace or a quote.
        private static readonly System.Text.RegularExpressions.Regex WindowsDrivePath =
            new System.Text.RegularExpressions.Regex(@"[A-Za-z]:\\+[^\s""']*",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// Order matters: the user-path patterns run before the general drive pattern, which would
        /// otherwise swallow the whole path first.
        /// </summary>
        public static string Scrub(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // Most specific first.
            text = WindowsUserPath.Replace(text, Replacement);
            text = UnixUserPath.Replace(text, Replacement);
            text = WindowsDrivePath.Replace(text, Replacement);
            return text;
        }
    }
}
