using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A scripted player on an ordinary client, active only when the client process was given
    /// -bot on its command line. Once the server asks it to hold a chest, it keeps opening that
    /// chest and taking from it through the same commands a human HUD uses, and periodically
    /// logs its connection quality.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class ScenarioBot : NetworkBehaviour
    {
        private bool _enabledByCommandLine;
        private uint _chestNetId;
        private bool _holding;
        private int _sinceLastAction;
        // The retry interval, in ticks.
        private const int RetryTicks = 10;

        private NetworkTicker _ticker;
        // How often the bot reports its transport's measured quality, in ticks.
        private const int StatsTicks = 150;
        private int _sinceStats;

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Only the local player's copy drives actions; every other copy stays disabled.
            if (!isLocalPlayer) { enabled = false; return; }

            _enabledByCommandLine = !string.IsNullOrEmpty(ScenarioDirector.ReadArgument("-bot"));
            // Without a non-empty -bot argument the bot never subscribes to ticks.
            if (!_enabledByCommandLine) { enabled = false; return; }
            Debug.Log("[BC-TEST] bot=ready");
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        /// <summary>Called on the server. The argument is the netId of the chest's
        /// NetworkIdentity.</summary>
        [Server]
        public void ServerHoldChest(uint chestNetId)
        {
            TargetHoldChest(connectionToClient, chestNetId);
        }

        [TargetRpc]
        private void TargetHoldChest(NetworkConnection target, uint chestNetId)
        {
            // The intent is latched even if the chest is not resolvable yet; HandleTick keeps
            // retrying Raid() until it is.
            _chestNetId = chestNetId;
            _holding = true;
            // Starting at RetryTicks makes the first tick after the order act at once instead of
            // waiting a full interval.
            _sinceLastAction = RetryTicks;
            Debug.Log($"[BC-TEST] bot=holding chest={chestNetId}");
        }

        private void HandleTick()
        {
            // Nothing happens until the server has issued a hold order.
            if (!_holding || !isLocalPlayer) { return; }
            // Acts on every RetryTicks-th tick; with 10, ticks 10, 20, 30 and so on.
            if (++_sinceLastAction < RetryTicks) { return; }
            _sinceLastAction = 0;

            var chest = Raid();
            // The chest may not be spawned on this client yet; the counter is already reset, so
            // the next try is RetryTicks later.
            if (chest == null) { return; }

            chest.CmdBeginRaid();
            // Takes slot 0 only when the loot window is already open, so it may only open the
            // chest this round.
            if (LootWindowHud.IsOpen)
            {
                chest.CmdTake(0);
            }

            // The client's own transport measurements, reported every few actions.
            ReportClientSideStats();
        }

        private void ReportClientSideStats()
        {
            // Counted per action, and an action happens every RetryTicks ticks.
            if (++_sinceStats < StatsTicks / RetryTicks) { return; }
            _sinceStats = 0;
            Debug.Log(
                "[BC-TEST] bot=stats "
                + $"rubberbands={NetworkedRaider.RubberBands} "
                + $"worstRubberBandM={NetworkedRaider.WorstRubberBandMetres:F2} "
                + $"rttMs={NetworkTime.rtt * 1000:F0} "
                + $"profile={(NetworkConditionTransport.Active != null ? NetworkConditionTransport.Active.Name : "clean")}");
        }

        private NetworkedChestRaid Raid()
        {
            // A null entry in the spawned table counts the same as an absent one.
            return NetworkClient.spawned.TryGetValue(_chestNetId, out var id) && id != null
                ? id.GetComponent<NetworkedChestRaid>()
                : null;
        }
    }
}
