using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.RaiderController
{
    /// <summary>
    /// The raider's eye and camera. Only the local player's camera renders; the eye pitches with
    /// the look while the body turns with the yaw. Also owns the pointer: the cursor is captured
    /// for looking unless some panel holds it free.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaiderView : MonoBehaviour
    {
        [Tooltip("Pivot at eye height that pitches with the look; the camera sits under it.")]
        [SerializeField] private Transform _eye;

        [Tooltip("This raider's first-person camera.")]
        [SerializeField] private Camera _camera;

        private static readonly HashSet<string> PointerHolders = new HashSet<string>();

        /// <summary>Turns the camera on for the local player's own raider and off for everyone else's.</summary>
        public void Configure(bool isLocalPlayer)
        {
            if (_camera != null)
            {
                _camera.gameObject.tag = isLocalPlayer ? "MainCamera" : "Untagged";
                _camera.gameObject.SetActive(isLocalPlayer);
            }

            if (isLocalPlayer && PointerHolders.Count == 0)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }

        public void ApplyPitch(float pitch, float eyeHeight)
        {
            if (_eye == null) return;
            _eye.localPosition = new Vector3(0f, eyeHeight, 0f);
            _eye.localRotation = Quaternion.Euler(pitch, 0f, 0f);
        }

        /// <summary>Build mode takes the mouse for its own camera and gives it back.</summary>
        public void SetCameraActive(bool active)
        {
            if (_camera != null) _camera.enabled = active;
        }

        /// <summary>
        /// A panel asks for the cursor under its own key. The cursor is free while any key holds it
        /// and captured again when the last one lets go; repeating a hold or a release changes nothing.
        /// </summary>
        public static void HoldPointer(string key, bool hold)
        {
            bool wasHeld = PointerHolders.Count > 0;
            if (hold) PointerHolders.Add(key);
            else PointerHolders.Remove(key);

            bool held = PointerHolders.Count > 0;
            if (held == wasHeld) return;
            Cursor.lockState = held ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = held;
        }
    }
}
