using Zalratix.Config;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.RaiderController
{
    /// <summary>
    /// Reads the local player's keyboard and mouse every frame and hands one
    /// <see cref="RaiderInput"/> to the simulation per tick: WASD or the arrows move, Shift runs,
    /// Space jumps, and the mouse looks while the cursor is captured.
    /// </summary>
    public sealed class RaiderInputSampler
    {
        private float _forward;
        private float _strafe;
        private bool _run;
        private bool _jump;

        public float Yaw { get; private set; }

        public float Pitch { get; private set; }

        /// <summary>Starts the look from a known heading, such as the spawn rotation.</summary>
        public void SetLook(float yaw, float pitch)
        {
            Yaw = yaw;
            Pitch = pitch;
        }

        /// <summary>Samples this frame. A jump pressed between ticks is kept until the next Consume.</summary>
        public void AccumulateFrame(MovementSettings movement)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                _forward = Axis(keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed,
                                keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed);
                _strafe = Axis(keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed,
                               keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed);
                _run = keyboard[Key.LeftShift].isPressed || keyboard[Key.RightShift].isPressed;
                _jump |= keyboard[Key.Space].wasPressedThisFrame;
            }

            // The mouse turns the head only while the cursor is captured, not while a panel holds it.
            Mouse mouse = Mouse.current;
            if (mouse != null && Cursor.lockState == CursorLockMode.Locked)
            {
                Vector2 delta = mouse.delta.ReadValue() * movement.LookSensitivity;
                Yaw = Mathf.Repeat(Yaw + delta.x, 360f);
                Pitch = Mathf.Clamp(Pitch - delta.y, -movement.LookPitchLimit, movement.LookPitchLimit);
            }
        }

        /// <summary>The input for one tick; the held jump is spent by it.</summary>
        public RaiderInput Consume(uint tick)
        {
            var input = new RaiderInput
            {
                Tick = tick,
                Forward = _forward,
                Strafe = _strafe,
                Yaw = Yaw,
                Pitch = Pitch,
                Run = _run,
                Jump = _jump,
            };
            _jump = false;
            return input;
        }

        private static float Axis(bool positive, bool negative) => (positive ? 1f : 0f) - (negative ? 1f : 0f);
    }
}
