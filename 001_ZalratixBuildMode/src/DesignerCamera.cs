using Zalratix.Config;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Orbit, pan and zoom for build mode, driven by the build settings in the game config.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Camera))]
    public sealed class DesignerCamera : MonoBehaviour
    {
        /// <summary>Current focus point on the plot, in world space.</summary>
        public Vector3 Focus => _focus;

        private BuildSettings _settings;
        private float _distance = 25f;
        private float _yaw = 45f;
        private float _pitch = 55f;
        private Vector3 _focus;

        // The plot's bounds, which keep the focus on the plot.
        private Bounds _plotBounds;
        private bool _hasBounds;

        /// <summary>
        /// Read lazily from the game config, so it works whether Awake or Initialise runs first.
        /// </summary>
        private BuildSettings Settings => _settings ?? (_settings = GameConfigProvider.Current.Build);

        private void Awake()
        {
            // Keeps the built-in starting distance inside the configured zoom range before any
            // plot is framed.
            _distance = Mathf.Clamp(_distance, Settings.CameraMinDistance, Settings.CameraMaxDistance);
        }

        /// <summary>Frames the plot.</summary>
        public void Initialise(Bounds plotBounds)
        {
            _settings = Settings;
            _plotBounds = plotBounds;
            _hasBounds = true;

            // Focus sits on the plot's floor, not its centre, so the camera orbits the ground.
            _focus = new Vector3(plotBounds.center.x, plotBounds.min.y, plotBounds.center.z);
            float span = Mathf.Max(plotBounds.size.x, plotBounds.size.z);
            // Frames roughly the wider side: a 40 m plot starts at 36 m, clamped to the zoom
            // range.
            _distance = Mathf.Clamp(span * 0.9f, Settings.CameraMinDistance, Settings.CameraMaxDistance);
            ApplyTransform();
        }

        private void OnEnable() => ApplyTransform();

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Unscaled so the camera still moves while game time is paused or slowed.
            float delta = Time.unscaledDeltaTime;

            if (keyboard != null)
            {
                Pan(keyboard, delta);
            }

            if (mouse != null)
            {
                Orbit(mouse);
                Zoom(mouse);
            }

            ApplyTransform();
        }

        private void Pan(Keyboard keyboard, float delta)
        {
            var input = Vector2.zero;
            if (keyboard.wKey.isPressed)
            {
                input.y += 1f;
            }

            if (keyboard.sKey.isPressed)
            {
                input.y -= 1f;
            }

            if (keyboard.dKey.isPressed)
            {
                input.x += 1f;
            }

            if (keyboard.aKey.isPressed)
            {
                input.x -= 1f;
            }

            if (input.sqrMagnitude <= 0f)
            {
                return;
            }

            // Diagonal input is normalised so pressing two keys is not about 1.41 times faster.
            if (input.sqrMagnitude > 1f)
            {
                input.Normalize();
            }

            // Pan relative to where the camera is pointing, flattened onto the ground.
            Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            // Flattened right vector; without the projection, a pitched camera would pan into or
            // out of the ground.
            Vector3 toward = Vector3.ProjectOnPlane(transform.right, Vector3.up).normalized;

            // Pan faster when zoomed out, so the whole plot stays navigable.
            float speed = Settings.CameraPanSpeed * Mathf.Max(0.35f, _distance / Settings.CameraMaxDistance);
            // At max distance the multiplier is 1; close in, it bottoms at 0.35 so panning never
            // stalls.
            _focus += (forward * input.y + toward * input.x) * (speed * delta);

            ClampFocus();
        }

        private void Orbit(Mouse mouse)
        {
            if (!mouse.rightButton.isPressed)
            {
                return;
            }

            Vector2 delta = mouse.delta.ReadValue() * Settings.CameraOrbitSpeed;
            // Wrapped to 0..360 so yaw never grows without bound over long sessions.
            _yaw = Mathf.Repeat(_yaw + delta.x, 360f);
            // Dragging up lowers the pitch; the clamp keeps the view from flipping over or under
            // the plot.
            _pitch = Mathf.Clamp(_pitch - delta.y, Settings.CameraMinPitch, Settings.CameraMaxPitch);
        }

        private void Zoom(Mouse mouse)
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Approximately(scroll, 0f))
            {
                return;
            }

            // Only the scroll sign counts, and not the frame time, so every wheel notch zooms by
            // the same step (what it took at 60 frames a second) whatever its raw magnitude.
            _distance = Mathf.Clamp(_distance - Mathf.Sign(scroll) * Settings.CameraZoomSpeed * (10f / 60f),
                Settings.CameraMinDistance, Settings.CameraMaxDistance);
        }

        private void ClampFocus()
        {
            if (!_hasBounds)
            {
                return;
            }

            // Stop the focus drifting off the plot.
            _focus.x = Mathf.Clamp(_focus.x, _plotBounds.min.x, _plotBounds.max.x);
            _focus.z = Mathf.Clamp(_focus.z, _plotBounds.min.z, _plotBounds.max.z);
            // Pins the height to the plot floor, matching where Initialise put it.
            _focus.y = _plotBounds.min.y;
        }

        private void ApplyTransform()
        {
            var rotation = Quaternion.Euler(_pitch, _yaw, 0f);
            // Places the camera distance metres back along its own view direction, so the focus
            // stays centred on screen.
            transform.SetPositionAndRotation(_focus - rotation * Vector3.forward * _distance, rotation);
        }
    }
}
