using Zalratix.Cache;
using Zalratix.Combat;
using Zalratix.Config;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The network face of the central loot cache: holds the shared stockpile, drives the channelled
    /// extraction, and applies the raid cap. The economy logic itself lives in
    /// the pure <see cref="LootStockpile"/>, <see cref="ExtractionChannel"/> and <see cref="RaidLedger"/>
    /// types; this is the layer that owns them and replicates the result to every client.
    /// </summary>
    [RequireComponent(typeof(NetworkIdentity))]
    [DisallowMultipleComponent]
    public sealed class NetworkedLootCache : NetworkBehaviour
    {
        [Tooltip("Renderer tinted by how full the cache is.")]
        [SerializeField] private Renderer _bodyRenderer;
        [SerializeField] private Color _fullColour = new Color(0.92f, 0.78f, 0.25f);
        [SerializeField] private Color _emptyColour = new Color(0.35f, 0.33f, 0.28f);

        // --- Replicated state -------------------------------------------------------------

        /// <summary>Loot in the cache. The HUD reads this to show the amount remaining.</summary>
        [SyncVar(hook = nameof(OnStockpileReplicated))]
        private int _replicatedStockpile;

        [SyncVar]
        private int _replicatedSeed = 1;

        /// <summary>0..1 channel progress, for the HUD ring.</summary>
        [SyncVar]
        private float _replicatedProgress;

        [SyncVar]
        private bool _replicatedChannelling;

        [SyncVar]
        private int _replicatedRaidsRemaining;

        // --- Authoritative server state ---------------------------------------------------

        private LootStockpile _stockpile;
        private ExtractionChannel _channel;
        private RaidLedger _ledger;
        private LootSettings _loot;
        private ExtractionSettings _extraction;
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;

        // Watched on the server while a channel is running.
        private NetworkedHealth _channellerHealth;
        private Transform _channellerTransform;
        private RaidParticipant _channellerParticipant;

        /// <summary>Loot remaining. Public so the HUD can read the replicated value.</summary>
        public int Stockpile => _replicatedStockpile;

        /// <summary>0..1 progress of the current channel.</summary>
        public float ExtractionProgress => _replicatedProgress;

        public bool IsBeingExtracted => _replicatedChannelling;

        /// <summary>Raids that can still run in the current window.</summary>
        public int RaidsRemaining => _replicatedRaidsRemaining;

        /// <summary>How close the player must be to channel. Exposed so the HUD can show the ring.</summary>
        public float ChannelRange => _extraction.ChannelRange;

        // ------------------------------ lifecycle -------------------------------

        private void Awake()
        {
            var config = GameConfigProvider.Current;
            _loot = config.Loot;
            _extraction = config.Extraction;

            _stockpile = new LootStockpile(_loot.SeededStockpile);
            _channel = new ExtractionChannel(_extraction.ChannelSeconds);
            _ledger = new RaidLedger(_loot.RaidCapPerWindow, _loot.RaidWindowMinutes);
            _propertyBlock = new MaterialPropertyBlock();

            // Anything read before the server's first snapshot arrives must be sensible.
            _replicatedStockpile = _stockpile.Amount;
            // Clamped to at least 1 so the fullness ratio never divides by zero; the visual also
            // guards against a non-positive seed.
            _replicatedSeed = Mathf.Max(1, _loot.SeededStockpile);
            ApplyFullnessVisual();
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            // Every instance subscribes, client or server; HandleTick itself returns early off the
            // server.
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        public override void OnStartServer()
        {
            base.OnStartServer();

            // Written again on the server so the first snapshot sent to clients carries the
            // authoritative values.
            _replicatedStockpile = _stockpile.Amount;
            _replicatedSeed = Mathf.Max(1, _loot.SeededStockpile);
            _replicatedRaidsRemaining = _ledger.RemainingInWindow(_ticker.SimTime);

            // Clears alert state left over from an earlier session before this server starts
            // announcing raids.
            RaidAlert.Reset();
        }

        // ------------------------------ commands --------------------------------

        /// <summary>Ask the server to start channelling. Refusal comes back as a TargetRpc reason.</summary>
        [Command(requiresAuthority = false)]
        public void CmdBeginExtraction(NetworkConnectionToClient sender = null)
        {
            // Needs a spawned player object, since range, health and score are all read from it.
            if (sender?.identity == null)
            {
                return;
            }

            // The cheapest refusals run first, so a full or capped cache answers without touching
            // the sender's components.
            if (_stockpile.IsEmpty)
            {
                TargetRefused(sender, "This cache is empty.");
                return;
            }

            // The cap is checked here, before the channel completes, so the rejection arrives
            // immediately rather than at the end of a countdown the player could not act on.
            if (!_ledger.CanRaid(_ticker.SimTime))
            {
                double seconds = _ledger.SecondsUntilNextRaid(_ticker.SimTime);
                // Rounds up so a wait of 61 seconds reads "2 min" and any wait under a minute
                // still reads "1 min" instead of "0 min". A cap of zero has no wait to tell.
                TargetRefused(sender, double.IsPositiveInfinity(seconds)
                    ? "Raid cap reached."
                    : $"Raid cap reached. Try again in {Mathf.CeilToInt((float)seconds / 60f)} min.");
                return;
            }

            // A dead or health-less sender is dropped without a refusal message, unlike the other
            // checks.
            NetworkedHealth health = sender.identity.GetComponent<NetworkedHealth>();
            if (health == null || !health.IsAlive)
            {
                return;
            }

            if (!ServerInRange(sender.identity.transform))
            {
                TargetRefused(sender, "Too far from the cache.");
                return;
            }

            // Only one connection may channel at a time; the check runs last so a refused player
            // never takes the slot.
            if (!_channel.TryBegin(sender.connectionId))
            {
                TargetRefused(sender, "Someone else is already extracting.");
                return;
            }

            ServerAttachChanneller(sender);
            RaidAlert.ServerExtractionStarted();
        }

        [Command(requiresAuthority = false)]
        public void CmdStopExtraction(NetworkConnectionToClient sender = null)
        {
            if (sender == null || !_channel.IsChannelledBy(sender.connectionId))
            {
                return;
            }

            ServerCancel(ExtractionCancelReason.Released);
        }

        // --------------------------- server loop / resolution -------------------

        private void HandleTick()
        {
            if (!isServer)
            {
                return;
            }

            float delta = _ticker.TickDelta;

            if (_channel.IsActive)
            {
                // Range and life are re-checked every tick.
                if (!ServerChannellerStillValid())
                {
                    // A cancel already cleared the progress and channelling flags, so the early
                    // return skips only the raid count refresh for this tick.
                    return;
                }

                // Tick returns true once the accumulated time reaches the channel duration;
                // completion then detaches the channeller and zeroes progress before the
                // replicated copy is written below.
                if (_channel.Tick(delta))
                {
                    ServerCompleteExtraction();
                }
            }

            // Replicated every tick so the HUD ring follows progress and the raid count drops as
            // old raids leave the window.
            _replicatedProgress = _channel.Progress;
            _replicatedChannelling = _channel.IsActive;
            _replicatedRaidsRemaining = _ledger.RemainingInWindow(_ticker.SimTime);
        }

        private bool ServerChannellerStillValid()
        {
            if (_channellerHealth == null || !_channellerHealth.IsAlive)
            {
                ServerCancel(ExtractionCancelReason.Died);
                return false;
            }

            if (_channellerTransform == null || !ServerInRange(_channellerTransform))
            {
                ServerCancel(ExtractionCancelReason.LeftRange);
                return false;
            }

            return true;
        }

        private void ServerCompleteExtraction()
        {
            // The amount taken is what the stockpile reports, so a nearly empty cache yields less
            // than the configured percentage.
            int taken = _stockpile.Withdraw(_loot.PercentPerRaid);
            _replicatedStockpile = _stockpile.Amount;

            // Recorded at the moment of completion; cancelled channels never count against the
            // cap.
            _ledger.RecordSuccess(_ticker.SimTime);
            _replicatedRaidsRemaining = _ledger.RemainingInWindow(_ticker.SimTime);

            // The extractor's tally feeds their raider's score.
            _channellerParticipant?.ServerCreditExtraction(taken);

            // A raid being *won* is world state, not gameplay state, so the server announces it
            // rather than the client predicting it.
            RaidAlert.ServerLootLeaving();

            Debug.Log($"[Zalratix] Extraction complete: {taken} loot taken, {_stockpile.Amount} left, " +
                      $"{_replicatedRaidsRemaining} raid(s) remaining in the window.");

            ServerDetachChanneller();
            _replicatedProgress = 0f;
            _replicatedChannelling = false;
        }

        private void ServerCancel(ExtractionCancelReason reason)
        {
            _channel.Cancel(reason);
            ServerDetachChanneller();
            _replicatedProgress = 0f;
            _replicatedChannelling = false;
        }

        private void ServerAttachChanneller(NetworkConnectionToClient sender)
        {
            // Detaching first unsubscribes any previous channeller's damage handler, so a health
            // component is never left subscribed twice.
            ServerDetachChanneller();

            _channellerTransform = sender.identity.transform;
            _channellerHealth = sender.identity.GetComponent<NetworkedHealth>();
            _channellerParticipant = sender.identity.GetComponent<RaidParticipant>();

            // Without the setting on, damage never cancels the channel, and only death or leaving
            // range does.
            if (_channellerHealth != null && _extraction.InterruptOnDamage)
            {
                _channellerHealth.ServerDamaged += HandleChannellerDamaged;
            }
        }

        /// <summary>
        /// Must run on every completion and cancel path, or the damage handler stays attached to a
        /// player who is no longer channelling.
        /// </summary>
        private void ServerDetachChanneller()
        {
            if (_channellerHealth != null)
            {
                _channellerHealth.ServerDamaged -= HandleChannellerDamaged;
            }

            _channellerHealth = null;
            _channellerTransform = null;
            _channellerParticipant = null;
        }

        private void HandleChannellerDamaged(DamageInfo damage)
        {
            // Any damage cancels, whatever its amount.
            ServerCancel(ExtractionCancelReason.TookDamage);
        }

        private bool ServerInRange(Transform raider)
        {
            // The boundary counts as in range; the same test is used at the start and on every
            // tick.
            return Vector3.Distance(raider.position, transform.position) <= _extraction.ChannelRange;
        }

        // ------------------------------ feedback --------------------------------

        [TargetRpc]
        private void TargetRefused(NetworkConnectionToClient target, string reason)
        {
            RaidHud.ShowMessage(reason);
        }

        // ------------------------------ visuals ---------------------------------

        private void OnStockpileReplicated(int previous, int current)
        {
            // Hooks fire only on clients when the value changes; Awake covers the initial tint.
            ApplyFullnessVisual();
        }

        private void ApplyFullnessVisual()
        {
            if (_bodyRenderer == null)
            {
                return;
            }

            // Example: a seed of 200 with 50 left gives fullness 0.25, a quarter of the way from
            // the empty colour to the full one.
            float fullness = _replicatedSeed <= 0
                ? 0f
                : Mathf.Clamp01(_replicatedStockpile / (float)_replicatedSeed);

            Color tint = Color.Lerp(_emptyColour, _fullColour, fullness);
            _bodyRenderer.GetPropertyBlock(_propertyBlock);
            // Both names are set so the tint applies whichever of the two colour properties the
            // material's shader uses.
            _propertyBlock.SetColor("_BaseColor", tint);
            _propertyBlock.SetColor("_Color", tint);
            _bodyRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
