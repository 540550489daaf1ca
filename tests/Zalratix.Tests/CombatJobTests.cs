/*
 * Plays combat in a hosted scene. The raider fights enemies with bow and sword, dies, respawns and
 * recovers the dropped pack, and an enemy reacts to distance and respawns. Enemies are looked up
 * fresh each time and ordered by x, so an index keeps naming the same one. Health, weapon uses and
 * HUD text are read after a number of frames.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zalratix.Combat;
using Zalratix.Config;
using Zalratix.Items;
using Zalratix.Net;

namespace Zalratix.Tests
{
    /// <summary>Weapons, death and the enemies, played from the start.</summary>
    public sealed class CombatJobTests : HostSceneTest
    {
        /// <summary>
        /// FindObjectsSortMode.None returns the objects in no set order, hence the OrderBy.
        /// </summary>
        private static NetworkedEnemy[] Enemies =>
            Object.FindObjectsByType<NetworkedEnemy>(FindObjectsSortMode.None).OrderBy(e => e.transform.position.x).ToArray();

        /// <summary>
        /// First throws when the pack holds no item of that id.
        /// </summary>
        private static int UsesOf(NetworkedInventory inventory, string id) =>
            inventory.Pack.Items.First(i => i.DefinitionId == id).UsesRemaining;

        [Fact]
        public void ClicksSwingAndShootWearingTheWeaponsAndADeathDropsThePackAndRespawnsAtTheClaim()
        {
            Start();
            Frames(100);
            NetworkedRaider raider = LocalRaider;
            var inventory = raider.GetComponent<NetworkedInventory>();
            Play("press l", "click 490 260", "click 536 260", "wait 2", "press l");
            Vector3 claimed = raider.transform.position;
            Play("press c", "wait 30");   // the claim also keeps the enemies off their owner

            // Six metres south of the north-east enemy, facing it.
            NetworkedHealth enemy = Enemies[1].GetComponent<NetworkedHealth>();
            raider.ServerTeleport(enemy.transform.position - new Vector3(0f, 0f, 6f));
            Play("wait 5", "rclick");
            Vector3 shot = Object.FindFirstObjectByType<NetworkedProjectile>().transform.position;
            Play("wait 3");
            // Within three frames the arrow has moved over a metre north, toward the enemy.
            Assert.True(Object.FindFirstObjectByType<NetworkedProjectile>().transform.position.z > shot.z + 1f);
            Play("wait 30");
            // The enemy's 60 health lost the bow's 35 less 30%, which is 24.5.
            Assert.Equal(60f - 35f * 0.7f, enemy.Current, 3);
            Assert.Equal(29, UsesOf(inventory, "bow"));

            raider.ServerTeleport(enemy.transform.position - new Vector3(0f, 0f, 1.8f));
            Play("wait 5", "click", "wait 2");
            // The sword's hit takes a further 17.5, its 25 less 30%, for 42 in all.
            Assert.Equal(60f - 60f * 0.7f, enemy.Current, 3);
            Assert.Equal(39, UsesOf(inventory, "sword"));

            raider.GetComponent<NetworkedHealth>().ApplyDamage(new DamageInfo(500f, DamageSource.Enemy));
            Frames(2);
            Assert.Contains("Down — respawning at the entrance…", Hud);
            // The two things dropped are the whole pack, which the next line finds empty.
            Assert.Contains("You dropped 2 thing(s) where you fell.", Hud);
            Assert.Equal(0, inventory.Pack.Count);
            DroppedPile pile = Object.FindFirstObjectByType<DroppedPile>();

            Play("wait 150");
            Assert.Contains("HP 100 / 100", Hud);
            // Within 150 frames the raider has respawned less than 3 m from where the claim was
            // made.
            Assert.True(Vector3.Distance(raider.transform.position, claimed) < 3f);

            raider.ServerTeleport(pile.transform.position);
            Play("wait 5", "press e", "wait 2");
            Assert.Contains("'s things — TAKE ONLY", Hud);
            // Taking from the pile gives back the sword with the uses it had when it was dropped.
            Play("click 1000 190", "wait 2");
            Assert.Equal(39, UsesOf(inventory, "sword"));
        }

        [Fact]
        public void AnEnemyIdlesUntilARaiderComesInRangeThenChasesAndStrikes()
        {
            Start();
            Frames(100);
            NetworkedRaider raider = LocalRaider;
            Vector3[] posts = Enemies.Select(e => e.transform.position).ToArray();
            Play("wait 60");
            Assert.Equal(posts, Enemies.Select(e => e.transform.position).ToArray());   // 25 m off: idle

            // Placed 10 m south of the second enemy, the raider is reached within 180 frames and
            // struck once for 10.
            raider.ServerTeleport(posts[1] - new Vector3(0f, 0f, 10f));
            Play("wait 180");
            Assert.True(Vector3.Distance(Enemies[1].transform.position, raider.transform.position) < 2.5f);
            Assert.Equal(posts[0], Enemies[0].transform.position);
            Assert.Contains("HP 90 / 100", Hud);

            // Killed with nobody within 64 m (the raider hangs in the air over the plot's far corner),
            // it is back at its post after the respawn delay.
            NetworkedHealth enemy = Enemies[0].GetComponent<NetworkedHealth>();
            enemy.ApplyDamage(new DamageInfo(500f, DamageSource.Melee));
            raider.ServerGrantAbility(RaiderAbilityGrant.Timed(RaiderAbilityKind.Phased, 30f));
            raider.ServerTeleport(new Vector3(60f, 70f, 5f));
            // The delay is in seconds, and the wait is in frames at 60 a second, plus half a
            // second.
            Play($"wait {GameConfigProvider.Current.Combat.EnemyRespawnDelay * 60f + 30f}");
            Assert.True(Vector3.Distance(raider.transform.position, posts[0]) > 64f);
            Assert.True(enemy.IsAlive);
            // Only x and z are compared, so the respawn height may differ from the post's.
            Assert.Equal(new Vector2(posts[0].x, posts[0].z), new Vector2(enemy.transform.position.x, enemy.transform.position.z));
        }
    }
}
