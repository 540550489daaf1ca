/*
 * Runs only on a client that is not also the server. Each frame, Update turns the round-trip time,
 * the connection state and a change in NetworkedRaider's correction counter into two timers and a
 * flag. It then publishes the static Showing. OnGUI reads that state to pick the text and colour
 * of one warning line.
 */
using Zalratix.Diagnostics;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// An HUD note when the connection turns bad.
    /// </summary>
    /// <remarks>
    /// Two signals. One is a round trip that stays high. The other is the server pulling the
    /// local raider back; NetworkedRaider counts those, and this just shows them.
    ///
    /// The degraded state needs the condition to hold for _confirmSeconds, so one spike does
    /// nothing. It clears only under a lower threshold, so a connection sitting on the line
    /// does not flicker.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class LagHud : MonoBehaviour
    {
        [Tooltip("Round-trip milliseconds above which the connection counts as degraded.")]
        [SerializeField] private float _badRttMs = 150f;
        [Tooltip("Round-trip milliseconds it has to come back under to count as recovered. The gap is hysteresis: without it a connection sitting on the line flickers.")]
        [SerializeField] private float _goodRttMs = 110f;
        [Tooltip("Seconds the connection has to stay bad before the player is told. Long enough that one spike is not a warning.")]
        [SerializeField] private float _confirmSeconds = 1.5f;
        [Tooltip("Seconds the rubber-band explanation stays on screen after a correction.")]
        [SerializeField] private float _rubberBandSeconds = 3f;

        /// <summary>
        /// Static, so other code can ask whether the warning is up. It holds whatever the last
        /// Update wrote, and Update does not run on a server.
        /// </summary>
        public static bool Showing { get; private set; }

        private bool _degraded;
        private float _badFor;
        private float _rubberBandFor;
        private int _seenRubberBands;
        private GUIStyle _style;

        private void Update()
        {
            if (NetworkServer.active) return;

            // Unscaled time keeps both timers running when the game's time scale is changed or set
            // to zero.
            float delta = Time.unscaledDeltaTime;
            // NetworkTime.rtt is in seconds, so 0.162 becomes 162 ms.
            float rttMs = (float)(NetworkTime.rtt * 1000.0);

            if (!NetworkClient.isConnected)
            {
                // Losing the connection skips the confirmation wait and logs nothing.
                _degraded = true;
                _badFor = _confirmSeconds;
            }
            else if (rttMs >= _badRttMs)
            {
                // Readings between the two thresholds reach neither branch, so _badFor neither
                // grows nor resets. Bad spells split by middling readings add up toward the
                // confirmation time.
                _badFor += delta;
                if (!_degraded && _badFor >= _confirmSeconds)
                {
                    _degraded = true;
                    Log.Warn("conn", "conn.degraded", LogField.Number("rtt_ms", rttMs),
                        LogField.Tag("profile", NetworkConditionTransport.Active != null ? NetworkConditionTransport.Active.Name : "none"));
                }
            }
            else if (rttMs <= _goodRttMs)
            {
                // The accumulated time resets only on a reading at or under the good threshold.
                _badFor = 0f;
                if (_degraded)
                {
                    _degraded = false;
                    Log.Info("conn", "conn.recovered", LogField.Number("rtt_ms", rttMs));
                }
            }

            // Compares the counter rather than listening for an event. Any change restarts the
            // full display time, so repeated corrections keep the note up.
            int seen = NetworkedRaider.RubberBands;
            if (seen != _seenRubberBands)
            {
                _seenRubberBands = seen;
                _rubberBandFor = _rubberBandSeconds;
            }
            else if (_rubberBandFor > 0f)
            {
                // Counts down only while the counter is unchanged. The note goes away
                // _rubberBandSeconds after the last correction.
                _rubberBandFor -= delta;
            }

            Showing = _degraded || _rubberBandFor > 0f;
        }

        private void OnGUI()
        {
            if (!Showing || NetworkServer.active) return;
            // Built lazily because GUI.skin can only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 13,
                    alignment = TextAnchor.MiddleCenter,
                    fontStyle = FontStyle.Bold,
                };
            }

            Rect rect = RaidHudLayout.ConnectionWarning;

            // A transport outage counts as lost even while the client still reports a connection.
            bool lost = !NetworkClient.isConnected || NetworkConditionTransport.InOutage;
            string line = lost
                ? "Connection lost — restart the game to rejoin"
                : string.Format("Poor connection — {0:0} ms", NetworkTime.rtt * 1000.0);
            if (_rubberBandFor > 0f)
            {
                // {0:0.0} shows one decimal, so 2.36 appears as "2.4 m".
                line += string.Format("\nThe server pulled you back {0:0.0} m ", NetworkedRaider.LastRubberBandMetres)
                      + "— that is your connection, not a bug";
            }

            GUI.color = lost ? new Color(1f, 0.45f, 0.40f) : new Color(1f, 0.82f, 0.35f);
            GUI.Label(rect, line, _style);
            // Restored so later GUI drawing in the frame is not tinted.
            GUI.color = Color.white;
        }
    }
}
