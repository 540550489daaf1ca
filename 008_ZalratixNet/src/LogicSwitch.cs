using Zalratix.Traps;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A network-backed signal source the player reaches for and operates themselves.
    /// </summary>
    /// <remarks>
    /// The command is validated on the server and the thrown state replicates as a synced
    /// field. Each client moves and tints the lever from that field's hook.
    /// </remarks>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class LogicSwitch : NetworkBehaviour, ILogicSensor, IConfigurablePiece
    {
        [Tooltip("What pressing it does.")]
        [SerializeField] private SwitchMode _mode;
        [Tooltip("How close a raider must be to throw it, in metres.")]
        [SerializeField] private float _reach = 2.5f;
        [Tooltip("Seconds a momentary switch stays on. Builders can tune this per piece.")]
        [SerializeField] private float _holdSeconds = 2f;

        [Header("Presentation")]
        [SerializeField] private Renderer _leverRenderer;
        [SerializeField] private Color _offColour = new Color(0.38f, 0.36f, 0.34f);
        [SerializeField] private Color _onColour = new Color(0.95f, 0.80f, 0.30f);
        [Tooltip("How far the lever swings when thrown, in local metres.")]
        [SerializeField] private Vector3 _thrownOffset = new Vector3(0f, -0.12f, 0f);

        [SyncVar(hook = nameof(OnThrownReplicated))]
        private bool _thrown;

        private MaterialPropertyBlock _propertyBlock;
        private Vector3 _leverRest;
        private float _holdRemaining;

        public bool IsThrown { get { return _thrown; } }

        public float Reach { get { return _reach; } }

        public SwitchMode Mode { get { return _mode; } }

        private void Awake()
        {
            _propertyBlock = new MaterialPropertyBlock();
            if (_leverRenderer != null) _leverRest = _leverRenderer.transform.localPosition;
            ApplyVisual(_thrown);
        }

        public void SetSetting(int value)
        {
            // The hold of a momentary switch is the only setting; zero or less leaves it as is.
            if (value > 0) _holdSeconds = value;
        }

        public bool Sense(float deltaSeconds)
        {
            // A hold of zero or less makes a momentary switch stay on like a throw switch.
            if (_thrown && _mode == SwitchMode.Momentary && _holdSeconds > 0f)
            {
                _holdRemaining -= deltaSeconds;
                // Clearing the SyncVar here replicates the release to clients through the hook.
                if (_holdRemaining <= 0f) _thrown = false;
            }
            return _thrown;
        }

        /// <summary>Throws (or toggles) the switch, if the sender is alive and within reach.</summary>
        [Command(requiresAuthority = false)]
        public void CmdThrow(NetworkConnectionToClient sender = null)
        {
            // With requiresAuthority off any client may call this, so the sender's own player
            // object is what gets checked.
            if (sender?.identity == null) return;
            NetworkedHealth health = sender.identity.GetComponent<NetworkedHealth>();
            if (health == null || !health.IsAlive) return;

            // Reach is measured between the two transform origins, using positions on the server.
            if (Vector3.Distance(sender.identity.transform.position, transform.position) > _reach) return;

            switch (_mode)
            {
                case SwitchMode.Toggle:
                    _thrown = !_thrown;
                    break;
                case SwitchMode.Momentary:
                    _thrown = true;
                    // Pressing again while held restarts the full hold rather than adding to it.
                    _holdRemaining = _holdSeconds;
                    break;
                default: // Throw
                    // A throw switch only ever sets on; ServerReset is the only thing here that
                    // turns it off.
                    _thrown = true;
                    break;
            }
        }

        /// <summary>Clears the switch and its hold. Server only.</summary>
        public void ServerReset()
        {
            if (!isServer) return;
            _thrown = false;
            _holdRemaining = 0f;
        }

        private void OnThrownReplicated(bool previous, bool current)
        {
            // SyncVar hooks do not fire for the initial value on spawn, which is why Awake also
            // applies the visual.
            ApplyVisual(current);
        }

        private void ApplyVisual(bool thrown)
        {
            if (_leverRenderer == null) return;

            // The swing is relative to the rest position taken in Awake, so repeated throws never
            // drift.
            _leverRenderer.transform.localPosition = thrown ? _leverRest + _thrownOffset : _leverRest;
            Color colour = thrown ? _onColour : _offColour;
            _leverRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _leverRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
