/*
 * Checks voxel world persistence directly, without a scene: saving and reopening, with a failed
 * chunk write in between, and edits that are refused and never reach the diff. It also covers
 * chunk logs compacted by snapshots and rebuilt at an earlier tick, the log decoder on bad input,
 * and migration of a flat legacy save. Worlds are made with Make.World and saved by name under the
 * test's persistence folder.
 */
using System.IO;
using UnityEngine;
using Xunit;
using Zalratix.World;

namespace Zalratix.Tests
{
    public sealed class WorldTests : SceneTest
    {
        [Fact]
        public void DugVoxelIsKeptWhenTheWorldIsSavedAndReopened()
        {
            var settings = Make.World();
            var opened = WorldPersistence.Open("w", settings);
            Assert.True(opened.IsNew);
            VoxelWorld world = opened.World;
            // top is one below the surface height at (20, 20); the voxel under it is recorded to
            // show that only the dug voxel changes.
            int x = 20, z = 20, top = world.SurfaceHeight(x, z) - 1;
            VoxelType below = world.SampleVoxel(x, top - 1, z);

            // The tick set here is stored with the change and read back as 7 after reopening.
            world.CurrentTick = 7;
            Assert.True(world.SetVoxel(x, top, z, VoxelType.Empty));
            // A chunk that cannot be written fails the save and keeps its change for the next one.
            string chunkFile = ((WorldStore)world.History).PathOf(world.ChunkOf(x, top, z));
            // A directory in place of the chunk file makes its write fail, so Save returns null;
            // once the directory is removed, the next Save succeeds with the same change still
            // pending.
            Directory.CreateDirectory(chunkFile);
            Assert.Null(WorldPersistence.Save("w", world, 3.5));
            Directory.Delete(chunkFile);
            Assert.NotNull(WorldPersistence.Save("w", world, 3.5));

            var reopened = WorldPersistence.Open("w", settings);
            Assert.False(reopened.IsNew);
            // The sim time passed to Save comes back unchanged.
            Assert.Equal(3.5, reopened.SimTime);
            Assert.Equal(7, reopened.World.CurrentTick);
            Assert.Equal(VoxelType.Empty, reopened.World.SampleVoxel(x, top, z));
            Assert.True(reopened.World.Diff.TryGetChange(new Vector3Int(x, top, z), out _, out long tick));
            Assert.Equal(7, tick);
            Assert.Equal(below, reopened.World.SampleVoxel(x, top - 1, z));
            // The resident path (generate, then history, then diff) agrees with sampling.
            reopened.World.EnsureResident(reopened.World.ChunkOf(x, top, z));
            Assert.Equal(VoxelType.Empty, reopened.World.GetVoxel(x, top, z));

            // A header written by a newer build is refused, not taken for a new world.
            string header = WorldPersistence.HeaderPathFor("w");
            // The text replace matches the header's exact JSON, with no space after the colon, and
            // turns format version 2 into 3.
            File.WriteAllText(header, File.ReadAllText(header).Replace("\"FormatVersion\":2", "\"FormatVersion\":3"));
            Assert.Throws<InvalidDataException>(() => WorldPersistence.Open("w", settings));
        }

        [Fact]
        public void EditsOnBedrockOutsideTheWorldOrToTheSameTypeNeverReachTheDiff()
        {
            var world = new VoxelWorld(Make.World());
            int top = world.SurfaceHeight(5, 5) - 1;

            // An edit on bedrock, at a negative x, or to the type already there each return false.
            Assert.False(world.SetVoxel(5, VoxelWorld.BedrockTopY, 5, VoxelType.Empty));
            Assert.False(world.SetVoxel(-1, top, 5, VoxelType.Empty));
            Assert.False(world.SetVoxel(5, top, 5, world.SampleVoxel(5, top, 5)));
            Assert.Equal(0, world.Diff.Count);
            // Chunk coordinates round toward negative: x -1 and z -16 fall in chunk -1, not 0,
            // while y 15 stays in chunk 0.
            Assert.Equal(new Vector3Int(-1, 0, -1), world.ChunkOf(-1, 15, -16));
        }

        [Fact]
        public void SnapshotsCompactAChunkLogAndAnEarlierTickCanStillBeRebuilt()
        {
            // With a snapshot threshold of 2, the second save compacts the chunk's log and writes
            // exactly one snapshot.
            var settings = Make.World(snapshotThreshold: 2);
            VoxelWorld world = WorldPersistence.Open("r", settings).World;
            int top = world.SurfaceHeight(3, 3) - 1;
            var a = new Vector3Int(3, top, 3);
            var b = new Vector3Int(4, top, 3);
            VoxelType original = world.SampleVoxel(b.x, b.y, b.z);

            world.CurrentTick = 1;
            world.SetVoxel(a, VoxelType.Empty);
            WorldPersistence.Save("r", world);
            world.CurrentTick = 2;
            world.SetVoxel(b, VoxelType.Decorative);
            WorldPersistence.Save("r", world);

            var store = (WorldStore)world.History;
            Assert.Equal(1, store.SnapshotsWritten);
            string[] lines = File.ReadAllLines(store.PathOf(world.ChunkOf(3, top, 3)));
            // After compaction the chunk file's first line begins with tick 1 and its second with
            // S, a snapshot.
            Assert.Equal(new[] { "1", "S" }, new[] { lines[0].Split(' ')[0], lines[1].Split(' ')[0] });

            // Rebuilding at tick 1 replays only up to that tick, so a is dug while b still has its
            // original type.
            VoxelWorld atTick1 = WorldPersistence.RebuildAt("r", settings, 1);
            Assert.Equal(VoxelType.Empty, atTick1.SampleVoxel(a.x, a.y, a.z));
            Assert.Equal(original, atTick1.SampleVoxel(b.x, b.y, b.z));
            VoxelWorld now = WorldPersistence.Open("r", settings).World;
            Assert.Equal(VoxelType.Decorative, now.SampleVoxel(b.x, b.y, b.z));
        }

        [Fact]
        public void ChunkLogDecodeSkipsBadLinesAndReplaysSnapshotsThenRecords()
        {
            var snapshot = new[] { VoxelType.Empty, VoxelType.Empty, VoxelType.Soil, VoxelType.Soil,
                VoxelType.Soil, VoxelType.Solid, VoxelType.Empty, VoxelType.Empty };
            // Worked trace: a snapshot at tick 4, then a record at tick 5 setting index 0 to
            // Grass. Then come five malformed lines: garbage, index 8 in an 8-voxel chunk, type 9,
            // a short snapshot, and a run past the end. A CRLF record at tick 8 sets index 7, and
            // an unterminated record at tick 9 is dropped as a truncated tail.
            string text = ChunkLogCodec.EncodeSnapshot(4, snapshot)
                + ChunkLogCodec.EncodeRecord(5, 0, VoxelType.Grass)
                + "garbage\n" + "6 8 1\n" + "6 1 9\n" + "S 7 1*4\n"   // bad line, index, type, short snapshot
                + "S 7 1*4.1*2147483647\n"                               // a run count past the end
                + "8 7 1\r\n" + "9 6 1";                                // CRLF is fine, the tail is unterminated

            // 8 is the number of voxels the decoder checks indices and snapshot lengths against.
            ChunkLog log = ChunkLogCodec.Decode(text, 8);
            Assert.Equal(5, log.MalformedLines);
            Assert.True(log.TruncatedTail);
            Assert.Equal(1, log.SnapshotCount);
            Assert.Equal(2, log.RecordCount);

            var voxels = new VoxelType[8];
            var ticks = new long[8];
            // Replay applies the snapshot first, then the records in order.
            log.ReplayInto(voxels, ticks);
            Assert.Equal(new[] { VoxelType.Grass, VoxelType.Empty, VoxelType.Soil, VoxelType.Soil,
                VoxelType.Soil, VoxelType.Solid, VoxelType.Empty, VoxelType.Solid }, voxels);
            // Every voxel takes tick 4 from the snapshot, except index 0 (tick 5, Grass) and index
            // 7 (tick 8); index 6 keeps tick 4 because the tick 9 record was dropped.
            Assert.Equal(new long[] { 5, 4, 4, 4, 4, 4, 4, 8 }, ticks);
        }

        [Fact]
        public void AFlatV1SaveIsMigratedOnceAndAMisalignedSaveIsRefused()
        {
            var settings = Make.World();
            // The terrain generator is given seed 99 to match the legacy save's seed.
            var world = new VoxelWorld(settings, new TerrainGenerator(settings, 99));
            int top = world.SurfaceHeight(9, 9) - 1;
            // A legacy flat save holding one dug voxel at tick 12, stored as parallel coordinate
            // and type lists.
            var legacy = new WorldSaveData { FormatVersion = WorldSaveData.LegacyFlatVersion, Seed = 99, Tick = 12 };
            legacy.DiffX.Add(9); legacy.DiffY.Add(top); legacy.DiffZ.Add(9); legacy.DiffType.Add((int)VoxelType.Empty);
            Directory.CreateDirectory(WorldPersistence.Folder);
            File.WriteAllText(WorldPersistence.LegacyPathFor("old"), JsonUtility.ToJson(legacy));

            // The first Open reports a migration; the second reads the store the migration wrote,
            // so it reports none and still finds the tick and the dug voxel.
            var migrated = WorldPersistence.Open("old", settings);
            Assert.True(migrated.Migrated);
            Assert.Equal(99, migrated.World.Seed);
            var again = WorldPersistence.Open("old", settings);
            Assert.False(again.Migrated);
            Assert.Equal(12, again.World.CurrentTick);
            Assert.Equal(VoxelType.Empty, again.World.SampleVoxel(9, top, 9));

            // With the type list cleared, the lists no longer line up, so Restore returns false
            // and leaves the diff with its one earlier entry.
            legacy.DiffType.Clear();
            var diff = new WorldDiff(settings.ChunkSize);
            diff.Set(Vector3Int.one, VoxelType.Soil);
            Assert.False(WorldPersistence.Restore(legacy, diff));
            Assert.Equal(1, diff.Count);
        }
    }
}
