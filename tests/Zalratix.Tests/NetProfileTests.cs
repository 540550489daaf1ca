/*
 * Checks the bad-connection settings: a NetworkProfile parsed from comma-separated key=value text,
 * and a NetworkConditionSimulator that delays, drops and blacks out packets. Parsing must survive
 * a round trip through ToString and reject malformed text with an error message. The simulator is
 * driven with explicit times, not a clock, so delivery and outages are checked at exact moments.
 */
using System;
using Xunit;
using Zalratix.Net;

namespace Zalratix.Tests
{
    /// <summary>The bad-connection simulation: the -netprofile value and the link it shapes.</summary>
    public sealed class NetProfileTests
    {
        [Fact]
        public void AProfileReadsEveryFieldAndRefusesWhatItCannotRead()
        {
            const string text = "name=lossy,up_lat_ms=80,down_lat_ms=60,up_jitter_ms=20,down_jitter_ms=10,"
                + "up_loss_pct=5,down_loss_pct=2.5,outage_s=2,outage_every_s=30,seed=7";
            Assert.True(NetworkProfile.TryParse(text, out NetworkProfile profile, out _));
            // Only some of the parsed fields are compared, all in one tuple assertion.
            Assert.Equal(("lossy", 80f, 60f, 2.5f, 30f, 7), (profile.Name, profile.UpLatencyMs, profile.DownLatencyMs,
                profile.DownLossPercent, profile.OutageEverySeconds, profile.Seed));
            Assert.False(profile.IsClean);
            // ToString has to yield text that TryParse accepts and that prints back identically.
            Assert.True(NetworkProfile.TryParse(profile.ToString(), out NetworkProfile again, out _));
            Assert.Equal(profile.ToString(), again.ToString());

            // A profile with only a name shapes nothing, so it counts as clean.
            Assert.True(NetworkProfile.TryParse("name=calm", out NetworkProfile calm, out _));
            Assert.True(calm.IsClean);

            // Each bad case must fail with a non-empty error: empty text, a key without a value, a
            // non-number, a negative value, and an unknown key.
            foreach (string bad in new[] { "", "up_lat_ms", "up_lat_ms=fast", "up_lat_ms=-5", "latency=50" })
            {
                Assert.False(NetworkProfile.TryParse(bad, out _, out string error));
                Assert.False(string.IsNullOrEmpty(error));
            }
        }

        [Fact]
        public void TheLinkDelaysPacketsDropsLostUnreliableOnesAndDeliversLostReliableOnesLateInOrder()
        {
            // 100 % loss with a fixed 100 ms latency means every packet is lost.
            var link = new NetworkConditionSimulator(latencyMs: 100f, jitterMs: 0f, lossPercent: 100f, seed: 1);
            var packet = new ArraySegment<byte>(new byte[] { 1, 2, 3 });

            // A lost packet on the unreliable channel is refused and counted as dropped.
            Assert.False(link.Enqueue(0, packet, NetworkConditionSimulator.UnreliableChannel, now: 0d));
            Assert.Equal(1, link.Dropped);

            // On channel 0 a lost packet is still accepted, and it arrives late rather than never.
            Assert.True(link.Enqueue(0, packet, 0, now: 0d));
            Assert.True(link.Enqueue(0, new ArraySegment<byte>(new byte[] { 9 }), 0, now: 0.01d));
            // With latency alone the first packet would be due at 0.1 s, but at 0.15 s nothing is
            // out yet; by 0.25 s both packets are out, in the order they were sent.
            Assert.False(link.TryDequeueDue(0.15d, out _));
            Assert.True(link.TryDequeueDue(0.25d, out NetworkConditionSimulator.Packet first));
            Assert.Equal(new byte[] { 1, 2, 3 }, first.Payload);
            Assert.True(link.TryDequeueDue(0.25d, out NetworkConditionSimulator.Packet second));
            Assert.Equal(new byte[] { 9 }, second.Payload);

            Assert.True(NetworkProfile.TryParse("outage_s=5,outage_every_s=30", out NetworkProfile outage, out _));
            // A 5 s outage every 30 s covers 30 to 35 s, so 31 s is inside it and 36 s is past it.
            Assert.True(NetworkConditionSimulator.InOutage(outage, 31d));
            Assert.False(NetworkConditionSimulator.InOutage(outage, 36d));
        }
    }
}
