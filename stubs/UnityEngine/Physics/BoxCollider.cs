// Stand-in for Unity's BoxCollider: a box of the given centre and size in the object's local
// space, turned and scaled with the transform (an oriented box in the world).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class BoxCollider : Collider
    {
        [SerializeField] private Vector3 m_Center = Vector3.zero;
        [SerializeField] private Vector3 m_Size = Vector3.one;

        // World shape, worked out by Refresh.
        private Vector3 _centre, _x, _y, _z, _half;
        private Vector3 _builtCenter, _builtSize;

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Size;
            set => m_Size = value;
        }

        internal override bool Refresh()
        {
            if (!PoseChanged() && Same(m_Center, _builtCenter) && Same(m_Size, _builtSize)) return true;
            _builtCenter = m_Center;
            _builtSize = m_Size;
            Transform t = transform;
            Quaternion rotation = t.rotation;
            Vector3 scale = t.lossyScale;
            _centre = t.TransformPoint(m_Center);
            _x = rotation * Vector3.right;
            _y = rotation * Vector3.up;
            _z = rotation * Vector3.forward;
            _half = new Vector3(Math.Abs(m_Size.x * scale.x), Math.Abs(m_Size.y * scale.y), Math.Abs(m_Size.z * scale.z)) * 0.5f;
            Vector3 reach = new Vector3(
                _half.x * Math.Abs(_x.x) + _half.y * Math.Abs(_y.x) + _half.z * Math.Abs(_z.x),
                _half.x * Math.Abs(_x.y) + _half.y * Math.Abs(_y.y) + _half.z * Math.Abs(_z.y),
                _half.x * Math.Abs(_x.z) + _half.y * Math.Abs(_y.z) + _half.z * Math.Abs(_z.z));
            BoundsMin = _centre - reach;
            BoundsMax = _centre + reach;
            return true;
        }

        private Vector3 ToLocal(Vector3 world)
        {
            Vector3 v = world - _centre;
            return new Vector3(Geometry.Dot(v, _x), Geometry.Dot(v, _y), Geometry.Dot(v, _z));
        }

        private Vector3 ToWorldDirection(Vector3 local) => _x * local.x + _y * local.y + _z * local.z;

        internal override bool Sweep(Vector3 o, Vector3 d, float radius, float maxDistance, out float distance, out Vector3 point, out Vector3 normal)
        {
            distance = maxDistance;
            point = normal = Vector3.zero;
            Vector3 origin = ToLocal(o);
            // A ray starting inside, or a sphere already touching, does not hit the box.
            if (Geometry.BoxDistance(origin, _half) <= radius) return false;
            Vector3 direction = new Vector3(Geometry.Dot(d, _x), Geometry.Dot(d, _y), Geometry.Dot(d, _z));
            if (!Geometry.SweepSphereBox(origin, direction, radius, _half, ref distance)) return false;
            Vector3 centre = origin + direction * distance;
            Vector3 local = Geometry.BoxOutward(centre, _half);
            Vector3 onBox = new Vector3(Math.Clamp(centre.x, -_half.x, _half.x), Math.Clamp(centre.y, -_half.y, _half.y), Math.Clamp(centre.z, -_half.z, _half.z));
            normal = ToWorldDirection(local);
            point = _centre + ToWorldDirection(onBox);
            return true;
        }

        internal override bool OverlapsSphere(Vector3 centre, float radius) => Geometry.BoxDistance(ToLocal(centre), _half) <= radius;

        internal override bool OverlapsBox(Vector3 centre, Vector3 x, Vector3 y, Vector3 z, Vector3 half) =>
            Geometry.BoxesOverlap(_centre, _x, _y, _z, _half, centre, x, y, z, half);

        internal override void CollectShapes(Vector3 min, Vector3 max, List<ContactShape> into)
        {
            into.Add(new ContactShape { Kind = ContactShape.Box, A = _centre, X = _x, Y = _y, Z = _z, H = _half });
        }
    }
}
