using System.Collections.Generic;
using Zalratix.Config;
using Zalratix.RaiderController;
using Zalratix.Session;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// The live-tuning panel (<see cref="LiveTunables"/>), drawn with <see cref="OnGUI"/>.
    ///
    /// <para>
    /// The host is asked once whether the local player is an administrator; a non-administrator who
    /// presses F2 is told that tuning is admin-only and the panel stays closed.
    /// </para>
    ///
    /// <para>
    /// F2 toggles the panel. While it is open the pointer is held and released so the sliders can be used.
    /// </para>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class TuningHud : MonoBehaviour
    {
        private const float PanelWidth = 430.0f;
        private const float RowHeight = 24.0f;
        private const float Padding = 12.0f;

        private bool _open;
        private bool _asked;

        /// <summary>Values of dials being dragged, not yet sent to the server.</summary>
        private readonly Dictionary<string, float> _dragging = new Dictionary<string, float>();

        private GUIStyle _lineStyle;
        private GUIStyle _headingStyle;
        private GUIStyle _noteStyle;

        private void Update()
        {
            // Asks about admin status once, and only after the tuning object exists and the client
            // is ready, so the command is not sent before the connection can carry it.
            if (_asked == false && NetworkedTuning.Instance != null && NetworkClient.ready)
            {
                _asked = true;
                NetworkedTuning.Instance.CmdAskAdmin();
            }

            Keyboard keyboard = Keyboard.current;

            if (keyboard == null || keyboard.f2Key.wasPressedThisFrame == false)
            {
                return;
            }

            // The admin flag is checked on each press, so a reply that arrives late takes effect
            // on the next press.
            if (NetworkedTuning.LocalPlayerIsAdmin == false)
            {
                RaidHud.ShowMessage("Tuning is admin-only on this server.");
                return;
            }

            _open = !_open;

            // Registering the hold under this class name lets it be released by the same key when
            // the panel closes.
            RaiderView.HoldPointer(nameof(TuningHud), _open);

            // OnGUI sliders want a visible, unlocked pointer.
            Cursor.lockState = _open ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = _open;
        }

        private void OnGUI()
        {
            // The panel is hidden in build mode even when open, but the pointer stays released
            // until F2 closes it.
            if (_open == false || PlayerModeState.IsBuild || NetworkedTuning.Instance == null)
            {
                return;
            }

            EnsureStyles();

            IReadOnlyList<Tunable> dials = LiveTunables.Dials;

            // Rows cover the heading, the note, every dial and the footer, plus one row of
            // padding. Five dials give 24 + 24 * 8 = 216 pixels.
            float height = RowHeight + RowHeight * (dials.Count + 3);
            Rect panelRect = new Rect(16.0f, 120.0f, PanelWidth, height);

            GUI.Box(panelRect, GUIContent.none);

            float lineY = panelRect.y + Padding;

            GUI.Label(new Rect(panelRect.x + Padding, lineY, panelRect.width - RowHeight, RowHeight),
                "TUNING — admin only", _headingStyle);
            lineY += RowHeight;

            GUI.Label(new Rect(panelRect.x + Padding, lineY, panelRect.width - RowHeight, RowHeight),
                "F2 closes · ✓ applies now · ○ applies to new things only", _noteStyle);
            lineY += RowHeight;

            int index;

            for (index = 0; index < dials.Count; index++)
            {
                Tunable dial = dials[index];
                float shown = NetworkedTuning.Instance.ValueOf(dial.Key);
                // A pending drag value wins over the server value, so the slider does not snap
                // back while the server has not yet replied.
                float dragged = _dragging.TryGetValue(dial.Key, out float pending) ? pending : shown;

                GUI.Label(new Rect(panelRect.x + Padding, lineY, 210.0f, RowHeight),
                    (dial.AppliesLive ? "✓ " : "○ ") + dial.Label, _lineStyle);

                // Read before the slider, which uses the mouse-up that ends its own drag.
                bool released = Event.current.type == EventType.MouseUp;
                float moved = GUI.HorizontalSlider(
                    new Rect(panelRect.x + Padding + 214.0f, lineY + 6.0f, 130.0f, RowHeight),
                    dragged, dial.Minimum, dial.Maximum);

                GUI.Label(new Rect(panelRect.x + Padding + 352.0f, lineY, 60.0f, RowHeight),
                    moved.ToString("0.##"), _lineStyle);

                // Approximately avoids storing a drag from float noise when the slider has not
                // moved.
                if (Mathf.Approximately(moved, dragged) == false)
                {
                    _dragging[dial.Key] = moved;
                }

                // Sent once, when the mouse comes up, rather than on every pixel of travel.
                if (released && _dragging.ContainsKey(dial.Key))
                {
                    // The value is removed after sending, so later frames show the server's value
                    // again.
                    NetworkedTuning.Instance.CmdSetTunable(dial.Key, _dragging[dial.Key]);
                    _dragging.Remove(dial.Key);
                }

                lineY += RowHeight;
            }

            GUI.Label(new Rect(panelRect.x + Padding, lineY, panelRect.width - RowHeight, RowHeight),
                "Rejoin to pick up anything marked ○.", _noteStyle);
        }

        private void EnsureStyles()
        {
            if (_lineStyle != null)
            {
                return;
            }

            _lineStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12
            };

            _headingStyle = new GUIStyle(_lineStyle)
            {
                fontStyle = FontStyle.Bold
            };

            _noteStyle = new GUIStyle(_lineStyle)
            {
                fontSize = 11
            };
            _noteStyle.normal.textColor = new Color(0.75f, 0.78f, 0.82f);
        }
    }
}
