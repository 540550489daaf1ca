// Stand-in for Mirror's NetworkConnection, NetworkConnectionToClient and the client's connection to
// the server. A remote connection sends through Transport.active; in host mode the local pair
// hands messages to the other side's queue, read on its next early update.
using System.Collections.Generic;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isAuthenticated;
        public bool isReady;

        /// <summary>True for the host's in-process pair, which never touches the transport.</summary>
        internal readonly bool IsLocal;

        internal NetworkConnection(int connectionId, bool isLocal)
        {
            this.connectionId = connectionId;
            IsLocal = isLocal;
        }

        /// <summary>The connection's player object.</summary>
        public NetworkIdentity identity { get; internal set; }

        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage =>
            SendBytes(MessagePacking.Pack(message), channelId);

        internal abstract void SendBytes(byte[] bytes, int channelId);

        public abstract void Disconnect();

        public override string ToString() => $"connection({connectionId})";
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public readonly string address;

        /// <summary>The objects this connection owns (its player among them).</summary>
        public readonly HashSet<NetworkIdentity> owned = new HashSet<NetworkIdentity>();

        /// <summary>The spawned objects this connection's client has been told about.</summary>
        internal readonly HashSet<NetworkIdentity> Observing = new HashSet<NetworkIdentity>();

        internal NetworkConnectionToClient(int connectionId, string address, bool isLocal) : base(connectionId, isLocal)
        {
            this.address = address;
        }

        internal override void SendBytes(byte[] bytes, int channelId)
        {
            if (IsLocal) NetworkClient.LocalQueue.Enqueue(bytes);
            else Transport.active?.ServerSend(connectionId, bytes, channelId);
        }

        public override void Disconnect()
        {
            isReady = false;
            if (IsLocal) NetworkClient.Disconnect();
            else Transport.active?.ServerDisconnect(connectionId);
        }
    }

    internal sealed class NetworkConnectionToServer : NetworkConnection
    {
        internal NetworkConnectionToServer(bool isLocal) : base(0, isLocal)
        {
        }

        internal override void SendBytes(byte[] bytes, int channelId)
        {
            if (IsLocal) NetworkServer.LocalQueue.Enqueue(bytes);
            else Transport.active?.ClientSend(bytes, channelId);
        }

        public override void Disconnect()
        {
            isReady = false;
            NetworkClient.Disconnect();
        }
    }
}
