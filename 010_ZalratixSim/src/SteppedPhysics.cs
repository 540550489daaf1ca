using System;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// Takes over the one physics world and drives it from the sim clock
    /// instead of the frame loop, so gravity and collision advance by simulated
    /// time rather than frame time. The previous simulation mode comes back on
    /// dispose.
    /// </summary>
    public sealed class SteppedPhysics : IDisposable
    {
        /// <summary>
        /// Captured before switching to Script mode, so Dispose restores whatever mode was in
        /// place.
        /// </summary>
        private readonly SimulationMode _previous;
        private bool _disposed;

        public SteppedPhysics()
        {
            _previous = Physics.simulationMode;
            // In Script mode Unity no longer steps physics itself; only the explicit Simulate
            // calls below move it.
            Physics.simulationMode = SimulationMode.Script;
        }

        /// <summary>How many times the physics scene has actually been stepped.</summary>
        public int Steps { get; private set; }

        /// <summary>
        /// Advance the physics scene by <paramref name="delta"/> seconds of sim
        /// time.
        /// </summary>
        public void Step(float delta)
        {
#pragma warning disable CS0618
            // Physics.Simulate is marked obsolete in newer Unity, hence the suppressed warning.
            Physics.Simulate(delta);
#pragma warning restore CS0618
            Steps++;
        }

        /// <summary>Advance by <paramref name="count"/> sim ticks of <paramref name="delta"/>.</summary>
        public void Step(float delta, int count)
        {
            for (int index = 0; index < count; index++)
            {
                Step(delta);
            }
        }

        public void Dispose()
        {
            // Guards against a second Dispose restoring a mode that has since been changed again.
            if (_disposed)
            {
                return;
            }
            Physics.simulationMode = _previous;
            _disposed = true;
        }
    }
}
