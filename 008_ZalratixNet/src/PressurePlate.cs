using Zalratix.Combat;
using Zalratix.Traps;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A floor plate that registers anyone standing on it. It is a networked object: the
    /// pressed state is a synced value, and every copy watches the plate change colour from
    /// that value, so all peers see the same thing.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class PressurePlate : NetworkBehaviour, ILogicSensor
    {
        [Header("Sensor")]
        [Tooltip("Size of the box that detects someone standing on the plate, in metres.")]
        [SerializeField] private Vector3 _sensorSize = new Vector3(2f, 1.2f, 2f);

        [SerializeField] private Vector3 _sensorOffset = new Vector3(0f, 0.6f, 0f);
        [SerializeField] private LayerMask _sensorMask = ~0;

        [Header("Presentation")]
        [SerializeField] private Renderer _plateRenderer;

        [SerializeField] private Color _idleColour = new Color(0.45f, 0.47f, 0.5f);
        [SerializeField] private Color _pressedColour = new Color(0.35f, 0.8f, 0.45f);

        [SyncVar(hook = nameof(OnPressedReplicated))]
        private bool _pressed;

        private readonly Collider[] _overlapBuffer = new Collider[16];
        private MaterialPropertyBlock _propertyBlock;

        /// <summary>Whether anyone is currently standing on the plate.</summary>
        public bool IsPressed => _pressed;

        private void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();
            // The hook covers updates arriving later; this shows whatever value is held now.
            ApplyPlateVisual(_pressed);
        }

        /// <summary>
        /// Checks whether anyone is on the plate and stores the result in the synced state.
        /// </summary>
        public bool Sense(float deltaSeconds)
        {
            // Writing the SyncVar is what drives the colour on other copies. The hook fires where
            // the value arrives, not here.
            _pressed = AnyoneOnThePlate();
            return _pressed;
        }

        private bool AnyoneOnThePlate()
        {
            // The sensor box is positioned and rotated with the plate. Half of _sensorSize is
            // passed because the query takes half-extents. The default 2 x 1.2 x 2 box becomes 1 x
            // 0.6 x 1. Hits beyond the 16-slot buffer are not reported.
            int hits = Physics.OverlapBoxNonAlloc(
                transform.TransformPoint(_sensorOffset), _sensorSize * 0.5f,
                _overlapBuffer, transform.rotation, _sensorMask, QueryTriggerInteraction.Ignore);

            for (int i = 0; i < hits; i++)
            {
                // A collider on a child still finds its owner through the parent chain. Dead
                // bodies and props without IDamageable never press the plate.
                IDamageable damageable = _overlapBuffer[i].GetComponentInParent<IDamageable>();
                if (damageable != null && damageable.IsAlive)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnPressedReplicated(bool previous, bool current)
        {
            ApplyPlateVisual(current);
        }

        private void ApplyPlateVisual(bool pressed)
        {
            if (_plateRenderer == null)
            {
                return;
            }

            Color colour = pressed ? _pressedColour : _idleColour;
            _plateRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _plateRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.9f, 0.4f, 0.35f);
            // The gizmo matrix places the cube where the overlap query looks, so the drawn box
            // matches the sensor.
            Gizmos.matrix = Matrix4x4.TRS(
                transform.TransformPoint(_sensorOffset), transform.rotation, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, _sensorSize);
        }
    }
}
