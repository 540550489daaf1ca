namespace Zalratix.Net
{
    /// <summary>What pressing a logic switch does.</summary>
    public enum SwitchMode
    {
        /// <summary>Each press flips it on or off.</summary>
        Toggle,
        /// <summary>On for its hold time, then off by itself.</summary>
        Momentary,
        /// <summary>On for good once thrown, until the switch is reset.</summary>
        Throw
    }
}
