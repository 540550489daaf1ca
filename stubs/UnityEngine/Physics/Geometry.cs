// Stand-in support for Unity's physics queries: the closest-point, ray, sweep and separating-axis
// tests the colliders and the CharacterController share. Internal; nothing here is Unity API.
using System;

namespace UnityEngine
{
    internal static class Geometry
    {
        private const float Tiny = 1e-9f;

        internal static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        private static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;

        /// <summary>Closest point of triangle abc to p; interior is true when it lies inside the face, not on an edge or corner.</summary>
        internal static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out bool interior)
        {
            interior = false;
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
            float denom = 1f / (va + vb + vc);
            interior = true;
            return a + ab * (vb * denom) + ac * (vc * denom);
        }

        /// <summary>Whether p (on the plane of abc, normal n) lies inside the triangle.</summary>
        internal static bool InsideTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c, Vector3 n)
        {
            const float slack = -1e-7f;
            return Dot(Cross(b - a, p - a), n) >= slack && Dot(Cross(c - b, p - b), n) >= slack && Dot(Cross(a - c, p - c), n) >= slack;
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len = Dot(ab, ab);
            if (len <= Tiny) return a;
            return a + ab * Clamp01(Dot(p - a, ab) / len);
        }

        /// <summary>Closest points of segments p1q1 and p2q2; returns the squared distance.</summary>
        internal static float SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Dot(d1, d1), e = Dot(d2, d2), f = Dot(d2, r);
            float s, t;
            if (a <= Tiny && e <= Tiny)
            {
                s = t = 0f;
            }
            else if (a <= Tiny)
            {
                s = 0f;
                t = Clamp01(f / e);
            }
            else
            {
                float c = Dot(d1, r);
                if (e <= Tiny)
                {
                    t = 0f;
                    s = Clamp01(-c / a);
                }
                else
                {
                    float b = Dot(d1, d2), denom = a * e - b * b;
                    s = denom > 1e-7f * a * e ? Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Clamp01((b - c) / a);
                    }
                }
            }

            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
            return (c1 - c2).sqrMagnitude;
        }

        /// <summary>
        /// Closest points of segment pq and triangle abc (unit normal n); returns the distance, 0 when
        /// the segment pierces the face.
        /// </summary>
        internal static float SegmentTriangle(Vector3 p, Vector3 q, Vector3 a, Vector3 b, Vector3 c, Vector3 n,
            out Vector3 onSegment, out Vector3 onTriangle, out bool interior)
        {
            float dp = Dot(p - a, n), dq = Dot(q - a, n);
            if ((dp <= 0f && dq >= 0f || dp >= 0f && dq <= 0f) && dp != dq)
            {
                Vector3 x = p + (q - p) * (dp / (dp - dq));
                if (InsideTriangle(x, a, b, c, n))
                {
                    onSegment = onTriangle = x;
                    interior = true;
                    return 0f;
                }
            }

            onTriangle = ClosestOnTriangle(p, a, b, c, out interior);
            onSegment = p;
            float best = (p - onTriangle).sqrMagnitude;
            Vector3 candidate = ClosestOnTriangle(q, a, b, c, out bool inside);
            float d = (q - candidate).sqrMagnitude;
            if (d < best)
            {
                best = d;
                onSegment = q;
                onTriangle = candidate;
                interior = inside;
            }

            if ((q - p).sqrMagnitude > Tiny)
            {
                Edge(p, q, a, b, ref best, ref onSegment, ref onTriangle, ref interior);
                Edge(p, q, b, c, ref best, ref onSegment, ref onTriangle, ref interior);
                Edge(p, q, c, a, ref best, ref onSegment, ref onTriangle, ref interior);
            }

            return (float)Math.Sqrt(best);
        }

        private static void Edge(Vector3 p, Vector3 q, Vector3 e0, Vector3 e1, ref float best, ref Vector3 onSegment,
            ref Vector3 onTriangle, ref bool interior)
        {
            float d = SegmentSegment(p, q, e0, e1, out Vector3 c1, out Vector3 c2);
            if (d < best)
            {
                best = d;
                onSegment = c1;
                onTriangle = c2;
                interior = false;
            }
        }

        /// <summary>Signed distance from p to a box centred on the origin with half extents h (negative inside).</summary>
        internal static float BoxDistance(Vector3 p, Vector3 h)
        {
            float qx = Math.Abs(p.x) - h.x, qy = Math.Abs(p.y) - h.y, qz = Math.Abs(p.z) - h.z;
            float ox = Math.Max(qx, 0f), oy = Math.Max(qy, 0f), oz = Math.Max(qz, 0f);
            return (float)Math.Sqrt(ox * ox + oy * oy + oz * oz) + Math.Min(Math.Max(qx, Math.Max(qy, qz)), 0f);
        }

        /// <summary>The point of segment pq nearest to (or deepest in) a box at the origin; returns its signed distance.</summary>
        internal static float SegmentBox(Vector3 p, Vector3 q, Vector3 h, out Vector3 nearest)
        {
            // The signed distance of a convex box is convex along a segment: a golden-section search finds its minimum.
            const float ratio = 0.618034f;
            float lo = 0f, hi = 1f;
            Vector3 d = q - p;
            if (d.sqrMagnitude <= Tiny)
            {
                nearest = p;
                return BoxDistance(p, h);
            }

            float m1 = hi - ratio * (hi - lo), m2 = lo + ratio * (hi - lo);
            float f1 = BoxDistance(p + d * m1, h), f2 = BoxDistance(p + d * m2, h);
            for (int i = 0; i < 40 && hi - lo > 1e-6f; i++)
            {
                if (f1 <= f2)
                {
                    hi = m2;
                    m2 = m1;
                    f2 = f1;
                    m1 = hi - ratio * (hi - lo);
                    f1 = BoxDistance(p + d * m1, h);
                }
                else
                {
                    lo = m1;
                    m1 = m2;
                    f1 = f2;
                    m2 = lo + ratio * (hi - lo);
                    f2 = BoxDistance(p + d * m2, h);
                }
            }

            float t = (lo + hi) * 0.5f;
            nearest = p + d * t;
            float best = BoxDistance(nearest, h);
            float fp = BoxDistance(p, h), fq = BoxDistance(q, h);
            if (fp < best)
            {
                best = fp;
                nearest = p;
            }

            if (fq < best)
            {
                best = fq;
                nearest = q;
            }

            return best;
        }

        /// <summary>Outward direction from a box at the origin for a point at or near it (face normal when inside).</summary>
        internal static Vector3 BoxOutward(Vector3 p, Vector3 h)
        {
            Vector3 clamped = new Vector3(Math.Clamp(p.x, -h.x, h.x), Math.Clamp(p.y, -h.y, h.y), Math.Clamp(p.z, -h.z, h.z));
            Vector3 away = p - clamped;
            float len = away.magnitude;
            if (len > 1e-6f) return away / len;
            float qx = Math.Abs(p.x) - h.x, qy = Math.Abs(p.y) - h.y, qz = Math.Abs(p.z) - h.z;
            if (qx >= qy && qx >= qz) return new Vector3(p.x < 0f ? -1f : 1f, 0f, 0f);
            if (qy >= qz) return new Vector3(0f, p.y < 0f ? -1f : 1f, 0f);
            return new Vector3(0f, 0f, p.z < 0f ? -1f : 1f);
        }

        /// <summary>Slab test of the ray o + d t, t in [0, tMax], against a box; axis is -1 when o starts inside.</summary>
        internal static bool RayBox(Vector3 o, Vector3 d, Vector3 min, Vector3 max, float tMax, out float tEnter, out int axis)
        {
            tEnter = 0f;
            axis = -1;
            float tExit = tMax;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z;
                float di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float lo = i == 0 ? min.x : i == 1 ? min.y : min.z;
                float hi = i == 0 ? max.x : i == 1 ? max.y : max.z;
                if (Math.Abs(di) < 1e-12f)
                {
                    if (oi < lo || oi > hi) return false;
                    continue;
                }

                float inv = 1f / di;
                float t1 = (lo - oi) * inv, t2 = (hi - oi) * inv;
                if (t1 > t2)
                {
                    float swap = t1;
                    t1 = t2;
                    t2 = swap;
                }

                if (t1 > tEnter)
                {
                    tEnter = t1;
                    axis = i;
                }

                if (t2 < tExit) tExit = t2;
                if (tEnter > tExit) return false;
            }

            return true;
        }

        /// <summary>First t in [0, tBest] at which the ray meets the sphere; false if it starts inside.</summary>
        internal static bool RaySphere(Vector3 o, Vector3 d, Vector3 centre, float r, ref float tBest)
        {
            Vector3 m = o - centre;
            float b = Dot(m, d), c = Dot(m, m) - r * r;
            if (c <= 0f || b > 0f) return false;
            float disc = b * b - c;
            if (disc < 0f) return false;
            float t = -b - (float)Math.Sqrt(disc);
            if (t < 0f || t > tBest) return false;
            tBest = t;
            return true;
        }

        /// <summary>First t in [0, tBest] at which the ray comes within r of segment pq's side (not its ends).</summary>
        internal static bool RayCylinder(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, ref float tBest)
        {
            Vector3 e = q - p, m = o - p;
            float ee = Dot(e, e);
            if (ee <= Tiny) return false;
            float de = Dot(d, e), me = Dot(m, e);
            float a = ee - de * de;
            if (a <= 1e-7f * ee) return false;
            float b = ee * Dot(m, d) - me * de;
            float c = ee * (Dot(m, m) - r * r) - me * me;
            if (c <= 0f) return false;
            float disc = b * b - a * c;
            if (disc < 0f) return false;
            float t = (-b - (float)Math.Sqrt(disc)) / a;
            if (t < 0f || t > tBest) return false;
            float s = me + t * de;
            if (s < 0f || s > ee) return false;
            tBest = t;
            return true;
        }

        /// <summary>First t in [0, tBest] at which the ray comes within r of segment pq (a capsule).</summary>
        internal static bool RayCapsule(Vector3 o, Vector3 d, Vector3 p, Vector3 q, float r, ref float tBest)
        {
            bool hit = RayCylinder(o, d, p, q, r, ref tBest);
            hit |= RaySphere(o, d, p, r, ref tBest);
            hit |= RaySphere(o, d, q, r, ref tBest);
            return hit;
        }

        /// <summary>One-sided ray / triangle test: only the front face (normal Cross(b - a, c - a)) is hit.</summary>
        internal static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, ref float tBest)
        {
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 pv = Cross(d, e2);
            float det = Dot(e1, pv);
            if (det <= 1e-12f) return false;
            float inv = 1f / det;
            Vector3 tv = o - a;
            float u = Dot(tv, pv) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 qv = Cross(tv, e1);
            float v = Dot(d, qv) * inv;
            if (v < 0f || u + v > 1f) return false;
            float t = Dot(e2, qv) * inv;
            if (t < 0f || t > tBest) return false;
            tBest = t;
            return true;
        }

        /// <summary>
        /// Sweeps a sphere of radius r from o along d against the front of triangle abc (unit normal n),
        /// assuming it does not touch it at the start; the first contact t in [0, tBest].
        /// </summary>
        internal static bool SweepSphereTriangle(Vector3 o, Vector3 d, float r, Vector3 a, Vector3 b, Vector3 c, Vector3 n, ref float tBest)
        {
            float dn = Dot(d, n);
            if (dn < 0f)
            {
                float s0 = Dot(o - a, n);
                if (s0 >= r)
                {
                    float t = (s0 - r) / -dn;
                    if (t > tBest) return false;
                    if (InsideTriangle(o + d * t - n * r, a, b, c, n))
                    {
                        tBest = t;
                        return true;
                    }
                }
            }

            bool hit = RayCylinder(o, d, a, b, r, ref tBest);
            hit |= RayCylinder(o, d, b, c, r, ref tBest);
            hit |= RayCylinder(o, d, c, a, r, ref tBest);
            hit |= RaySphere(o, d, a, r, ref tBest);
            hit |= RaySphere(o, d, b, r, ref tBest);
            hit |= RaySphere(o, d, c, r, ref tBest);
            return hit;
        }

        /// <summary>Sweeps a sphere (radius r, may be 0) against a box at the origin with half extents h; false if it starts touching.</summary>
        internal static bool SweepSphereBox(Vector3 o, Vector3 d, float r, Vector3 h, ref float tBest)
        {
            bool hit = false;
            for (int axis = 0; axis < 3; axis++)
            {
                Vector3 grow = new Vector3(axis == 0 ? r : 0f, axis == 1 ? r : 0f, axis == 2 ? r : 0f);
                if (RayBox(o, d, -h - grow, h + grow, tBest, out float t, out int entered) && entered >= 0 && t <= tBest)
                {
                    tBest = t;
                    hit = true;
                }

                if (r <= 0f) break;
            }

            if (r <= 0f) return hit;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                hit |= RaySphere(o, d, corner, r, ref tBest);
                // Each corner starts the three edges running towards +x, +y and +z.
                if ((i & 1) == 0) hit |= RayCylinder(o, d, corner, new Vector3(h.x, corner.y, corner.z), r, ref tBest);
                if ((i & 2) == 0) hit |= RayCylinder(o, d, corner, new Vector3(corner.x, h.y, corner.z), r, ref tBest);
                if ((i & 4) == 0) hit |= RayCylinder(o, d, corner, new Vector3(corner.x, corner.y, h.z), r, ref tBest);
            }

            return hit;
        }

        /// <summary>Whether an axis separates triangle v0 v1 v2 from a box at the origin with half extents h.</summary>
        private static bool Separates(Vector3 axis, Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
        {
            if (Dot(axis, axis) < 1e-12f) return false;
            float p0 = Dot(v0, axis), p1 = Dot(v1, axis), p2 = Dot(v2, axis);
            float radius = h.x * Math.Abs(axis.x) + h.y * Math.Abs(axis.y) + h.z * Math.Abs(axis.z);
            return Math.Min(p0, Math.Min(p1, p2)) > radius || Math.Max(p0, Math.Max(p1, p2)) < -radius;
        }

        /// <summary>Separating-axis test of a triangle (in the box's frame) against a box at the origin.</summary>
        internal static bool TriangleOverlapsBox(Vector3 v0, Vector3 v1, Vector3 v2, Vector3 h)
        {
            if (Math.Min(v0.x, Math.Min(v1.x, v2.x)) > h.x || Math.Max(v0.x, Math.Max(v1.x, v2.x)) < -h.x) return false;
            if (Math.Min(v0.y, Math.Min(v1.y, v2.y)) > h.y || Math.Max(v0.y, Math.Max(v1.y, v2.y)) < -h.y) return false;
            if (Math.Min(v0.z, Math.Min(v1.z, v2.z)) > h.z || Math.Max(v0.z, Math.Max(v1.z, v2.z)) < -h.z) return false;
            Vector3 e0 = v1 - v0, e1 = v2 - v1, e2 = v0 - v2;
            if (Separates(Cross(e0, e1), v0, v1, v2, h)) return false;
            for (int i = 0; i < 3; i++)
            {
                Vector3 axis = i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward;
                if (Separates(Cross(axis, e0), v0, v1, v2, h)) return false;
                if (Separates(Cross(axis, e1), v0, v1, v2, h)) return false;
                if (Separates(Cross(axis, e2), v0, v1, v2, h)) return false;
            }

            return true;
        }

        private static float Extent(Vector3 axis, Vector3 x, Vector3 y, Vector3 z, Vector3 h) =>
            h.x * Math.Abs(Dot(x, axis)) + h.y * Math.Abs(Dot(y, axis)) + h.z * Math.Abs(Dot(z, axis));

        /// <summary>Separating-axis test of two oriented boxes (centre, unit axes, half extents).</summary>
        internal static bool BoxesOverlap(Vector3 ca, Vector3 ax, Vector3 ay, Vector3 az, Vector3 ha,
            Vector3 cb, Vector3 bx, Vector3 by, Vector3 bz, Vector3 hb)
        {
            Vector3 between = cb - ca;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis;
                if (i < 3) axis = i == 0 ? ax : i == 1 ? ay : az;
                else if (i < 6) axis = i == 3 ? bx : i == 4 ? by : bz;
                else
                {
                    int k = i - 6;
                    Vector3 u = k / 3 == 0 ? ax : k / 3 == 1 ? ay : az;
                    Vector3 v = k % 3 == 0 ? bx : k % 3 == 1 ? by : bz;
                    axis = Cross(u, v);
                    if (Dot(axis, axis) < 1e-10f) continue;
                }

                if (Math.Abs(Dot(between, axis)) > Extent(axis, ax, ay, az, ha) + Extent(axis, bx, by, bz, hb)) return false;
            }

            return true;
        }
    }
}
