using Zalratix.Diagnostics;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Records when the view drops below a frame rate the game considers playable.
    ///
    /// Bad intervals are logged with their <i>worst single frame</i>, not their
    /// average: an average hides exactly the hitches a player reports.
    ///
    /// State only changes after sustained slowness or sustained recovery, so one
    /// bad second does not write a log line.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ClientPerformanceLog : MonoBehaviour
    {
        [Tooltip("Frames per second below which the session counts as struggling.")]
        [SerializeField] private float _badFps = 30f;
        [Tooltip("Frames per second it has to climb back above to count as recovered. The gap is hysteresis: without it a machine sitting on the line logs forever.")]
        [SerializeField] private float _goodFps = 40f;
        [Tooltip("Seconds of running average. Long enough that one hitch is not a state change.")]
        [SerializeField] private float _windowSeconds = 3f;

        /// <summary>
        /// Starts at 60 so the early frames do not read as a collapse from zero.
        /// </summary>
        private float _average = 60f;
        private float _worstMs;
        private float _sinceStart;
        private long _frames;
        private bool _struggling;
        private bool _reported;

        private void Update()
        {
            // A host's view is the same process as its server; its frame rate
            // says nothing about a player's machine.
            if (Mirror.NetworkServer.active) return;

            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;

            _frames++;
            _sinceStart += dt;
            float ms = dt * 1000f;
            if (ms > _worstMs) _worstMs = ms;

            // Blend is the frame's share of the window, so at 60 fps with a 3 s window each frame
            // moves the average about 0.0056 of the way; a frame longer than the window clamps to
            // 1 and replaces it outright.
            float blend = Mathf.Clamp01(dt / Mathf.Max(0.1f, _windowSeconds));
            _average = Mathf.Lerp(_average, 1f / dt, blend);

            // The worst frame is still tracked during these first five seconds, so a startup hitch
            // can appear in the first degraded line.
            if (_sinceStart < 5f) return; // a machine still compiling shaders is not slow

            if (!_struggling && _average < _badFps)
            {
                _struggling = true;
                Log.Warn("client", "perf.degraded",
                    LogField.Number("fps", _average), LogField.Number("worst_frame_ms", _worstMs));
                // Reset only on entering the bad state, so the next degraded line reports the
                // worst frame since the previous one, recovery included.
                _worstMs = 0f;
            }
            else if (_struggling && _average > _goodFps)
            {
                _struggling = false;
                Log.Info("client", "perf.recovered", LogField.Number("fps", _average));
            }
        }

        private void OnDisable()
        {
            // Logged once per component lifetime; a host, or a view that never ran a frame, writes
            // nothing.
            if (_reported || Mirror.NetworkServer.active || _frames == 0) return;
            _reported = true;
            Log.Info("client", "perf.session",
                LogField.Number("frames", _frames),
                LogField.Number("seconds", _sinceStart),
                LogField.Number("mean_fps", _frames / Mathf.Max(0.001f, _sinceStart)),
                LogField.Number("worst_frame_ms", _worstMs));
        }
    }
}
