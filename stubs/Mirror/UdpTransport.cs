// Stand-in for Mirror's socket transport (KCP in the real library): UDP on real sockets. A small
// handshake gives each client a connection id; Channels.Reliable is made reliable and ordered by
// sequence numbers, acknowledgements (cumulative plus a 64-packet mask) and resends, and carries
// messages of any size in fragments; Channels.Unreliable is one datagram. Silence for Timeout
// seconds ends a connection; a server-side disconnect first delivers what is still in flight.
// While the player loop is held up (a frame that streams the world at spawn), a timer thread keeps
// the link alive, so only a peer that is gone falls silent.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class UdpTransport : Transport, PortTransport
    {
        [SerializeField] private ushort _port = 7777;

        private const int Mtu = 1200;
        private const int ReliableHeader = 6;
        private const int Window = 128;
        private const double Timeout = 10, ConnectInterval = 0.25, KeepAlive = 1, CloseGrace = 3;
        private const byte Connect = 1, Accept = 2, Reliable = 3, Ack = 4, Unreliable = 5, Ping = 6, Bye = 7;

        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private readonly byte[] _receive = new byte[65536];
        private readonly Dictionary<EndPoint, Peer> _peers = new Dictionary<EndPoint, Peer>();
        private readonly Dictionary<int, Peer> _peersById = new Dictionary<int, Peer>();
        private Socket _server;
        private int _nextId = 1;

        private Socket _client;
        private Peer _link;
        private bool _connected;
        private uint _nonce;
        private double _connectStarted, _lastConnectSent;

        private Timer _keepAlive;
        private volatile Peer[] _live = Array.Empty<Peer>();
        private double _lastPump;

        public ushort Port
        {
            get => _port;
            set => _port = value;
        }

        private static double Now => Clock.Elapsed.TotalSeconds;

        private sealed class Peer
        {
            public EndPoint EndPoint;
            public Socket Socket;
            public int Id;
            public uint Nonce;
            public double LastReceived, LastSent, CloseBy, Srtt = 0.1;
            public bool Closing, Dead, AckDue;
            public uint NextSeq, Expected;
            public readonly List<Outgoing> Unacked = new List<Outgoing>();
            public readonly Dictionary<uint, byte[]> Early = new Dictionary<uint, byte[]>();
            public readonly MemoryStream Assembly = new MemoryStream();
        }

        private sealed class Outgoing
        {
            public uint Seq;
            public byte[] Datagram;
            public double SentAt = -1, Rto;
            public bool Resent;
        }

        /// <summary>
        /// Always true in this stub, whereas Mirror's KcpTransport reports false when running as a
        /// WebGL player.
        /// </summary>
        public override bool Available() => true;

        public override int GetMaxPacketSize(int channelId = Channels.Reliable) => channelId == Channels.Unreliable ? Mtu - 1 : 16 * 1024 * 1024;

        /// <summary>
        /// The URI scheme here is udp. Mirror's KcpTransport builds the same host-name-and-port URI
        /// under the kcp scheme.
        /// </summary>
        public override Uri ServerUri() => new UriBuilder { Scheme = "udp", Host = Dns.GetHostName(), Port = Port }.Uri;

        public override bool ServerActive() => _server != null;

        public override bool ClientConnected() => _client != null && _connected;

        // ---- server ----

        /// <summary>Binds the port (dual-mode IPv6 where supported); a bind failure throws SocketException.</summary>
        public override void ServerStart()
        {
            if (_server != null) return;
            bool v6 = Socket.OSSupportsIPv6;
            var socket = new Socket(v6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                if (v6) socket.DualMode = true;
                socket.Bind(new IPEndPoint(v6 ? IPAddress.IPv6Any : IPAddress.Any, Port));
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            Prepare(socket);
            _server = socket;
            StartKeepAlive();
        }

        public override void ServerStop()
        {
            if (_server == null) return;
            foreach (Peer peer in _peersById.Values)
            {
                SendControl(peer, Bye, 0);
                peer.Dead = true;
            }

            _server.Dispose();
            _server = null;
            _peers.Clear();
            _peersById.Clear();
        }

        public override void ServerSend(int connectionId, ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (!_peersById.TryGetValue(connectionId, out Peer peer) || peer.Closing) return;
            Send(peer, segment, channelId);
            OnServerDataSent?.Invoke(connectionId, segment, channelId);
        }

        /// <summary>Closes a connection once what was sent to it has been delivered (or CloseGrace has passed).</summary>
        public override void ServerDisconnect(int connectionId)
        {
            if (!_peersById.TryGetValue(connectionId, out Peer peer) || peer.Closing) return;
            peer.Closing = true;
            peer.CloseBy = Now + CloseGrace;
        }

        public override string ServerGetClientAddress(int connectionId) =>
            _peersById.TryGetValue(connectionId, out Peer peer) ? AddressOf(peer.EndPoint) : string.Empty;

        private static EndPoint AnyFrom(Socket socket) =>
            new IPEndPoint(socket.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);

        /// <summary>The next datagram waiting on the socket, read into _receive; false when none waits or the read fails.</summary>
        private bool TryReceive(Socket socket, ref EndPoint from, out int length)
        {
            length = 0;
            if (socket == null || socket.Available <= 0) return false;
            try
            {
                length = socket.ReceiveFrom(_receive, ref from);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public override void ServerEarlyUpdate()
        {
            if (_server == null) return;
            _lastPump = Now;
            EndPoint from = AnyFrom(_server);
            while (TryReceive(_server, ref from, out int length))
            {
                if (length < 1) continue;
                _peers.TryGetValue(from, out Peer peer);
                if (_receive[0] == Connect && length >= 5)
                {
                    uint nonce = BinaryPrimitives.ReadUInt32LittleEndian(_receive.AsSpan(1));
                    if (peer != null && peer.Nonce != nonce)
                    {
                        Drop(peer);
                        peer = null;
                    }

                    if (peer == null)
                    {
                        peer = new Peer { EndPoint = from, Socket = _server, Id = _nextId++, Nonce = nonce, LastReceived = Now };
                        _peers[from] = peer;
                        _peersById[peer.Id] = peer;
                        SendControl(peer, Accept, nonce);
                        OnServerConnectedWithAddress?.Invoke(peer.Id, AddressOf(from));
                    }
                    else
                    {
                        SendControl(peer, Accept, nonce);
                    }

                    continue;
                }

                if (peer == null)
                {
                    // A client of an earlier server on this port: tell it the connection is gone.
                    if (_receive[0] != Bye) SendControl(new Peer { EndPoint = from, Socket = _server }, Bye, 0);
                    continue;
                }

                peer.LastReceived = Now;
                if (_receive[0] == Bye) Drop(peer);
                else if (!peer.Closing || _receive[0] == Ack)
                {
                    Receive(peer, length, (segment, channel) => OnServerDataReceived?.Invoke(peer.Id, segment, channel));
                }
            }

            Peer[] live = _peersById.Values.ToArray();
            foreach (Peer peer in live)
            {
                if (peer.AckDue) SendAck(peer);
            }

            _live = live;
        }

        public override void ServerLateUpdate()
        {
            double now = Now;
            foreach (Peer peer in _peersById.Values.ToArray())
            {
                if (peer.Dead) continue;
                Flush(peer);
                if (peer.Closing && (peer.Unacked.Count == 0 || now > peer.CloseBy))
                {
                    SendControl(peer, Bye, 0);
                    Drop(peer);
                }
                else if (now - peer.LastReceived > Timeout)
                {
                    OnServerError?.Invoke(peer.Id, TransportError.Timeout, $"Connection {peer.Id} timed out after {Timeout}s of silence.");
                    Drop(peer);
                }
                else if (now - peer.LastSent > KeepAlive)
                {
                    SendControl(peer, Ping, 0);
                }
            }
        }

        private void Drop(Peer peer)
        {
            if (peer.Dead) return;
            peer.Dead = true;
            _peers.Remove(peer.EndPoint);
            _peersById.Remove(peer.Id);
            OnServerDisconnected?.Invoke(peer.Id);
        }

        // ---- client ----

        public override void ClientConnect(string address)
        {
            if (_client != null) return;
            IPAddress ip = null;
            try
            {
                IPAddress[] all = Dns.GetHostAddresses(address);
                ip = all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.FirstOrDefault();
            }
            catch (Exception)
            {
                // Reported below.
            }

            if (ip == null)
            {
                OnClientError?.Invoke(TransportError.DnsResolve, $"Failed to resolve host: {address}");
                OnClientDisconnected?.Invoke();
                return;
            }

            _client = new Socket(ip.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _client.Bind(new IPEndPoint(ip.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));
            Prepare(_client);
            _link = new Peer { EndPoint = new IPEndPoint(ip, Port), Socket = _client, LastReceived = Now };
            _nonce = (uint)System.Random.Shared.Next(1, int.MaxValue);
            _connected = false;
            _connectStarted = Now;
            _lastConnectSent = double.MinValue;
            StartKeepAlive();
        }

        public override void ClientConnect(Uri uri)
        {
            if (!uri.IsDefaultPort && uri.Port > 0) Port = (ushort)uri.Port;
            ClientConnect(uri.Host);
        }

        public override void ClientSend(ArraySegment<byte> segment, int channelId = Channels.Reliable)
        {
            if (_link == null || !_connected) return;
            Send(_link, segment, channelId);
            OnClientDataSent?.Invoke(segment, channelId);
        }

        public override void ClientDisconnect()
        {
            if (_client == null) return;
            SendControl(_link, Bye, 0);
            SendControl(_link, Bye, 0);
            _client.Dispose();
            _client = null;
            _link.Dead = true;
            _link = null;
            _connected = false;
            OnClientDisconnected?.Invoke();
        }

        public override void ClientEarlyUpdate()
        {
            if (_client == null) return;
            double now = Now;
            _lastPump = now;
            _live = _connected ? new[] { _link } : Array.Empty<Peer>();
            if (!_connected)
            {
                if (now - _connectStarted > Timeout)
                {
                    OnClientError?.Invoke(TransportError.Timeout, $"Connecting to {_link.EndPoint} timed out.");
                    ClientDisconnect();
                    return;
                }

                if (now - _lastConnectSent > ConnectInterval)
                {
                    _lastConnectSent = now;
                    SendControl(_link, Connect, _nonce);
                }
            }

            EndPoint from = AnyFrom(_client);
            while (TryReceive(_client, ref from, out int length))
            {
                if (length < 1 || !from.Equals(_link.EndPoint)) continue;
                _link.LastReceived = Now;
                byte type = _receive[0];
                if (type == Bye)
                {
                    ClientDisconnect();
                    return;
                }

                if (!_connected && (type != Accept || (length >= 5 && BinaryPrimitives.ReadUInt32LittleEndian(_receive.AsSpan(1)) == _nonce)))
                {
                    _connected = true;
                    OnClientConnected?.Invoke();
                    if (_link == null) return;
                }

                if (type != Accept) Receive(_link, length, (segment, channel) => OnClientDataReceived?.Invoke(segment, channel));
            }

            if (_link != null && _link.AckDue) SendAck(_link);
        }

        public override void ClientLateUpdate()
        {
            if (_link == null || !_connected) return;
            Flush(_link);
            if (Now - _link.LastReceived > Timeout)
            {
                OnClientError?.Invoke(TransportError.Timeout, $"The server went silent for {Timeout}s.");
                ClientDisconnect();
            }
            else if (Now - _link.LastSent > KeepAlive)
            {
                SendControl(_link, Ping, 0);
            }
        }

        public override void Shutdown()
        {
            ClientDisconnect();
            ServerStop();
            _keepAlive?.Dispose();
            _keepAlive = null;
        }

        private void OnDestroy() => Shutdown();

        // ---- both ends ----

        /// <summary>Pings every live peer once a second while no update has run for KeepAlive seconds.</summary>
        private void StartKeepAlive()
        {
            _lastPump = Now;
            _keepAlive ??= new Timer(_ =>
            {
                if (Now - _lastPump < KeepAlive) return;
                foreach (Peer peer in _live)
                {
                    if (!peer.Dead) SendControl(peer, Ping, 0);
                }
            }, null, 1000, 1000);
        }

        private static void Prepare(Socket socket)
        {
            socket.Blocking = false;
            try
            {
                socket.ReceiveBufferSize = 1 << 20;
                socket.SendBufferSize = 1 << 20;
            }
            catch (SocketException)
            {
                // The system's limits stand.
            }
        }

        private static string AddressOf(EndPoint endPoint)
        {
            IPAddress address = ((IPEndPoint)endPoint).Address;
            return (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
        }

        private static void SendRaw(Peer peer, byte[] datagram, int length)
        {
            try
            {
                peer.Socket.SendTo(datagram, 0, length, SocketFlags.None, peer.EndPoint);
                peer.LastSent = Now;
            }
            catch (Exception exception) when (exception is SocketException || exception is ObjectDisposedException)
            {
                // Lost like any datagram; reliable data is sent again.
            }
        }

        private static void SendControl(Peer peer, byte type, uint value)
        {
            var datagram = new byte[5];
            datagram[0] = type;
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(1), value);
            SendRaw(peer, datagram, datagram.Length);
        }

        private static void SendAck(Peer peer)
        {
            peer.AckDue = false;
            ulong mask = 0;
            for (int bit = 0; bit < 64; bit++)
            {
                if (peer.Early.ContainsKey(peer.Expected + 1 + (uint)bit)) mask |= 1UL << bit;
            }

            var datagram = new byte[13];
            datagram[0] = Ack;
            BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(1), peer.Expected);
            BinaryPrimitives.WriteUInt64LittleEndian(datagram.AsSpan(5), mask);
            SendRaw(peer, datagram, datagram.Length);
        }

        private static void Send(Peer peer, ArraySegment<byte> message, int channelId)
        {
            if (channelId == Channels.Unreliable && message.Count < Mtu)
            {
                var datagram = new byte[message.Count + 1];
                datagram[0] = Unreliable;
                message.CopyTo(datagram, 1);
                SendRaw(peer, datagram, datagram.Length);
                return;
            }

            int offset = 0;
            do
            {
                int count = Math.Min(Mtu - ReliableHeader, message.Count - offset);
                var datagram = new byte[ReliableHeader + count];
                datagram[0] = Reliable;
                BinaryPrimitives.WriteUInt32LittleEndian(datagram.AsSpan(1), peer.NextSeq);
                datagram[5] = offset + count == message.Count ? (byte)1 : (byte)0;
                message.Slice(offset, count).CopyTo(datagram, ReliableHeader);
                peer.Unacked.Add(new Outgoing { Seq = peer.NextSeq++, Datagram = datagram });
                offset += count;
            }
            while (offset < message.Count);

            Flush(peer);
        }

        /// <summary>Sends what the window allows and resends what has waited longer than its timeout.</summary>
        private static void Flush(Peer peer)
        {
            double now = Now;
            for (int i = 0; i < peer.Unacked.Count && i < Window; i++)
            {
                Outgoing outgoing = peer.Unacked[i];
                if (outgoing.SentAt >= 0 && now - outgoing.SentAt < outgoing.Rto) continue;
                if (outgoing.SentAt >= 0)
                {
                    outgoing.Resent = true;
                    outgoing.Rto = Math.Min(outgoing.Rto * 2, 2);
                }
                else
                {
                    outgoing.Rto = Math.Clamp(peer.Srtt * 2 + 0.03, 0.05, 1);
                }

                outgoing.SentAt = now;
                SendRaw(peer, outgoing.Datagram, outgoing.Datagram.Length);
            }
        }

        private void Receive(Peer peer, int length, Action<ArraySegment<byte>, int> deliver)
        {
            switch (_receive[0])
            {
                case Unreliable:
                    deliver(new ArraySegment<byte>(_receive, 1, length - 1), Channels.Unreliable);
                    break;
                case Ack when length >= 13:
                    uint next = BinaryPrimitives.ReadUInt32LittleEndian(_receive.AsSpan(1));
                    ulong mask = BinaryPrimitives.ReadUInt64LittleEndian(_receive.AsSpan(5));
                    double now = Now;
                    peer.Unacked.RemoveAll(o =>
                    {
                        bool acked = o.Seq < next || (o.Seq > next && o.Seq - next <= 64 && ((mask >> (int)(o.Seq - next - 1)) & 1) != 0);
                        if (acked && o.SentAt >= 0 && !o.Resent) peer.Srtt = peer.Srtt * 0.875 + (now - o.SentAt) * 0.125;
                        return acked;
                    });
                    Flush(peer);
                    break;
                case Reliable when length >= ReliableHeader:
                    uint seq = BinaryPrimitives.ReadUInt32LittleEndian(_receive.AsSpan(1));
                    peer.AckDue = true;
                    if (seq < peer.Expected || seq - peer.Expected >= 4096 || peer.Early.ContainsKey(seq)) break;
                    peer.Early[seq] = _receive.AsSpan(5, length - 5).ToArray();
                    while (!peer.Dead && peer.Early.Remove(peer.Expected, out byte[] part))
                    {
                        peer.Expected++;
                        peer.Assembly.Write(part, 1, part.Length - 1);
                        if (part[0] != 1) continue;
                        var message = new ArraySegment<byte>(peer.Assembly.GetBuffer(), 0, (int)peer.Assembly.Length);
                        deliver(message, Channels.Reliable);
                        peer.Assembly.SetLength(0);
                    }

                    break;
            }
        }
    }
}
