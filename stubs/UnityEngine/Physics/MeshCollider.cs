// Stand-in for Unity's MeshCollider: the triangles of sharedMesh (every sub-mesh) in world
// space, with a bounding-volume tree so rays, sweeps and overlaps touch only nearby triangles.
// Front faces only, as Unity's default queries: a face is solid from the side its normal
// Cross(b - a, c - a) points to.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps sharedMesh's triangles in world space and rebuilds them lazily in Refresh when the
    /// mesh reference, the mesh's Version or the transform's affine map has changed. Refresh also
    /// sets BoundsMin and BoundsMax from the tree, and it reports false while there is no mesh, the
    /// mesh is destroyed or no triangle survives. The sweep and overlap methods read the tree that
    /// the last Refresh built.
    /// </summary>
    public class MeshCollider : Collider
    {
        [SerializeField] private Mesh m_Mesh;

        // The world triangles are rebuilt when the mesh, its version or the world pose changes.
        private readonly TriangleTree _tree = new TriangleTree();
        private Mesh _builtMesh;
        private int _builtVersion = -1;
        private bool _poseMoved;
        private Vector3 _origin, _x, _y, _z;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            // The setter only stores the reference, and the triangles are rebuilt on the next
            // Refresh. Unity instead bakes the collider as soon as sharedMesh is assigned.
            set => m_Mesh = value;
        }

        internal override bool Refresh()
        {
            Mesh mesh = m_Mesh;
            if (ReferenceEquals(mesh, null) || mesh.IsDestroyed) return false;
            if (PoseChanged())
            {
                // The affine map local -> world, exactly as TransformPoint applies it.
                Transform t = transform;
                Vector3 origin = t.TransformPoint(Vector3.zero);
                Vector3 x = t.TransformPoint(Vector3.right) - origin;
                Vector3 y = t.TransformPoint(Vector3.up) - origin;
                Vector3 z = t.TransformPoint(Vector3.forward) - origin;
                if (!Same(origin, _origin) || !Same(x, _x) || !Same(y, _y) || !Same(z, _z)) _poseMoved = true;
                _origin = origin;
                _x = x;
                _y = y;
                _z = z;
            }

            // A changed mesh.Version triggers a rebuild here, so edits to the mesh show up in
            // queries. Unity's MeshCollider is different: it keeps its baked shape after the mesh
            // is edited, until sharedMesh is assigned again.
            if (_poseMoved || !ReferenceEquals(mesh, _builtMesh) || mesh.Version != _builtVersion)
            {
                _poseMoved = false;
                _builtMesh = mesh;
                _builtVersion = mesh.Version;
                _tree.Build(mesh, _origin, _x, _y, _z);
            }

            if (_tree.Count == 0) return false;
            BoundsMin = _tree.Min;
            BoundsMax = _tree.Max;
            return true;
        }

        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            point = normal = Vector3.zero;
            distance = maxDistance;
            int hit = _tree.Sweep(o, d, radius, ref distance);
            if (hit < 0) return false;
            _tree.Get(hit, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 n);
            Vector3 centre = o + d * distance;
            if (radius <= 0f)
            {
                point = centre;
                normal = n;
                return true;
            }

            point = Geometry.ClosestOnTriangle(centre, a, b, c, out _);
            Vector3 away = centre - point;
            float length = away.magnitude;
            normal = length > 1e-6f ? away / length : n;
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius)
        {
            Vector3 reach = new Vector3(radius, radius, radius);
            List<int> found = _tree.Query(centre - reach, centre + reach);
            float limit = radius * radius;
            foreach (int index in found)
            {
                _tree.Get(index, out Vector3 a, out Vector3 b, out Vector3 c, out _);
                if ((Geometry.ClosestOnTriangle(centre, a, b, c, out _) - centre).sqrMagnitude <= limit) return true;
            }

            return false;
        }

        internal override bool OverlapsBox(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            Vector3 reach = new Vector3(
                half.x * Math.Abs(x.x) + half.y * Math.Abs(y.x) + half.z * Math.Abs(z.x),
                half.x * Math.Abs(x.y) + half.y * Math.Abs(y.y) + half.z * Math.Abs(z.y),
                half.x * Math.Abs(x.z) + half.y * Math.Abs(y.z) + half.z * Math.Abs(z.z));
            List<int> found = _tree.Query(centre - reach, centre + reach);
            foreach (int index in found)
            {
                _tree.Get(index, out Vector3 a, out Vector3 b, out Vector3 c, out _);
                if (Geometry.TriangleOverlapsBox(Local(a - centre, x, y, z), Local(b - centre, x, y, z), Local(c - centre, x, y, z), half)) return true;
            }

            return false;
        }

        private static Vector3 Local(Vector3 v, Vector3 x, Vector3 y, Vector3 z) =>
            new Vector3(Geometry.Dot(v, x), Geometry.Dot(v, y), Geometry.Dot(v, z));

        internal override void CollectShapes(Vector3 min, Vector3 max, List<ContactShape> into)
        {
            foreach (int index in _tree.Query(min, max))
            {
                var shape = new ContactShape { Kind = ContactShape.Triangle };
                _tree.Get(index, out shape.A, out shape.B, out shape.C, out shape.N);
                into.Add(shape);
            }
        }
    }

    /// <summary>World-space triangles in a bounding-volume tree: middle splits on the longest axis, up to four triangles a leaf.</summary>
    internal sealed class TriangleTree
    {
        private const int LeafSize = 4;

        private struct Node
        {
            internal float MinX, MinY, MinZ, MaxX, MaxY, MaxZ;
            /// <summary>Leaf: triangles Start..Start+Count. Inner (Count 0): left child follows, right child at Right.</summary>
            internal int Start, Count, Right;
        }

        private static readonly List<int> Found = new List<int>();

        private Vector3[] _a = Array.Empty<Vector3>(), _b = Array.Empty<Vector3>(), _c = Array.Empty<Vector3>(), _n = Array.Empty<Vector3>();
        private Node[] _nodes = Array.Empty<Node>();
        private int _nodeCount;

        // Build scratch, reused between rebuilds.
        private Vector3[] _world = Array.Empty<Vector3>();
        private Vector3[] _lo = Array.Empty<Vector3>(), _hi = Array.Empty<Vector3>(), _mid = Array.Empty<Vector3>();
        private Vector3[] _sa = Array.Empty<Vector3>(), _sb = Array.Empty<Vector3>(), _sc = Array.Empty<Vector3>(), _sn = Array.Empty<Vector3>();
        private int[] _order = Array.Empty<int>();

        internal int Count { get; private set; }

        internal Vector3 Min { get; private set; }

        internal Vector3 Max { get; private set; }

        private static void Ensure<T>(ref T[] array, int size)
        {
            if (array.Length < size) array = new T[Math.Max(size, array.Length * 2)];
        }

        internal void Get(int index, out Vector3 a, out Vector3 b, out Vector3 c, out Vector3 n)
        {
            a = _a[index];
            b = _b[index];
            c = _c[index];
            n = _n[index];
        }

        /// <summary>Takes every sub-mesh's triangles through the affine map origin + x*v.x + y*v.y + z*v.z.</summary>
        internal void Build(Mesh mesh, Vector3 origin, Vector3 x, Vector3 y, Vector3 z)
        {
            List<Vector3> vertices = mesh.Vertices;
            Ensure(ref _world, vertices.Count);
            for (int i = 0; i < vertices.Count; i++)
            {
                Vector3 v = vertices[i];
                _world[i] = origin + x * v.x + y * v.y + z * v.z;
            }

            int total = 0;
            foreach (List<int> indices in mesh.SubMeshes) total += indices.Count / 3;
            Ensure(ref _sa, total);
            Ensure(ref _sb, total);
            Ensure(ref _sc, total);
            Ensure(ref _sn, total);
            int count = 0;
            foreach (List<int> indices in mesh.SubMeshes)
            {
                for (int i = 0; i + 2 < indices.Count; i += 3)
                {
                    int i0 = indices[i], i1 = indices[i + 1], i2 = indices[i + 2];
                    if ((uint)i0 >= (uint)vertices.Count || (uint)i1 >= (uint)vertices.Count || (uint)i2 >= (uint)vertices.Count) continue;
                    Vector3 a = _world[i0], b = _world[i1], c = _world[i2];
                    Vector3 n = Geometry.Cross(b - a, c - a);
                    float length = n.magnitude;
                    // Degenerate triangles have no face to hit.
                    if (length <= 1e-12f) continue;
                    _sa[count] = a;
                    _sb[count] = b;
                    _sc[count] = c;
                    _sn[count] = n / length;
                    count++;
                }
            }

            Count = count;
            _nodeCount = 0;
            if (count == 0)
            {
                Min = Max = Vector3.zero;
                return;
            }

            Ensure(ref _lo, count);
            Ensure(ref _hi, count);
            Ensure(ref _mid, count);
            Ensure(ref _order, count);
            for (int i = 0; i < count; i++)
            {
                _lo[i] = Vector3.Min(_sa[i], Vector3.Min(_sb[i], _sc[i]));
                _hi[i] = Vector3.Max(_sa[i], Vector3.Max(_sb[i], _sc[i]));
                _mid[i] = (_lo[i] + _hi[i]) * 0.5f;
                _order[i] = i;
            }

            Ensure(ref _nodes, 2 * count);
            BuildNode(0, count, 0);

            // Triangles are stored in leaf order, so a leaf is one contiguous run.
            Ensure(ref _a, count);
            Ensure(ref _b, count);
            Ensure(ref _c, count);
            Ensure(ref _n, count);
            for (int i = 0; i < count; i++)
            {
                int from = _order[i];
                _a[i] = _sa[from];
                _b[i] = _sb[from];
                _c[i] = _sc[from];
                _n[i] = _sn[from];
            }

            Min = new Vector3(_nodes[0].MinX, _nodes[0].MinY, _nodes[0].MinZ);
            Max = new Vector3(_nodes[0].MaxX, _nodes[0].MaxY, _nodes[0].MaxZ);
        }

        private int BuildNode(int start, int count, int depth)
        {
            int index = _nodeCount++;
            Vector3 lo = _lo[_order[start]], hi = _hi[_order[start]];
            Vector3 midLo = _mid[_order[start]], midHi = midLo;
            for (int i = start + 1; i < start + count; i++)
            {
                int tri = _order[i];
                lo = Vector3.Min(lo, _lo[tri]);
                hi = Vector3.Max(hi, _hi[tri]);
                midLo = Vector3.Min(midLo, _mid[tri]);
                midHi = Vector3.Max(midHi, _mid[tri]);
            }

            var node = new Node { MinX = lo.x, MinY = lo.y, MinZ = lo.z, MaxX = hi.x, MaxY = hi.y, MaxZ = hi.z };
            Vector3 spread = midHi - midLo;
            if (count <= LeafSize)
            {
                node.Start = start;
                node.Count = count;
                _nodes[index] = node;
                return index;
            }

            // Split at the middle of the centres along their longest spread (halves by count if that fails).
            int axis = spread.x >= spread.y && spread.x >= spread.z ? 0 : spread.y >= spread.z ? 1 : 2;
            float split = axis == 0 ? (midLo.x + midHi.x) * 0.5f : axis == 1 ? (midLo.y + midHi.y) * 0.5f : (midLo.z + midHi.z) * 0.5f;
            int left = start, right = start + count - 1;
            while (left <= right)
            {
                Vector3 mid = _mid[_order[left]];
                if ((axis == 0 ? mid.x : axis == 1 ? mid.y : mid.z) < split)
                {
                    left++;
                }
                else
                {
                    (_order[left], _order[right]) = (_order[right], _order[left]);
                    right--;
                }
            }

            int half = left - start;
            // Deep down (oddly spread triangles) halves by count, which keeps the tree shallow enough for the traversal stack.
            if (half == 0 || half == count || depth >= 32) half = count / 2;
            _nodes[index] = node;
            BuildNode(start, half, depth + 1);
            _nodes[index].Right = BuildNode(start + half, count - half, depth + 1);
            return index;
        }

        /// <summary>Indices of the triangles whose boxes overlap min..max (a shared list, valid until the next query).</summary>
        internal List<int> Query(Vector3 min, Vector3 max)
        {
            Found.Clear();
            if (Count == 0) return Found;
            Span<int> stack = stackalloc int[96];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                int at = stack[--top];
                ref Node node = ref _nodes[at];
                if (node.MinX > max.x || node.MaxX < min.x || node.MinY > max.y || node.MaxY < min.y || node.MinZ > max.z || node.MaxZ < min.z) continue;
                if (node.Count == 0)
                {
                    stack[top++] = node.Right;
                    stack[top++] = at + 1;
                    continue;
                }

                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    Vector3 a = _a[i], b = _b[i], c = _c[i];
                    if (Math.Min(a.x, Math.Min(b.x, c.x)) > max.x || Math.Max(a.x, Math.Max(b.x, c.x)) < min.x) continue;
                    if (Math.Min(a.y, Math.Min(b.y, c.y)) > max.y || Math.Max(a.y, Math.Max(b.y, c.y)) < min.y) continue;
                    if (Math.Min(a.z, Math.Min(b.z, c.z)) > max.z || Math.Max(a.z, Math.Max(b.z, c.z)) < min.z) continue;
                    Found.Add(i);
                }
            }

            return Found;
        }

        /// <summary>
        /// The front-facing triangle first met by a ray (radius 0) or a sphere swept from o along unit d,
        /// closer than best (updated); -1 if none. Triangles the sphere touches at o are skipped.
        /// </summary>
        internal int Sweep(Vector3 o, Vector3 d, float radius, ref float best)
        {
            if (Count == 0) return -1;
            var inverse = new Vector3(1f / d.x, 1f / d.y, 1f / d.z);
            float touching = radius * radius;
            int hit = -1;
            Span<int> stack = stackalloc int[96];
            int top = 0;
            stack[top++] = 0;
            while (top > 0)
            {
                int at = stack[--top];
                ref Node node = ref _nodes[at];
                if (!Slab(ref node, o, inverse, radius, best)) continue;
                if (node.Count == 0)
                {
                    stack[top++] = node.Right;
                    stack[top++] = at + 1;
                    continue;
                }

                for (int i = node.Start; i < node.Start + node.Count; i++)
                {
                    Vector3 n = _n[i];
                    float facing = d.x * n.x + d.y * n.y + d.z * n.z;
                    if (radius <= 0f)
                    {
                        if (facing < 0f && Geometry.RayTriangle(o, d, _a[i], _b[i], _c[i], ref best)) hit = i;
                        continue;
                    }

                    if (facing > 0f) continue;
                    if ((Geometry.ClosestOnTriangle(o, _a[i], _b[i], _c[i], out _) - o).sqrMagnitude < touching) continue;
                    if (Geometry.SweepSphereTriangle(o, d, radius, _a[i], _b[i], _c[i], n, ref best)) hit = i;
                }
            }

            return hit;
        }

        private static bool Slab(ref Node node, Vector3 o, Vector3 inverse, float grow, float tMax)
        {
            float tMin = 0f;
            if (!Axis(o.x, inverse.x, node.MinX - grow, node.MaxX + grow, ref tMin, ref tMax)) return false;
            if (!Axis(o.y, inverse.y, node.MinY - grow, node.MaxY + grow, ref tMin, ref tMax)) return false;
            return Axis(o.z, inverse.z, node.MinZ - grow, node.MaxZ + grow, ref tMin, ref tMax);
        }

        private static bool Axis(float origin, float inverse, float min, float max, ref float tMin, ref float tMax)
        {
            if (float.IsInfinity(inverse)) return origin >= min && origin <= max;
            float t1 = (min - origin) * inverse, t2 = (max - origin) * inverse;
            if (t1 > t2)
            {
                float swap = t1;
                t1 = t2;
                t2 = swap;
            }

            if (t1 > tMin) tMin = t1;
            if (t2 < tMax) tMax = t2;
            return tMin <= tMax;
        }
    }
}
