using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalratix.World
{
    /// <summary>
    /// CPU-side mesh buffers for one chunk, with one triangle sub-mesh per opaque voxel type.
    /// </summary>
    /// <remarks>
    /// <see cref="ApplyTo"/> copies the buffers into a Unity mesh; sub-mesh k is drawn with material slot k.
    /// </remarks>
    public sealed class ChunkMeshData
    {
        /// <summary>
        /// The slot after the last type's (Soil's) sub-mesh; only grass faces that are not on top
        /// go into it.
        /// </summary>
        public const int GrassSideSubMesh = 7;
        public const int SubMeshCount = 8;

        private readonly List<Vector3> _vertices = new List<Vector3>();
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uvs = new List<Vector2>();
        /// <summary>
        /// Vertices are shared across all sub-meshes; each sub-mesh only holds indices into them.
        /// </summary>
        private readonly List<int>[] _triangles = new List<int>[SubMeshCount];

        public ChunkMeshData()
        {
            for (int i = 0; i < SubMeshCount; i++) _triangles[i] = new List<int>();
        }

        public bool IsEmpty => _vertices.Count == 0;

        public void Clear()
        {
            _vertices.Clear();
            _normals.Clear();
            _uvs.Clear();
            for (int i = 0; i < SubMeshCount; i++) _triangles[i].Clear();
        }

        /// <summary>
        /// The sub-mesh a given type's faces are collected into: <c>(byte)type - 1</c>. The empty type (0) has
        /// none; callers skip it before collecting.
        /// </summary>
        public static int SubMeshIndexOf(VoxelType type)
        {
            // The empty type gives -1, which AddQuad and TriangleIndexCount turn away by their
            // range check.
            return (byte)type - 1;
        }

        /// <summary>
        /// The sub-mesh a specific face is collected into. Grass routes by <paramref name="isTopFace"/> — the top
        /// keeps the grass sub-mesh, the sides go to the grass-side sub-mesh — while every other type routes by
        /// <see cref="SubMeshIndexOf(VoxelType)"/>.
        /// </summary>
        public static int SubMeshIndexOf(VoxelType type, bool isTopFace)
        {
            if (type == VoxelType.Grass && !isTopFace) return GrassSideSubMesh;
            return SubMeshIndexOf(type);
        }

        /// <summary>Appends one quad: four corners in winding order that closes with corner0.</summary>
        /// <param name="width">Extent of the quad along corner0→corner1, tiled across UV U.</param>
        /// <param name="height">Extent along corner0→corner3, tiled across UV V.</param>
        /// <param name="flipWinding">Reverses the triangle winding.</param>
        public void AddQuad(VoxelType type, Vector3 corner0, Vector3 corner1, Vector3 corner2, Vector3 corner3,
            Vector3 normal, float width, float height, bool flipWinding)
        {
            // Grass splits by the normal (top vs side); every other type routes by its type alone.
            int subMesh = SubMeshIndexOf(type, normal.y > 0.5f);
            // An index outside the sub-meshes drops the quad before any vertex is added, so the
            // buffers stay in step.
            if (subMesh < 0 || subMesh >= SubMeshCount) return;

            int baseIndex = _vertices.Count;
            _vertices.Add(corner0);
            _vertices.Add(corner1);
            _vertices.Add(corner2);
            _vertices.Add(corner3);
            for (int i = 0; i < 4; i++) _normals.Add(normal);

            // UVs go from 0 to the quad's size in voxels, so a texture set to repeat tiles once
            // per voxel across a merged quad.
            _uvs.Add(new Vector2(0f, 0f));
            _uvs.Add(new Vector2(width, 0f));
            _uvs.Add(new Vector2(width, height));
            _uvs.Add(new Vector2(0f, height));

            List<int> triangles = _triangles[subMesh];
            // Vertex order is the same either way; only the index order reverses, which turns the
            // faces the other way for culling.
            if (flipWinding)
            {
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex + 1);
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 3);
                triangles.Add(baseIndex + 2);
            }
            else
            {
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 1);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex);
                triangles.Add(baseIndex + 2);
                triangles.Add(baseIndex + 3);
            }
        }

        /// <summary>Triangle indices faces of this type were collected into.</summary>
        public int TriangleIndexCount(VoxelType type)
        {
            int subMesh = SubMeshIndexOf(type);
            if (subMesh < 0 || subMesh >= SubMeshCount) return 0;
            // Grass counts its top and side sub-meshes together.
            int count = _triangles[subMesh].Count;
            if (type == VoxelType.Grass) count += _triangles[GrassSideSubMesh].Count;
            return count;
        }

        public int VertexCount => _vertices.Count;

        /// <summary>Copies the buffers into a mesh.</summary>
        public void ApplyTo(Mesh mesh)
        {
            // Clearing before the empty check means an empty chunk leaves an empty mesh, not old
            // geometry.
            mesh.Clear();
            if (IsEmpty) return;

            // 16-bit indices reach only 65535, so bigger meshes need 32-bit indices; the limit is
            // set a little lower.
            mesh.indexFormat = _vertices.Count > 65000
                ? IndexFormat.UInt32
                : IndexFormat.UInt16;

            mesh.SetVertices(_vertices);
            mesh.SetNormals(_normals);
            mesh.SetUVs(0, _uvs);

            mesh.subMeshCount = SubMeshCount;
            // Bounds are worked out once after all sub-meshes rather than once per sub-mesh.
            for (int i = 0; i < SubMeshCount; i++) mesh.SetTriangles(_triangles[i], i, calculateBounds: false);
            mesh.RecalculateBounds();
        }
    }
}
