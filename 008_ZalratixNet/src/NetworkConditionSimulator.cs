using System;
using System.Collections.Generic;

namespace Zalratix.Net
{
    /// <summary>
    /// Holds packets back by a fixed delay, lets some of them be lost, and hands them on — the
    /// model behind the connection simulator.
    /// </summary>
    /// <remarks>
    /// One instance shapes one direction of one connection, so the uplink and the downlink of the
    /// same end can be different. Time is passed in rather than read from the clock here, which is
    /// what makes the behaviour testable without a second of real waiting.
    /// <para>
    /// Two kinds of channel are handled differently, deliberately. An unreliable (Mirror channel 1,
    /// Unreliable) packet whose turn it is to be lost simply is: the transport would never have
    /// delivered it, so the game reacts to the gap rather than recovering from one. A reliable
    /// packet is never lost — Mirror's reliable channel would have kept asking for it — but its
    /// delivery time is pushed out by one retransmit interval: the game sees a late packet, not a hole.
    /// </para>
    /// <para>
    /// Ordering of a reliable stream is preserved: a reliable packet is never scheduled to leave
    /// before one sent earlier, since a real reliable channel cannot reorder itself.
    /// </para>
    /// </remarks>
    public sealed class NetworkConditionSimulator
    {
        /// <summary>Mirror's unreliable channel id.</summary>
        public const int UnreliableChannel = 1;

        /// <summary>
        /// How long one retransmission takes, in milliseconds.
        /// </summary>
        public const float ReliableRetransmitMs = 120f;

        private readonly System.Random _random;
        private readonly float _latencySeconds;
        private readonly float _jitterSeconds;
        private readonly float _lossFraction;

        private double _lastReliableDueAt;
        private readonly List<Scheduled> _queue = new List<Scheduled>();

        /// <summary>One packet held back on the link.</summary>
        public readonly struct Packet
        {
            public Packet(int connectionId, byte[] payload, int channelId)
            {
                ConnectionId = connectionId;
                Payload = payload;
                ChannelId = channelId;
            }

            public int ConnectionId { get; }
            public byte[] Payload { get; }
            public int ChannelId { get; }
        }

        private readonly struct Scheduled
        {
            public Scheduled(Packet packet, double dueAt)
            {
                Packet = packet;
                DueAt = dueAt;
            }

            public Packet Packet { get; }
            public double DueAt { get; }
        }

        /// <summary>
        /// One direction of one connection's link.
        /// </summary>
        /// <param name="latencyMs">One-way delay, milliseconds. Negative is treated as 0.</param>
        /// <param name="jitterMs">Each packet's delay is this ± a uniform draw. Negative is treated as 0.</param>
        /// <param name="lossPercent">0..100, packet probability of being lost.</param>
        /// <param name="seed">Fixed so a run is reproducible.</param>
        public NetworkConditionSimulator(float latencyMs, float jitterMs, float lossPercent, int seed)
        {
            _latencySeconds = Math.Max(0f, latencyMs) / 1000f;
            _jitterSeconds = Math.Max(0f, jitterMs) / 1000f;
            // Clamped to 0..1, so 150 becomes 1 and -5 becomes 0.
            _lossFraction = Math.Min(1f, Math.Max(0f, lossPercent) / 100f);
            _random = new System.Random(seed);
        }

        /// <summary>Packets currently in flight on this link.</summary>
        public int Queued => _queue.Count;

        /// <summary>Packets dropped so far. Unreliable-channel losses only.</summary>
        public int Dropped { get; private set; }

        /// <summary>Packets handed back to be delivered.</summary>
        public int Delivered { get; private set; }

        /// <summary>
        /// Takes one packet onto the link at time <paramref name="now"/>. Returns false if loss claimed it.
        /// </summary>
        public bool Enqueue(int connectionId, ArraySegment<byte> segment, int channelId, double now)
        {
            // A draw is made for every packet on any channel. The random sequence, and so the
            // reproducibility of a run, therefore depends on the order packets arrive in.
            bool lost = _lossFraction > 0d && _random.NextDouble() < _lossFraction;
            // Every channel other than 1 is treated as reliable.
            if (lost && channelId == UnreliableChannel)
            {
                Dropped++;
                return false;
            }

            // The buffer may be reused by the caller once this returns.
            byte[] copy = new byte[segment.Count];
            // A segment with no array leaves the copy zero-filled at its length.
            if (segment.Array != null) Buffer.BlockCopy(segment.Array, segment.Offset, copy, 0, segment.Count);

            // With 100 ms latency and 20 ms jitter, a packet is due 80..120 ms after now. If it
            // was a lost reliable packet, it is due 200..240 ms after now.
            double dueAt = now + _latencySeconds + Jitter();
            if (lost) dueAt += ReliableRetransmitMs / 1000f;   // one retransmit, stated as such
            // Jitter larger than latency could put the due time in the past, so it is held to now.
            if (dueAt < now) dueAt = now;

            // Preserve order within a reliable stream; unreliable packets may overtake one another.
            if (channelId != UnreliableChannel)
            {
                // One watermark covers every connection queued here, so reliable packets to
                // different connections are also released in send order.
                if (dueAt < _lastReliableDueAt) dueAt = _lastReliableDueAt;
                _lastReliableDueAt = dueAt;
            }

            _queue.Add(new Scheduled(new Packet(connectionId, copy, channelId), dueAt));
            return true;
        }

        /// <summary>Takes the packet that is due the earliest at or before <paramref name="now"/>.</summary>
        public bool TryDequeueDue(double now, out Packet packet)
        {
            int found = -1;
            double foundAt = double.MaxValue;
            for (int index = 0; index < _queue.Count; index++)
            {
                Scheduled candidate = _queue[index];
                if (candidate.DueAt > now) continue;
                // Only a strictly earlier time replaces the pick, so packets due at the same
                // instant leave in the order they were queued. A reliable packet clamped to the
                // watermark relies on this.
                if (candidate.DueAt >= foundAt) continue;
                found = index;
                foundAt = candidate.DueAt;
            }

            if (found < 0)
            {
                packet = default;
                return false;
            }

            packet = _queue[found].Packet;
            _queue.RemoveAt(found);
            Delivered++;
            return true;
        }

        /// <summary>Discards everything on the link — used when the transport goes down.</summary>
        public void Clear()
        {
            _queue.Clear();
            // Reset so packets queued after an outage are not held behind times from before it.
            // Dropped and Delivered are not reset.
            _lastReliableDueAt = 0d;
        }

        private double Jitter()
        {
            if (_jitterSeconds <= 0f) return 0d;
            // The result is uniform in [-jitter, +jitter).
            return (_random.NextDouble() * 2d - 1d) * _jitterSeconds;
        }

        /// <summary>
        /// Whether the simulated link is down at time <paramref name="now"/> — which is what makes
        /// the signal icon appear without touching a cable.
        /// </summary>
        public static bool InOutage(NetworkProfile profile, double now)
        {
            if (profile == null || profile.OutageSeconds <= 0f || profile.OutageEverySeconds <= 0f) return false;
            // With a 5 s outage every 30 s, the link is down for 0..5 s, 30..35 s and so on. An
            // outage as long as the period keeps the link down throughout.
            return now % profile.OutageEverySeconds < profile.OutageSeconds;
        }
    }
}
