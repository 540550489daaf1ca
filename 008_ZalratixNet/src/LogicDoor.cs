/*
 * Moves a door leaf between the position it had at Awake and that position plus an open offset.
 * SetDriven sets the target and swaps the tint at once. Each NetworkTicker tick then steps the
 * leaf toward that target at the configured speed.
 */
using Zalratix.Config;
using Zalratix.Traps;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A door or grate that opens and shuts on a signal.
    /// </summary>
    /// <remarks>
    /// Implements ILogicActuator, so the base's logic drives it. Each network tick the leaf
    /// moves toward its open or closed position. Whether it is driven is the only state it
    /// takes from the logic.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class LogicDoor : MonoBehaviour, ILogicActuator
    {
        /// <summary>
        /// Tested by exact equality, so only a true zero vector falls back to the config value.
        /// </summary>
        [Tooltip("Override the config's open offset for this door. Zero uses the config value.")]
        [SerializeField] private Vector3 _openOffsetOverride = Vector3.zero;
        [Tooltip("The part that moves. Left empty, this object moves.")]
        [SerializeField] private Transform _leaf;

        [Header("Presentation")]
        [SerializeField] private Renderer _stateRenderer;
        [SerializeField] private Color _closedColour = new Color(0.42f, 0.44f, 0.48f);
        [SerializeField] private Color _openColour = new Color(0.35f, 0.75f, 0.85f);

        private TrapSettings _settings;
        private MaterialPropertyBlock _propertyBlock;
        private Vector3 _closedPosition;
        private bool _driven;
        private NetworkTicker _ticker;

        public bool IsOpen { get { return _driven; } }

        private void Awake()
        {
            _settings = GameConfigProvider.Current.Traps;
            _propertyBlock = new MaterialPropertyBlock();
            if (_leaf == null) _leaf = transform;
            // Recorded as a world position, and the offset is added in world space. The opening
            // direction does not follow the door's rotation, and the leaf always returns to this
            // point.
            _closedPosition = _leaf.position;
            ApplyVisual(false);
        }

        public void SetDriven(bool driven)
        {
            // Skips redundant property-block writes when the signal repeats.
            if (_driven == driven) return;
            _driven = driven;
            ApplyVisual(driven);
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            // The instance is kept so OnDisable unsubscribes from the same ticker it joined.
            _ticker.Ticked += StepLeaf;
        }

        private void OnDisable()
        {
            if (_ticker != null) _ticker.Ticked -= StepLeaf;
        }

        private void StepLeaf()
        {
            if (_leaf == null) return;

            Vector3 offset = _openOffsetOverride == Vector3.zero ? _settings.DoorOpenOffset : _openOffsetOverride;
            Vector3 target = _driven ? _closedPosition + offset : _closedPosition;
            // MoveTowards caps the step and never overshoots. At speed 2 with a 0.05 s tick, the
            // leaf moves 0.1 m per tick.
            _leaf.position = Vector3.MoveTowards(_leaf.position, target, _settings.DoorSpeed * _ticker.TickDelta);
        }

        private void ApplyVisual(bool open)
        {
            if (_stateRenderer == null) return;
            Color colour = open ? _openColour : _closedColour;
            // Reading the block first keeps any other per-renderer overrides. Setting both colour
            // names covers shaders that call their main colour either way.
            _stateRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _stateRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
