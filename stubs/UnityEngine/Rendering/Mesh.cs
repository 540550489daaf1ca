// Stand-in for Unity's Mesh: vertices, normals, UVs and one triangle list per sub-mesh, kept
// in memory so MeshCollider can collide with them. Nothing is uploaded or drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube is present, at Unity's own value of 3. Unity's enum also has Sphere (0), Capsule
    /// (1), Cylinder (2), Plane (4) and Quad (5).
    /// </summary>
    public enum PrimitiveType { Cube = 3 }

    public sealed class Mesh : Object
    {
        internal readonly List<Vector3> Vertices = new List<Vector3>();
        internal readonly List<List<int>> SubMeshes = new List<List<int>> { new List<int>() };
        private readonly List<Vector3> _normals = new List<Vector3>();
        private readonly List<Vector2> _uv0 = new List<Vector2>();
        private Bounds _bounds;

        /// <summary>Bumped by every change of the vertices or triangles, so colliders know to rebuild.</summary>
        internal int Version;

        public IndexFormat indexFormat { get; set; } = IndexFormat.UInt16;

        public int vertexCount => Vertices.Count;

        public Vector3[] vertices => Vertices.ToArray();

        public Bounds bounds
        {
            get => _bounds;
            set => _bounds = value;
        }

        public int subMeshCount
        {
            get => SubMeshes.Count;
            set
            {
                if (value < 0)
                {
                    Debug.LogError("Mesh.subMeshCount can't be negative.");
                    return;
                }

                while (SubMeshes.Count > value) SubMeshes.RemoveAt(SubMeshes.Count - 1);
                while (SubMeshes.Count < value) SubMeshes.Add(new List<int>());
                Version++;
            }
        }

        /// <summary>A hint for the GPU upload in Unity; nothing to do here.</summary>
        public void MarkDynamic()
        {
        }

        /// <summary>
        /// keepVertexLayout is ignored, since this stub stores no vertex layout; every call leaves
        /// the mesh with one empty sub-mesh.
        /// </summary>
        public void Clear(bool keepVertexLayout = true)
        {
            Vertices.Clear();
            _normals.Clear();
            _uv0.Clear();
            SubMeshes.Clear();
            SubMeshes.Add(new List<int>());
            _bounds = default;
            Version++;
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            Vertices.Clear();
            if (inVertices != null) Vertices.AddRange(inVertices);
            Version++;
        }

        public void SetNormals(List<Vector3> inNormals)
        {
            _normals.Clear();
            if (inNormals != null) _normals.AddRange(inNormals);
        }

        /// <summary>Only channel 0 is kept; the others are accepted and dropped, as nothing samples them.</summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel < 0 || channel > 7)
            {
                Debug.LogError("Mesh.SetUVs: the UV channel index must be between 0 and 7.");
                return;
            }

            if (channel != 0) return;
            _uv0.Clear();
            if (uvs != null) _uv0.AddRange(uvs);
        }

        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles((IReadOnlyList<int>)triangles, submesh, calculateBounds);

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true) =>
            SetTriangles((IReadOnlyList<int>)triangles, submesh, calculateBounds);

        private void SetTriangles(IReadOnlyList<int> triangles, int submesh, bool calculateBounds)
        {
            if (submesh < 0 || submesh >= SubMeshes.Count)
            {
                Debug.LogError("Failed setting triangles. Submesh index is out of bounds.");
                return;
            }

            int count = triangles?.Count ?? 0;
            if (count % 3 != 0)
            {
                Debug.LogError("Failed setting triangles. The number of supplied triangle indices must be a multiple of 3.");
                return;
            }

            for (int i = 0; i < count; i++)
            {
                if (triangles[i] < 0 || triangles[i] >= Vertices.Count)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices.");
                    return;
                }
            }

            List<int> target = SubMeshes[submesh];
            target.Clear();
            for (int i = 0; i < count; i++) target.Add(triangles[i]);
            Version++;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetTriangles(int submesh) => SubMeshes[submesh].ToArray();

        public void RecalculateBounds()
        {
            if (Vertices.Count == 0)
            {
                _bounds = default;
                return;
            }

            Vector3 min = Vertices[0], max = Vertices[0];
            foreach (Vector3 vertex in Vertices)
            {
                min = Vector3.Min(min, vertex);
                max = Vector3.Max(max, vertex);
            }

            _bounds.SetMinMax(min, max);
        }

        /// <summary>The built-in primitive meshes GameObject.CreatePrimitive uses: a unit cube centred on the pivot.</summary>
        internal static Mesh Primitive(PrimitiveType type)
        {
            if (type != PrimitiveType.Cube) throw new System.NotSupportedException("Only the cube primitive is stood in for: " + type);
            var mesh = new Mesh { name = "Cube" };
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            Vector3[] faces = { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
            foreach (Vector3 normal in faces)
            {
                // Two axes across the face, chosen so Cross(u, v) points out along the normal.
                Vector3 u = Mathf.Abs(normal.y) > 0.5f ? new Vector3(0f, 0f, normal.y) : new Vector3(0f, 1f, 0f);
                Vector3 v = Vector3.Cross(normal, u);
                int first = vertices.Count;
                Vector3 centre = normal * 0.5f;
                vertices.Add(centre - u * 0.5f - v * 0.5f);
                vertices.Add(centre + u * 0.5f - v * 0.5f);
                vertices.Add(centre + u * 0.5f + v * 0.5f);
                vertices.Add(centre - u * 0.5f + v * 0.5f);
                for (int i = 0; i < 4; i++) normals.Add(normal);
                uvs.Add(new Vector2(0f, 0f));
                uvs.Add(new Vector2(1f, 0f));
                uvs.Add(new Vector2(1f, 1f));
                uvs.Add(new Vector2(0f, 1f));
                triangles.AddRange(new[] { first, first + 1, first + 2, first, first + 2, first + 3 });
            }

            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            return mesh;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
