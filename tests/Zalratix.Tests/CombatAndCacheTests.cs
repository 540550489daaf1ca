/*
 * Exercises the plain C# combat and loot classes with no scene. It covers HealthPool damage,
 * armour and death; the EnemyBrain state machine, driven by hand-made EnemySenses; LootStockpile
 * withdrawals; ExtractionChannel timing; and RaidLedger's rolling cap. Each case feeds fixed
 * numbers and checks the exact result.
 */
using System.Collections.Generic;
using Xunit;
using Zalratix.Cache;
using Zalratix.Combat;

namespace Zalratix.Tests
{
    public sealed class CombatAndCacheTests
    {
        [Fact]
        public void HealthPoolMitigatesWithArmourDiesOnceAndOnlyResetRevives()
        {
            var pool = new HealthPool(100f, armorMitigation: 0.3f, armorEquipped: true);
            var changes = new List<(float, float)>();
            int deaths = 0;
            pool.Changed += (before, after) => changes.Add((before, after));
            pool.Died += _ => deaths++;

            // 30% mitigation lets 40 × 0.7 = 28 through, and Apply returns the damage actually
            // taken.
            Assert.Equal(28f, pool.Apply(new DamageInfo(40f, DamageSource.Melee, 2)), 3);
            pool.ArmorEquipped = false;
            // Only the 72 that remain can be taken, whatever the damage.
            Assert.Equal(72f, pool.Apply(new DamageInfo(500f, DamageSource.Trap)), 3);   // overkill dropped
            Assert.Equal(0f, pool.Apply(new DamageInfo(10f, DamageSource.Fall)));
            Assert.Equal(0f, pool.Heal(50f));
            Assert.Equal(1, deaths);
            Assert.False(pool.IsAlive);

            pool.Reset();
            Assert.Equal(100f, pool.Current);
            // Changed fired for 100 to 72, for 72 to 0 and for the reset back to 100; the calls
            // that changed nothing raised no event.
            Assert.Equal(3, changes.Count);
            // Negative damage takes nothing and heals nothing.
            Assert.Equal(0f, pool.Apply(new DamageInfo(-5f, DamageSource.Enemy)));
        }

        [Fact]
        public void EnemyBrainNeedsSightToChaseSwingsOnCooldownAndGivesUpOnlyPastTheLoseRange()
        {
            var brain = new EnemyBrain(detectionRange: 10f, loseTargetRange: 15f, attackRange: 2f, attackCooldown: 1f);
            Assert.False(brain.Tick(Sees(5f, sight: false), 0.1f));
            Assert.Equal(EnemyState.Idle, brain.State);
            // 5 m with sight is inside the 10 m detection range.
            brain.Tick(Sees(5f), 0.1f);
            Assert.Equal(EnemyState.Chasing, brain.State);
            brain.Tick(Sees(12f, sight: false), 0.1f);
            Assert.Equal(EnemyState.Chasing, brain.State);   // between detection and lose range, still chasing

            Assert.False(brain.Tick(Sees(1f), 0.1f));        // reaching attack range only changes state
            // Tick returns true on a swing. After the first swing, the 1 s cooldown needs two 0.5
            // s ticks before the next one.
            Assert.True(brain.Tick(Sees(1f), 0.5f));
            Assert.False(brain.Tick(Sees(1f), 0.5f));
            Assert.True(brain.Tick(Sees(1f), 0.5f));
            // 20 m is past the 15 m lose range.
            brain.Tick(Sees(20f), 0.1f);
            Assert.Equal(EnemyState.Idle, brain.State);       // straight past Chasing

            brain.Kill();
            // A dead brain neither swings nor leaves Dead.
            Assert.False(brain.Tick(Sees(1f), 1f));
            Assert.Equal(EnemyState.Dead, brain.State);
        }

        private static EnemySenses Sees(float distance, bool sight = true) =>
            new EnemySenses { HasTarget = true, DistanceToTarget = distance, HasLineOfSight = sight };

        [Fact]
        public void StockpileAlwaysGivesAtLeastOneUnitAndNeverMoreThanItHolds()
        {
            var stockpile = new LootStockpile(7);
            // 10% of 7 is 0.7, raised to the minimum of one unit, leaving 6.
            Assert.Equal(1, stockpile.Withdraw(0.1f));
            // Half of the 6 left is 3.
            Assert.Equal(3, stockpile.Withdraw(0.5f));
            // A negative deposit is ignored.
            stockpile.Deposit(-10);
            Assert.Equal(3, stockpile.Amount);
            // A fraction over 1 is capped at what the stockpile holds.
            Assert.Equal(3, stockpile.Withdraw(2f));
            Assert.True(stockpile.IsEmpty);
            Assert.Equal(0, stockpile.Withdraw(1f));
        }

        [Fact]
        public void ExtractionChannelCompletesOnceForItsChannellerAndACancelResetsIt()
        {
            var channel = new ExtractionChannel(2f);
            Assert.True(channel.TryBegin(1));
            Assert.False(channel.TryBegin(2));
            // 1.5 s of a 2 s channel has passed, so it is not yet done.
            Assert.False(channel.Tick(1.5f));
            Assert.True(channel.TryBegin(1));                 // the same channeller keeps the timer
            Assert.Equal(0.75f, channel.Progress, 3);
            channel.Cancel(ExtractionCancelReason.TookDamage);
            Assert.False(channel.IsActive);
            Assert.False(channel.Tick(5f));
            Assert.Equal(ExtractionCancelReason.TookDamage, channel.LastCancelReason);

            Assert.True(channel.TryBegin(2));
            // A negative step completes nothing. The 2 s tick that follows still finishes the
            // whole channel, so the negative step took no time off either.
            Assert.False(channel.Tick(-1f));
            Assert.True(channel.Tick(2f));
            // On completion the channel lets go of its channeller, and it does not complete a
            // second time.
            Assert.False(channel.IsChannelledBy(2));
            Assert.False(channel.Tick(2f));
        }

        [Fact]
        public void RaidLedgerCapsRaidsPerRollingWindow()
        {
            var ledger = new RaidLedger(capPerWindow: 2, windowMinutes: 1f);
            ledger.RecordSuccess(0);
            ledger.RecordSuccess(30);
            Assert.False(ledger.CanRaid(45));
            // The raid at 0 leaves the 60 s window at 60, which is 15 s after 45.
            Assert.Equal(15d, ledger.SecondsUntilNextRaid(45), 3);
            Assert.True(ledger.CanRaid(60));                  // the first raid leaves the window exactly at its edge
            // Only the raid at 30 is still inside the window.
            Assert.Equal(1, ledger.RemainingInWindow(60));
            Assert.Equal(0d, ledger.SecondsUntilNextRaid(100));

            var closed = new RaidLedger(capPerWindow: 0, windowMinutes: 1f);
            Assert.False(closed.CanRaid(0));
            Assert.Equal(double.PositiveInfinity, closed.SecondsUntilNextRaid(0));   // no raid ever frees up
        }
    }
}
