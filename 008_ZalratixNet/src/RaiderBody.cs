using Zalratix.Config;
using UnityEngine;

namespace Zalratix.RaiderController
{
    /// <summary>
    /// The raider's movement, one fixed step at a time, over a CharacterController: walking and
    /// running with ground acceleration and air control, jumping, gravity with a terminal fall
    /// speed, and the timed abilities (flight, parachute) and launches. Deterministic for a given
    /// input and delta, so the owning client can predict it and the server can replay it.
    /// Enemies drive the same body with no item settings.
    /// </summary>
    public sealed class RaiderBody
    {
        private readonly CharacterController _controller;
        private readonly MovementSettings _movement;
        private readonly ItemSettings _items;
        private RaiderAbilityState _abilities;

        public RaiderBody(CharacterController controller, MovementSettings movement, ItemSettings items)
        {
            _controller = controller;
            _movement = movement;
            _items = items;
        }

        /// <summary>Off while dead or while a remote body follows the server's broadcasts.</summary>
        public bool SimulationEnabled { get; set; } = true;

        public Vector3 Velocity { get; private set; }

        public bool Grounded { get; private set; }

        public RaiderAbilityState Abilities => _abilities;

        /// <summary>Sizes the capsule from the movement settings, feet at the transform's origin.</summary>
        public void ApplyCapsuleFromConfig()
        {
            _controller.height = _movement.CapsuleHeight;
            _controller.radius = _movement.CapsuleRadius;
            _controller.center = new Vector3(0f, _movement.CapsuleHeight * 0.5f, 0f);
            _controller.stepOffset = _movement.StepOffset;
            _controller.slopeLimit = _movement.SlopeLimit;
        }

        /// <summary>Advances the body by one step of <paramref name="delta"/> seconds.</summary>
        public void Step(ref RaiderInput input, float delta)
        {
            if (!SimulationEnabled || delta <= 0f) return;

            Vector3 velocity = Velocity;
            Vector3 wish = Quaternion.Euler(0f, input.Yaw, 0f) * new Vector3(input.Strafe, 0f, input.Forward);
            if (wish.sqrMagnitude > 1f) wish = wish.normalized;
            Vector3 target = wish * (input.Run ? _movement.RunSpeed : _movement.WalkSpeed);

            // Full authority on the ground or in flight, a share of it in the air.
            float control = Grounded || _abilities.Flying ? 1f : _movement.AirControl;
            Vector3 horizontal = Vector3.MoveTowards(new Vector3(velocity.x, 0f, velocity.z), target,
                _movement.GroundAcceleration * control * delta);
            velocity.x = horizontal.x;
            velocity.z = horizontal.z;

            if (_abilities.Flying)
            {
                // Jump held climbs; let go and the raider hangs where it is.
                velocity.y = input.Jump ? FlyClimbSpeed : 0f;
            }
            else if (Grounded && input.Jump)
            {
                velocity.y = _movement.JumpVelocity;
                Grounded = false;
            }
            else if (Grounded && velocity.y <= 0f)
            {
                velocity.y = -_movement.GroundStickVelocity;
            }
            else
            {
                float terminal = _abilities.Parachuting ? _movement.ParachuteFallSpeed : _movement.MaxFallSpeed;
                velocity.y = Mathf.Max(velocity.y - _movement.Gravity * delta, -terminal);
            }

            Vector3 before = _controller.transform.position;
            CollisionFlags flags = _controller.Move(velocity * delta);
            Grounded = (flags & CollisionFlags.Below) != 0;
            if ((flags & CollisionFlags.Above) != 0 && velocity.y > 0f) velocity.y = 0f;
            if ((flags & CollisionFlags.Sides) != 0)
            {
                // A wall takes the speed it stopped, so the body slides rather than pushing on. Being
                // pushed out of something adds no speed of its own.
                Vector3 moved = (_controller.transform.position - before) / delta;
                moved.y = 0f;
                float speed = new Vector2(velocity.x, velocity.z).magnitude;
                if (moved.magnitude > speed) moved = moved.normalized * speed;
                velocity.x = moved.x;
                velocity.z = moved.z;
            }

            if (Grounded && velocity.y < 0f) velocity.y = -_movement.GroundStickVelocity;
            Velocity = velocity;
            TickAbilities(delta);
        }

        private float FlyClimbSpeed => _items != null ? _items.FlyClimbSpeed : 0f;

        private void TickAbilities(float delta)
        {
            if (_abilities.Flying)
            {
                _abilities.FlySeconds -= delta;
                _abilities.Flying = _abilities.FlySeconds > 0f;
            }

            if (_abilities.Parachuting)
            {
                // Landing closes the parachute early.
                _abilities.ParachuteSeconds -= delta;
                _abilities.Parachuting = _abilities.ParachuteSeconds > 0f && !Grounded;
            }

            if (!_abilities.Flying) _abilities.FlySeconds = 0f;
            if (!_abilities.Parachuting) _abilities.ParachuteSeconds = 0f;
        }

        /// <summary>Puts the body in a known state (the server's, or a respawn).</summary>
        public void SetState(Vector3 position, Vector3 velocity, bool grounded)
        {
            Teleport(position);
            Velocity = velocity;
            Grounded = grounded;
        }

        /// <summary>Moves the body without sweeping it through what lies between.</summary>
        public void Teleport(Vector3 position)
        {
            _controller.transform.position = position;
        }

        public void StopAll()
        {
            Velocity = Vector3.zero;
        }

        public void StopHorizontal()
        {
            Velocity = new Vector3(0f, Velocity.y, 0f);
        }

        /// <summary>Adopts the server's view of the timed abilities.</summary>
        public void SetAbilities(RaiderAbilityState abilities)
        {
            _abilities = abilities;
        }

        public void ClearAbilities()
        {
            _abilities = default;
        }

        public void GrantParachute(float seconds)
        {
            _abilities.Parachuting = seconds > 0f;
            _abilities.ParachuteSeconds = Mathf.Max(0f, seconds);
        }

        public void GrantFlight(float seconds)
        {
            _abilities.Flying = seconds > 0f;
            _abilities.FlySeconds = Mathf.Max(0f, seconds);
        }

        /// <summary>A one-shot impulse; with <paramref name="keepMomentum"/> it adds to the current motion.</summary>
        public void Launch(Vector3 velocity, bool keepMomentum)
        {
            Velocity = keepMomentum ? Velocity + velocity : velocity;
            Grounded = false;
        }
    }
}
