/*
 * Drives the trap cycle, the arming rule and the logic graph directly, without a scene. One test
 * walks a cycle through trigger, strike, cooldown and rearm. The other two wire sources, gates, a
 * timer, a sequence and a NOT into a sink, then tick them by hand and read the outputs.
 */
using Xunit;
using Zalratix.Traps;

namespace Zalratix.Tests
{
    public sealed class TrapTests
    {
        [Fact]
        public void AnArmedTrapTelegraphsStrikesOnceCoolsDownAndRearms()
        {
            // The ticks below are sized around these durations: 0.5 s alone does not bring the
            // strike, 0.5 + 0.2 s does, two more 0.2 s ticks leave the cycle in cooldown, and a 1
            // s tick ends it.
            var cycle = new TrapCycle(0.6f, 0.3f, 1f);
            // On extraction complete, the rule stays unarmed when only the first flag is set; on
            // extraction start, the second flag arms it; Always arms with neither flag.
            Assert.False(TrapArmingRule.IsArmed(TrapArmMode.OnExtractionComplete, true, false));
            Assert.True(TrapArmingRule.IsArmed(TrapArmMode.OnExtractionStart, false, true));
            Assert.True(TrapArmingRule.IsArmed(TrapArmMode.Always, false, false));

            Assert.True(cycle.TryTrigger());
            // A second trigger while the cycle is already running is refused.
            Assert.False(cycle.TryTrigger());
            Assert.False(cycle.IsLethal);
            Assert.False(cycle.Tick(0.5f));
            Assert.True(cycle.Tick(0.2f));                    // the strike lands on this tick only
            Assert.True(cycle.IsLethal);
            // After the strike, further ticks report no new strike.
            Assert.False(cycle.Tick(0.2f));
            Assert.False(cycle.Tick(0.2f));
            Assert.Equal(TrapPhase.Cooldown, cycle.Phase);
            Assert.False(cycle.CanTrigger);
            cycle.Tick(1f);
            Assert.True(cycle.CanTrigger);

            // With every duration at zero, a trigger is lethal at once without any tick, and Rearm
            // returns the cycle to Idle.
            var instant = new TrapCycle(0f, 0f, 0f);
            Assert.True(instant.TryTrigger());
            Assert.True(instant.IsLethal);
            instant.Rearm();
            Assert.Equal(TrapPhase.Idle, instant.Phase);
        }

        [Fact]
        public void AWiredGraphDrivesAnActuatorWhileItsSensorsSayAndHoldsATimer()
        {
            // The timer keeps its output for 1 s after its input drops, so a 0.5 s tick still
            // holds the door and a second 0.5 s tick releases it.
            var graph = new LogicGraph { TimerSeconds = 1f };
            graph.AddNode(1, LogicNodeKind.Source);
            graph.AddNode(2, LogicNodeKind.Source);
            graph.AddNode(3, LogicNodeKind.And);
            graph.AddNode(4, LogicNodeKind.Timer);
            graph.AddNode(5, LogicNodeKind.Sink);
            // Sources 1 and 2 feed the AND at ports 0 and 2; the AND feeds the timer, and the
            // timer feeds sink 5.
            Assert.True(graph.Connect(1, 3, 0));
            Assert.True(graph.Connect(2, 3, 2));              // a gap at port 1 must not hold the gate low
            Assert.True(graph.Connect(3, 4, 0));
            Assert.True(graph.Connect(4, 5, 0));
            // Connect returns false when the source node 9 was never added.
            Assert.False(graph.Connect(9, 5, 0));
            var plate = new Sensor();
            var door = new Actuator();

            // Each tick puts the sensor reading into source 1, holds source 2 high, advances the
            // graph and only then copies the sink's output to the door, so the door shows this
            // tick's result.
            void Tick(float delta)
            {
                graph.SetSource(1, plate.Sense(delta));
                graph.SetSource(2, true);
                graph.Tick(delta);
                door.SetDriven(graph.OutputOf(5));
            }

            Tick(0.1f);
            Assert.False(door.Driven);
            plate.Pressed = true;
            Tick(0.1f);
            Assert.True(door.Driven);
            plate.Pressed = false;
            Tick(0.5f);
            Assert.True(door.Driven);                          // the timer holds the output
            Tick(0.5f);
            // The plate was released 1 s ago, which uses up the timer's hold.
            Assert.False(door.Driven);
        }

        [Fact]
        public void SequenceLatchesOnlyInOrderWithinItsWindowAndAnUnwiredNotStaysLow()
        {
            // The sequence forgets partial progress after 1 s, which the 1.5 s press below
            // exceeds.
            var graph = new LogicGraph { SequenceResetSeconds = 1f };
            for (int id = 1; id <= 3; id++) graph.AddNode(id, LogicNodeKind.Source);
            graph.AddNode(4, LogicNodeKind.Sequence);
            graph.AddNode(5, LogicNodeKind.Not);
            // Source n feeds sequence port n - 1, so the required order is 1, 2, 3.
            for (int id = 1; id <= 3; id++) graph.Connect(id, 4, id - 1);

            // A press is one tick with the source high for the given time, then a zero-length tick
            // with it low, so the release adds no time toward the window.
            void Press(int id, float delta)
            {
                graph.SetSource(id, true);
                graph.Tick(delta);
                graph.SetSource(id, false);
                graph.Tick(0f);
            }

            Press(1, 0.1f);
            Press(3, 0.1f);                                    // out of order: back to the start
            Assert.Equal(0, graph.SequenceProgressOf(4));
            Press(1, 0.1f);
            Press(2, 0.1f);
            Press(3, 1.5f);                                    // the window ran out first
            Assert.False(graph.OutputOf(4));
            Press(1, 0.1f);
            Press(2, 0.1f);
            Press(3, 0.1f);
            Assert.True(graph.OutputOf(4));
            Press(3, 0.1f);
            Assert.True(graph.OutputOf(4));                    // latched
            // The NOT node has no input wired, and its output stays false rather than inverting to
            // true.
            Assert.False(graph.OutputOf(5));

            graph.Connect(5, 5, 0);                            // a NOT feeding itself must still settle
            graph.Tick(0.1f);
            // Reset clears the latch, so the finished sequence no longer drives its output.
            graph.Reset();
            Assert.False(graph.OutputOf(4));
        }

        /// <summary>
        /// A sensor whose reading is the Pressed field, whatever the delta.
        /// </summary>
        private sealed class Sensor : ILogicSensor
        {
            public bool Pressed;
            public bool Sense(float deltaSeconds) => Pressed;
        }

        /// <summary>
        /// An actuator that records the last value it was driven with.
        /// </summary>
        private sealed class Actuator : ILogicActuator
        {
            public bool Driven;
            public void SetDriven(bool driven) => Driven = driven;
        }
    }
}
