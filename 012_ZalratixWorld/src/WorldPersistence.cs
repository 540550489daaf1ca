using System;
using System.Collections.Generic;
using System.IO;
using Zalratix.Config;
using Zalratix.Diagnostics;
using UnityEngine;
using Log = Zalratix.Diagnostics.Log;

namespace Zalratix.World
{
    /// <summary>
    /// Saves and restores single-player worlds for the menu's Play flow.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A world is a directory: a small header plus one log per changed chunk, kept by
    /// <see cref="WorldStore"/>.
    /// </para>
    /// <para>
    /// <b>Migration.</b>  v1, a whole world in one <c>&lt;name&gt;.json</c>, is still
    /// readable.  Opening a name whose header does not exist but whose flat file does reads
    /// the flat file, writes its changes into the chunk store, and says so in the log.
    /// The flat file is left where it is.
    /// </para>
    /// <para>
    /// The diff arrays carry explicit coordinates in <see cref="WorldSaveData"/>, not an
    /// implicit flat-array layout, so changing <c>chunkSize</c> cannot make an entry mean
    /// the wrong voxel.
    /// </para>
    /// </remarks>
    public static class WorldPersistence
    {
        public const string FolderName = "Worlds";

        /// <summary>The world used when nothing names one.</summary>
        public const string DefaultWorldName = "world";

        /// <summary>
        /// Where the folder is, overridable for tests.  Unset, it is the game's
        /// <c>persistentDataPath</c>.
        /// </summary>
        public static string RootOverride { get; set; }

        /// <summary>
        /// Recomputed on every access, so changing RootOverride takes effect at once.
        /// </summary>
        public static string Folder => string.IsNullOrEmpty(RootOverride)
            ? Path.Combine(Application.persistentDataPath, FolderName)
            : RootOverride;

        /// <summary>
        /// Where world <paramref name="worldName"/>'s chunk store is.  A directory, not a
        /// file: the file that the flat format called "the world" is
        /// <see cref="LegacyPathFor"/>.
        /// </summary>
        public static string DirectoryFor(string worldName)
        {
            // Names are made file-safe here, so two names differing only in invalid characters map
            // to the same world.
            return Path.Combine(Folder, MakeFileSafe(worldName));
        }

        public static string HeaderPathFor(string worldName)
        {
            return Path.Combine(DirectoryFor(worldName), WorldStore.HeaderFileName);
        }

        /// <summary>
        /// The old single-file path, for reading legacy saves and telling whether one exists.
        /// </summary>
        public static string LegacyPathFor(string worldName)
        {
            return Path.Combine(Folder, MakeFileSafe(worldName) + ".json");
        }

        /// <summary>A save of a world's changes, built in memory.</summary>
        public static WorldSaveData Capture(VoxelWorld world, double simTime = 0.0)
        {
            if (world == null)
            {
                throw new ArgumentNullException(nameof(world));
            }

            WorldSaveData data = new WorldSaveData
            {
                Seed = world.Seed,
                ChunkSize = world.ChunkSize,
                SimTime = simTime,
                Tick = world.CurrentTick
            };

            // Changes include voxels set back to Empty, so removed blocks survive a save.
            foreach (VoxelChange change in world.Diff.Changes)
            {
                data.DiffX.Add(change.Voxel.x);
                data.DiffY.Add(change.Voxel.y);
                data.DiffZ.Add(change.Voxel.z);
                data.DiffType.Add((int)change.Type);
            }

            return data;
        }

        /// <summary>Applies a save to a fresh diff, entirely in memory.</summary>
        /// <remarks>
        /// Rejects a save whose parallel arrays disagree, and rejects a save written in a
        /// format this build does not read.
        /// </remarks>
        public static bool Restore(WorldSaveData data, WorldDiff diff)
        {
            if (data == null || diff == null)
            {
                return false;
            }

            // Both the current and the flat format are accepted; a newer one is rejected before
            // anything in diff is cleared.
            if (data.FormatVersion != WorldSaveData.CurrentVersion
                && data.FormatVersion != WorldSaveData.LegacyFlatVersion)
            {
                Debug.LogError(
                    $"[Zalratix] World save is format v{data.FormatVersion}, " +
                    $"this build reads v{WorldSaveData.LegacyFlatVersion}–" +
                    $"v{WorldSaveData.CurrentVersion}. Refusing to load it.");
                return false;
            }

            if (!data.IsWellFormed)
            {
                Debug.LogError(
                    "[Zalratix] World save's diff arrays do not line up; " +
                    "refusing to load a world with holes in it.");
                return false;
            }

            // Cleared only after every check passes, so a rejected save leaves the caller's diff
            // as it was.
            diff.Clear();
            diff.CurrentTick = data.Tick;
            for (int i = 0; i < data.DiffX.Count; i++)
            {
                // Restore, not Set: these changes are not pending, and each gets the save's single
                // tick because the arrays carry no per-change ticks.
                diff.Restore(
                    new Vector3Int(data.DiffX[i], data.DiffY[i], data.DiffZ[i]),
                    (VoxelType)(byte)data.DiffType[i],
                    data.Tick);
            }
            return true;
        }

        /// <summary>
        /// Opens a world by name: its store if it has one, else its legacy file, else a
        /// fresh world waiting to be saved.  A store whose header cannot be read is refused.
        /// </summary>
        public static Opened Open(string worldName, Zalratix.Config.WorldSettings settings, int seedOverride = 0)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            Opened result = new Opened();
            string directory = DirectoryFor(worldName);
            WorldSaveData header = ReadHeader(worldName);
            List<WorldSaveData> migratedChanges = null;

            // A header that is there but unreadable or newer is refused, not taken for a new world
            // whose first save would overwrite it.
            if (header == null && File.Exists(HeaderPathFor(worldName)))
            {
                throw new InvalidDataException($"World '{worldName}' has a header this build cannot read.");
            }

            // A readable header wins; the legacy file is only looked at when there is none.
            if (header == null)
            {
                WorldSaveData legacy = ReadLegacy(worldName);
                if (legacy != null)
                {
                    // The changes are written into the store once the world exists, and the
                    // header only after the chunks it describes.
                    header = legacy;
                    migratedChanges = new List<WorldSaveData> { legacy };
                    result.Migrated = true;
                }
            }

            if (header == null)
            {
                // The new world's seed is the override if non-zero, else the configured seed, so a
                // zero override means "use settings".
                header = new WorldSaveData
                {
                    Seed = seedOverride != 0 ? seedOverride : settings.Seed,
                    ChunkSize = settings.ChunkSize
                };
                result.IsNew = true;
            }

            // The store uses the settings' chunk size, not the header's, so a world saved at
            // another chunk size is read with the current one.
            WorldStore store = new WorldStore(
                directory,
                settings.ChunkSize,
                settings.ChunkSnapshotThreshold,
                settings.ChunkSnapshotRetention);

            TerrainGenerator generator = new TerrainGenerator(settings, header.Seed);
            WorldDiff diff = new WorldDiff(settings.ChunkSize);
            VoxelWorld world = new VoxelWorld(settings, generator, diff, store) { CurrentTick = header.Tick };

            result.World = world;
            result.Store = store;
            result.SimTime = header.SimTime;

            // Migration runs after the world and store exist, since it writes through both.
            if (migratedChanges != null)
            {
                // The header is written only inside the migration, after its chunks are flushed,
                // so a crash leaves no header and the next open migrates again.
                MigrateFlatSave(migratedChanges[0], world, store);
            }

            Log.Info("persist", "world.opened",
                LogField.Tag("world", MakeFileSafe(worldName)),
                LogField.Number("seed", header.Seed),
                LogField.Number("tick", header.Tick),
                LogField.Flag("created", result.IsNew),
                LogField.Flag("migrated", result.Migrated));

            return result;
        }

        /// <summary>
        /// Writes a v1 single-file save's changes into per-chunk storage and flushes it.
        /// The old file is not deleted: this migrates forward, it does not assume the load
        /// worked.
        /// </summary>
        private static void MigrateFlatSave(WorldSaveData data, VoxelWorld world, WorldStore store)
        {
            // A malformed save migrates nothing and writes no header, yet the opened world still
            // carries its seed and tick.
            if (!data.IsWellFormed)
            {
                // A save that crashed half-written cannot say which diff entry a missing
                // index belonged to.  Leaving the old file alone is the whole point of a
                // non-destructive migration.
                Debug.LogError(
                    "[Zalratix] The old world save's diff arrays do not line up; " +
                    "it has been left alone rather than half-migrated.");
                return;
            }

            for (int i = 0; i < data.DiffX.Count; i++)
            {
                // Set, not Restore: these are changes that have never been written into
                // this store, and the store needs to see them to write them.
                world.Diff.Set(
                    new Vector3Int(data.DiffX[i], data.DiffY[i], data.DiffZ[i]),
                    (VoxelType)(byte)data.DiffType[i],
                    data.Tick);
            }

            // Chunks first, header second: a header on disk means every chunk it describes is
            // already there.
            store.Flush(world);
            SaveHeader(store, world, data.SimTime);
            Debug.Log(
                $"[Zalratix] Migrated {data.DiffCount} voxel change(s) from the old single-file " +
                $"world into per-chunk storage at {store.Directory}. The old file has been left in place.");
        }

        /// <summary>
        /// Flushes pending work and rewrites the header.
        /// </summary>
        public static string Save(string worldName, VoxelWorld world, double simTime = 0.0)
        {
            // Worlds without a WorldStore as history are not saved; null tells the caller so.
            if (!(world?.History is WorldStore store))
            {
                // Without a store there is nothing to save to.
                return null;
            }

            try
            {
                // Created here so a never-changed world can still get a header.
                Directory.CreateDirectory(store.Directory);
                store.Flush(world);
                SaveHeader(store, world, simTime);
                return store.Directory;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not save world '{worldName}': {exception.Message}");
                // Only the exception type goes to the structured log; the message goes to the
                // Unity console.
                Log.Error("persist", "world.write_failed",
                    LogField.Tag("world", MakeFileSafe(worldName)),
                    LogField.Tag("error", exception.GetType().Name));
                return null;
            }
        }

        private static void SaveHeader(WorldStore store, VoxelWorld world, double simTime)
        {
            Directory.CreateDirectory(store.Directory);
            WorldSaveData data = new WorldSaveData
            {
                Seed = world.Seed,
                ChunkSize = world.ChunkSize,
                SimTime = simTime,
                Tick = world.CurrentTick
            };
            // Written atomically so a crash mid-save leaves the previous header whole.
            WorldStore.WriteAtomically(
                Path.Combine(store.Directory, WorldStore.HeaderFileName),
                JsonUtility.ToJson(data));
        }

        /// <summary>
        /// The world as it was at an earlier tick: the seed's terrain, replayed forward to
        /// <paramref name="tick"/>.  Built entirely in memory.
        /// </summary>
        public static VoxelWorld RebuildAt(string worldName, WorldSettings settings, long tick)
        {
            WorldSaveData header = ReadHeader(worldName);
            if (header == null || settings == null)
            {
                return null;
            }

            WorldStore store = new WorldStore(
                DirectoryFor(worldName),
                settings.ChunkSize,
                settings.ChunkSnapshotThreshold,
                settings.ChunkSnapshotRetention);

            TerrainGenerator generator = new TerrainGenerator(settings, header.Seed);
            // A null history means nothing in the rebuilt world can be written back to this store.
            WorldDiff diff = new WorldDiff(settings.ChunkSize) { CurrentTick = tick };
            VoxelWorld world = new VoxelWorld(settings, generator, diff, null) { CurrentTick = tick };

            // Faults in every stored chunk and replays its log up to the cut.
            int s = settings.ChunkSize;
            // One buffer reused for every chunk, sized chunkSize cubed.
            VoxelType[] voxels = new VoxelType[s * s * s];
            foreach (Vector3Int coord in store.StoredChunks())
            {
                // Each chunk is generated fresh so the log replays onto the terrain it was
                // recorded against.
                VoxelChunk chunk = new VoxelChunk(coord, s);
                generator.Fill(chunk);
                chunk.CopyTo(voxels);
                store.LoadAt(coord, voxels, diff, tick);
            }

            return world;
        }

        /// <summary>
        /// Reads a world's header, or null if it is missing, unreadable or written by a
        /// newer build.
        /// </summary>
        public static WorldSaveData ReadHeader(string worldName)
        {
            string path = HeaderPathFor(worldName);
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                WorldSaveData data = JsonUtility.FromJson<WorldSaveData>(File.ReadAllText(path));
                if (data == null)
                {
                    Debug.LogError($"[Zalratix] '{path}' is not a readable world header.");
                    return null;
                }

                // Only newer versions are refused; older headers are read as they are.
                if (data.FormatVersion > WorldSaveData.CurrentVersion)
                {
                    Debug.LogError(
                        $"[Zalratix] World header is format v{data.FormatVersion}, this build " +
                        $"reads v{WorldSaveData.CurrentVersion}. Refusing to load it.");
                    return null;
                }

                return data;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not read world header '{worldName}': {exception.Message}");
                return null;
            }
        }

        /// <summary>The old v1 single-file world, or null if there isn't one or it is unreadable.</summary>
        public static WorldSaveData ReadLegacy(string worldName)
        {
            string path = LegacyPathFor(worldName);
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                WorldSaveData data = JsonUtility.FromJson<WorldSaveData>(File.ReadAllText(path));
                // A legacy path holding any version but the flat one is treated as no legacy save.
                return data != null && data.FormatVersion == WorldSaveData.LegacyFlatVersion ? data : null;
            }
            catch (Exception exception)
            {
                Debug.LogError($"[Zalratix] Could not read the old world file '{worldName}': {exception.Message}");
                return null;
            }
        }

        public static bool Exists(string worldName)
        {
            // True if either form exists, so a world not yet migrated still counts.
            return File.Exists(HeaderPathFor(worldName)) || File.Exists(LegacyPathFor(worldName));
        }

        public static bool Delete(string worldName)
        {
            bool removed = false;
            string directory = DirectoryFor(worldName);
            // Removes both forms, so a migrated world does not come back from its old flat file.
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
                removed = true;
            }

            string legacy = LegacyPathFor(worldName);
            if (File.Exists(legacy))
            {
                File.Delete(legacy);
                removed = true;
            }

            return removed;
        }

        private static string MakeFileSafe(string name)
        {
            // Null or blank names all map to the default world.
            if (string.IsNullOrWhiteSpace(name))
            {
                return DefaultWorldName;
            }

            foreach (char invalid in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalid, '_');
            }
            // A name of dots alone ("." or "..") would be the folder or its parent, so its dots go too.
            return name.Trim('.').Length == 0 ? name.Replace('.', '_') : name;
        }

        /// <summary>The result of opening or creating a world.</summary>
        public sealed class Opened
        {
            public VoxelWorld World;
            public WorldStore Store;
            public double SimTime;
            public bool IsNew;
            public bool Migrated;
        }
    }
}
