using System.IO;
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.Net;
using Zalratix.RaiderController;

namespace Zalratix.Tests
{
    public sealed class RaiderTests : HostSceneTest
    {
        [Fact]
        public void TheLocalRaiderWalksRunsJumpsAndLandsOnTheVoxelGround()
        {
            Start();
            Frames(120);
            MovementSettings movement = GameConfigProvider.Current.Movement;
            Transform raider = LocalRaider.transform;

            Vector3 before = raider.position;
            Play("press w 60", "wait 60");
            float walked = Horizontal(raider.position - before);
            Assert.InRange(walked, movement.WalkSpeed * 0.7f, movement.WalkSpeed * 1.1f);

            before = raider.position;
            Play("down shift", "press s 60", "wait 60", "up shift");
            float ran = Horizontal(raider.position - before);
            Assert.InRange(ran, movement.RunSpeed * 0.7f, movement.RunSpeed * 1.1f);

            // A frame that stalls a third of a second (the most one frame counts) is simulated
            // in full over the frames after it: 10 ticks, and 15 for the half second that follows.
            uint tick = NetworkTicker.Instance.Tick;
            PlayerLoop.Frame(1f / 3f);
            Frames(30);
            Assert.InRange(NetworkTicker.Instance.Tick - tick, 24u, 26u);

            float ground = raider.position.y;
            Play("press space", "wait 10");
            Assert.False(LocalRaider.Body.Grounded);
            Assert.True(raider.position.y > ground + 0.5f);
            Play("wait 60");
            Assert.True(LocalRaider.Body.Grounded);
            Assert.InRange(raider.position.y, ground - 0.1f, ground + 0.1f);
        }

        [Fact]
        public void AClientOfADedicatedServerWalksOnWithoutBeingPulledBack()
        {
            using var server = new SecondProcess(Path.Combine(Folder, "server"), "-mode=server", "-batchmode", "-port=" + SecondProcess.FreePort(),
                "-netprofile=name=far,up_lat_ms=100,down_lat_ms=100");
            Assert.True(SecondProcess.RunUntil(() => { }, () => server.Shown.Contains("HUD:")));
            Host.Scene.Build(NetworkMode.Client, SecondProcess.PortOf(server.Shown));
            Assert.True(SecondProcess.RunUntil(() => Frames(1), () => LocalRaider != null));
            Play("wait 30");

            // A server 100 ms away each way, whose clock runs ahead of these frames: some of its
            // ticks find no input from this client and run an idle frame. Walking south, the body
            // goes back no more than that frame's slowing, never by the steps not yet confirmed.
            Transform raider = LocalRaider.transform;
            float start = raider.position.z, furthest = start, worstBack = 0f;
            Terminal.Run("down s");
            Assert.True(SecondProcess.RunUntil(() =>
            {
                Frames(1);
                furthest = Mathf.Min(furthest, raider.position.z);
                worstBack = Mathf.Max(worstBack, raider.position.z - furthest);
            }, () => raider.position.z < start - 6f));
            Terminal.Run("up s");
            Assert.True(worstBack < 0.15f, $"pulled back {worstBack} m");
        }

        private static float Horizontal(Vector3 moved) => new Vector2(moved.x, moved.z).magnitude;
    }

    public sealed class SpeedBudgetTests
    {
        [Fact]
        public void ABurstFitsTheWindowButSustainedExcessIsClamped()
        {
            // Run 7.5 m/s with a 1.5 tolerance over one second: 11.25 m a window.
            var budget = new ServerSpeedBudget(7.5f, 1.5f, 1f);
            Assert.Equal(10f, budget.Allow(10f, 1f / 30f), 3);
            Assert.Equal(0, budget.Clamps);

            // Asking 15 m/s for three seconds gets the window's 11.25 m/s and no more.
            float lastSecond = 0f;
            for (int tick = 0; tick < 90; tick++)
            {
                float allowed = budget.Allow(0.5f, 1f / 30f);
                if (tick >= 60) lastSecond += allowed;
            }

            Assert.InRange(lastSecond, 10.7f, 11.3f);
            Assert.True(budget.Clamps > 0);
            Assert.InRange(budget.SustainedSpeed, 10.7f, 11.3f);

            budget.Reset();
            Assert.Equal(0.5f, budget.Allow(0.5f, 1f / 30f), 3);
        }
    }
}
