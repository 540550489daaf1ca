// Stand-in for Unity's CharacterController: an upright capsule that Move slides through the
// other colliders (meshes, boxes, other controllers), standing on walkable ground, stopped by
// walls and stepping up ledges no higher than stepOffset. Other queries see it as a capsule.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        /// <summary>How far a push-out leaves the capsule clear of what it touched.</summary>
        private const float Clearance = 0.001f;
        private const int Iterations = 12;

        private static readonly List<Collider> Nearby = new List<Collider>();
        private static readonly List<ContactShape> Shapes = new List<ContactShape>();

        [SerializeField] private float m_Height = 2f;
        [SerializeField] private float m_Radius = 0.5f;
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private float m_SlopeLimit = 45f;
        [SerializeField] private float m_StepOffset = 0.3f;
        /// <summary>
        /// The push-out in Move keeps only a tiny fixed gap, so skinWidth here only widens the area
        /// searched for nearby shapes. In Unity, skinWidth also sets how deep other colliders may
        /// sink into the controller.
        /// </summary>
        [SerializeField] private float m_SkinWidth = 0.08f;

        private bool _isGrounded;
        private Vector3 _velocity;

        // World capsule (segment _p.._q, radius _r), worked out by Refresh.
        private Vector3 _p, _q;
        private float _r;
        private Vector3 _builtCenter;
        private float _builtHeight = float.NaN, _builtRadius = float.NaN;

        public float height
        {
            get => m_Height;
            set => m_Height = value;
        }

        public float radius
        {
            get => m_Radius;
            set => m_Radius = value;
        }

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public float slopeLimit
        {
            get => m_SlopeLimit;
            set => m_SlopeLimit = Mathf.Clamp(value, 0f, 180f);
        }

        public float stepOffset
        {
            get => m_StepOffset;
            set => m_StepOffset = Math.Max(0f, value);
        }

        public float skinWidth
        {
            get => m_SkinWidth;
            set => m_SkinWidth = value;
        }

        /// <summary>Whether the last Move ended touching walkable ground below.</summary>
        public bool isGrounded => _isGrounded;

        /// <summary>The last Move's actual displacement over Time.deltaTime (the displacement itself when no time passed).</summary>
        public Vector3 velocity => _velocity;

        /// <summary>The world capsule at a given transform position: centre offset, segment half-length and radius.</summary>
        private void Measure(out Vector3 offset, out float half, out float radius)
        {
            Transform t = transform;
            Vector3 scale = t.lossyScale;
            radius = m_Radius * Math.Max(Math.Abs(scale.x), Math.Abs(scale.z));
            float length = Math.Max(m_Height * Math.Abs(scale.y), radius * 2f);
            half = length * 0.5f - radius;
            offset = t.TransformPoint(m_Center) - t.position;
        }

        internal override bool Refresh()
        {
            if (!PoseChanged() && Same(m_Center, _builtCenter) && m_Height == _builtHeight && m_Radius == _builtRadius) return true;
            _builtCenter = m_Center;
            _builtHeight = m_Height;
            _builtRadius = m_Radius;
            Measure(out Vector3 offset, out float half, out float radius);
            Vector3 centre = transform.position + offset;
            _p = centre - Vector3.up * half;
            _q = centre + Vector3.up * half;
            _r = radius;
            Vector3 reach = new Vector3(radius, radius + half, radius);
            BoundsMin = centre - reach;
            BoundsMax = centre + reach;
            return true;
        }

        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = maxDistance;
            point = normal = Vector3.zero;
            float reach = _r + radius;
            // A ray starting inside, or a sphere already touching, does not hit the capsule.
            if ((Geometry.ClosestOnSegment(o, _p, _q) - o).sqrMagnitude <= reach * reach) return false;
            if (!Geometry.RayCapsule(o, d, _p, _q, reach, ref distance)) return false;
            Vector3 centre = o + d * distance;
            Vector3 axis = Geometry.ClosestOnSegment(centre, _p, _q);
            normal = (centre - axis).normalized;
            point = axis + normal * _r;
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius)
        {
            float reach = _r + radius;
            return (Geometry.ClosestOnSegment(centre, _p, _q) - centre).sqrMagnitude <= reach * reach;
        }

        internal override bool OverlapsBox(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half)
        {
            Vector3 p = _p - centre, q = _q - centre;
            var pl = new Vector3(Geometry.Dot(p, x), Geometry.Dot(p, y), Geometry.Dot(p, z));
            var ql = new Vector3(Geometry.Dot(q, x), Geometry.Dot(q, y), Geometry.Dot(q, z));
            return Geometry.SegmentBox(pl, ql, half, out _) <= _r;
        }

        internal override void CollectShapes(Vector3 min, Vector3 max, List<ContactShape> into)
        {
            into.Add(new ContactShape { Kind = ContactShape.Capsule, A = _p, B = _q, Radius = _r });
        }

        /// <summary>
        /// Moves by <paramref name="motion"/>, sliding along what it meets; steps up ledges up to
        /// stepOffset when it was on the ground and is not moving up.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (IsDestroyed || !enabled || !gameObject.activeInHierarchy)
            {
                Debug.LogWarning("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }

            Transform t = transform;
            Vector3 start = t.position;
            Measure(out Vector3 offset, out float half, out float radius);
            var mover = new Mover
            {
                Offset = offset,
                Half = half,
                Radius = radius,
                CosSlope = (float)Math.Cos(m_SlopeLimit * Mathf.Deg2Rad),
                MaxStep = Math.Max(radius * 0.5f, 0.005f),
            };

            // Everything the capsule could reach on this move, gathered once.
            float margin = radius + Math.Max(0f, m_StepOffset) + m_SkinWidth + 0.1f;
            Vector3 reach = new Vector3(radius + margin, half + radius + margin, radius + margin);
            Vector3 low = Vector3.Min(start, start + motion) + offset - reach;
            Vector3 high = Vector3.Max(start, start + motion) + offset + reach;
            // Move collides with colliders on every layer, unlike Unity's controller, which skips
            // layer pairs turned off in the physics layer collision matrix.
            Gather(~0, low, high, this, Nearby);
            Shapes.Clear();
            foreach (Collider other in Nearby) other.CollectShapes(low, high, Shapes);
            for (int i = 0; i < Shapes.Count; i++) Shapes[i] = Bound(Shapes[i]);

            Vector3 end = start;
            CollisionFlags flags = mover.Pass(ref end, motion);

            var across = new Vector3(motion.x, 0f, motion.z);
            float wanted = across.magnitude;
            if (m_StepOffset > 0f && wanted > 1e-5f && motion.y <= 1e-5f && (_isGrounded || (flags & CollisionFlags.Below) != 0))
            {
                Vector3 heading = across / wanted;
                float made = Geometry.Dot(end - start, heading);
                if (made < wanted - 1e-4f)
                {
                    // Blocked: try again lifted by stepOffset, then set back down onto what is there.
                    Vector3 stepped = start;
                    CollisionFlags up = mover.Pass(ref stepped, Vector3.up * m_StepOffset);
                    float rise = Math.Max(0f, stepped.y - start.y);
                    CollisionFlags side = mover.Pass(ref stepped, across);
                    CollisionFlags down = mover.Pass(ref stepped, -Vector3.up * (rise - Math.Min(0f, motion.y)));
                    if ((down & CollisionFlags.Below) != 0 && Geometry.Dot(stepped - start, heading) > made + 1e-4f)
                    {
                        end = stepped;
                        flags = (up & CollisionFlags.Above) | (side & CollisionFlags.Sides) | CollisionFlags.Below;
                    }
                }
            }

            // Move sends no OnControllerColliderHit message for the shapes it pushed out of,
            // unlike Unity, which calls it for each collider hit during the move.
            t.position = end;
            Shapes.Clear();
            _isGrounded = (flags & CollisionFlags.Below) != 0;
            Vector3 moved = end - start;
            _velocity = Time.deltaTime > 0f ? moved / Time.deltaTime : moved;
            return flags;
        }

        private static ContactShape Bound(ContactShape shape)
        {
            switch (shape.Kind)
            {
                case ContactShape.Triangle:
                    shape.Min = Vector3.Min(shape.A, Vector3.Min(shape.B, shape.C));
                    shape.Max = Vector3.Max(shape.A, Vector3.Max(shape.B, shape.C));
                    break;
                case ContactShape.Box:
                    Vector3 h = shape.H;
                    var reach = new Vector3(
                        h.x * Math.Abs(shape.X.x) + h.y * Math.Abs(shape.Y.x) + h.z * Math.Abs(shape.Z.x),
                        h.x * Math.Abs(shape.X.y) + h.y * Math.Abs(shape.Y.y) + h.z * Math.Abs(shape.Z.y),
                        h.x * Math.Abs(shape.X.z) + h.y * Math.Abs(shape.Y.z) + h.z * Math.Abs(shape.Z.z));
                    shape.Min = shape.A - reach;
                    shape.Max = shape.A + reach;
                    break;
                default:
                    var grow = new Vector3(shape.Radius, shape.Radius, shape.Radius);
                    shape.Min = Vector3.Min(shape.A, shape.B) - grow;
                    shape.Max = Vector3.Max(shape.A, shape.B) + grow;
                    break;
            }

            return shape;
        }

        /// <summary>The capsule being moved through the gathered shapes.</summary>
        private struct Mover
        {
            internal Vector3 Offset;
            internal float Half, Radius, CosSlope, MaxStep;

            /// <summary>Moves by delta in steps no longer than MaxStep, pushing out of what it enters after each.</summary>
            internal CollisionFlags Pass(ref Vector3 position, Vector3 delta)
            {
                float length = delta.magnitude;
                int steps = length <= 0f ? 1 : (int)Math.Min(1000.0, Math.Max(1.0, Math.Ceiling(length / MaxStep)));
                Vector3 step = delta / steps;
                CollisionFlags flags = CollisionFlags.None;
                for (int i = 0; i < steps; i++)
                {
                    position += step;
                    flags |= Resolve(ref position);
                }

                return flags;
            }

            /// <summary>
            /// Pushes the capsule out of what it overlaps, deepest contact first: on a flat surface split into
            /// triangles, the face under the capsule is then always met before the inner edges beside it,
            /// and at a ledge the top face (walkable, wins a tie) before the wall below it.
            /// </summary>
            private CollisionFlags Resolve(ref Vector3 position)
            {
                CollisionFlags flags = CollisionFlags.None;
                for (int iteration = 0; iteration < Iterations; iteration++)
                {
                    Vector3 centre = position + Offset;
                    Vector3 p = centre - Vector3.up * Half, q = centre + Vector3.up * Half;
                    float sideways = Radius, upright = Half + Radius;
                    float bestScore = 0f, bestDepth = 0f;
                    Vector3 bestNormal = Vector3.zero;
                    bool bestWalkable = false;
                    for (int i = 0; i < Shapes.Count; i++)
                    {
                        ContactShape shape = Shapes[i];
                        if (shape.Min.x > centre.x + sideways || shape.Max.x < centre.x - sideways || shape.Min.y > centre.y + upright
                            || shape.Max.y < centre.y - upright || shape.Min.z > centre.z + sideways || shape.Max.z < centre.z - sideways)
                        {
                            continue;
                        }

                        if (!Contact(ref shape, p, q, Radius, out Vector3 n, out float depth) || depth <= 1e-5f) continue;
                        bool walkable = n.y >= CosSlope - 1e-4f
                            || (shape.Kind == ContactShape.Triangle && shape.N.y >= CosSlope && n.y > 0.05f);
                        float score = depth + (walkable ? 1e-4f : 0f);
                        if (score <= bestScore) continue;
                        bestScore = score;
                        bestDepth = depth;
                        bestNormal = n;
                        bestWalkable = walkable;
                    }

                    if (bestScore <= 0f) break;
                    float amount = bestDepth + Clearance;
                    Vector3 n0 = bestNormal;
                    if (bestWalkable)
                    {
                        // Ground holds the capsule up without sliding it sideways, down a slope or off an edge.
                        flags |= CollisionFlags.Below;
                        position += Vector3.up * (amount / n0.y);
                    }
                    else if (n0.y < -0.5f)
                    {
                        flags |= CollisionFlags.Above;
                        position += n0 * amount;
                    }
                    else
                    {
                        flags |= CollisionFlags.Sides;
                        var across = new Vector3(n0.x, 0f, n0.z);
                        float sqr = across.sqrMagnitude;
                        // A too-steep surface pushes straight back, never up it, so it cannot be climbed.
                        position += n0.y > 0f && sqr > 1e-6f ? across * (amount / sqr) : n0 * amount;
                    }
                }

                return flags;
            }

            /// <summary>Contact of the capsule (segment pq, radius r) with a shape: push-out direction and depth.</summary>
            private static bool Contact(ref ContactShape shape, Vector3 p, Vector3 q, float r, out Vector3 n, out float depth)
            {
                n = Vector3.zero;
                depth = 0f;
                switch (shape.Kind)
                {
                    case ContactShape.Triangle:
                    {
                        float distance = Geometry.SegmentTriangle(p, q, shape.A, shape.B, shape.C, shape.N,
                            out Vector3 onSegment, out Vector3 onTriangle, out bool interior);
                        if (distance >= r) return false;
                        Vector3 away = onSegment - onTriangle;
                        if (distance <= 1e-6f)
                        {
                            // Pierced: out through the front until the deeper end clears the face.
                            n = shape.N;
                            depth = r - Math.Min(Geometry.Dot(p - shape.A, shape.N), Geometry.Dot(q - shape.A, shape.N));
                        }
                        else if (interior && Geometry.Dot(away, shape.N) < 0f)
                        {
                            // Behind the face: faces are solid from the front, so out through the front.
                            n = shape.N;
                            depth = r + distance;
                        }
                        else
                        {
                            n = away / distance;
                            depth = r - distance;
                        }

                        return true;
                    }
                    case ContactShape.Box:
                    {
                        Vector3 pl = p - shape.A, ql = q - shape.A;
                        pl = new Vector3(Geometry.Dot(pl, shape.X), Geometry.Dot(pl, shape.Y), Geometry.Dot(pl, shape.Z));
                        ql = new Vector3(Geometry.Dot(ql, shape.X), Geometry.Dot(ql, shape.Y), Geometry.Dot(ql, shape.Z));
                        float distance = Geometry.SegmentBox(pl, ql, shape.H, out Vector3 nearest);
                        if (distance >= r) return false;
                        Vector3 local = Geometry.BoxOutward(nearest, shape.H);
                        n = shape.X * local.x + shape.Y * local.y + shape.Z * local.z;
                        depth = r - distance;
                        return true;
                    }
                    default:
                    {
                        float reach = r + shape.Radius;
                        float sqr = Geometry.SegmentSegment(p, q, shape.A, shape.B, out Vector3 mine, out Vector3 theirs);
                        if (sqr >= reach * reach) return false;
                        float distance = (float)Math.Sqrt(sqr);
                        if (distance > 1e-6f)
                        {
                            n = (mine - theirs) / distance;
                        }
                        else
                        {
                            var apart = new Vector3(p.x - shape.A.x, 0f, p.z - shape.A.z);
                            n = apart.sqrMagnitude > 1e-12f ? apart.normalized : Vector3.forward;
                        }

                        depth = reach - distance;
                        return true;
                    }
                }
            }
        }
    }
}
