using System;
using Zalratix.Diagnostics;
using Zalratix.RaiderController;
using Zalratix.Session;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// Small on-screen list of the controls that work <i>right now</i>.
    ///
    /// A tester's first action is to reach for a key. Pressing one that does
    /// nothing reads as the game being broken, when really it is scope; this
    /// puts the whole list on one panel so the player is never guessing what
    /// is expected to work.
    ///
    /// F1 toggles it. It is client-side presentation only, so nothing about it
    /// is networked. The panel uses the new Input System.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ControlsHud : MonoBehaviour
    {
        [Header("Content")]
        [Tooltip("Heading, e.g. the milestone or scene this build is for.")]
        [SerializeField] private string _title = "Controls";

        [Tooltip("Controls that work while walking around in first person.")]
        [SerializeField] private string[] _firstPersonLines =
        {
            "WASD / arrows   move",
            "Shift           run",
            "Space           jump",
            "Mouse           look",
            "Esc             release cursor · click to recapture",
        };

        [Tooltip("Controls that work in the build-mode designer view. Leave empty in scenes with no architect's table.")]
        [SerializeField] private string[] _buildModeLines = { };

        [Tooltip("Things a tester will go looking for that are NOT built yet. This is the most useful field here — it stops a missing feature reading as a broken one.")]
        [SerializeField] private string[] _notYetLines = { };

        [Tooltip("Rules a tester needs to know that are not keys — what dying costs, for instance.")]
        [SerializeField] private string[] _notes = { };

        [Header("Behaviour")]
        [Tooltip("Show the panel on start. Off still leaves the F1 hint visible.")]
        [SerializeField] private bool _openOnStart = true;

        private bool _open;
        private GUIStyle _lineStyle;
        private GUIStyle _headingStyle;

        private const float PanelWidth = 350f;
        private const float LineHeight = 18f;
        private const float Padding = 10f;

        // Right-hand side, so it does not sit over the player's own corner.
        private static float RightEdge => Screen.width - PanelWidth - 16f;
        private static float TopEdge => 16f;

        private void Awake()
        {
            _open = _openOnStart;
        }

        private void Update()
        {
            var keyboard = Keyboard.current;
            if (keyboard != null && keyboard[Key.F1].wasPressedThisFrame)
                _open = !_open;
        }

        private void OnGUI()
        {
            EnsureStyles();

            if (!_open)
            {
                // A quiet hint of the key, not the panel — so the thing being
                // hidden is still discoverable.
                GUI.Label(new Rect(RightEdge, TopEdge, 200f, LineHeight), "F1 — controls", _lineStyle);
                return;
            }

            // Build-mode lines show only outside first person and only when some exist; an empty
            // list falls back to the first-person lines.
            string[] lines = PlayerModeState.IsFirstPerson || _buildModeLines.Length == 0
                ? _firstPersonLines
                : _buildModeLines;

            int rows = lines.Length;
            // Each non-empty section adds one row for its gap or heading, e.g. 5 lines, 2 notes
            // and 3 not-yet items give 5 + 3 + 4 = 12 rows.
            if (_notes.Length > 0) rows += _notes.Length + 1;
            if (_notYetLines.Length > 0) rows += _notYetLines.Length + 1;

            // The extra two rows are the title and the hide hint drawn above the lines.
            float height = Padding * 2 + LineHeight * (rows + 2);
            var panel = new Rect(RightEdge, TopEdge, PanelWidth, height);
            GUI.Box(panel, GUIContent.none);

            float y = panel.y + Padding;
            GUI.Label(new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight), _title, _headingStyle);
            y += LineHeight;
            GUI.Label(new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight), "F1 — hide", _lineStyle);
            y += LineHeight;

            for (int i = 0; i < lines.Length; i++)
            {
                GUI.Label(new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight), lines[i], _lineStyle);
                y += LineHeight;
            }

            if (_notes.Length > 0)
            {
                // This gap is smaller than the row reserved for it, so the box keeps some spare
                // space at the bottom.
                y += 7.2f; // a little air between sections
                for (int i = 0; i < _notes.Length; i++)
                {
                    GUI.Label(new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight), _notes[i], _lineStyle);
                    y += LineHeight;
                }
            }

            if (_notYetLines.Length > 0)
            {
                GUI.Label(new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight), "Not built yet:", _headingStyle);
                y += LineHeight;
                for (int i = 0; i < _notYetLines.Length; i++)
                {
                    GUI.Label(
                        new Rect(panel.x + Padding, y, panel.width - Padding * 2, LineHeight),
                        "  " + _notYetLines[i],
                        _lineStyle);
                    y += LineHeight;
                }
            }
        }

        /// <summary>
        /// Appends a note to the panel at runtime, so a scene can fold in what
        /// its own HUD already knows.
        /// </summary>
        public void AddNote(string note)
        {
            // Blank notes are dropped so they cannot add an empty row.
            if (string.IsNullOrWhiteSpace(note)) return;
            // A new array each time rather than a list, since the panel height is worked out from
            // the arrays' lengths every frame.
            var grown = new string[_notes.Length + 1];
            _notes.CopyTo(grown, 0);
            grown[_notes.Length] = note;
            _notes = grown;
        }

        /// <summary>Replaces the content wholesale. For scene-built demos that compose their own script.</summary>
        public void Configure(string title, string[] firstPerson, string[] buildMode, string[] notYet)
        {
            // Notes are left as they are, so anything already added with AddNote stays on the
            // panel.
            _title = title;
            // Null becomes an empty array because OnGUI reads Length on every list without
            // checking.
            _firstPersonLines = firstPerson ?? Array.Empty<string>();
            _buildModeLines = buildMode ?? Array.Empty<string>();
            _notYetLines = notYet ?? Array.Empty<string>();
        }

        private void EnsureStyles()
        {
            // GUI.skin can only be read inside OnGUI, so the styles are built there on first use
            // and not in Awake.
            if (_lineStyle != null) return;
            _lineStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                richText = false,
            };
            _headingStyle = new GUIStyle(_lineStyle)
            {
                fontStyle = FontStyle.Bold,
            };
        }
    }
}
