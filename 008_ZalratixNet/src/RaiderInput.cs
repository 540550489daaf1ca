using UnityEngine;

namespace Zalratix.RaiderController
{
    /// <summary>
    /// One tick of a raider's intent: what the player (or a bot, or an enemy's brain) asks the
    /// body to do. Sent to the server as a command and kept in the client's prediction history.
    /// </summary>
    public struct RaiderInput
    {
        /// <summary>The simulation tick this input was sampled for.</summary>
        public uint Tick;

        /// <summary>Forward (+) or back (-), -1..1.</summary>
        public float Forward;

        /// <summary>Right (+) or left (-), -1..1.</summary>
        public float Strafe;

        /// <summary>Heading, degrees about the up axis.</summary>
        public float Yaw;

        /// <summary>Look up (-) or down (+), degrees.</summary>
        public float Pitch;

        public bool Run;

        public bool Jump;

        /// <summary>Standing still, looking where it looked.</summary>
        public static RaiderInput Idle(uint tick, float yaw = 0f, float pitch = 0f)
        {
            return new RaiderInput { Tick = tick, Yaw = yaw, Pitch = pitch };
        }

        /// <summary>
        /// The input with anything a modified client could abuse taken out: a move longer than one
        /// full stick, a pitch past the limit, and numbers that are not numbers.
        /// </summary>
        public static RaiderInput Sanitised(RaiderInput input, float pitchLimit)
        {
            var move = new Vector2(Finite(input.Strafe), Finite(input.Forward));
            if (move.sqrMagnitude > 1f) move = move.normalized;
            input.Strafe = move.x;
            input.Forward = move.y;
            input.Yaw = Mathf.Repeat(Finite(input.Yaw), 360f);
            input.Pitch = Mathf.Clamp(Finite(input.Pitch), -pitchLimit, pitchLimit);
            return input;
        }

        private static float Finite(float value) => float.IsNaN(value) || float.IsInfinity(value) ? 0f : value;
    }
}
