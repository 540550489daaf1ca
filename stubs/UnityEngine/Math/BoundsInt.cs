// Stand-in for Unity's UnityEngine.BoundsInt: only the members this project calls.
// Min corner inclusive, max corner (position + size) exclusive.
using System;

namespace UnityEngine
{
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        public Vector3Int position;
        public Vector3Int size;

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            this.position = position;
            this.size = size;
        }

        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
        {
            position = new Vector3Int(xMin, yMin, zMin);
            size = new Vector3Int(sizeX, sizeY, sizeZ);
        }

        [Newtonsoft.Json.JsonIgnore]
        public Vector3Int min => position;

        [Newtonsoft.Json.JsonIgnore]
        public Vector3Int max => position + size;

        /// <summary>
        /// Unity takes the smaller of position.x and position.x + size.x here, and the larger for
        /// xMax, so with a negative size it differs from this stub, which assumes sizes are not
        /// negative.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public int xMin => position.x;

        [Newtonsoft.Json.JsonIgnore]
        public int yMin => position.y;

        [Newtonsoft.Json.JsonIgnore]
        public int zMin => position.z;

        [Newtonsoft.Json.JsonIgnore]
        public int xMax => position.x + size.x;

        [Newtonsoft.Json.JsonIgnore]
        public int yMax => position.y + size.y;

        [Newtonsoft.Json.JsonIgnore]
        public int zMax => position.z + size.z;

        public bool Contains(Vector3Int p)
        {
            return p.x >= xMin && p.y >= yMin && p.z >= zMin && p.x < xMax && p.y < yMax && p.z < zMax;
        }

        public static bool operator ==(BoundsInt a, BoundsInt b)
        {
            return a.position == b.position && a.size == b.size;
        }

        public static bool operator !=(BoundsInt a, BoundsInt b)
        {
            return !(a == b);
        }

        public bool Equals(BoundsInt other)
        {
            return this == other;
        }

        public override bool Equals(object other)
        {
            return other is BoundsInt b && this == b;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(position, size);
        }

        public override string ToString()
        {
            return "Position: " + position + ", Size: " + size;
        }
    }
}
