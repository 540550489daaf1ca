// Stand-in for Unity's Input System (Keyboard, Mouse and their controls) and for the IMGUI
// Event. What a person types reaches them through InputFeed, which the host calls; each change
// lands at the start of the next frame, as a device's state does.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class ButtonControl
    {
        private int _pressedFrame = -1;
        private int _releasedFrame = -1;

        public bool isPressed { get; private set; }

        public bool wasPressedThisFrame => _pressedFrame == InputFeed.Frame;

        public bool wasReleasedThisFrame => _releasedFrame == InputFeed.Frame;

        internal void Set(bool down)
        {
            if (down == isPressed) return;
            isPressed = down;
            if (down) _pressedFrame = InputFeed.Frame;
            else _releasedFrame = InputFeed.Frame;
        }
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public sealed class Vector2Control
    {
        internal Vector2 Value;

        public Vector2 ReadValue() => Value;
    }

    public sealed class Keyboard
    {
        private readonly KeyControl[] _keys = new KeyControl[Enum.GetValues(typeof(Key)).Length];

        private Keyboard()
        {
            for (int i = 0; i < _keys.Length; i++) _keys[i] = new KeyControl();
        }

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key] => _keys[(int)key];

        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];
        public KeyControl eKey => this[Key.E];
        public KeyControl fKey => this[Key.F];
        public KeyControl iKey => this[Key.I];
        public KeyControl lKey => this[Key.L];
        public KeyControl qKey => this[Key.Q];
        public KeyControl rKey => this[Key.R];
        public KeyControl sKey => this[Key.S];
        public KeyControl tKey => this[Key.T];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl pageUpKey => this[Key.PageUp];
        public KeyControl pageDownKey => this[Key.PageDown];
    }

    public sealed class Mouse
    {
        private Mouse()
        {
        }

        public static Mouse current { get; } = new Mouse();

        public ButtonControl leftButton { get; } = new ButtonControl();

        public ButtonControl rightButton { get; } = new ButtonControl();

        public ButtonControl middleButton { get; } = new ButtonControl();

        /// <summary>Screen position in pixels, origin at the bottom left.</summary>
        public Vector2Control position { get; } = new Vector2Control { Value = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f) };

        public Vector2Control delta { get; } = new Vector2Control();

        public Vector2Control scroll { get; } = new Vector2Control();

        internal ButtonControl Button(int index) => index == 0 ? leftButton : index == 1 ? rightButton : middleButton;
    }

    /// <summary>
    /// How input reaches the devices: the host queues what a person typed, and each queued
    /// change lands at the start of the next frame. Not part of Unity's API.
    /// </summary>
    public static class InputFeed
    {
        private static readonly List<Action> Queued = new List<Action>();
        private static Vector2 _look;
        private static Vector2 _scroll;

        internal static int Frame { get; private set; }

        public static void SetKey(Key key, bool down) => Queued.Add(() => Keyboard.current[key].Set(down));

        /// <summary>A mouse button at the current pointer: the device changes and IMGUI sees the press.</summary>
        public static void SetButton(int button, bool down) => Queued.Add(() =>
        {
            Mouse.current.Button(button).Set(down);
            Event.Queue(down ? EventType.MouseDown : EventType.MouseUp, button);
        });

        /// <summary>Moves the pointer to a screen point (origin bottom left); a held button drags.</summary>
        public static void MovePointer(Vector2 position) => Queued.Add(() =>
        {
            Mouse mouse = Mouse.current;
            mouse.position.Value = position;
            int held = mouse.leftButton.isPressed ? 0 : mouse.rightButton.isPressed ? 1 : -1;
            if (held >= 0) Event.Queue(EventType.MouseDrag, held);
        });

        /// <summary>Mouse movement for looking, in pixels, delivered on the next frame.</summary>
        public static void Look(Vector2 delta) => Queued.Add(() => _look += delta);

        public static void Scroll(Vector2 delta) => Queued.Add(() => _scroll += delta);

        /// <summary>Typed characters, for a text field.</summary>
        public static void Type(string text) => Queued.Add(() =>
        {
            foreach (char character in text) Event.Queue(EventType.KeyDown, 0, character);
        });

        internal static void BeginFrame()
        {
            Frame++;
            Mouse.current.delta.Value = _look;
            Mouse.current.scroll.Value = _scroll;
            _look = _scroll = Vector2.zero;
            Action[] now = Queued.ToArray();
            Queued.Clear();
            foreach (Action change in now) change();
        }

        internal static void Reset()
        {
            Queued.Clear();
            BeginFrame();
            foreach (Key key in Enum.GetValues(typeof(Key))) Keyboard.current[key].Set(false);
            for (int button = 0; button < 3; button++) Mouse.current.Button(button).Set(false);
            Event.TakeFrameEvents();
        }
    }
}

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout, Used = 12 }

    /// <summary>Stand-in for IMGUI's Event: what OnGUI is being called for.</summary>
    public sealed class Event
    {
        private static readonly List<Event> Pending = new List<Event>();

        public static Event current { get; internal set; }

        public EventType type { get; set; }

        public int button { get; set; }

        /// <summary>GUI coordinates: origin at the top left.</summary>
        public Vector2 mousePosition { get; set; }

        public char character { get; set; }

        public void Use() => type = EventType.Used;

        internal static void Queue(EventType type, int button, char character = '\0') =>
            Pending.Add(new Event { type = type, button = button, character = character });

        /// <summary>The frame's input events, then the Repaint that draws it.</summary>
        internal static List<Event> TakeFrameEvents()
        {
            var events = new List<Event>(Pending) { new Event { type = EventType.Repaint } };
            Pending.Clear();
            Vector2 pointer = InputSystem.Mouse.current.position.ReadValue();
            foreach (Event queued in events) queued.mousePosition = new Vector2(pointer.x, Screen.height - pointer.y);
            return events;
        }
    }
}
