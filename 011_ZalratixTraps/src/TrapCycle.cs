using UnityEngine;

namespace Zalratix.Traps
{
    /// <summary>
    /// Idle → Telegraphing → Striking → Cooldown → Idle, advanced by the trap
    /// script with its own delta-time. Lethality is timing, not geometry —
    /// the strike is the same box the whole time.
    /// </summary>
    public sealed class TrapCycle
    {
        /// <summary>
        /// All durations are fixed at construction; a new cycle length needs a new instance.
        /// </summary>
        private readonly float _telegraphSeconds;
        private readonly float _strikeSeconds;
        private readonly float _cooldownSeconds;
        private float _phaseElapsed;

        public TrapCycle(float telegraphSeconds, float strikeSeconds, float cooldownSeconds)
        {
            _telegraphSeconds = Mathf.Max(0f, telegraphSeconds);
            // Strike has a 0.01 s floor so a trap is always lethal for at least one window;
            // telegraph and cooldown may be 0 and are then skipped.
            _strikeSeconds = Mathf.Max(0.01f, strikeSeconds);
            _cooldownSeconds = Mathf.Max(0f, cooldownSeconds);
        }

        public TrapPhase Phase { get; private set; }
        public bool IsLethal { get { return Phase == TrapPhase.Striking; } }
        public bool IsTelegraphing { get { return Phase == TrapPhase.Telegraphing; } }
        public bool CanTrigger { get { return Phase == TrapPhase.Idle; } }

        /// <summary>0–1 progress through the current phase; 1 while idle.</summary>
        public float PhaseProgress
        {
            get
            {
                float duration = CurrentPhaseDuration();
                // Zero-length phases and Idle both report 1, which avoids dividing by zero.
                return duration > 0f ? Mathf.Clamp01(_phaseElapsed / duration) : 1f;
            }
        }

        /// <summary>Begins the strike. Returns false if a cycle is in progress.</summary>
        public bool TryTrigger()
        {
            if (!CanTrigger) return false;
            // With no telegraph the strike starts at once, and Tick's true return for this cycle
            // never comes.
            Phase = _telegraphSeconds > 0f ? TrapPhase.Telegraphing : TrapPhase.Striking;
            _phaseElapsed = 0f;
            return true;
        }

        /// <summary>Advances the cycle by delta; true on the tick the telegraph gives way to the strike.</summary>
        public bool Tick(float delta)
        {
            // A zero or negative delta never advances a phase.
            if (Phase == TrapPhase.Idle || delta <= 0f) return false;
            _phaseElapsed += delta;
            switch (Phase)
            {
                case TrapPhase.Telegraphing:
                    if (_phaseElapsed >= _telegraphSeconds)
                    {
                        Phase = TrapPhase.Striking;
                        // Leftover time is dropped rather than carried over, so each phase starts
                        // from 0.
                        _phaseElapsed = 0f;
                        // Only this transition reports true, to signal the strike beginning.
                        return true;
                    }
                    return false;
                case TrapPhase.Striking:
                    if (_phaseElapsed >= _strikeSeconds)
                    {
                        // No cooldown sends the trap straight back to Idle, ready for the next
                        // TryTrigger.
                        Phase = _cooldownSeconds > 0f ? TrapPhase.Cooldown : TrapPhase.Idle;
                        _phaseElapsed = 0f;
                    }
                    return false;
                case TrapPhase.Cooldown:
                    if (_phaseElapsed >= _cooldownSeconds)
                    {
                        Phase = TrapPhase.Idle;
                        _phaseElapsed = 0f;
                    }
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the trap to Idle outright, so a mid-cycle trap does not
        /// keep driving into the next round.
        /// </summary>
        public void Rearm()
        {
            // Clears the phase with no strike or cooldown, whatever phase it was in.
            Phase = TrapPhase.Idle;
            _phaseElapsed = 0f;
        }

        private float CurrentPhaseDuration()
        {
            switch (Phase)
            {
                case TrapPhase.Telegraphing: return _telegraphSeconds;
                case TrapPhase.Striking: return _strikeSeconds;
                case TrapPhase.Cooldown: return _cooldownSeconds;
            }
            return 0f;
        }
    }
}
