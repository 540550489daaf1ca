// Stand-in for Unity's Collider: the base of every shape the physics queries see, with the
// enabled switch, the world bounds and the registry of live colliders the queries walk.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        /// <summary>Every collider made so far; destroyed ones are dropped as the queries meet them.</summary>
        private static readonly List<Collider> Registry = new List<Collider>();

        [SerializeField] private bool m_Enabled = true;

        // The local poses up the parent chain when last looked at.
        private PoseLevel[] _pose = Array.Empty<PoseLevel>();
        private int _poseDepth = -1;

        /// <summary>World AABB of the shape, valid after <see cref="Refresh"/> returned true.</summary>
        internal Vector3 BoundsMin;
        internal Vector3 BoundsMax;

        public Collider()
        {
            Registry.Add(this);
        }

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        /// <summary>World-space bounding box; empty at the object's position when disabled or shapeless.</summary>
        public Bounds bounds
        {
            get
            {
                if (!m_Enabled || !gameObject.activeInHierarchy || !Refresh()) return new Bounds(transform.position, Vector3.zero);
                var result = new Bounds();
                result.SetMinMax(BoundsMin, BoundsMax);
                return result;
            }
        }

        /// <summary>
        /// Fills <paramref name="into"/> with the colliders a query can meet: live, enabled, on an active
        /// object, in the layer mask, with a shape whose bounds overlap min..max; in creation order.
        /// </summary>
        internal static void Gather(int layerMask, Vector3 min, Vector3 max, Collider skip, List<Collider> into)
        {
            into.Clear();
            int write = 0;
            for (int read = 0; read < Registry.Count; read++)
            {
                Collider collider = Registry[read];
                if (collider.IsDestroyed) continue;
                Registry[write++] = collider;
                if (!collider.m_Enabled || ReferenceEquals(collider, skip) || ReferenceEquals(collider.gameObject, null)) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // Cheapest first: the shape's bounds, then the object's active state up the hierarchy.
                if (!collider.Refresh() || !collider.BoundsOverlap(min, max) || !collider.gameObject.activeInHierarchy) continue;
                into.Add(collider);
            }

            Registry.RemoveRange(write, Registry.Count - write);
        }

        /// <summary>
        /// True when the transform or a parent has moved, turned, been rescaled or re-parented since the
        /// last call (and on the first). Compares the local values up the chain, which is cheaper than
        /// working out the world pose for every collider on every query.
        /// </summary>
        internal bool PoseChanged()
        {
            bool changed = false;
            int depth = 0;
            for (Transform node = transform; !ReferenceEquals(node, null); node = node.parent, depth++)
            {
                if (depth >= _pose.Length) Array.Resize(ref _pose, depth + 4);
                ref PoseLevel level = ref _pose[depth];
                Vector3 position = node.localPosition, scale = node.localScale;
                Quaternion rotation = node.localRotation;
                if (ReferenceEquals(level.Node, node) && Same(level.Position, position) && Same(level.Scale, scale)
                    && level.Rotation.x == rotation.x && level.Rotation.y == rotation.y && level.Rotation.z == rotation.z
                    && level.Rotation.w == rotation.w)
                {
                    continue;
                }

                changed = true;
                level.Node = node;
                level.Position = position;
                level.Rotation = rotation;
                level.Scale = scale;
            }

            if (depth != _poseDepth)
            {
                changed = true;
                _poseDepth = depth;
            }

            return changed;
        }

        internal static bool Same(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;

        /// <summary>Whether the cached world bounds overlap the box min..max.</summary>
        internal bool BoundsOverlap(Vector3 min, Vector3 max) =>
            BoundsMin.x <= max.x && BoundsMax.x >= min.x && BoundsMin.y <= max.y && BoundsMax.y >= min.y
            && BoundsMin.z <= max.z && BoundsMax.z >= min.z;

        /// <summary>Brings the world shape and bounds up to date; false when there is no shape to hit.</summary>
        internal virtual bool Refresh() => false;

        /// <summary>
        /// First contact of a ray (radius 0) or sphere swept from o along unit d within maxDistance.
        /// Shapes the sphere already touches at o are not hit, as in Unity.
        /// </summary>
        internal virtual bool Sweep(Vector3 o, Vector3 d, float radius, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = 0f;
            point = normal = Vector3.zero;
            return false;
        }

        internal virtual bool OverlapsSphere(Vector3 centre, float radius) => false;

        /// <summary>Overlap with an oriented box: centre, unit axes and half extents.</summary>
        internal virtual bool OverlapsBox(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half) => false;

        /// <summary>Adds the parts of this shape near min..max for a CharacterController to collide with.</summary>
        internal virtual void CollectShapes(Vector3 min, Vector3 max, List<ContactShape> into)
        {
        }
    }

    internal struct PoseLevel
    {
        internal Transform Node;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }

    /// <summary>One solid piece a CharacterController resolves against: a triangle, an oriented box or a capsule.</summary>
    internal struct ContactShape
    {
        internal const int Triangle = 0, Box = 1, Capsule = 2;

        internal int Kind;
        /// <summary>Triangle: corners A B C, unit normal N. Box: centre A, unit axes X Y Z, half extents H. Capsule: ends A B.</summary>
        internal Vector3 A, B, C, N, X, Y, Z, H;
        internal float Radius;
        /// <summary>World bounds, filled in by the CharacterController when it gathers the shapes.</summary>
        internal Vector3 Min, Max;
    }
}
