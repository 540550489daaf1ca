/*
 * Runs a server-side break-in of another player's chest and hands the raider a share of its
 * contents. A begin command starts an extraction channel, and each network tick advances it only
 * while the raider is still connected, alive and within reach. On completion the chest contents
 * are turned into an offer list and sent to the raider's loot window. Each take rechecks range and
 * availability, moves the goods, then rebuilds and resends the offer. The raider connection, the
 * channel and the offer are shared by all these steps, and static counters record completions and
 * why raids were interrupted on this machine.
 */
using System;
using System.Collections.Generic;
using Zalratix.Cache;
using Zalratix.Claims;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Diagnostics;
using Zalratix.Items;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A core chest that somebody else is breaking open.
    ///
    /// Add it next to a <see cref="NetworkedChest"/>.
    ///
    /// The server keeps the channel, never the client.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkedChest))]
    public sealed class NetworkedChestRaid : NetworkBehaviour, ILootWindow
    {
        /// <summary>
        /// Taking from an open offer allows this much more distance than breaking in; with a chest
        /// reach of 3, takes work out to 7.5.
        /// </summary>
        private const float OfferRangeMultiplier = 2.5f;

        /// <summary>
        /// Rebuilt in place by ChestRaidRules.BuildOffer, so an index a client sends refers to the
        /// list as it stood at the last refresh.
        /// </summary>
        readonly List<RaidOfferEntry> _offer = new();

        // ---- why raids quietly die ---------------------------------------

        /// <summary>Relinquishes, range failures and disconnects seen on this
        /// machine (the server, in a hosted game), keyed by reason.</summary>
        public static readonly Dictionary<string, int> ServerInterrupts = new();
        /// <summary>
        /// Incremented on every completed break, including ones that find the chest empty.
        /// </summary>
        public static int ServerCompleted { get; private set; }

        /// <summary>Clears the interrupt counts and the completed count.</summary>
        public static void ServerResetInterruptStats()
        {
            ServerInterrupts.Clear();
            ServerCompleted = 0;
        }

        /// <summary>"reason:count" pairs, sorted and joined by '/', or "none".</summary>
        public static string ServerInterruptSummary()
        {
            if (ServerInterrupts.Count == 0) return "none";

            var parts = new List<string>();
            foreach (var pair in ServerInterrupts)
                parts.Add($"{pair.Key}:{pair.Value}");
            // Ordinal sorting gives the same text whatever order the dictionary yields, e.g.
            // "left:1/out_of_range:2".
            parts.Sort(StringComparer.Ordinal);
            return string.Join("/", parts);
        }

        /// <summary>Who is inside right now, for tests — empty when nobody is.</summary>
        public string ServerCurrentRaiderId => _raider == null ? string.Empty : BuildVersionAuthenticator.PlayerIdOf(_raider);

        /// <summary>Becomes at least one once a raid has begun on this chest.</summary>
        public int ServerConcurrentOffersSeen { get; private set; }

        NetworkedChest _chest;
        ExtractionChannel _channel;
        NetworkTicker _ticker;
        ExtractionSettings _extraction;
        LootSettings _loot;
        NetworkConnectionToClient _raider;

        /// <summary>
        /// Synced so clients can draw the break-in bar; it is 0 at begin and cancel, the channel's
        /// fraction while ticking, and 1 on completion.
        /// </summary>
        [SyncVar] float _progress;
        [SyncVar] bool _breaking;

        /// <summary>
        /// Definition ids handed to BuildOffer as the capped set; filled once in Awake.
        /// </summary>
        readonly List<string> _cappedIds = new();

        public float Progress => _progress;
        public bool IsBeingRaided => _breaking;

        void Awake()
        {
            _chest = GetComponent<NetworkedChest>();

            var cfg = GameConfigProvider.Current;
            _extraction = cfg.Extraction;
            _loot = cfg.Loot;
            // The channel length comes from config, read once when the component wakes.
            _channel = new ExtractionChannel(_extraction.ChannelSeconds);
            _cappedIds.Add("resource_building");
            _cappedIds.Add("resource_crafting");
        }

        void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            // The handler is removed in OnDisable, so a disabled chest stops advancing its
            // channel.
            _ticker.Ticked += HandleTick;
        }

        void OnDisable()
        {
            if (_ticker != null) _ticker.Ticked -= HandleTick;
        }

        // ---- raider side -------------------------------------------------

        /// <summary>Start breaking in. The chest refuses its owner.</summary>
        [Command(requiresAuthority = false)]
        public void CmdBeginRaid(NetworkConnectionToClient sender = null)
        {
            // Needs a sender with a spawned player object; a connection without one cannot raid.
            if (sender?.identity == null || !isServer) return;

            if (!ServerRaiderMayReach(sender, _chest.Reach)) return;

            if (ServerIsOwner(sender))
            {
                TargetTold(sender, "This is your own chest. Press G to bank, B for the bench.");
                return;
            }

            // One raider at a time; the same raider asking again falls through to TryBegin.
            if (_channel.IsActive && _raider != sender)
            {
                TargetTold(sender, "Somebody else is already working on this chest.");
                return;
            }

            // TryBegin is keyed by connection id; if it refuses, no raid state has changed yet.
            if (!_channel.TryBegin(sender.connectionId)) return;

            // An offer left open by another raider's break-in is closed, so this raider takes
            // nothing before their own completes.
            if (_raider != sender) _offer.Clear();
            _raider = sender;
            _breaking = true;
            _progress = 0f;
            // Max keeps the value at 1 at most from this code; it only records that a raid has
            // started.
            ServerConcurrentOffersSeen = Mathf.Max(ServerConcurrentOffersSeen, 1);
            TargetTold(sender, "Breaking into " + _chest.OwnerName + "'s chest — hold still.");
        }

        [Command(requiresAuthority = false)]
        public void CmdStopRaid(NetworkConnectionToClient sender = null)
        {
            // Only the current raider can stop; other senders are ignored.
            if (!isServer || _raider != sender) return;

            ServerCancel("You stopped breaking in.", "released");
        }

        void HandleTick()
        {
            // Every instance receives ticks; only a server with a running channel goes on.
            if (!isServer || !_channel.IsActive) return;

            // A missing identity means the raider disconnected, so there is nobody to message and
            // only the code is recorded.
            if (_raider?.identity == null)
            {
                ServerCancel(null, "left");
                return;
            }

            var health = _raider.identity.GetComponent<NetworkedHealth>();
            if (health != null && !health.IsAlive)
            {
                ServerCancel(null, "died");
                return;
            }

            if (!ServerRaiderMayReach(_raider, _chest.Reach))
            {
                ServerCancel("Too far from the chest.", "out_of_range");
                return;
            }

            // Tick returns true once the channel fills; until then its fraction is copied to the
            // synced progress.
            if (_channel.Tick(_ticker.TickDelta)) ServerComplete();
            else                                  _progress = _channel.Progress;
        }

        [Server]
        void ServerCancel(string reason, string code)
        {
            // Cancelling after completion, while an offer is open, is neither counted nor logged,
            // but it still clears the raider so takes stop.
            if (_breaking && _raider != null)
            {
                // The first "out_of_range" stores 1, the next one 2.
                ServerInterrupts[code] = ServerInterrupts.TryGetValue(code, out int n) ? n + 1 : 1;
                Log.Info(
                    "raid", "chest.break_interrupted",
                    LogField.Number("claim",        _chest != null ? _chest.ClaimId : 0),
                    LogField.Tag ("raider",         BuildVersionAuthenticator.PlayerIdOf(_raider)),
                    LogField.Number("progress_pct", Mathf.RoundToInt(_progress * 100f)),
                    LogField.Tag ("reason",         code));
            }

            _channel.Cancel(ExtractionCancelReason.Released);
            _breaking = false;
            _progress = 0f;

            // Disconnects and deaths pass a null reason, so no message is sent for them.
            if (!string.IsNullOrEmpty(reason) && _raider != null)
                TargetTold(_raider, reason);

            _raider = null;
        }

        [Server]
        void ServerComplete()
        {
            // The raider stays set after completion so CmdTake and CmdCloseOffer can match the
            // sender.
            _breaking = false;
            _progress = 1f;

            ServerCompleted++;
            ServerRefreshOffer();

            // An empty offer ends the raid here and clears the raider, so no window opens.
            if (_offer.Count == 0)
            {
                TargetTold(_raider, $"{_chest.OwnerName}'s chest is empty.");
                _raider = null;
                return;
            }

            SessionDebrief.Count("chests cracked", 1);
            SessionDebrief.Note($"{BuildVersionAuthenticator.DisplayNameOf(_raider)} " +
                                $"cracked {_chest.OwnerName}'s chest (claim {_chest.ClaimId}).");
            Log.Info(
                "raid", "chest.cracked",
                LogField.Number("claim", _chest.ClaimId),
                LogField.Tag ("raider", BuildVersionAuthenticator.PlayerIdOf(_raider)),
                LogField.Text("owner",  _chest.OwnerName),
                LogField.Number("offered", _offer.Count));

            Debug.Log($"[Zalratix] Chest for claim {_chest.ClaimId} cracked; " +
                      $"{_offer.Count} line(s) offered.");
            ServerSendOffer();
        }

        /// <summary>
        /// Project the chest's current contents through <see cref="ChestRaidRules"/>.
        /// Stateless: the chest may change while the raider is looking.
        /// </summary>
        [Server]
        void ServerRefreshOffer()
        {
            // Recomputed from live contents on each call, so percent shares follow what is left in
            // the chest.
            ChestRaidRules.BuildOffer(_chest.ServerContents, _cappedIds,
                                      _loot.PercentPerRaid, _offer);
        }

        [Server]
        void ServerSendOffer()
        {
            if (_raider == null) return;

            // Parallel arrays, one index per offer line, because the TargetRpc takes flat arrays.
            var ids   = new int[_offer.Count];
            var defs  = new string[_offer.Count];
            var units = new int[_offer.Count];
            for (int i = 0; i < _offer.Count; i++)
            {
                ids[i]   = _offer[i].InstanceId;
                defs[i]  = _offer[i].DefinitionId;
                units[i] = _offer[i].Units;
            }

            TargetOffer(_raider, netId, _chest.OwnerName, ids, defs, units);
        }

        /// <summary>Take one line of the offer.</summary>
        [Command(requiresAuthority = false)]
        public void CmdTake(int index, NetworkConnectionToClient sender = null)
        {
            // Only the current raider may take, and only an index inside the current offer.
            if (!isServer || sender == null || sender != _raider) return;
            if (index < 0 || index >= _offer.Count) return;

            // A looser reach than breaking in needs.
            if (!ServerRaiderMayReach(sender, _chest.Reach * OfferRangeMultiplier))
            {
                TargetTold(sender, "Too far from the chest.");
                return;
            }

            var inventory = sender.identity != null
                ? sender.identity.GetComponent<NetworkedInventory>() : null;
            if (inventory == null) return;

            var entry    = _offer[index];
            var contents = _chest.ServerContents;

            // If the entry is gone, the offer is rebuilt and resent so the client's list matches
            // the chest.
            if (!ChestRaidRules.CanTake(contents, entry))
            {
                // Someone else took it between offer and ask.
                TargetTold(sender, "That is not there any more.");
                ServerRefreshOffer();
                ServerSendOffer();
                return;
            }

            // Pooled lines move a unit count of a resource; other lines move one item by instance
            // id.
            bool done = entry.IsPooled ? ServerTakePooled(inventory, contents, entry)
                                       : ServerTakeItem(inventory, contents, entry);
            if (!done) return;

            // After a successful take the chest is told first, then the offer is rebuilt from what
            // remains and resent.
            _chest.ServerAfterRaidTake();
            ServerRefreshOffer();
            ServerSendOffer();
        }

        [Server]
        bool ServerTakeItem(NetworkedInventory inventory, InventoryPack contents,
                            RaidOfferEntry entry)
        {
            // The item must still be in the chest under its instance id.
            if (!contents.TryGet(entry.InstanceId, out var item)) return false;

            // On refusal the inventory's own reason is shown and the chest is left untouched.
            if (!inventory.ServerTryCarry(item, out var reason))
            {
                TargetTold(_raider, reason);
                return false;
            }

            // Removed only after the carry succeeded, so a refused carry loses nothing.
            contents.Remove(entry.InstanceId);
            SessionDebrief.Count("items stolen", 1);
            return true;
        }

        [Server]
        bool ServerTakePooled(NetworkedInventory inventory, InventoryPack contents,
                              RaidOfferEntry entry)
        {
            // given counts the units that did not fit, so taken is what landed in the pack:
            // offering 20 with 5 left over takes 15, consumes 15 from the chest and reports 5 left
            // behind; 20 left over takes 0.
            int given = inventory.ServerGiveResource(entry.DefinitionId, entry.Units);
            int taken = entry.Units - given;

            // Only "nothing would fit at all" is a full pack. Partial is
            // partial — the rest stays where it was.
            if (taken <= 0)
            {
                TargetTold(_raider, "No room in your pack.");
                return false;
            }

            contents.TryConsume(entry.DefinitionId, taken);
            SessionDebrief.Count("resources stolen", taken);
            if (given > 0)
                TargetTold(_raider, $"Pack full — {given} left behind.");
            return true;
        }

        [Command(requiresAuthority = false)]
        public void CmdCloseOffer(NetworkConnectionToClient sender = null)
        {
            // Closing clears both raider and offer, so later takes from this sender are rejected.
            if (!isServer || sender != _raider) return;
            _raider = null;
            _offer.Clear();
            TargetCloseOffer(sender);
        }

        /// <summary>
        /// The local loot window's requests go out as commands, so the server does every check.
        /// </summary>
        void ILootWindow.RequestTake(int index) => CmdTake(index);
        void ILootWindow.RequestClose()         => CmdCloseOffer();

        [Server]
        bool ServerIsOwner(NetworkConnectionToClient sender)
        {
            // Ownership is decided by player id against the claim registry entry for this chest's
            // claim.
            string playerId = BuildVersionAuthenticator.PlayerIdOf(sender);

            // A chest built outside a claim has no owner to defend it.
            var claim = NetworkedClaims.Instance?.Registry?.Find(_chest.ClaimId);
            // With no claim found this is false, so anyone may raid the chest.
            return claim != null && claim.IsOwnedBy(playerId);
        }

        /// <summary>How close the raider actually is, checked again when the widget asks.</summary>
        [Server]
        bool ServerRaiderMayReach(NetworkConnectionToClient sender, float range)
        {
            if (sender?.identity == null) return false;
            // Squared distances avoid a square root; a range of 3 compares against 9.
            var delta = sender.identity.transform.position - transform.position;
            return delta.sqrMagnitude <= range * range;
        }

        // ---- target RPCs --------------------------------------------------

        [TargetRpc]
        void TargetTold(NetworkConnection target, string message)
            => RaidHud.ShowMessage(message);

        /// <summary>
        /// The chest's netId goes to the window with the offer lines it is to display.
        /// </summary>
        [TargetRpc]
        void TargetOffer(NetworkConnection target, uint chestNetId, string ownerName,
                         int[] instanceIds, string[] definitionIds, int[] units)
        {
            LootWindowHud.Open(chestNetId, ownerName, instanceIds, definitionIds, units);
        }

        [TargetRpc]
        void TargetCloseOffer(NetworkConnection target) => LootWindowHud.Close();
    }
}
