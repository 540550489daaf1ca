using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// What it costs to take the cache off a base (M4-F1). Channelling, not
    /// clicking: a raid is supposed to be something that happens over time, and a
    /// single instant grab would make every other system a player builds
    /// pointless.
    /// </summary>
    [Serializable]
    public sealed class ExtractionSettings
    {
        [Tooltip("Seconds a raider must channel to empty the cache.")]
        [SerializeField] private float _channelSeconds = 12f;

        [Tooltip("Cancel the channel when the raider takes damage.")]
        [SerializeField] private bool _interruptOnDamage = true;

        [Tooltip("How far the raider may stray from the cache before the channel cancels, in metres.")]
        [SerializeField] private float _channelRange = 3f;

        public float ChannelSeconds { get { return _channelSeconds; } }
        /// <summary>
        /// The channel cannot be set below 0.1 seconds, so a live edit never makes extraction
        /// instant, though the serialized value itself is not clamped on read.
        /// </summary>
        public void SetChannelSeconds(float value) { _channelSeconds = Mathf.Max(0.1f, value); }
        public bool InterruptOnDamage { get { return _interruptOnDamage; } }
        public float ChannelRange { get { return _channelRange; } }
    }
}
