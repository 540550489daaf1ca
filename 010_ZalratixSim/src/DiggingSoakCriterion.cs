/*
 * Runs a headless acceptance pass for digging and reports its measurements and failures in one
 * `Result`. `Run` works in a fixed order. It clears the named save and opens a stored world with a
 * claim east of centre. It times a cold load of the chunks the planned excavation touches, digs
 * column by column with saves at the halfway point and the end, and checks claim and bedrock
 * refusals on the live world. It then restarts twice, confirming the excavation each time, and
 * finally re-times the same chunk loads and bounds the chunk file size. Failures collect as
 * "category: detail" strings, at most one per category, and `Passed` is set only at the very end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Zalratix.Claims;
using Zalratix.Config;
using Zalratix.World;
using UnityEngine;

namespace Zalratix.Sim
{
    /// <summary>
    /// W8 acceptance for digging, measured headlessly: dig, save, restart,
    /// confirm the excavation is still there, and confirm a claim refuses edits
    /// from the side and from below and that the world floor cannot be removed.
    /// </summary>
    public static class DiggingSoakCriterion
    {
        /// <summary>
        /// Filled in by `Run` as it goes; any field that a step never reaches keeps its default of
        /// zero.
        /// </summary>
        public sealed class Result
        {
            public bool Passed;
            /// <summary>
            /// At most one entry per category, because `Fail` drops a second message whose category
            /// prefix is already present.
            /// </summary>
            public readonly List<string> Failures = new List<string>();

            /// <summary>
            /// Counts only digs that actually removed something, so it can fall short of the
            /// planned target count.
            /// </summary>
            public int VoxelsDug;
            public int Restarts;
            public int ChunksTouched;
            public int SnapshotsWritten;

            /// <summary>Cells of the claim wall that were refused from the side.</summary>
            public int RefusedFromTheSide;

            /// <summary>Cells under the claim's floor that were refused.</summary>
            public int RefusedFromBelow;

            /// <summary>Cuts aimed at the world floor that left it in place.</summary>
            public int RefusedBedrock;

            /// <summary>World save size halfway through the digging, then at the end.</summary>
            public long SaveBytesAtHalf;
            public long SaveBytesAtEnd;

            /// <summary>
            /// The largest chunk file on disk, against the bound that
            /// snapshotting and retention allow it.
            /// </summary>
            public long LargestChunkFileBytes;
            /// <summary>
            /// Computed in `MeasureFiles` from retention and threshold settings, not measured.
            /// </summary>
            public long LargestChunkFileBudget;

            /// <summary>
            /// Residency time for the chunks the dig touched, against the cost
            /// of loading the same chunks untouched.
            /// </summary>
            public double UntouchedLoadMs;
            public double DugLoadMs;

            /// <summary>
            /// For example, 2,880,000 B saved over 5,760 dug voxels gives 500 B/voxel. With nothing
            /// dug it reports zero instead of dividing by zero.
            /// </summary>
            public double BytesPerVoxel =>
                VoxelsDug <= 0 ? 0.0 : (double)SaveBytesAtEnd / VoxelsDug;

            public override string ToString()
            {
                StringBuilder text = new StringBuilder();
                text.AppendLine(Passed ? "W8 digging soak: PASS" : "W8 digging soak: FAIL");
                text.AppendLine(
                    $"  dug {VoxelsDug} voxel(s) across {ChunksTouched} chunk(s), " +
                    $"restarts {Restarts}/{RequiredRestarts}, {SnapshotsWritten} snapshot(s)");
                text.AppendLine(
                    $"  claim refusals: {RefusedFromTheSide} from the side, " +
                    $"{RefusedFromBelow} from below, {RefusedBedrock} at bedrock");
                text.AppendLine(
                    $"  save {SaveBytesAtHalf} B at half → {SaveBytesAtEnd} B at end " +
                    $"({BytesPerVoxel:F2} B/voxel)");
                text.AppendLine(
                    $"  largest chunk file {LargestChunkFileBytes} B " +
                    $"(bound {LargestChunkFileBudget} B)");
                text.AppendLine(
                    $"  chunk load: {UntouchedLoadMs:F1} ms untouched → {DugLoadMs:F1} ms excavated");
                // Failures print in the order they were first recorded, one per category.
                for (int index = 0; index < Failures.Count; index++)
                {
                    text.AppendLine($"  ! {Failures[index]}");
                }
                return text.ToString();
            }
        }

        /// <summary>
        /// The excavation is a square of 24 by 24 columns, each up to 10 voxels deep, so at most
        /// 5,760 targets.
        /// </summary>
        public const int DigWidth = 24;
        public const int DigDepth = 10;
        /// <summary>
        /// Sets the number of restart cycles in `Run` and the denominator printed in the report.
        /// </summary>
        public const int RequiredRestarts = 2;

        public static Result Run(WorldSettings settings, string worldName, Vector3Int claimSize)
        {
            Result result = new Result();
            // Called before any world is opened, so the stored world opened below is not the one
            // left by an earlier run under the same name.
            WorldPersistence.Delete(worldName);

            Vector3Int size = settings.SizeInVoxels;
            int centreX = size.x / 2;
            int centreZ = size.z / 2;
            ClaimRegistry claims = new ClaimRegistry(claimSize, size);

            // A claim, anchored at a chest on the surface.
            Vector3Int chest = new Vector3Int(centreX + 64, 0, centreZ);
            // A non-empty world name makes `WorldSim` open persistence and get a store. Seed 0
            // matches the seed used by `TimeColdResidency` and `RestartFromSave`, so every
            // reopened world regenerates the same terrain.
            WorldSim probe = new WorldSim(settings, seedOverride: 0, worldName);
            chest.y = probe.World.SurfaceHeight(chest.x, chest.z);
            // The claim is registered to "owner", and `CheckClaimHolds` later asks on behalf of
            // "raider", so edits inside the claim are expected to be refused.
            claims.Restore(1, "owner", chest);

            // The excavation sits beside the claim.
            Vector3Int digMin = new Vector3Int(centreX - 12, 0, centreZ - 12);
            List<Vector3Int> targets = PlanExcavation(probe.World, digMin);

            // A set, so columns sharing a chunk count that chunk once in `ChunksTouched` and in
            // both timings.
            HashSet<Vector3Int> touched = new HashSet<Vector3Int>();
            for (int index = 0; index < targets.Count; index++)
            {
                touched.Add(probe.World.ChunkOf(targets[index].x, targets[index].y, targets[index].z));
            }
            result.ChunksTouched = touched.Count;
            // Saving before the baseline timing lets the untouched load read the same kind of
            // stored world that the later excavated load reads.
            probe.Save();

            result.UntouchedLoadMs = TimeColdResidency(settings, worldName, touched);

            for (int index = 0; index < targets.Count; index++)
            {
                // The tick is advanced before every dig, so each edit is stamped with its own
                // tick.
                probe.World.CurrentTick++;
                // `Dig` returns air for cells that were already air, are not terrain or nodes, or
                // whose removal the world refused. None of those count as dug.
                if (probe.Dig(targets[index]) != VoxelType.Empty)
                {
                    result.VoxelsDug++;
                }

                // Taken once, right after the middle dig. With 5,760 targets that is the dig at
                // index 2,880.
                if (index == targets.Count / 2)
                {
                    result.SaveBytesAtHalf = probe.Save();
                }
            }
            result.SaveBytesAtEnd = probe.Save();
            // Zero when the probe has no store.
            result.SnapshotsWritten = probe.Store?.SnapshotsWritten ?? 0;

            if (result.VoxelsDug < targets.Count)
            {
                Fail(result, "dig",
                    $"only {result.VoxelsDug} of {targets.Count} planned voxels came out");
            }

            // A level that never compacts soaks nothing interesting.
            if (result.SnapshotsWritten == 0)
            {
                Fail(result, "snapshot",
                    "no chunk crossed the snapshot threshold, so compaction was never exercised — " +
                    "dig more, or lower the threshold");
            }

            // Runs on the live probe before any restart, so any edit the bedrock probes were
            // allowed to make would go into the world that is then saved and restarted.
            CheckClaimHolds(probe, claims, chest, result);

            for (int cycle = 0; cycle < RequiredRestarts; cycle++)
            {
                // Each cycle reopens from what was saved and then checks every target again;
                // `Restarts` records completed cycles.
                probe.RestartFromSave();
                result.Restarts = cycle + 1;
                CheckExcavationSurvived(probe, targets, digMin, result, cycle + 1);
            }

            // Flush what the restarts left, so the timed reload reads it from the store.
            probe.Save();

            result.DugLoadMs = TimeColdResidency(settings, worldName, touched);
            // `MeasureFiles` saves once more and overwrites `SaveBytesAtEnd` with that final size.
            MeasureFiles(probe, settings, result);

            if (result.LargestChunkFileBytes > result.LargestChunkFileBudget)
            {
                Fail(result, "save size",
                    $"a chunk file reached {result.LargestChunkFileBytes} B, past the " +
                    $"{result.LargestChunkFileBudget} B that snapshotting and retention " +
                    "bound it to — history is not being retired");
            }

            // Reloading changed chunks must stay the same order of work as the
            // untouched world.
            double tolerance = Mathf.Max(20f, (float)result.UntouchedLoadMs * 6f);
            // The budget is six times the untouched time, with a 20 ms floor. An untouched time of
            // 5 ms allows 30 ms, while 2 ms still allows 20 ms.
            if (result.DugLoadMs > tolerance)
            {
                Fail(result, "load time",
                    $"excavated chunks took {result.DugLoadMs:F1} ms against " +
                    $"{result.UntouchedLoadMs:F1} ms untouched (budget {tolerance:F1} ms)");
            }

            result.Passed = result.Failures.Count == 0;
            return result;
        }

        /// <summary>
        /// Target order is dig order: z rows outer, x within a row, then top down within each
        /// column. For example, a column whose `SurfaceHeight` is 40 yields y from 39 down to 30.
        /// </summary>
        private static List<Vector3Int> PlanExcavation(VoxelWorld world, Vector3Int min)
        {
            // Every column of a square, dug down from the surface to a fixed
            // depth or until bedrock.
            List<Vector3Int> result = new List<Vector3Int>(DigWidth * DigWidth * DigDepth);
            for (int dz = 0; dz < DigWidth; dz++)
            {
                for (int dx = 0; dx < DigWidth; dx++)
                {
                    int x = min.x + dx;
                    int z = min.z + dz;
                    int surface = world.SurfaceHeight(x, z) - 1;
                    for (int depth = 0; depth < DigDepth; depth++)
                    {
                        int y = surface - depth;
                        // Stops the column at the first bedrock layer, so columns near the floor
                        // contribute fewer than `DigDepth` cells and bedrock is never a target.
                        if (VoxelWorld.IsBedrock(y))
                        {
                            break;
                        }
                        result.Add(new Vector3Int(x, y, z));
                    }
                }
            }
            return result;
        }

        private static void CheckClaimHolds(
            WorldSim sim, ClaimRegistry claims, Vector3Int chest, Result result)
        {
            // Without the claim there is nothing to test. The early return also skips the bedrock
            // probes, so `RefusedBedrock` stays zero.
            Claim claim = claims.ClaimAt(chest);
            if (claim == null)
            {
                Fail(result, "claim", "the claim under test was not registered");
                return;
            }

            // From the side: a row running into the claim at the chest's own height.
            BoundsInt volume = claim.Volume;
            // The row starts 8 cells west of the claim at the chest's row, so it crosses open
            // ground first. Each cell must be refused exactly when it lies inside the claim.
            for (int x = volume.xMin - 8; x < volume.xMax; x++)
            {
                Vector3Int inside = new Vector3Int(x, chest.y, chest.z);
                bool isClaimed = claim.Contains(inside);
                bool canEdit = claims.CanEdit("raider", inside);
                if (isClaimed && canEdit)
                {
                    Fail(result, "claim from the side",
                        $"{inside} is inside the claim and was diggable");
                    break;
                }
                // Open ground must stay editable; otherwise refusals inside the claim would prove
                // nothing.
                if (!isClaimed && !canEdit)
                {
                    Fail(result, "open ground", $"{inside} is outside every claim and was refused");
                    break;
                }
                if (isClaimed)
                {
                    result.RefusedFromTheSide++;
                }
            }

            // From below: a column rising up through the claim's floor.
            for (int y = Mathf.Max(1, volume.yMin - 8); y < volume.yMax; y++)
            {
                // The column starts at y 1 or higher, never at the world floor. Cells under the
                // claim but outside its volume are not required to be refused.
                Vector3Int below = new Vector3Int(chest.x, y, chest.z);
                if (claim.Contains(below) && claims.CanEdit("raider", below))
                {
                    Fail(result, "claim from below", $"{below} is under the claim's floor and was diggable");
                    break;
                }
                if (claim.Contains(below))
                {
                    result.RefusedFromBelow++;
                }
            }

            // Either count at zero means one of the two approach directions tested nothing.
            if (result.RefusedFromTheSide == 0 || result.RefusedFromBelow == 0)
            {
                Fail(result, "claim coverage",
                    "the tunnels never reached the claim, so nothing was refused");
            }

            // Bedrock: clearing the floor of the world must be refused.
            Vector3Int size = sim.World.SizeInVoxels;
            // Eight probes at y 0, stepping x by 7 and z by 11 from the centre; probe 3, for
            // instance, lands at (cx + 21, cz + 33). A probe passes only if `SetVoxel` reports no
            // change and the voxel still reads as solid afterwards.
            for (int bursts = 0; bursts < 8; bursts++)
            {
                int x = size.x / 2 + bursts * 7;
                int z = size.z / 2 + bursts * 11;
                if (sim.World.SetVoxel(x, 0, z, VoxelType.Empty))
                {
                    Fail(result, "bedrock", $"the world floor at ({x}, {z}) was removed");
                    break;
                }
                if (sim.World.SampleVoxel(x, 0, z) == VoxelType.Empty)
                {
                    Fail(result, "bedrock", $"the world floor at ({x}, {z}) is missing");
                    break;
                }
                result.RefusedBedrock++;
            }
        }

        /// <summary>
        /// Reports only the first problem per restart and returns, so one lost voxel hides any
        /// others.
        /// </summary>
        private static void CheckExcavationSurvived(
            WorldSim sim, List<Vector3Int> targets, Vector3Int digMin, Result result, int restart)
        {
            // Every dug voxel must still read as air after the restart.
            for (int index = 0; index < targets.Count; index++)
            {
                Vector3Int target = targets[index];
                VoxelType now = sim.World.SampleVoxel(target.x, target.y, target.z);
                if (now != VoxelType.Empty)
                {
                    Fail(result, "lost excavation",
                        $"{target} was dug out but reads {now} after restart {restart}");
                    return;
                }
            }

            // And a sample of the excavation's columns still has ground at the surface.
            for (int dz = 0; dz < DigWidth; dz += 7)
            {
                // Steps of 7 sample offsets 0, 7, 14 and 21 on each axis, which gives 16 columns.
                for (int dx = 0; dx < DigWidth; dx += 7)
                {
                    int x = digMin.x + dx;
                    int z = digMin.z + dz;
                    // The surface is recomputed after the dig, so this checks the new floor of
                    // each excavated column rather than the original ground.
                    int surface = sim.World.SurfaceHeight(x, z) - 1;
                    // Columns whose surface sits below y 1 have no floor above bedrock to check
                    // and are skipped.
                    if (surface < 1)
                    {
                        continue;
                    }
                    if (!sim.World.SampleVoxel(x, surface, z).IsOpaque())
                    {
                        Fail(result, "lost ground",
                            $"the floor under the excavation at ({x}, {z}) is air after restart {restart}");
                        return;
                    }
                }
            }
        }

        private static void MeasureFiles(WorldSim sim, WorldSettings settings, Result result)
        {
            result.SaveBytesAtEnd = sim.Save();

            // What one chunk file is allowed to be: every snapshot the store
            // keeps at eight bytes a cell, plus the diff records up to the
            // snapshot threshold.
            int cellsInChunk = settings.ChunkSize * settings.ChunkSize * settings.ChunkSize;
            // For example, a chunk size of 32 gives 32,768 cells. A retention of 2 then allows
            // 524,288 B of snapshots, and a threshold of 1,000 allows 24,000 B of diff records,
            // for 548,288 B in all.
            result.LargestChunkFileBudget =
                (long)settings.ChunkSnapshotRetention * cellsInChunk * 8L +
                (long)settings.ChunkSnapshotThreshold * 24L;

            // With no store, `LargestChunkFileBytes` stays zero and the size check in `Run` always
            // passes.
            if (sim.Store == null)
            {
                return;
            }
            // Keeps the largest length among stored chunk files that exist on disk; listed chunks
            // with no file are ignored.
            foreach (Vector3Int chunk in sim.Store.StoredChunks())
            {
                string file = sim.Store.PathOf(chunk);
                FileInfo info = new FileInfo(file);
                if (info.Exists && info.Length > result.LargestChunkFileBytes)
                {
                    result.LargestChunkFileBytes = info.Length;
                }
            }
        }

        /// <summary>
        /// Opens a separate world from the save each time. The stopwatch starts after `Open`
        /// returns, so only the `EnsureResident` calls for the given chunks are timed.
        /// </summary>
        private static double TimeColdResidency(
            WorldSettings settings, string worldName, HashSet<Vector3Int> chunks)
        {
            WorldPersistence.Opened opened = WorldPersistence.Open(worldName, settings, seedOverride: 0);
            Stopwatch timer = Stopwatch.StartNew();
            foreach (Vector3Int chunk in chunks)
            {
                opened.World.EnsureResident(chunk);
            }
            timer.Stop();
            return timer.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// The first detail recorded for a category wins. The colon in the prefix check keeps a
        /// category from matching a longer one that starts with the same words.
        /// </summary>
        private static void Fail(Result result, string category, string detail)
        {
            for (int index = 0; index < result.Failures.Count; index++)
            {
                if (result.Failures[index].StartsWith(category + ":", StringComparison.Ordinal))
                {
                    return;
                }
            }
            result.Failures.Add(category + ": " + detail);
        }
    }
}
