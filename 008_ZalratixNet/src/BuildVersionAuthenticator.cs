using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>Mirror's build authentication, with a verdict: an accepted client gets a welcome, a
    /// refused one gets a reason naming the server's build, so an out-of-date client can be told apart
    /// from a flaky connection. Accepted connections keep the player id and display name they announced.</summary>
    [AddComponentMenu("Zalratix/Build Version Authenticator")]
    [DisallowMultipleComponent]
    public sealed class BuildVersionAuthenticator : NetworkAuthenticator
    {
        public struct HelloMessage : NetworkMessage
        {
            public string BuildId;
            public string PlayerId;
            public string DisplayName;
        }

        public struct VerdictMessage : NetworkMessage
        {
            public bool Accepted;
            public string ServerBuildId;
            public string Reason;
        }

        /// <summary>
        /// Keyed by connection id. Static, so PlayerIdOf and DisplayNameOf work from any class
        /// without a reference to the authenticator.
        /// </summary>
        private static readonly Dictionary<int, (string PlayerId, string DisplayName)> Identities =
            new Dictionary<int, (string PlayerId, string DisplayName)>();

        /// <summary>Seconds a refused connection is kept, so the verdict with its reason is flushed to
        /// the client before the connection drops.</summary>
        private const float RefusalDelay = 1f;

        /// <summary>Refused connections, with the time each is to be dropped; all wait alike, so the
        /// first in is the first due.</summary>
        private readonly Queue<(NetworkConnectionToClient Conn, float At)> _refused =
            new Queue<(NetworkConnectionToClient Conn, float At)>();

        /// <summary>Why the local client was refused, or null if it is not refused.</summary>
        public static string LastRejectionReason { get; private set; }

        /// <summary>The player id a connection announced, or empty if it is not known.</summary>
        public static string PlayerIdOf(NetworkConnectionToClient conn)
        {
            if (conn == null || !Identities.TryGetValue(conn.connectionId, out var identity))
            {
                return string.Empty;
            }

            return identity.PlayerId;
        }

        /// <summary>The display name a connection announced, or "someone" if it is not known.</summary>
        public static string DisplayNameOf(NetworkConnectionToClient conn)
        {
            if (conn == null || !Identities.TryGetValue(conn.connectionId, out var identity))
            {
                return "someone";
            }

            return identity.DisplayName;
        }

        public override void OnStartServer()
        {
            // false: Hello arrives before the connection is authenticated and must still be
            // handled.
            NetworkServer.RegisterHandler<HelloMessage>(OnHello, false);
        }

        public override void OnStopServer()
        {
            NetworkServer.UnregisterHandler<HelloMessage>();
            // Drops pending refusals so they do not carry over into a later server run.
            _refused.Clear();
        }

        private void Update()
        {
            // Due times rise in queue order, so the loop stops at the first one not yet due.
            // Unscaled time keeps time scale from stretching the delay.
            while (_refused.Count > 0 && Time.unscaledTime >= _refused.Peek().At)
            {
                ServerReject(_refused.Dequeue().Conn);
            }
        }

        public override void OnServerAuthenticate(NetworkConnectionToClient conn)
        {
            // Nothing to do: the client speaks first, so the Hello handler decides.
        }

        private void OnHello(NetworkConnectionToClient conn, HelloMessage message)
        {
            string serverBuild = Config.BuildStamp.Id;

            if (Config.BuildStamp.AreCompatible(message.BuildId, serverBuild))
            {
                // Blank values fall back to a per-connection name. Connection 7 becomes "anon-7"
                // and "Raider-7".
                string playerId = string.IsNullOrWhiteSpace(message.PlayerId)
                    ? "anon-" + conn.connectionId
                    : message.PlayerId;
                string displayName = string.IsNullOrWhiteSpace(message.DisplayName)
                    ? "Raider-" + conn.connectionId
                    : message.DisplayName;
                Identities[conn.connectionId] = (playerId, displayName);

                Debug.Log($"[Zalratix] {displayName} ({playerId}) connected on {conn.connectionId}.");
                Diagnostics.Log.Info("conn", "player.connected",
                    Diagnostics.LogField.Number("conn", conn.connectionId),
                    Diagnostics.LogField.Tag("player", playerId),
                    Diagnostics.LogField.Text("name", displayName));
                // The client only accepts on this verdict. It is sent before ServerAccept so it
                // goes out ahead of whatever follows authentication.
                conn.Send(new VerdictMessage { Accepted = true, ServerBuildId = serverBuild });
                ServerAccept(conn);
                return;
            }

            string reason = $"This server is running build '{serverBuild}' and your client is build " +
                $"'{message.BuildId}'. Download the current client and try again.";
            Debug.Log($"[Zalratix] Refused connection {conn.connectionId}: {reason}");
            Diagnostics.Log.Warn("conn", "player.refused",
                Diagnostics.LogField.Number("conn", conn.connectionId),
                Diagnostics.LogField.Tag("reason", "build_mismatch"),
                Diagnostics.LogField.Tag("server_build", serverBuild),
                Diagnostics.LogField.Tag("client_build", message.BuildId));
            conn.Send(new VerdictMessage
            {
                Accepted = false,
                ServerBuildId = serverBuild,
                Reason = reason,
            });
            // The connection stays unauthenticated while it waits to be dropped.
            conn.isAuthenticated = false;
            // Dropped from Update after RefusalDelay, not here, so the verdict has time to reach
            // the client.
            _refused.Enqueue((conn, Time.unscaledTime + RefusalDelay));
        }

        public override void OnStartClient()
        {
            // false: the verdict arrives before the client counts as authenticated.
            NetworkClient.RegisterHandler<VerdictMessage>(OnVerdict, false);
        }

        public override void OnStopClient()
        {
            NetworkClient.UnregisterHandler<VerdictMessage>();
        }

        public override void OnClientAuthenticate()
        {
            NetworkClient.Send(new HelloMessage
            {
                BuildId = Config.BuildStamp.Id,
                PlayerId = Session.PlayerIdentity.Id,
                DisplayName = Session.PlayerIdentity.DisplayName,
            });
        }

        private void OnVerdict(VerdictMessage message)
        {
            if (message.Accepted)
            {
                LastRejectionReason = null;
                ClientAccept();
                return;
            }

            // Kept after the disconnect so a menu can show why the connection ended.
            LastRejectionReason = message.Reason;
            Debug.LogError($"[Zalratix] {message.Reason}");
            ClientReject();
        }
    }
}
