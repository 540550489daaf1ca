/*
 * Each network tick the server counts down every raider's cooldown and the pad's spent timer, then
 * boxes the space above the pad, walks up from each collider hit to its NetworkedRaider, and
 * grants a launch to any raider not cooling down. The per-raider dictionary gates launches; the
 * replicated _rearmRemaining only picks the colour, which clients repaint through its hook.
 * Cooldowns are ticked before the overlap, so a raider whose time runs out can be thrown again on
 * that same tick.
 */
using Zalratix.Config;
using Zalratix.Diagnostics;
using Mirror;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>A flat pad that throws the raider standing on it. The pad's own transform is the
    /// launch frame — rotate the object and the flight follows. The server decides who is on it and
    /// grants them the launch; a per-raider cooldown stops the pad re-throwing someone still standing
    /// on it, and the pad shows itself spent until it rearms.</summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class BouncePad : NetworkBehaviour
    {
        [Tooltip("Size of the box that catches someone standing on the pad, in metres.")]
        [SerializeField] private Vector3 _sensorSize = new Vector3(2.0f, 1.0f, 2.0f);

        /// <summary>
        /// Local-space offset of the box centre, so it turns and scales with the pad; at unit scale
        /// the default puts the 1 m box's floor level with the pad.
        /// </summary>
        [SerializeField] private Vector3 _sensorOffset = new Vector3(0.0f, 0.5f, 0.0f);
        [SerializeField] private LayerMask _sensorMask = ~0;

        [Header("Presentation")]
        [SerializeField] private Renderer _padRenderer;

        [SerializeField] private Color _readyColour = new Color(0.35f, 0.65f, 0.9f);
        [SerializeField] private Color _spentColour = new Color(0.28f, 0.34f, 0.4f);

        /// <summary>
        /// At most 16 colliders are reported per tick; any beyond that are not seen on that tick.
        /// </summary>
        private readonly Collider[] _overlapBuffer = new Collider[16];
        private readonly Dictionary<NetworkedRaider, float> _cooldowns = new Dictionary<NetworkedRaider, float>();
        private readonly List<NetworkedRaider> _expired = new List<NetworkedRaider>();

        [SyncVar(hook = nameof(OnFiredReplicated))]
        private float _rearmRemaining;

        private SpatialSettings _settings;
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;

        private void Awake()
        {
            _settings = GameConfigProvider.Current.Spatial;
            _propertyBlock = new MaterialPropertyBlock();
            ApplyVisual();
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        private void HandleTick()
        {
            // Every peer subscribes, but only the server detects and launches.
            if (!isServer)
            {
                return;
            }

            float delta = _ticker.TickDelta;
            TickCooldowns(delta);
            _rearmRemaining = Mathf.Max(0.0f, _rearmRemaining - delta);

            Vector3 top = transform.TransformPoint(_sensorOffset);
            int count = Physics.OverlapBoxNonAlloc(
                top, _sensorSize * 0.5f, _overlapBuffer, transform.rotation, _sensorMask,
                QueryTriggerInteraction.Ignore);

            for (int i = 0; i < count; i++)
            {
                NetworkedRaider candidate = _overlapBuffer[i].GetComponentInParent<NetworkedRaider>();
                // A raider usually has several colliders; the first launches and sets the
                // cooldown, so the rest are skipped rather than stacking impulses.
                if (candidate == null || OnCooldown(candidate))
                {
                    continue;
                }

                ServerLaunch(candidate);
            }
        }

        private void ServerLaunch(NetworkedRaider raider)
        {
            // Only the horizontal part follows the pad's facing; with launch speed 12, forward
            // speed 5 and the pad facing world +Z, the impulse is (0, 12, 5).
            Vector3 impulse = Vector3.up * _settings.BouncePadLaunchSpeed
                + transform.forward * _settings.BouncePadForwardSpeed;
            raider.ServerGrantAbility(RaiderAbilityGrant.Launch(impulse));
            _cooldowns[raider] = _settings.BouncePadRearmSeconds;
            _rearmRemaining = _settings.BouncePadRearmSeconds;
        }

        private bool OnCooldown(NetworkedRaider raider)
        {
            return _cooldowns.TryGetValue(raider, out float seconds) && seconds > 0.0f;
        }

        private void TickCooldowns(float delta)
        {
            // Iterating and removing in one pass throws, so copy the keys out first.
            _expired.Clear();
            foreach (NetworkedRaider key in _cooldowns.Keys)
            {
                _expired.Add(key);
            }

            for (int i = 0; i < _expired.Count; i++)
            {
                NetworkedRaider raider = _expired[i];
                float remaining = _cooldowns[raider] - delta;
                // Destroyed raiders are dropped here too; with a 0.5 s rearm and 0.125 s ticks an
                // entry goes 0.375, 0.25, 0.125 and is removed on the fourth tick.
                if (raider == null || remaining <= 0.0f)
                {
                    _cooldowns.Remove(raider);
                    continue;
                }

                _cooldowns[raider] = remaining;
            }
        }

        /// <summary>
        /// Both values are ignored; the repaint reads the field itself.
        /// </summary>
        private void OnFiredReplicated(float previous, float current)
        {
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_padRenderer == null)
            {
                return;
            }

            Color target = _rearmRemaining > 0.0f ? _spentColour : _readyColour;
            // Reading the block first keeps other per-renderer overrides; both colour names are
            // written so shaders using either one pick up the tint.
            _padRenderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", target);
            _propertyBlock.SetColor("_Color", target);
            _padRenderer.SetPropertyBlock(_propertyBlock);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.6f, 0.95f, 0.35f);
            Gizmos.matrix = Matrix4x4.TRS(transform.TransformPoint(_sensorOffset), transform.rotation, Vector3.one);
            Gizmos.DrawCube(Vector3.zero, _sensorSize);
        }
    }
}
