using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// One live-editable tuning value (M5-G1), with real bounds and accessors
    /// that read and write it on a config.
    /// </summary>
    public sealed class Tunable
    {
        /// <summary>
        /// Minimum and maximum are stored as given; nothing here checks that minimum is not above
        /// maximum or clamps what Write receives.
        /// </summary>
        public Tunable(string key, string label, float minimum, float maximum, bool live,
                       Func<GameConfig, float> read, Action<GameConfig, float> write)
        {
            Key = key;
            Label = label;
            Minimum = minimum;
            Maximum = maximum;
            AppliesLive = live;
            Read = read;
            Write = write;
        }

        /// <summary>Stable identifier of the value.</summary>
        public string Key { get; }

        /// <summary>Human label shown next to the slider.</summary>
        public string Label { get; }

        /// <summary>Lowest value the panel will offer.</summary>
        public float Minimum { get; }

        /// <summary>Highest value the panel will offer.</summary>
        public float Maximum { get; }

        /// <summary>
        /// False where the value is read once at start-up.
        /// </summary>
        public bool AppliesLive { get; }

        /// <summary>
        /// Read and Write take the config to act on rather than capturing one, so the same Tunable
        /// works against whichever config is current or overriding.
        /// </summary>
        public Func<GameConfig, float> Read { get; }
        public Action<GameConfig, float> Write { get; }
    }
}
