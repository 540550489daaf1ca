// Stands in for a player's keyboard, mouse and screen: typed lines in, the HUD's text out.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Host
{
    /// <summary>
    /// Playing from a terminal: each typed line is a command for the keyboard or the mouse, and
    /// the HUD is printed whenever what it shows changes.
    /// <code>
    /// press KEY [FRAMES]   press a key, released after FRAMES frames (1)
    /// down KEY | up KEY    hold a key (or mouse, rmouse: a mouse button) until told otherwise
    /// look DX DY           move the mouse by DX, DY pixels (turns the view while it is captured)
    /// point X Y            move the pointer to X, Y (HUD coordinates: from the top left)
    /// click [X Y | TEXT]   left click at the pointer, at X, Y, or on the button showing TEXT
    /// rclick [X Y]         right click
    /// scroll DY            turn the mouse wheel
    /// type TEXT            type into the open text box
    /// wait FRAMES          let FRAMES frames pass before the next command
    /// hud                  print the HUD now
    /// quit                 quit (saves)
    /// </code>
    /// Keys: a-z, 0-9, f1-f12, space, shift, ctrl, alt, esc, tab, enter, backspace, delete,
    /// up, down, left, right, pageup, pagedown, [ and ].
    /// </summary>
    public sealed class Terminal
    {
        private readonly TextWriter _output;
        private readonly List<(int Frame, Action Change)> _scheduled = new List<(int, Action)>();
        private int _frame;
        private int _waitUntil;
        private string _lastHud = string.Empty;

        public Terminal(TextWriter output)
        {
            _output = output;
        }

        /// <summary>False while a wait is running: the next command waits for it.</summary>
        public bool Ready => _frame >= _waitUntil;

        /// <summary>Runs one command. False when it asks to quit.</summary>
        public bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "press":
                    case "hold":
                        Key key = KeyOf(words[1]);
                        InputFeed.SetKey(key, true);
                        After(words.Length > 2 ? int.Parse(words[2]) : 1, () => InputFeed.SetKey(key, false));
                        break;
                    case "down":
                        if (!SetMouse(words[1], true)) InputFeed.SetKey(KeyOf(words[1]), true);
                        break;
                    case "up":
                        if (!SetMouse(words[1], false)) InputFeed.SetKey(KeyOf(words[1]), false);
                        break;
                    case "look":
                        InputFeed.Look(new Vector2(Number(words[1]), Number(words[2])));
                        break;
                    case "point":
                        Point(Number(words[1]), Number(words[2]));
                        break;
                    case "click":
                    case "rclick":
                        int button = words[0] == "rclick" ? 1 : 0;
                        if (words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x))
                        {
                            Point(x, Number(words[2]));
                        }
                        else if (rest.Length > 0 && !PointAtButton(rest))
                        {
                            _output.WriteLine($"> no button shows '{rest}'");
                            break;
                        }

                        InputFeed.SetButton(button, true);
                        After(1, () => InputFeed.SetButton(button, false));
                        break;
                    case "scroll":
                        InputFeed.Scroll(new Vector2(0f, Number(words[1])));
                        break;
                    case "type":
                        InputFeed.Type(rest);
                        break;
                    case "wait":
                        _waitUntil = _frame + int.Parse(words[1]);
                        break;
                    case "hud":
                        _output.Write(Hud());
                        break;
                    case "quit":
                        return false;
                    default:
                        _output.WriteLine($"> unknown command '{words[0]}'");
                        break;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is IndexOutOfRangeException || exception is ArgumentException)
            {
                _output.WriteLine($"> cannot read '{line.Trim()}': {exception.Message}");
            }

            return true;
        }

        /// <summary>Call after each frame: runs what is due and prints the HUD if it changed.</summary>
        public void AfterFrame()
        {
            _frame++;
            for (int i = _scheduled.Count - 1; i >= 0; i--)
            {
                if (_scheduled[i].Frame > _frame) continue;
                _scheduled[i].Change();
                _scheduled.RemoveAt(i);
            }

            string hud = Hud();
            if (hud == _lastHud) return;
            _lastHud = hud;
            _output.Write(hud);
        }

        /// <summary>What the last frame drew, one line each, in drawing order.</summary>
        public static string Hud()
        {
            var text = new StringBuilder();
            string previous = null;
            foreach (GUIDrawn drawn in GUI.Drawn)
            {
                // A label drawn twice in a row is its drop shadow.
                if (string.IsNullOrWhiteSpace(drawn.Text) || drawn.Text == previous) continue;
                previous = drawn.Text;
                string shown = drawn.Text.Replace("\n", " / ");
                text.Append(drawn.Kind == "button" ? $"  [{shown}]" : $"  {shown}")
                    .Append($"  @{drawn.Rect.x:0},{drawn.Rect.y:0}").Append('\n');
            }

            return text.Length == 0 ? string.Empty : "HUD:\n" + text;
        }

        private void After(int frames, Action change) => _scheduled.Add((_frame + Math.Max(1, frames), change));

        private static void Point(float x, float y) => InputFeed.MovePointer(new Vector2(x, Screen.height - y));

        private static bool PointAtButton(string text)
        {
            foreach (GUIDrawn drawn in GUI.Drawn.Reverse())
            {
                if (drawn.Kind != "button" || drawn.Text.IndexOf(text, StringComparison.OrdinalIgnoreCase) < 0) continue;
                Point(drawn.Rect.center.x, drawn.Rect.center.y);
                return true;
            }

            return false;
        }

        /// <summary>Holds or lets go of a mouse button named mouse (left) or rmouse (right).</summary>
        private static bool SetMouse(string name, bool down)
        {
            int button = name == "mouse" ? 0 : name == "rmouse" ? 1 : -1;
            if (button >= 0) InputFeed.SetButton(button, down);
            return button >= 0;
        }

        private static float Number(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static Key KeyOf(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "shift": return Key.LeftShift;
                case "ctrl": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
                case "esc": return Key.Escape;
                case "up": return Key.UpArrow;
                case "down": return Key.DownArrow;
                case "left": return Key.LeftArrow;
                case "right": return Key.RightArrow;
                case "[": return Key.LeftBracket;
                case "]": return Key.RightBracket;
            }

            if (name.Length == 1 && char.IsDigit(name[0])) return name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1');
            return (Key)Enum.Parse(typeof(Key), name, true);
        }
    }
}
