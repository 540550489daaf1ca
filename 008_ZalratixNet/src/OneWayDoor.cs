using Zalratix.Config;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A barrier that lets a raider out but keeps others from strolling in.
    /// The moment a raider is standing on the open side — i.e. heading out — the collider
    /// switches off and it walks straight through; otherwise the door stays solid. It needs
    /// no network state of its own: every copy sees the same raiders and decides for itself.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Mirror.NetworkIdentity))]
    public sealed class OneWayDoor : Mirror.NetworkBehaviour
    {
        [Tooltip("The collider that blocks the way. Left empty, the first one found is used.")]
        [SerializeField] private Collider _blocker;

        [Tooltip("Which way traffic may pass, in local space. Forward means a raider standing behind the door may walk through it the way it faces.")]
        [SerializeField] private Vector3 _passDirection = Vector3.forward;

        [Header("Presentation")]
        [SerializeField] private Renderer _stateRenderer;
        [SerializeField] private Color _blockedColour = new Color(0.55f, 0.3f, 0.3f);
        [SerializeField] private Color _openColour = new Color(0.3f, 0.6f, 0.45f);

        private SpatialSettings _settings;
        private MaterialPropertyBlock _propertyBlock;
        private bool _passable;

        /// <summary>Whether a raider is currently standing on the open side.</summary>
        public bool IsPassable => _passable;

        private void Awake()
        {
            _settings = GameConfigProvider.Current.Spatial;
            _propertyBlock = new MaterialPropertyBlock();

            if (_blocker == null)
            {
                _blocker = GetComponentInChildren<Collider>();
            }

            // Every copy judges this for itself from the raiders it can see, so there is no
            // opener to sync.
            ApplyVisual(false);
        }

        /// <summary>
        /// Flips the collider and colour only when the answer changes, so a steady state costs one
        /// scan per frame and no property-block writes.
        /// </summary>
        private void Update()
        {
            bool passable = AnyoneApproachingFromTheOpenSide();
            if (passable == _passable)
            {
                return;
            }

            _passable = passable;

            if (_blocker != null)
            {
                // The collider is off exactly while the door counts as passable, so movement and
                // the colour stay in step.
                _blocker.enabled = !passable;
            }

            ApplyVisual(passable);
        }

        private bool AnyoneApproachingFromTheOpenSide()
        {
            // Normalizing keeps the side test independent of how long the inspector vector is.
            // Only the sign of the dot product matters below.
            Vector3 open = transform.TransformDirection(_passDirection).normalized;
            float range = _settings.OneWayDoorRange;

            // Scans every raider in the scene each frame. The first one in range on the open side
            // is enough to open the door.
            foreach (NetworkedRaider raider in UnityEngine.Object.FindObjectsByType<NetworkedRaider>(FindObjectsSortMode.None))
            {
                Vector3 offset = raider.transform.position - transform.position;
                // Straight-line distance in three dimensions, so height counts too. A raider 3 m
                // up and 4 m across is 5 m away.
                if (offset.magnitude > range)
                {
                    continue;
                }

                // Negative dot product: the raider is on the open side of the door.
                if (Vector3.Dot(offset, open) < 0f)
                {
                    return true;
                }
            }

            return false;
        }

        private void ApplyVisual(bool passable)
        {
            if (_stateRenderer == null)
            {
                return;
            }

            Color colour = passable ? _openColour : _blockedColour;
            _stateRenderer.GetPropertyBlock(_propertyBlock);
            // Both names are set so the tint shows whichever of these colour properties the
            // material's shader reads.
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _stateRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.8f, 0.5f, 0.8f);
            Gizmos.DrawRay(transform.position + Vector3.up * 0.5f,
                transform.TransformDirection(_passDirection).normalized * 2f);
        }
    }
}
