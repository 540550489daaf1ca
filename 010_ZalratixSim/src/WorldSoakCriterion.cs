using System;
using System.Collections.Generic;
using System.Text;
using Zalratix.Config;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// "A customer walking two kilometres doesn't notice the seams."
    ///
    /// That is the A6 criterion. The soak walks <see cref="LegMetres"/> around the middle of
    /// the map, mining nodes and placing voxels as it goes, restarts from the save along the
    /// way, and checks that everything it changed reads back the same afterwards.
    /// </summary>
    public static class WorldSoakCriterion
    {
        public const float LegMetres = 2000f;
        public const int RequiredNodes = 50;
        public const float NoPopInMetres = 100f;
        public const int RequiredRestarts = 2;

        public sealed class Result
        {
            public bool Passed;

            public int MetresWalked;
            public int NodesMined;
            public int VoxelsPlaced;
            public int Restarts;
            public int DiffsAtEnd;
            public int ChunksLoaded;
            public int ChunksEvicted;
            public int SimSteps;

            public readonly List<string> Failures = new List<string>();

            public override string ToString()
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine(Passed ? "A6 world soak: PASS" : "A6 world soak: FAIL");
                text.AppendLine($"  walked {MetresWalked} m, mined {NodesMined}/{RequiredNodes} node(s), " +
                                $"placed {VoxelsPlaced}, restarts {Restarts}/{RequiredRestarts}");
                text.AppendLine($"  {DiffsAtEnd} diff(s) survived; {ChunksLoaded} chunk load(s), " +
                                $"{ChunksEvicted} evict(s) over {SimSteps} step(s)");
                for (int index = 0; index < Failures.Count; index++)
                    text.AppendLine($"  ! {Failures[index]}");
                return text.ToString();
            }
        }

        public static Result Run(WorldSettings settings, float walkSpeed, int seedOverride = 0)
        {
            Result result = new Result();
            WorldSim sim = new WorldSim(settings, seedOverride, null);

            Vector3Int size = settings.SizeInVoxels;
            float voxel = settings.VoxelSize;
            float centreX = size.x * 0.5f * voxel;
            float centreZ = size.z * 0.5f * voxel;

            // Four waypoints at the corners of a square around the map centre, at most 250 m
            // out and kept 48 m inside the edge. The walk cycles through them in turn.
            float outRadial = Mathf.Min(250f, centreX - 48f);
            Vector3[] headings =
            {
                new Vector3(centreX + outRadial, 0f, centreZ - outRadial),
                new Vector3(centreX + outRadial, 0f, centreZ + outRadial),
                new Vector3(centreX - outRadial, 0f, centreZ + outRadial),
                new Vector3(centreX - outRadial, 0f, centreZ - outRadial),
            };

            Vector3 position = sim.SurfacePoint(centreX, centreZ);
            sim.SetViewerPosition(position);
            sim.StepUntilSettled(8192);

            // What every voxel the walk changed should read back as after a restart.
            Dictionary<Vector3Int, VoxelType> expected = new Dictionary<Vector3Int, VoxelType>();

            // Distance per tick is speed times tick length, so at 5 m/s and a 0.05 s tick each
            // step covers 0.25 m and the leg takes 8000 steps.
            float stepSize = walkSpeed * sim.Clock.TickDelta;
            float walked = 0f;
            float sinceActivity = 0f;     // metres since the last mining attempt
            int target = 0;

            // The loop also ends once eight distinct failure categories are recorded, so a badly
            // broken world cannot spin for the full leg.
            while (walked < LegMetres && result.Failures.Count < 8)
            {
                Vector3 goal = headings[target];
                Vector3 toGoal = new Vector3(goal.x - position.x, 0f, goal.z - position.z);

                // On arrival the walker turns to the next corner without stepping or counting
                // distance; if the corners were within one step of each other this would cycle
                // forever.
                if (toGoal.magnitude <= stepSize)
                {
                    // Corners are visited in order and wrap back to the first after the fourth.
                    target = (target + 1) % headings.Length;     // there, set a new course
                    continue;
                }

                Vector3 delta = toGoal.normalized * stepSize;
                position = sim.SurfacePoint(position.x + delta.x, position.z + delta.z);
                sim.SetViewerPosition(position);
                sim.Step();

                walked += stepSize;
                sinceActivity += stepSize;
                result.SimSteps++;

                // The first 64 steps are exempt so streaming can catch up after the initial
                // placement before pop-in counts as a failure.
                if (result.SimSteps > 64 && !sim.IsStreamedWithin(position, NoPopInMetres))
                    Fail(result, "pop-in",
                         $"something inside {NoPopInMetres} m of {Describe(position)} was not resident");

                if (!sim.GroundIsLoadedUnder(position + Vector3.up))
                    Fail(result, "fall-through", $"no loaded ground under {Describe(position)}");

                // Mine as it goes: dig up the nearest node within reach about every two metres
                // walked, until enough nodes have been mined.
                if (sinceActivity >= 2f && result.NodesMined < RequiredNodes)
                {
                    sinceActivity = 0f;
                    Vector3Int dug;
                    VoxelType was = sim.MineNearestNode(position, reachVoxels: 10, out dug);
                    if (was != VoxelType.Empty)
                    {
                        result.NodesMined++;
                        // A mined node must read back as air after every later restart; a later
                        // edit at the same voxel overwrites the expectation.
                        expected[dug] = VoxelType.Empty;
                    }
                }

                // At each further share of the leg, place one voxel above the walker and then
                // restart from the save.
                if (result.Restarts < RequiredRestarts &&
                    walked >= LegMetres * (result.Restarts + 1) / (RequiredRestarts + 1f))
                {
                    Vector3Int placed = sim.VoxelOf(position + Vector3.up * 2f);
                    // Only a placement the world accepted is expected to persist or counted.
                    if (sim.World.SetVoxel(placed, VoxelType.Flammable))
                    {
                        expected[placed] = VoxelType.Flammable;
                        result.VoxelsPlaced++;
                    }

                    sim.RestartFromSave();
                    // The viewer must be set again after restarting, before settling, so the
                    // chunks around the walker are the ones reloaded and checked.
                    sim.SetViewerPosition(position);
                    sim.StepUntilSettled(8192);
                    result.Restarts++;

                    // Every edit any of the above touched, against what it should read back now.
                    foreach (KeyValuePair<Vector3Int, VoxelType> pair in expected)
                    {
                        VoxelType actual = sim.World.SampleVoxel(pair.Key.x, pair.Key.y, pair.Key.z);
                        if (actual != pair.Value)
                            Fail(result, "lost diff",
                                 $"{pair.Key} should be {pair.Value} " +
                                 $"after restart {result.Restarts}, read {actual}");
                    }
                }
            }

            result.MetresWalked = Mathf.RoundToInt(walked);
            result.DiffsAtEnd = sim.World.Diff.Count;
            result.ChunksLoaded = sim.ChunksLoaded;
            result.ChunksEvicted = sim.ChunksEvicted;

            if (result.NodesMined < RequiredNodes)
                Fail(result, "nodes", $"only {result.NodesMined} of {RequiredNodes} nodes were found and mined");
            if (result.Restarts < RequiredRestarts)
                Fail(result, "restarts", $"only {result.Restarts} of {RequiredRestarts} restarts happened");
            // A run where every placement was refused would otherwise pass without ever testing
            // placed voxels.
            if (result.VoxelsPlaced == 0)
                Fail(result, "placement", "no voxels were placed, so placement was never tested");

            result.Passed = result.Failures.Count == 0;
            return result;
        }

        static void Fail(Result result, string category, string detail)
        {
            for (int index = 0; index < result.Failures.Count; index++)
                if (result.Failures[index].StartsWith(category + ":", StringComparison.Ordinal)) return;   // one of each, please
            result.Failures.Add($"{category}: {detail}");
        }

        static string Describe(Vector3 position) => $"({position.x:F0}, {position.y:F0}, {position.z:F0})";
    }
}
