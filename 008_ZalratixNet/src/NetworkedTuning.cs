using System;
using System.Collections.Generic;
using Zalratix.Config;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Live dials, over the wire. The server publishes the current value of
    /// every <see cref="LiveTunables"/> dial on a SyncDictionary (so anyone
    /// who joins late sees them too); an admin's command sets one, and every
    /// client reads the same number. The panel that moves them is F2.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class NetworkedTuning : NetworkBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only if it still points here, so a newer
        /// instance is not wiped.
        /// </summary>
        public static NetworkedTuning Instance { get; private set; }
        /// <summary>Whether the server says the local player is an admin, for the panel.</summary>
        public static bool LocalPlayerIsAdmin { get; private set; }

        /// <summary>
        /// Server-written; Mirror sends the whole dictionary to late joiners and each change to
        /// everyone.
        /// </summary>
        private readonly SyncDictionary<string, float> _values = new SyncDictionary<string, float>();

        private void Awake() { Instance = this; }
        private void OnDestroy() { if (Instance == this) Instance = null; }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // The whitelist is filled before anything is published, so admin checks work from the
            // first command.
            AdminWhitelist.AddFromArgument(ScenarioDirector.ReadArgument("-admin"));
            Debug.Log($"[Zalratix] Tuning panel ready; {AdminWhitelist.Count} admin(s).");

            // Seeds every dial with the server's current value, so clients start from the server's
            // numbers.
            ServerPublishAll();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();
            // Removed again in OnStopClient, so restarting the client does not apply each change
            // twice.
            _values.OnChange += HandleValueChanged;

            // The contents that came with the spawn raised no change: apply them now.
            foreach (KeyValuePair<string, float> pair in _values)
                HandleValueChanged(SyncIDictionary<string, float>.Operation.OP_ADD, pair.Key, pair.Value);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            _values.OnChange -= HandleValueChanged;
        }

        [Server]
        private void ServerPublishAll()
        {
            IReadOnlyList<Tunable> dials = LiveTunables.Dials;
            for (int i = 0; i < dials.Count; i++)
                _values[dials[i].Key] = dials[i].Read(GameConfigProvider.Current);
        }

        /// <summary>The current value of a dial, as the server sees it. Zero if the key is unknown.</summary>
        public float ValueOf(string key) => _values.TryGetValue(key, out float v) ? v : 0f;

        // -- admin commands ----------------------------------------------

        [Command(requiresAuthority = false)]
        public void CmdSetTunable(string key, float value, NetworkConnectionToClient sender = null)
        {
            // Without a connection there is no player id to check, so the call is dropped.
            if (sender == null) return;
            string playerId = BuildVersionAuthenticator.PlayerIdOf(sender);
            if (!AdminWhitelist.IsAdmin(playerId))
            {
                TargetTold(sender, "You are not an admin on this server.");
                return;
            }

            if (!LiveTunables.TrySet(key, value, out float applied))
            {
                TargetTold(sender, $"No such dial '{key}'.");
                return;
            }

            // Stores what TrySet reports as applied, not the number asked for, so clients copy the
            // server exactly.
            _values[key] = applied;

            Tunable dial = LiveTunables.Find(key);
            // An unfound dial is described as applying only to new things.
            string when = dial != null && dial.AppliesLive ? "now" : "for anything created from now on";
            SessionDebrief.Count("tunables changed", 1);
            SessionDebrief.Note($"tuning: {key} = {applied:0.##} (by {playerId}).");
            Debug.Log($"[Zalratix] TUNING {key}={applied} by {playerId} (applies {when}).");
            TargetTold(sender, $"{(dial != null ? dial.Label : key)} = {applied:0.##} — applies {when}.");
        }

        [Command(requiresAuthority = false)]
        public void CmdAskAdmin(NetworkConnectionToClient sender = null)
        {
            if (sender == null) return;
            TargetAdminAnswer(sender, AdminWhitelist.IsAdmin(BuildVersionAuthenticator.PlayerIdOf(sender)));
        }

        // -- to the client -----------------------------------------------

        [TargetRpc]
        private void TargetAdminAnswer(NetworkConnection target, bool isAdmin)
        {
            // Stays false until the server's answer arrives.
            LocalPlayerIsAdmin = isAdmin;
            if (isAdmin)
                Debug.Log("[Zalratix] You have admin tools on this server (F2 for the tuning panel).");
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            RaidHud.ShowMessage(message);
        }

        /// <summary>
        /// A host is also the server, so isServer skips a second TrySet there.
        /// </summary>
        private void HandleValueChanged(SyncIDictionary<string, float>.Operation op, string key, float value)
        {
            // The server already applied it when the command arrived.
            if (isServer) return;
            LiveTunables.TrySet(key, value, out _);
        }
    }
}
