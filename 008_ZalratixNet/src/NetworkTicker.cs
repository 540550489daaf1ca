using System;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The aggregated simulation heartbeat shared by every client and the authoritative
    /// server.
    ///
    /// <para>The Unity render loop runs at a machine-dependent frame rate (60 Hz on one PC,
    /// 120 Hz on another). Simulation that piggybacks on that loop advances a different
    /// amount per frame depending on how fast the machine is, which makes cooldowns,
    /// movement projection and combat timing drift between players. This class instead
    /// accumulates render delta time and fires a fixed number of discrete <see cref="Tick"/>
    /// events, so every player processes the simulation in lockstep on the same tick
    /// boundaries regardless of frame rate.</para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkTicker : MonoBehaviour
    {
        /// <summary>How the ticker is being driven.</summary>
        public enum TickMode
        {
            /// <summary>Advances from <c>Time.deltaTime</c> in the normal frame loop.</summary>
            RealTime,
            /// <summary>Advanced explicitly by <see cref="Advance"/> or <see cref="StepTicks"/>.</summary>
            Manual
        }

        private static NetworkTicker _instance;
        private float _accumulator;

        /// <summary>Cap on catch-up ticks per frame, to prevent a runaway spiral after a hitch.</summary>
        private const int MaxCatchUpTicks = 5;

        /// <summary>Fixed simulation interval in seconds.</summary>
        public float TickDelta { get; private set; } = 1f / 30f;

        /// <summary>How the ticker advances time.</summary>
        public TickMode Mode { get; set; } = TickMode.RealTime;

        /// <summary>The current tick number since scene start. Identical across all peers for a given moment.</summary>
        public uint Tick { get; private set; }

        /// <summary>Simulation time in seconds derived from <see cref="Tick"/>.</summary>
        public double SimTime => (double)Tick * TickDelta;

        /// <summary>
        /// Sub-tick interpolation alpha, 0..1, derived from leftover accumulator. Used to
        /// render smoothly between the previous and current simulated states.
        /// </summary>
        public float Alpha => Mathf.Clamp01(_accumulator / TickDelta);

        /// <summary>Fires once per simulation tick.</summary>
        public event Action Ticked;

        /// <summary>Lazily locates (or creates) the shared ticker instance.</summary>
        public static NetworkTicker Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindFirstObjectByType<NetworkTicker>();
                    if (_instance == null)
                    {
                        var go = new GameObject("[Zalratix] Network Ticker");
                        // AddComponent runs Awake immediately, which registers this instance and
                        // reads the configured interval before the getter returns.
                        _instance = go.AddComponent<NetworkTicker>();
                        DontDestroyOnLoad(go);
                    }
                }
                return _instance;
            }
        }

        private void Awake()
        {
            if (_instance != null && _instance != this)
            {
                // This destroys the whole duplicate GameObject, not just this component, so
                // nothing else should live on a ticker's object.
                Destroy(gameObject);
                return;
            }
            _instance = this;
            // The configured interval replaces the 1/30 s default here, so a ticker that is not
            // yet awake still reports the default.
            TickDelta = Zalratix.Config.GameConfigProvider.Current.Network.TickInterval;
        }

        private void OnDestroy()
        {
            // The check stops a destroyed duplicate from clearing the live instance.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// Advances exactly <paramref name="count"/> ticks regardless of wall-clock time.
        /// Used by deterministic tests to step the simulation independently of any frame/delta clock.
        /// </summary>
        public void StepTicks(int count)
        {
            // A count of zero or less fires nothing, and the accumulator is left untouched.
            for (var i = 0; i < count; i++)
            {
                Tick++;
                Ticked?.Invoke();
            }
        }

        /// <summary>
        /// Adds <paramref name="deltaSeconds"/> to the accumulator and fires whole ticks.
        /// Unlike the <see cref="Update"/> path, it does not cap the number of ticks fired.
        /// </summary>
        public int Advance(float deltaSeconds)
        {
            // Negative deltas are clamped to zero so the accumulator never runs backwards. This
            // method ignores Mode, so in RealTime it shares the accumulator with Update and both
            // fire ticks from it.
            _accumulator += Mathf.Max(0f, deltaSeconds);
            var fired = 0;

            while (_accumulator >= TickDelta)
            {
                _accumulator -= TickDelta;
                fired++;
                Tick++;
                Ticked?.Invoke();
            }

            return fired;
        }

        /// <summary>Drops any accumulated fractional time without firing ticks. Used to reset cleanly between tests.</summary>
        public void ResetAccumulator() => _accumulator = 0f;

        private void Update()
        {
            if (Mode == TickMode.Manual)
            {
                return;
            }

            _accumulator += Time.deltaTime;

            var fired = 0;
            while (_accumulator >= TickDelta && fired < MaxCatchUpTicks)
            {
                _accumulator -= TickDelta;
                fired++;
                Tick++;
                Ticked?.Invoke();
            }

            // A hitch's backlog beyond the cap stays in the accumulator, and the next frames fire
            // up to MaxCatchUpTicks each until it is made up, so no tick is lost.
        }
    }
}
