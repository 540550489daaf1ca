/*
 * A greedy-mesher test and a chunk-streaming test. The first meshes a hand-filled plot and checks
 * quad counts, the sub-mesh each face lands in, and the bounds. The second swaps in a small world
 * config for the whole test class, streams chunks around a viewer, digs under it, then moves it to
 * a corner to force evictions. Dispose removes the override.
 */
using UnityEngine;
using Xunit;
using Zalratix.Config;
using Zalratix.World;

namespace Zalratix.Tests
{
    public sealed class MeshTests : SceneTest
    {
        [Fact]
        public void GreedyMesherMergesABoxIntoSixQuadsAndSplitsGrassTopFromSides()
        {
            var plot = new VoxelPlot(new Vector3Int(16, 16, 16), 16);
            // The box runs from (2,2,2) to (4,2,3) inclusive, so each of its six sides merges into
            // one quad.
            plot.FillBox(new Vector3Int(2, 2, 2), new Vector3Int(4, 2, 3), VoxelType.Solid);   // 3 x 1 x 2
            // A lone grass voxel puts its top in the grass sub-mesh and its other five faces in
            // the grass-side sub-mesh.
            plot.SetVoxel(8, 8, 8, VoxelType.Grass);
            var data = new ChunkMeshData();
            GreedyMesher.Build(plot, plot.Chunks[0], 0.5f, data);
            var mesh = new Mesh();
            data.ApplyTo(mesh);

            // Six quads for the box plus six for the grass voxel, four vertices each: 12 × 4 = 48.
            Assert.Equal(12 * 4, mesh.vertexCount);
            Assert.Equal(ChunkMeshData.SubMeshCount, mesh.subMeshCount);
            // Six quads, each two triangles of three indices: 36 indices.
            Assert.Equal(6 * 6, mesh.GetTriangles(ChunkMeshData.SubMeshIndexOf(VoxelType.Solid)).Length);
            Assert.Equal(6, mesh.GetTriangles(ChunkMeshData.SubMeshIndexOf(VoxelType.Grass)).Length);
            Assert.Equal(5 * 6, mesh.GetTriangles(ChunkMeshData.GrassSideSubMesh).Length);
            // With a voxel size of 0.5, the box's corner voxel 2 starts at 1.0, and the grass
            // voxel 8 ends at (8 + 1) × 0.5 = 4.5.
            Assert.Equal(new Vector3(1f, 1f, 1f), mesh.bounds.min);
            Assert.Equal(new Vector3(4.5f, 4.5f, 4.5f), mesh.bounds.max);

            // The same mesh data is rebuilt after clearing, so nothing left over from the first
            // build may survive into the empty mesh.
            plot.Clear();
            GreedyMesher.Build(plot, plot.Chunks[0], 0.5f, data);
            data.ApplyTo(mesh);
            Assert.Equal(0, mesh.vertexCount);
        }
    }

    public sealed class StreamingTests : SceneTest
    {
        public StreamingTests()
        {
            // The streamed world reads its settings from the provider, so it must be overridden
            // before any world is created.
            var config = ScriptableObject.CreateInstance<GameConfig>();
            config.World.Configure(sizeInChunks: 4, heightInVoxels: 48, streamRadiusChunks: 1, unloadPaddingChunks: 0,
                chunkBuildsPerTick: 64, seed: 1234);
            GameConfigProvider.Override(config);
        }

        public override void Dispose()
        {
            GameConfigProvider.Override(null);
            base.Dispose();
        }

        [Fact]
        public void StreamsMeshedGroundAroundAViewerRemeshesADigAndEvictsWhatIsLeftBehind()
        {
            var streamed = new GameObject("World").AddComponent<StreamedWorldBehaviour>();
            Transform viewer = new GameObject("Viewer").transform;
            viewer.position = streamed.WorldSpawnPosition;
            streamed.AddViewer(viewer);
            // Two frames are expected to load and mesh every chunk around the viewer.
            PlayerLoop.Frame(1f / 30f);
            PlayerLoop.Frame(1f / 30f);

            Assert.Equal(5 * 3, streamed.ResidentChunks);   // a disc of five columns, three chunks high
            Assert.True(streamed.IsSettled);
            Vector3Int column = streamed.WorldToVoxel(viewer.position);
            int surface = streamed.World.SurfaceHeight(column.x, column.z);
            Assert.True(Physics.Raycast(viewer.position + Vector3.up * 10f, -Vector3.up, out RaycastHit hit, 100f));
            Assert.Equal(surface, hit.point.y, 3);

            // Emptying the voxel just below the surface must update the collider at once: the next
            // raycast, with no frame in between, lands lower.
            Assert.True(streamed.SetVoxel(new Vector3Int(column.x, surface - 1, column.z), VoxelType.Empty));
            Assert.True(Physics.Raycast(viewer.position + Vector3.up * 10f, -Vector3.up, out hit, 100f));
            Assert.Equal(streamed.World.SurfaceHeight(column.x, column.z), hit.point.y, 3);
            Assert.True(hit.point.y < surface);

            // A viewer near the world's corner leaves part of the streaming disc outside the
            // world.
            viewer.position = new Vector3(4f, 40f, 4f);
            PlayerLoop.Frame(1f / 30f);
            PlayerLoop.Frame(1f / 30f);
            Assert.Equal(3 * 3, streamed.ResidentChunks);   // the corner clips the disc to three columns
            Assert.True(streamed.ChunksEvictedTotal > 0);
        }
    }
}
