using System;
using UnityEngine;

namespace Zalratix.Config
{
    /// <summary>
    /// Where loot comes from (M3-T4). Kept as its own section rather than folded
    /// into combat because killing an enemy and winning a raid are different
    /// rewards with different uses.
    ///
    /// The seeded stockpile and the per-raid share below are deliberate stand-ins:
    /// there is no economy behind them, so the numbers are rough placeholders,
    /// not balance.
    /// </summary>
    [Serializable]
    public sealed class LootSettings
    {
        [Tooltip("Abstract loot amount each cache starts with. No economy behind it yet.")]
        [SerializeField] private int _seededStockpile = 1000;

        [Tooltip("Share of the current stockpile a single successful raid removes.")]
        [Range(0f, 1f)]
        [SerializeField] private float _percentPerRaid = 0.2f;

        [Tooltip("Successful raids allowed against one base per window.")]
        [SerializeField] private int _raidCapPerWindow = 3;

        [Tooltip("Length of the raid-cap window, in minutes.")]
        [SerializeField] private float _raidWindowMinutes = 30f;

        [Tooltip("Hours a dropped pile lies on the ground before it vanishes (M4-F5). Counted on simulation time, so a soak can watch one expire in seconds.")]
        [SerializeField] private float _pileLifetimeHours = 2f;

        public int SeededStockpile { get { return _seededStockpile; } }
        public float PercentPerRaid { get { return _percentPerRaid; } }
        /// <summary>
        /// Clamped to 0..1 so a raid never removes more than the whole stockpile or adds to it.
        /// </summary>
        public void SetPercentPerRaid(float value) { _percentPerRaid = Mathf.Clamp01(value); }
        public int RaidCapPerWindow { get { return _raidCapPerWindow; } }
        public float RaidWindowMinutes { get { return _raidWindowMinutes; } }
        /// <summary>
        /// Floored at 0.01 hours, about 36 seconds, so a pile never expires the moment it drops.
        /// </summary>
        public float PileLifetimeHours { get { return Mathf.Max(0.01f, _pileLifetimeHours); } }
        public void SetPileLifetimeHours(float value) { _pileLifetimeHours = Mathf.Max(0.01f, value); }
        public LootSourceMode SourceMode => _sourceMode;

        /// <summary>
        /// No initializer, so an asset that never set it gets the enum's zero value.
        /// </summary>
        [SerializeField]
        private LootSourceMode _sourceMode;
    }
}
