/*
 * Checks that a host build spawns its local raider grounded with full health on the HUD, that a
 * dedicated server runs as a server with neither a client nor a local raider, and that quitting
 * either one writes the world's header file.
 */
using System.IO;
using Mirror;
using Zalratix.Net;
using Zalratix.World;
using Xunit;
using UnityEngine;

namespace Zalratix.Tests
{
    public sealed class HostTests : HostSceneTest
    {
        [Fact]
        public void AHostSpawnsItsRaiderStandingOnTheGroundAndSavesTheWorldOnQuit()
        {
            Start(NetworkMode.Host);
            Frames(240);

            NetworkedRaider raider = LocalRaider;
            Assert.NotNull(raider);
            Assert.True(raider.Body.Grounded);
            // A ray from half a unit above the raider's position must hit ground within one unit
            // below.
            Assert.True(Physics.Raycast(raider.transform.position + Vector3.up * 0.5f, -Vector3.up, out RaycastHit ground, 1f));
            Assert.Contains("HP 100 / 100", Hud);

            PlayerLoop.Quit();
            Assert.True(File.Exists(WorldPersistence.HeaderPathFor(WorldPersistence.DefaultWorldName)));
        }

        [Fact]
        public void ADedicatedServerListensWithNoPlayerOfItsOwnAndSavesOnQuit()
        {
            Start(NetworkMode.DedicatedServer);
            Frames(30);

            Assert.True(NetworkServer.active);
            Assert.False(NetworkClient.active);
            Assert.Null(LocalRaider);

            PlayerLoop.Quit();
            Assert.True(File.Exists(WorldPersistence.HeaderPathFor(WorldPersistence.DefaultWorldName)));
        }
    }
}
