using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.RaiderController
{
    /// <summary>
    /// How far the server lets a raider move horizontally: run speed times a tolerance, averaged
    /// over a window. A burst of bunched-up inputs fits while the window has room; sustained
    /// excess does not, and is clamped.
    /// </summary>
    public sealed class ServerSpeedBudget
    {
        private readonly float _metresPerWindow;
        private readonly float _windowSeconds;
        private readonly Queue<(float At, float Metres)> _moves = new Queue<(float At, float Metres)>();
        private float _clock;
        private float _used;

        public ServerSpeedBudget(float runSpeed, float tolerance, float windowSeconds)
        {
            _windowSeconds = Mathf.Max(0.01f, windowSeconds);
            _metresPerWindow = Mathf.Max(0f, runSpeed * tolerance) * _windowSeconds;
        }

        /// <summary>How many moves were cut short.</summary>
        public int Clamps { get; private set; }

        /// <summary>Metres taken off those moves, in total.</summary>
        public float ClampedMetres { get; private set; }

        /// <summary>Metres per second moved over the current window.</summary>
        public float SustainedSpeed => _used / _windowSeconds;

        /// <summary>The part of <paramref name="askedMetres"/> the window still has room for.</summary>
        public float Allow(float askedMetres, float delta)
        {
            _clock += Mathf.Max(0f, delta);
            while (_moves.Count > 0 && _moves.Peek().At <= _clock - _windowSeconds)
            {
                _used -= _moves.Dequeue().Metres;
            }

            float allowed = Mathf.Clamp(_metresPerWindow - _used, 0f, Mathf.Max(0f, askedMetres));
            if (allowed < askedMetres)
            {
                Clamps++;
                ClampedMetres += askedMetres - allowed;
            }

            _moves.Enqueue((_clock, allowed));
            _used += allowed;
            return allowed;
        }

        /// <summary>Forgets the window, as after a deliberate teleport.</summary>
        public void Reset()
        {
            _moves.Clear();
            _used = 0f;
        }
    }
}
