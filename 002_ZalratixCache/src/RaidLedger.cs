using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Cache
{
    /// <summary>
    /// Rate-limited record of successful raids against this base's cache, windowed
    /// over a rolling interval. Only successes are recorded.
    ///
    /// "Now" is plain elapsed time passed in by the caller.
    /// </summary>
    public sealed class RaidLedger
    {
        private readonly int _cap;
        private readonly double _windowSeconds;
        private readonly List<double> _successTimes = new();

        public RaidLedger(int capPerWindow, float windowMinutes)
        {
            _cap = Mathf.Max(0, capPerWindow);
            // Example: 2.5 minutes gives a 150-second window; a zero window keeps nothing after
            // Prune.
            _windowSeconds = Mathf.Max(0f, windowMinutes) * 60f;
        }

        public int Cap => _cap;

        public int CountInWindow(double now)
        {
            Prune(now);
            return _successTimes.Count;
        }

        public int RemainingInWindow(double now)
            => Mathf.Max(0, _cap - CountInWindow(now));

        public bool CanRaid(double now) => RemainingInWindow(now) > 0;

        public void RecordSuccess(double now)
        {
            Prune(now);
            _successTimes.Add(now);
        }

        public double SecondsUntilNextRaid(double now)
        {
            if (CanRaid(now))
            {
                return 0d;
            }

            // Reached only when the cap is hit, so the list is non-empty unless the cap is zero,
            // where no success can ever leave the window to free a raid.
            if (_successTimes.Count == 0)
            {
                return double.PositiveInfinity;
            }
            var oldest = _successTimes[0];
            // The oldest success leaves the window first; times are appended in call order.
            return Mathf.Max(0f, (float)(oldest + _windowSeconds - now));
        }

        public void Clear() => _successTimes.Clear();

        private void Prune(double now)
        {
            // Entries exactly at the cutoff count as expired.
            var cutoff = now - _windowSeconds;
            var removeCount = 0;
            // Assumes times were recorded in non-decreasing order, so expired entries form a
            // prefix.
            while (removeCount < _successTimes.Count && _successTimes[removeCount] <= cutoff)
            {
                removeCount++;
            }
            if (removeCount > 0)
            {
                _successTimes.RemoveRange(0, removeCount);
            }
        }
    }
}
