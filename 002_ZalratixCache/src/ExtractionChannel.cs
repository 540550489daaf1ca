/*
 * Runs one timed channel that a single channeller claims, advances with per-frame deltas and
 * either completes or cancels with a recorded reason. Both completion and cancellation reset the
 * elapsed time and the channeller id.
 */
using UnityEngine;

namespace Zalratix.Cache
{
    public sealed class ExtractionChannel
    {
        private readonly float _requiredSeconds;

        public ExtractionChannel(float requiredSeconds)
        {
            // The 0.01 floor keeps Progress from dividing by zero or by a negative duration.
            _requiredSeconds = Mathf.Max(0.01f, requiredSeconds);
        }

        public bool IsActive { get; private set; }
        public int ChannellerId { get; private set; } = -1;
        public float Elapsed { get; private set; }
        public float Progress => Mathf.Clamp01(Elapsed / _requiredSeconds);
        public ExtractionCancelReason LastCancelReason { get; private set; }

        public bool TryBegin(int channellerId)
        {
            if (IsActive)
            {
                // A repeat call by the current channeller succeeds without restarting the timer,
                // and anyone else is refused.
                return channellerId == ChannellerId;
            }

            IsActive = true;
            ChannellerId = channellerId;
            Elapsed = 0f;
            LastCancelReason = ExtractionCancelReason.None;
            return true;
        }

        public bool Tick(float delta)
        {
            if (!IsActive || delta <= 0f)
            {
                return false;
            }

            Elapsed += delta;
            // Overshoot is discarded. With 2 seconds required, ticks of 1.5 and then 1.0 complete
            // on the second tick.
            if (Elapsed < _requiredSeconds)
            {
                return false;
            }

            // Completion leaves LastCancelReason at the None value that TryBegin set.
            IsActive = false;
            Elapsed = 0f;
            ChannellerId = -1;
            return true;
        }

        public void Cancel(ExtractionCancelReason reason)
        {
            if (!IsActive)
            {
                return;
            }

            IsActive = false;
            Elapsed = 0f;
            ChannellerId = -1;
            LastCancelReason = reason;
        }

        public bool IsChannelledBy(int channellerId)
            => IsActive && ChannellerId == channellerId;
    }

    public enum ExtractionCancelReason
    {
        None = 0,
        Released = 1,
        TookDamage = 2,
        LeftRange = 3,
        Died = 4,
    }
}
