// Stand-in for Unity's Physics queries (Raycast, RaycastNonAlloc, SphereCast, SphereCastAll,
// OverlapSphere, OverlapBoxNonAlloc) over the live colliders, RaycastHit, and the simulation
// mode switch. There are no rigidbodies, so Simulate has nothing to advance.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }

    public struct RaycastHit
    {
        private Vector3 m_Point;
        private Vector3 m_Normal;
        private float m_Distance;
        private Collider m_Collider;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            m_Collider = collider;
            m_Point = point;
            m_Normal = normal;
            m_Distance = distance;
        }

        public Vector3 point
        {
            get => m_Point;
            set => m_Point = value;
        }

        public Vector3 normal
        {
            get => m_Normal;
            set => m_Normal = value;
        }

        public float distance
        {
            get => m_Distance;
            set => m_Distance = value;
        }

        public Collider collider => m_Collider;

        public Transform transform => m_Collider != null ? m_Collider.transform : null;
    }

    /// <summary>
    /// No collider is a trigger in this project, so QueryTriggerInteraction changes nothing. Rays
    /// and sweeps starting inside a box or capsule do not hit it; mesh faces are hit from the front.
    /// </summary>
    public static class Physics
    {
        private const int AllLayers = ~0;
        private const int DefaultRaycastLayers = ~(1 << 2);
        /// <summary>Stands for an unbounded distance; keeps the sums finite.</summary>
        private const float Far = 1e7f;

        private static readonly List<Collider> Candidates = new List<Collider>();
        private static readonly List<RaycastHit> Hits = new List<RaycastHit>();
        private static readonly List<Collider> Found = new List<Collider>();

        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;

        /// <summary>Steps the physics scene; with no rigidbodies there is nothing to move.</summary>
        public static void Simulate(float step)
        {
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, out hitInfo);

        public static bool Raycast(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, out _);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(ray.origin, ray.direction, 0f, maxDistance, layerMask, out hitInfo);

        /// <summary>Every collider the ray meets (its nearest hit on each), in no set order; returns how many were stored.</summary>
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(ray.origin, ray.direction, 0f, maxDistance, layerMask, false);
            int count = Math.Min(Hits.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = Hits[i];
            return count;
        }

        /// <summary>The nearest collider a sphere swept along the ray meets; colliders it touches at the start are passed over.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, out hitInfo);

        /// <summary>
        /// Every collider a swept sphere meets. One it already touches at the start comes back with
        /// distance 0, point zero and the normal against the sweep, as in Unity.
        /// </summary>
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            CastAll(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, true);
            return Hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Found.Clear();
            Vector3 reach = new Vector3(radius, radius, radius);
            Collider.Gather(layerMask, position - reach, position + reach, null, Candidates);
            foreach (Collider collider in Candidates)
            {
                if (collider.OverlapsSphere(position, radius)) Found.Add(collider);
            }

            return Found.ToArray();
        }

        /// <summary>Colliders touching an oriented box (half extents, turned by orientation); returns how many were stored.</summary>
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default,
            int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            if (orientation.x == 0f && orientation.y == 0f && orientation.z == 0f && orientation.w == 0f) orientation = Quaternion.identity;
            Vector3 half = new Vector3(Math.Abs(halfExtents.x), Math.Abs(halfExtents.y), Math.Abs(halfExtents.z));
            Vector3 x = (orientation * Vector3.right).normalized, y = (orientation * Vector3.up).normalized, z = (orientation * Vector3.forward).normalized;
            Vector3 reach = new Vector3(
                half.x * Math.Abs(x.x) + half.y * Math.Abs(y.x) + half.z * Math.Abs(z.x),
                half.x * Math.Abs(x.y) + half.y * Math.Abs(y.y) + half.z * Math.Abs(z.y),
                half.x * Math.Abs(x.z) + half.y * Math.Abs(y.z) + half.z * Math.Abs(z.z));
            Collider.Gather(mask, center - reach, center + reach, null, Candidates);
            int count = 0;
            foreach (Collider collider in Candidates)
            {
                if (count >= results.Length) break;
                if (collider.OverlapsBox(center, x, y, z, half)) results[count++] = collider;
            }

            return count;
        }

        /// <summary>The nearest hit of a ray (radius 0) or swept sphere.</summary>
        private static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, out RaycastHit hitInfo)
        {
            hitInfo = default;
            if (!Prepare(ref direction, ref maxDistance)) return false;
            GatherAlong(origin, direction, radius, maxDistance, layerMask);
            float best = maxDistance;
            bool found = false;
            foreach (Collider collider in Candidates)
            {
                if (!Reaches(collider, origin, direction, radius, best)) continue;
                if (collider.Sweep(origin, direction, radius, best, out float distance, out Vector3 point, out Vector3 normal) && distance <= best)
                {
                    best = distance;
                    hitInfo = new RaycastHit(collider, point, normal, distance);
                    found = true;
                }
            }

            return found;
        }

        /// <summary>Fills Hits with one hit per collider met.</summary>
        private static void CastAll(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, bool touchingAtStart)
        {
            Hits.Clear();
            if (!Prepare(ref direction, ref maxDistance)) return;
            GatherAlong(origin, direction, radius, maxDistance, layerMask);
            foreach (Collider collider in Candidates)
            {
                if (!Reaches(collider, origin, direction, radius, maxDistance)) continue;
                if (touchingAtStart && radius > 0f && collider.OverlapsSphere(origin, radius))
                {
                    Hits.Add(new RaycastHit(collider, Vector3.zero, -direction, 0f));
                }
                else if (collider.Sweep(origin, direction, radius, maxDistance, out float distance, out Vector3 point, out Vector3 normal))
                {
                    Hits.Add(new RaycastHit(collider, point, normal, distance));
                }
            }
        }

        private static bool Prepare(ref Vector3 direction, ref float maxDistance)
        {
            float length = direction.magnitude;
            if (length <= 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return false;
            direction /= length;
            if (maxDistance > Far) maxDistance = Far;
            return true;
        }

        /// <summary>The colliders whose bounds meet the box around the whole sweep.</summary>
        private static void GatherAlong(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask)
        {
            Vector3 end = origin + direction * maxDistance;
            Vector3 grow = new Vector3(radius, radius, radius);
            Collider.Gather(layerMask, Vector3.Min(origin, end) - grow, Vector3.Max(origin, end) + grow, null, Candidates);
        }

        /// <summary>Whether the swept sphere's path comes near the collider's bounds at all.</summary>
        private static bool Reaches(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance)
        {
            Vector3 grow = new Vector3(radius, radius, radius);
            return Geometry.RayBox(origin, direction, collider.BoundsMin - grow, collider.BoundsMax + grow, maxDistance, out _, out _);
        }
    }
}
