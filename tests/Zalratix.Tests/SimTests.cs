/*
 * Runs the world and digging soak criteria on a small fixed-seed world and checks a bot pilot
 * steering a raider body across a floor cube. Each soak returns a result whose pass flag is
 * asserted, and whose text is shown when the assertion fails.
 */
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.RaiderController;
using Zalratix.Sim;

namespace Zalratix.Tests
{
    /// <summary>The headless world simulation's soak criteria and the bot pilot, as a harness runs them.</summary>
    public sealed class SimTests : SceneTest
    {
        /// <summary>
        /// A 16-chunk world 48 voxels high with seed 4321, built new for each test so both soaks
        /// start from the same settings.
        /// </summary>
        private static WorldSettings SmallWorld()
        {
            var settings = new WorldSettings();
            settings.Configure(sizeInChunks: 16, heightInVoxels: 48, streamRadiusChunks: 7, unloadPaddingChunks: 1,
                chunkBuildsPerTick: 64, seed: 4321);
            return settings;
        }

        [Fact]
        public void TheWorldSoakWalksMinesPlacesAndRestartsWithNothingLost()
        {
            WorldSoakCriterion.Result result = WorldSoakCriterion.Run(SmallWorld(), walkSpeed: 30f);
            Assert.True(result.Passed, result.ToString());
        }

        [Fact]
        public void TheDiggingSoakKeepsItsExcavationAndTheClaimAndBedrockHold()
        {
            DiggingSoakCriterion.Result result = DiggingSoakCriterion.Run(SmallWorld(), "soak", new Vector3Int(48, 24, 48));
            Assert.True(result.Passed, result.ToString());
            // Passing is not enough: the digging soak must also have refused at least one edit
            // from the side, one from below and one on bedrock, so that each refusal path runs.
            Assert.True(result.RefusedFromTheSide > 0 && result.RefusedFromBelow > 0 && result.RefusedBedrock > 0);
        }

        [Fact]
        public void ABotPilotWalksARaiderBodyToEachOfItsTargets()
        {
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.localScale = new Vector3(60f, 1f, 60f);
            var raider = new GameObject("Bot", typeof(CharacterController));
            raider.transform.position = new Vector3(0f, 0.6f, 0f);
            var config = ScriptableObject.CreateInstance<GameConfig>();
            var body = new RaiderBody(raider.GetComponent<CharacterController>(), config.Movement, config.Items);
            body.ApplyCapsuleFromConfig();

            var pilot = new BotPilot(new BotItinerary().WalkTo(new Vector3(10f, 0f, 0f)).Wait(0.5f).WalkTo(new Vector3(10f, 0f, 10f)));
            // At most 600 ticks of 1/30 s, which is twenty seconds of simulated time; the loop
            // stops early once the pilot reports it has finished.
            for (uint tick = 0; tick < 600 && !pilot.IsFinished; tick++)
            {
                // The pilot turns the current position into input and the body moves by that
                // input, so the next step sees where this one ended.
                RaiderInput input = pilot.Step(raider.transform.position, tick, 1f / 30f);
                body.Step(ref input, 1f / 30f);
            }

            Assert.True(pilot.IsFinished);
            Assert.False(pilot.IsStuck);
            // The floor cube is one unit thick at the origin, so its top is at y 0.5; the last
            // target (10, 0, 10) is therefore checked at that height, within 1.5 m.
            Assert.True(Vector3.Distance(raider.transform.position, new Vector3(10f, 0.5f, 10f)) < 1.5f);
            Assert.True(body.Grounded);
        }
    }
}
