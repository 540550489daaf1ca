using System.Collections.Generic;
using Zalratix.Diagnostics;
using Zalratix.RaiderController;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// The player-facing end of diagnostics: a feedback box, the flag-this-moment
    /// key, and the first-launch consent prompt.
    ///
    ///   <list type="bullet">
    ///     <item>It is the only user-visible part of this subsystem, which is why
    ///       the consent prompt lives here and nowhere else — there is exactly
    ///       one place a player should ever be asked about sending data.</item>
    ///     <item>While it is open it holds a pointer claim, so the keyboard goes
    ///       to the text box instead of walking the player around; closing it
    ///       releases the claim.</item>
    ///     <item>It reads the new Input System.</item>
    ///   </list>
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DiagnosticsHud : MonoBehaviour
    {
        // F3 flags the current moment; F4 opens the feedback box.
        private const Key FlagKey = Key.F3;
        private const Key FeedbackKey = Key.F4;

        private string _feedback = string.Empty;
        private bool _feedbackOpen;
        private bool _consentOpen;
        private bool _consentAsked;

        private GUIStyle _bodyStyle;
        private GUIStyle _headingStyle;

        private const float PanelWidth = 380f;

        /// <summary>
        /// Whether this panel is showing. Other HUDs read this rather than
        /// watching the cursor.
        /// </summary>
        public static bool IsOpen { get; private set; }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            // Asked at most once per component, only after the client is ready, and never on a
            // host, whose process is also the server.
            if (!_consentAsked && NetworkClient.ready
                && DiagnosticsConsent.NeedsAsking
                && !NetworkServer.active)
            {
                _consentAsked = true;
                _consentOpen = true;
                ReleaseCursor();
            }

            // Checked every frame even while a panel is open, so F3 and F4 work on top of the text
            // box.
            if (keyboard[FlagKey].wasPressedThisFrame) FlagMoment();
            if (keyboard[FeedbackKey].wasPressedThisFrame) ToggleFeedback();

            // Recomputed each frame, because the consent prompt opens from Update without going
            // through CaptureCursor.
            IsOpen = _feedbackOpen || _consentOpen;
        }

        // ----- the two actions ---------------------------------------------

        /// <summary>
        /// For a player flagging *their own* problem. Everything leaves only
        /// with consent — the moment's own entry is in the local buffer either
        /// way.
        /// </summary>
        private void FlagMoment()
        {
            // Written before the consent check, so the marker stays in the local buffer even when
            // nothing is sent.
            Log.Warn("client", "player.flagged_moment");
            if (!DiagnosticsConsent.MayUpload)
            {
                // The wording separates not-yet-asked from declined, so only a player who has not
                // answered is pointed to F4.
                RaidHud.ShowMessage(DiagnosticsConsent.NeedsAsking
                    ? "Marked. Turn on diagnostics (F4) to send it."
                    : "Marked locally. Diagnostics sending is off.");
                return;
            }
            Upload("flagged");
            RaidHud.ShowMessage("Marked and sent. Thank you.");
        }

        private void ToggleFeedback()
        {
            _feedbackOpen = !_feedbackOpen;
            if (_feedbackOpen) ReleaseCursor();
            else CaptureCursor();
        }

        // ----- desync ------------------------------------------------------

        /// <summary>
        /// Records that the client and the server disagree about something, and,
        /// with consent, uploads the whole client buffer: the divergence was
        /// caused by <i>something</i> in the seconds before, and the buffer
        /// carries that context.
        /// </summary>
        public static void ReportDesync(string what, params LogField[] fields)
        {
            var gathered = new List<LogField> { LogField.Tag("what", what) };
            if (fields != null) gathered.AddRange(fields);
            Log.Warn("client", "desync.detected", gathered.ToArray());

            // The desync record is always logged locally; only the upload depends on consent.
            if (!DiagnosticsConsent.MayUpload) return;
            var buffer = DiagnosticsBootstrap.Instance?.ClientBuffer;
            // If either singleton is missing, nothing is sent and no error is raised.
            NetworkedDiagnostics.Instance?.UploadBuffer("desync", buffer?.ReadAll());
        }

        private void Upload(string reason)
        {
            var buffer = DiagnosticsBootstrap.Instance?.ClientBuffer;
            NetworkedDiagnostics.Instance?.UploadBuffer(reason, buffer?.ReadAll());
        }

        // ----- UI ----------------------------------------------------------

        private void OnGUI()
        {
            if (!_consentOpen && !_feedbackOpen) return;
            if (_bodyStyle == null)
                _bodyStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, wordWrap = true };
            if (_headingStyle == null)
                _headingStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };

            // The consent prompt takes priority; the feedback box is not drawn while it is up.
            if (_consentOpen) DrawConsent();
            else DrawFeedback();
        }

        private void DrawConsent()
        {
            var rect = new Rect(Screen.width - PanelWidth - 16f, 80f, PanelWidth, 200f);
            GUI.Box(rect, GUIContent.none);
            GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, rect.height - 20f));
            GUILayout.Label("Send diagnostics?", _headingStyle);
            GUILayout.Space(4f);
            GUILayout.Label(
                "If something goes wrong, this sends a short record of what your game was doing — " +
                "your machine's specs, frame rates, and what you pressed — so it can be fixed without " +
                "you having to reproduce it.\n\n" +
                "Nothing is sent unless something goes wrong, or you press F3 or F4. File paths are " +
                "removed first. You can change this any time in the feedback box (F4).",
                _bodyStyle);
            GUILayout.Space(8f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Yes, send them")) AnswerConsent(DiagnosticsConsent.State.Granted);
            if (GUILayout.Button("No thanks")) AnswerConsent(DiagnosticsConsent.State.Declined);
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        private void AnswerConsent(DiagnosticsConsent.State state)
        {
            DiagnosticsConsent.Set(state);
            _consentOpen = false;
            Log.Info("client", "client.consent", LogField.Tag("state", state.ToString()));
            CaptureCursor();
        }

        private void DrawFeedback()
        {
            var rect = new Rect(Screen.width - PanelWidth - 16f, 80f, PanelWidth, 250f);
            GUI.Box(rect, GUIContent.none);
            GUILayout.BeginArea(new Rect(rect.x + 12f, rect.y + 10f, rect.width - 24f, rect.height - 20f));
            GUILayout.Label("Feedback", _headingStyle);
            GUILayout.Label("What happened? It is sent with a record of the last few minutes.", _bodyStyle);
            GUILayout.Space(4f);
            _feedback = GUILayout.TextArea(_feedback, GUILayout.Height(90f));
            GUILayout.Space(6f);
            bool allowed = DiagnosticsConsent.MayUpload;
            // The toggle shows the live consent state, so changing it here is the same as
            // answering the prompt.
            bool after = GUILayout.Toggle(allowed, " Also send diagnostics when something goes wrong");
            if (after != allowed)
            {
                DiagnosticsConsent.Set(after ? DiagnosticsConsent.State.Granted
                                             : DiagnosticsConsent.State.Declined);
                Log.Info("client", "client.consent", LogField.Tag("state", DiagnosticsConsent.Current.ToString()));
            }
            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            // Send with an empty or blank box does nothing and leaves the panel open.
            if (GUILayout.Button("Send") && !string.IsNullOrWhiteSpace(_feedback))
            {
                NetworkedDiagnostics.Instance?.SubmitFeedback(_feedback);
                _feedback = string.Empty;
                _feedbackOpen = false;
                CaptureCursor();
            }
            if (GUILayout.Button("Close")) { _feedbackOpen = false; CaptureCursor(); }
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }

        // ----- cursor ------------------------------------------------------

        private static void ReleaseCursor()
        {
            RaiderView.HoldPointer("DiagnosticsHud", true);
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        private void CaptureCursor()
        {
            // Closing one panel while the other is still up keeps the cursor free and the pointer
            // claim held.
            if (_feedbackOpen || _consentOpen) return;
            IsOpen = false;
            // Release with the same key used in HoldPointer, so the claim actually taken is the
            // one dropped.
            RaiderView.HoldPointer("DiagnosticsHud", false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
    }
}
