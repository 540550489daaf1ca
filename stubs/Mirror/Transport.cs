// Stand-in for Mirror's Transport (the abstract low-level link the server and client talk through,
// with Transport.active the one in use) and PortTransport. NetworkServer and NetworkClient set the
// callbacks and pump the Early/LateUpdate calls from the player loop.
using System;
using UnityEngine;

namespace Mirror
{
    public enum TransportError { DnsResolve, Refused, Timeout, Unexpected }

    public interface PortTransport
    {
        ushort Port { get; set; }
    }

    public abstract class Transport : MonoBehaviour
    {
        /// <summary>The transport the network manager uses.</summary>
        public static Transport active;

        public Action OnClientConnected;
        public Action<ArraySegment<byte>, int> OnClientDataReceived;
        public Action<ArraySegment<byte>, int> OnClientDataSent;
        public Action<TransportError, string> OnClientError;
        public Action<Exception> OnClientTransportException;
        public Action OnClientDisconnected;

        public Action<int, string> OnServerConnectedWithAddress;
        public Action<int, ArraySegment<byte>, int> OnServerDataReceived;
        public Action<int, ArraySegment<byte>, int> OnServerDataSent;
        public Action<int, TransportError, string> OnServerError;
        public Action<int, Exception> OnServerTransportException;
        public Action<int> OnServerDisconnected;

        public abstract bool Available();

        public abstract bool ClientConnected();

        public abstract void ClientConnect(string address);

        public virtual void ClientConnect(Uri uri) => ClientConnect(uri.Host);

        public abstract void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable);

        public abstract void ClientDisconnect();

        public abstract Uri ServerUri();

        public abstract bool ServerActive();

        public abstract void ServerStart();

        public abstract void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable);

        public abstract void ServerDisconnect(int connectionId);

        public abstract string ServerGetClientAddress(int connectionId);

        public abstract void ServerStop();

        public abstract int GetMaxPacketSize(int channelId = Channels.Reliable);

        public virtual int GetBatchThreshold(int channelId = Channels.Reliable) => GetMaxPacketSize(channelId);

        public virtual void ClientEarlyUpdate()
        {
        }

        public virtual void ClientLateUpdate()
        {
        }

        public virtual void ServerEarlyUpdate()
        {
        }

        public virtual void ServerLateUpdate()
        {
        }

        /// <summary>
        /// This stub has no OnApplicationQuit, so quitting does not call Shutdown here, unlike
        /// Mirror's Transport, whose OnApplicationQuit calls Shutdown.
        /// </summary>
        public abstract void Shutdown();
    }
}
