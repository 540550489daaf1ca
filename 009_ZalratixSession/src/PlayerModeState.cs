/*
 * Holds one global player mode that starts as FirstPerson. Set raises Changed only when the mode
 * actually differs from the current one.
 */
using System;

namespace Zalratix.Session
{
    public enum PlayerMode
    {
        FirstPerson,
        Build
    }

    public static class PlayerModeState
    {
        private static PlayerMode _current;

        public static PlayerMode Current => _current;
        public static bool IsFirstPerson => _current == PlayerMode.FirstPerson;
        public static bool IsBuild => _current == PlayerMode.Build;

        public static event Action<PlayerMode> Changed;

        public static void Set(PlayerMode mode)
        {
            if (_current == mode) return;
            _current = mode;
            Changed?.Invoke(mode);
        }

        public static void Reset()
        {
            _current = PlayerMode.FirstPerson;
            // Reset does not raise Changed, and it also removes every subscriber.
            Changed = null;
        }
    }
}
