// Stand-in for Unity's Camera: which camera is main, and the perspective ray through a screen
// point (from the full Screen, origin bottom-left). Nothing is rendered.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private const float NearClipPlane = 0.3f;
        private static readonly List<Camera> All = new List<Camera>();

        [SerializeField] private float m_FieldOfView = 60f;

        public Camera()
        {
            All.Add(this);
        }

        /// <summary>Vertical field of view in degrees.</summary>
        public float fieldOfView
        {
            get => m_FieldOfView;
            set => m_FieldOfView = Mathf.Clamp(value, 1e-5f, 179f);
        }

        /// <summary>The first enabled camera on an active object tagged MainCamera, else the first enabled active camera.</summary>
        public static Camera main
        {
            get
            {
                All.RemoveAll(camera => camera.IsDestroyed);
                Camera fallback = null;
                foreach (Camera camera in All)
                {
                    if (camera.gameObject == null || !camera.isActiveAndEnabled) continue;
                    if (camera.CompareTag("MainCamera")) return camera;
                    if (fallback == null) fallback = camera;
                }

                return fallback;
            }
        }

        /// <summary>The ray from the near plane through a pixel of the screen (z is ignored).</summary>
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float width = Math.Max(1, Screen.width), height = Math.Max(1, Screen.height);
            float tanHalf = (float)Math.Tan(m_FieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = (pos.x / width * 2f - 1f) * tanHalf * (width / height);
            float y = (pos.y / height * 2f - 1f) * tanHalf;
            Vector3 local = new Vector3(x, y, 1f);
            Transform t = transform;
            Vector3 through = t.rotation * local;
            return new Ray(t.position + through * NearClipPlane, through);
        }
    }
}
