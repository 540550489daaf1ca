using System;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Builds a chunk's renderable mesh by greedy meshing, applied axis by axis with one mask per signed normal.
    /// </summary>
    public static class GreedyMesher
    {
        /// <summary>
        /// Meshes <paramref name="chunk"/> into <paramref name="output"/> (cleared first).
        /// </summary>
        /// <remarks>
        /// A face is emitted where an opaque voxel borders a non-opaque one, so no face is hidden between two
        /// touching opaque blocks. Coplanar faces of one type that line up are then merged into one quad, which is
        /// the point of greedy meshing.
        /// </remarks>
        public static void Build(VoxelPlot plot, VoxelChunk chunk, float voxelSize, ChunkMeshData output)
        {
            Build((IVoxelSource)plot, chunk, voxelSize, output);
        }

        /// <summary>
        /// Meshes against any <see cref="IVoxelSource"/>.
        /// </summary>
        public static void Build(IVoxelSource plot, VoxelChunk chunk, float voxelSize, ChunkMeshData output)
        {
            if (plot == null) throw new ArgumentNullException(nameof(plot));
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            if (output == null) throw new ArgumentNullException(nameof(output));

            output.Clear();
            // An empty chunk gives empty output; cleared first, so no earlier geometry is left
            // behind.
            if (chunk.IsEmpty) return;

            int size = chunk.Size;
            Vector3Int origin = chunk.OriginInVoxels;

            // One scratch mask, reused for every slice.
            var mask = new VoxelType[size * size];

            int[] coord = new int[3];
            int[] step = new int[3];
            int[] spanU = new int[3];
            int[] spanV = new int[3];

            for (int axis = 0; axis < 3; axis++)
            {
                // u and v are the two other axes in cyclic order: for axis 0 (x), u is y and v is
                // z.
                int u = (axis + 1) % 3;
                int v = (axis + 2) % 3;

                for (int dir = 0; dir < 2; dir++)
                {
                    // Facing +axis: a face on the high side of its voxel. Facing -axis: on the low side.
                    int facing = dir == 0 ? 1 : -1;
                    // Only the axis component is set, so the step reaches the one neighbour across
                    // the face being tested.
                    step[0] = step[1] = step[2] = 0;
                    step[axis] = facing;

                    // Every slice is visited for both facings, so each voxel is tested on all six
                    // sides.
                    for (int slice = 0; slice < size; slice++)
                    {
                        BuildSliceMask(plot, origin, size, axis, u, v, slice, step, coord, mask);
                        EmitQuads(output, mask, size, axis, u, v, slice, facing, voxelSize, coord, spanU, spanV);
                    }
                }
            }
        }

        /// <summary>
        /// Fills <paramref name="mask"/> for the voxel slice at <paramref name="slice"/> along <paramref name="axis"/>:
        /// a cell holds the voxel's type where the voxel is opaque and its neighbour across <paramref name="step"/>
        /// is not, and <see cref="VoxelType.Empty"/> everywhere else.
        /// </summary>
        private static void BuildSliceMask(IVoxelSource plot, Vector3Int origin, int size, int axis, int u, int v, int slice,
            int[] step, int[] coord, VoxelType[] mask)
        {
            for (int a = 0; a < size; a++)
            {
                for (int b = 0; b < size; b++)
                {
                    coord[axis] = slice;
                    coord[u] = b;
                    coord[v] = a;

                    int x = origin.x + coord[0];
                    int y = origin.y + coord[1];
                    int z = origin.z + coord[2];
                    VoxelType type = plot.GetVoxel(x, y, z);
                    // The neighbour can lie outside this chunk, so border faces depend on what the
                    // source returns for adjacent chunks.
                    VoxelType adjacent = plot.GetVoxel(x + step[0], y + step[1], z + step[2]);
                    // Two opaque voxels of different types hide each other's faces too, since only
                    // opacity is tested.
                    mask[b + size * a] = type.IsOpaque() && !adjacent.IsOpaque() ? type : VoxelType.Empty;
                }
            }
        }

        /// <summary>
        /// Merges the mask's cells into maximal rectangles of one type, emits each rectangle as one quad and clears
        /// the cells it covered.
        /// </summary>
        private static void EmitQuads(ChunkMeshData output, VoxelType[] mask, int size, int axis, int u, int v, int slice,
            int facing, float voxelSize, int[] coord, int[] spanU, int[] spanV)
        {
            for (int a = 0; a < size; a++)
            {
                int b = 0;
                while (b < size)
                {
                    VoxelType type = mask[b + size * a];
                    // Zero is the empty type, so this cell has no face.
                    if (type == 0)
                    {
                        b++;
                        continue;
                    }

                    int width = 1;
                    while (b + width < size && mask[b + width + size * a] == type) width++;

                    int height = 1;
                    bool done = false;
                    // The rectangle grows a row at a time only while the whole width of the next
                    // row matches.
                    while (a + height < size && !done)
                    {
                        for (int k = 0; k < width; k++)
                        {
                            if (mask[b + k + size * (a + height)] != type)
                            {
                                done = true;
                                break;
                            }
                        }
                        if (!done) height++;
                    }

                    coord[axis] = slice;
                    coord[u] = b;
                    coord[v] = a;
                    spanU[0] = spanU[1] = spanU[2] = 0;
                    spanU[u] = width;
                    spanV[0] = spanV[1] = spanV[2] = 0;
                    spanV[v] = height;

                    var corner = new Vector3(coord[0], coord[1], coord[2]);
                    // A face on the high side of its voxel sits one voxel further along the axis.
                    if (facing > 0) corner[axis] += 1f;

                    var du = new Vector3(spanU[0], spanU[1], spanU[2]);
                    var dv = new Vector3(spanV[0], spanV[1], spanV[2]);
                    var normal = Vector3.zero;
                    normal[axis] = facing;

                    // Corners go corner, +u, +u+v, +v, which matches the width and height given
                    // for the UVs.
                    output.AddQuad(type, corner * voxelSize, (corner + du) * voxelSize, (corner + du + dv) * voxelSize,
                        (corner + dv) * voxelSize, normal, width, height, facing < 0);

                    // Covered cells are cleared so later passes do not emit them a second time.
                    for (int dy = 0; dy < height; dy++)
                        for (int dx = 0; dx < width; dx++)
                            mask[b + dx + size * (a + dy)] = VoxelType.Empty;

                    // Skipping the width is fine since those cells in this row are now cleared.
                    b += width;
                }
            }
        }
    }
}
