using Zalratix.Combat;
using Zalratix.Config;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A floor that reads as safe, holds, and then does not.
    ///
    /// Someone has to stand on it: while they do, the hold accumulates towards
    /// <see cref="SpatialSettings.FalseFloorHoldSeconds"/>, and at the end of it
    /// the slab drops away. Step off before that and it resets. It returns after
    /// <see cref="SpatialSettings.FalseFloorResetSeconds"/>, so nothing here is
    /// consumed by being walked on.
    ///
    /// Server-authoritative: clients are shown the state; they do not decide it.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class FalseFloor : NetworkBehaviour
    {
        [Tooltip("The part that falls away. Left empty, this whole object does.")]
        [SerializeField] private GameObject _slab;

        [Tooltip("Size of the box that notices someone standing on it, in metres.")]
        [SerializeField] private Vector3 _sensorSize = new Vector3(1f, 1.2f, 1f);

        [SerializeField] private Vector3 _sensorOffset = new Vector3(0f, 0.9f, 0f);

        [SerializeField] private LayerMask _sensorMask = ~0;

        [Header("Presentation")]
        [SerializeField] private Renderer _slabRenderer;

        [SerializeField] private Color _solidColour = new Color(0.52f, 0.53f, 0.55f);

        [SerializeField] private Color _crackingColour = new Color(0.85f, 0.60f, 0.25f);

        [SyncVar] private float _strain;

        [SyncVar(hook = nameof(OnCollapsedReplicated))]
        private bool _collapsed;

        private readonly Collider[] _overlapBuffer = new Collider[16];
        private SpatialSettings _settings;
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;
        private Vector3 _restPosition;
        private float _holdRemaining;
        private float _resetRemaining;

        public bool IsCollapsed
        {
            get { return _collapsed; }
        }

        private void Awake()
        {
            _settings = GameConfigProvider.Current.Spatial;
            _propertyBlock = new MaterialPropertyBlock();

            if (_slab == null)
            {
                _slab = gameObject;
            }

            // The rest position is captured once, before any slump has been applied. Every later
            // slump is measured from this position, so the offset does not drift.
            _restPosition = _slab.transform.localPosition;
            ApplyVisual();
        }

        // Subscribed from Start to OnDestroy, not while enabled: a floor that is its own slab goes
        // inactive when it collapses and must still count down to its reset.
        private void Start()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDestroy()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        private void HandleTick()
        {
            if (isServer)
            {
                ServerTick(_ticker.TickDelta);
            }

            // Every client animates off the synced state rather than being told
            // each second what to draw.
            ApplyVisual();
        }

        private void ServerTick(float delta)
        {
            if (_collapsed)
            {
                _resetRemaining -= delta;
                if (_resetRemaining <= 0f)
                {
                    ServerReform();
                }
                return;
            }

            // Stepping off clears the built-up hold and the strain together, so the next person
            // starts from zero.
            if (!AnyoneStandingOnIt())
            {
                // A hold that is interrupted starts over.
                _holdRemaining = 0f;
                _strain = 0f;
                return;
            }

            // The time stood on the floor builds up here, despite the field's name. For example,
            // with a 2-second hold, 0.5 seconds of standing gives a strain of 0.25.
            _holdRemaining += delta;
            // A hold time of zero or less shows full strain at once, and the floor collapses on
            // the first tick that finds someone standing on it.
            _strain = _settings.FalseFloorHoldSeconds <= 0f
                ? 1f
                : Mathf.Clamp01(_holdRemaining / _settings.FalseFloorHoldSeconds);

            if (_holdRemaining >= _settings.FalseFloorHoldSeconds)
            {
                ServerCollapse();
            }
        }

        private void ServerCollapse()
        {
            _collapsed = true;
            _strain = 1f;
            _holdRemaining = 0f;
            // The reset countdown starts only when the floor collapses. Ticks while collapsed skip
            // the sensor, so standing in the gap cannot hold the floor open or closed.
            _resetRemaining = _settings.FalseFloorResetSeconds;
        }

        private void ServerReform()
        {
            _collapsed = false;
            _strain = 0f;
        }

        /// <summary>
        /// A living <see cref="IDamageable"/> standing on the floor.
        ///
        /// Living only: a body on the floor keeps its hitbox well after it has
        /// stopped being a player, and a floor that fell through a corpse would be
        /// one of the more annoying things this game could do to itself.
        /// </summary>
        private bool AnyoneStandingOnIt()
        {
            // The buffer holds at most 16 colliders. Any beyond that in one query are not checked
            // on that tick.
            int found = Physics.OverlapBoxNonAlloc(
                transform.TransformPoint(_sensorOffset),
                _sensorSize * 0.5f,
                _overlapBuffer,
                transform.rotation,
                _sensorMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < found; i++)
            {
                // Colliders are matched through their parents, so a child hitbox of a living
                // damageable counts as standing.
                IDamageable damageable = _overlapBuffer[i].GetComponentInParent<IDamageable>();
                if (damageable != null && damageable.IsAlive)
                {
                    return true;
                }
            }

            return false;
        }

        private void OnCollapsedReplicated(bool previous, bool current)
        {
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_slab != null)
            {
                bool slabVisible = !_collapsed;
                if (_slab.activeSelf != slabVisible)
                {
                    // When no slab is assigned, the whole object is the slab. Deactivating it
                    // disables this component, but it stays subscribed to the tick.
                    _slab.SetActive(slabVisible);
                }

                // While it is holding, the slab lowers a little as it gathers, so
                // the imminent drop is felt in the stance of the thing itself and
                // not only in the wash of colour coming off it.
                if (slabVisible)
                {
                    Vector3 slump = _restPosition;
                    // At full strain the slab sits 0.12 units below its rest height. At a strain
                    // of 0.5 it sits 0.06 below.
                    slump.y -= _strain * 0.12f;
                    _slab.transform.localPosition = slump;
                }
            }

            if (_slabRenderer == null)
            {
                return;
            }

            Color colour = Color.Lerp(_solidColour, _crackingColour, _strain);

            _slabRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _slabRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.9f, 0.6f, 0.25f, 0.35f);
            Gizmos.matrix = Matrix4x4.TRS(transform.TransformPoint(_sensorOffset), transform.rotation, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, _sensorSize);
        }
    }
}
