using System.Linq;
using Mirror;
using UnityEngine;
using Xunit;
using Zalratix.Net;
using Zalratix.Session;

namespace Zalratix.Tests
{
    public sealed class LogicJobTests : JobSceneTest
    {
        [Fact]
        public void ASwitchThrownWithEOpensItsDoorAndAPlateStoodOnLightsItsIndicator()
        {
            Start();
            Frames(120);
            // Switch 2 m east wired to a door 4 m east; plate 2 m south wired to an indicator.
            InstallBase(PlayerIdentity.Id, new[] { ("switch", 18, 32, 0), ("door", 20, 32, 0), ("pressure_plate", 16, 30, 0), ("indicator", 14, 30, 0) }, (0, 1), (2, 3));
            LogicDoor door = Piece<LogicDoor>();
            LogicIndicator indicator = Piece<LogicIndicator>();
            Assert.False(door.IsOpen);

            Play("press e", "wait 60");
            Assert.True(door.IsOpen);
            Assert.True(door.transform.position.y > 47f);
            Play("press e", "wait 60");
            Assert.False(door.IsOpen);
            Assert.Equal(45f, door.transform.position.y, 2);

            Assert.False(indicator.IsOn);
            Play("press s 25", "wait 30");
            Assert.True(indicator.IsOn);
            Play("press w 25", "wait 30");
            Assert.False(indicator.IsOn);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SpikesStrikeAndTheTurretWakesOnExtractionToShootARaiderButNeverTheOwner(bool owner)
        {
            Start();
            Frames(120);
            // A spike floor under the spawn, a theft-waking one by the cache and a turret north of it.
            InstallBase(owner ? PlayerIdentity.Id : "rival", new[] { ("spike_floor", 15, 31, 0), ("spike_floor_late", 12, 39, 0), ("bolt_turret", 24, 46, 0) });
            SpikeFloorTrap late = All<SpikeFloorTrap>().Single(t => t.transform.position.z > 40f);
            // The raider's collider on the default layer, which the turret's sight also meets.
            LocalRaider.gameObject.layer = 0;
            Frames(30);
            Assert.NotEqual(Traps.TrapPhase.Idle, All<SpikeFloorTrap>().Single(t => t != late).Network_phase);
            Frames(30);
            float struck = Health;
            Assert.Equal(owner, struck == 100f);

            Play("press a 135", "wait 150", "press w 108", "wait 120", "press d 100", "wait 120");
            Assert.Equal(struck, Health);
            Assert.False(late.Network_armed);
            Play("down e", "wait 20");
            Assert.Contains("A turret just came online.", Hud);
            Play("up e", "wait 120");
            Assert.Equal(owner, Health == struck);
            Assert.False(late.Network_armed);

            // Set to arm at once, it wakes as on theft: flashing first.
            late.SetArmMode(Traps.TrapArmMode.Always);
            Assert.True(late.Network_armingFlash > 0f);
        }

        [Fact]
        public void ATurretSetToArmWithARaiderInSightFlashesBeforeItsFirstShot()
        {
            Start();
            Frames(120);
            // A turret 6 m west of the spawn, asleep until extraction, then set to arm at once.
            InstallBase("rival", new[] { ("bolt_turret", 10, 32, 0) });
            Frames(30);
            Piece<BoltshotTurret>().SetArmMode(Traps.TrapArmMode.Always);
            Frames(60);
            Assert.Equal(100f, Health);   // the arming flash, then the telegraph
            Frames(60);
            Assert.True(Health < 100f);
        }

        [Fact]
        public void TheRaiderWalksThroughAHiddenPassageAndOneWayOnlyThenAFalseFloorDropsAndABouncePadThrows()
        {
            Start();
            Frames(120);
            // Westwards from the spawn: a hidden passage, a door that lets raiders pass westwards,
            // a false floor, then a bounce pad.
            InstallBase("rival", new[] { ("hidden_passage", 13, 32, 0), ("one_way_door", 10, 32, 3), ("false_floor", 6, 32, 0), ("bounce_pad", 3, 32, 0) });
            Play("press a 128", "wait 150");
            // Through the passage and the door, onto the false floor.
            Assert.True(LocalRaider.transform.position.x < 24f);
            Assert.True(Piece<FalseFloor>().IsCollapsed);

            Play("press d 60", "wait 60");
            Assert.True(LocalRaider.transform.position.x < 26.5f);

            float highest = 0f;
            Terminal.Run("press a 95");
            for (int i = 0; i < 120; i++)
            {
                Frames(1);
                highest = Mathf.Max(highest, LocalRaider.transform.position.y);
            }

            Assert.True(highest > 47f);
        }

        [Fact]
        public void AFalseFloorThatIsItsOwnSlabDropsAndComesBackAfterItsReset()
        {
            Start();
            Frames(120);
            // No slab set, so the whole object falls away: one under the raider's feet.
            var body = new GameObject("False floor");
            body.transform.position = LocalRaider.transform.position;
            FalseFloor floor = body.AddComponent<FalseFloor>();
            NetworkServer.Spawn(body);
            Frames(60);
            Assert.True(floor.IsCollapsed);
            Assert.False(body.activeSelf);

            Play("press d 60", "wait 240");
            Assert.False(floor.IsCollapsed);
            Assert.True(body.activeSelf);
        }
    }
}
