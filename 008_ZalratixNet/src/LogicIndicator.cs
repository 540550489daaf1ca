using Zalratix.Traps;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// An indicator lamp: lights when a signal reaches it.
    /// </summary>
    /// <remarks>
    /// The simplest actuator. Its body is tinted by the kind of gate it stands for.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class LogicIndicator : MonoBehaviour, ILogicActuator, ILogicKindVisual
    {
        [Tooltip("Renderer tinted by whether this piece is outputting a signal.")]
        [SerializeField] private Renderer _lampRenderer;
        [Tooltip("Renderer coloured by which kind of gate this is.")]
        [SerializeField] private Renderer _bodyRenderer;
        [SerializeField] private Color _offColour = new Color(0.30f, 0.32f, 0.35f);
        [SerializeField] private Color _onColour = new Color(0.35f, 0.90f, 0.55f);

        private MaterialPropertyBlock _propertyBlock;

        public bool IsOn { get; private set; }
        public LogicNodeKind Kind { get; private set; }

        private void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();
            ApplyLamp(false);
            ApplyBody();
        }

        public void SetDriven(bool driven)
        {
            // Body colour follows the kind even when the signal does not change.
            ApplyBody();

            // The lamp is only rewritten when the signal changes.
            if (IsOn == driven) return;
            IsOn = driven;
            ApplyLamp(driven);
        }

        public void SetLogicKind(LogicNodeKind kind)
        {
            Kind = kind;
            ApplyBody();
        }

        /// <summary>
        /// One colour per kind, so the builder can tell gates apart without reading a label.
        /// </summary>
        public static Color ColourFor(LogicNodeKind kind)
        {
            switch (kind)
            {
                case LogicNodeKind.And:      return new Color(0.30f, 0.45f, 0.85f);
                case LogicNodeKind.Or:       return new Color(0.35f, 0.70f, 0.40f);
                case LogicNodeKind.Xor:      return new Color(0.80f, 0.30f, 0.32f);
                case LogicNodeKind.Sequence: return new Color(0.70f, 0.45f, 0.85f);
                case LogicNodeKind.Timer:    return new Color(0.90f, 0.65f, 0.25f);
                case LogicNodeKind.Not:      return new Color(0.45f, 0.47f, 0.52f);
                default:                     return new Color(0.55f, 0.58f, 0.62f);
            }
        }

        private void ApplyBody()
        {
            if (_bodyRenderer == null) return;
            Tint(_bodyRenderer, ColourFor(Kind));
        }

        private void ApplyLamp(bool on)
        {
            if (_lampRenderer == null) return;
            Tint(_lampRenderer, on ? _onColour : _offColour);
        }

        private void Tint(Renderer renderer, Color colour)
        {
            // Guards against a call before Awake, such as SetLogicKind from code that runs first.
            if (_propertyBlock == null) _propertyBlock = new MaterialPropertyBlock();
            renderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            renderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
