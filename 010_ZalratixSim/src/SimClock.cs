using System;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// The authoritative fixed-step clock. One instance per run, ticking at
    /// <see cref="TickDelta"/>.
    /// </summary>
    public sealed class SimClock
    {
        /// <summary>
        /// A zero or negative delta would make Elapsed meaningless and TicksFor divide to nonsense,
        /// so it is refused here.
        /// </summary>
        public SimClock(float tickDelta)
        {
            if (tickDelta <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(tickDelta), "Tick delta must be positive.");
            }

            TickDelta = tickDelta;
        }

        public float TickDelta { get; }

        /// <summary>Ticks elapsed since the clock was created.</summary>
        public long Tick { get; private set; }

        /// <summary>Simulated seconds since the clock was created.</summary>
        public double Elapsed => Tick * (double)TickDelta;

        /// <summary>
        /// Fires once per tick, after the tick count has advanced. Anything that
        /// must see a tick happen subscribes here rather than polling.
        /// </summary>
        public event Action<float> Stepped;

        /// <summary>Advance by exactly one tick.</summary>
        public void Step()
        {
            // The count moves before the event, so subscribers already see the new Tick.
            Tick++;
            Stepped?.Invoke(TickDelta);
        }

        /// <summary>Advance by <paramref name="count"/> ticks.</summary>
        public void Step(int count)
        {
            // Zero or negative counts do nothing.
            for (int index = 0; index < count; index++)
            {
                Step();
            }
        }

        /// <summary>
        /// Advance by however many whole ticks fit in <paramref name="seconds"/>,
        /// returning how many ticks ran. The remainder is lost rather than
        /// carried, so callers wanting catch-up accuracy should accumulate.
        /// </summary>
        public int Advance(double seconds)
        {
            if (seconds <= 0d)
            {
                return 0;
            }

            // Truncates, e.g. 0.1 s at 1/30 s gives 3 ticks, and 0.05 s gives 1.
            int ticks = (int)(seconds / TickDelta);
            Step(ticks);
            return ticks;
        }

        /// <summary>How many ticks <paramref name="seconds"/> corresponds to.</summary>
        public int TicksFor(double seconds) => seconds > 0d ? (int)(seconds / TickDelta) : 0;
    }
}
