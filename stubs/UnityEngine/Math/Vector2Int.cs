// Stand-in for Unity's UnityEngine.Vector2Int: only the members this project calls.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector2Int : IEquatable<Vector2Int>
    {
        /// <summary>
        /// Public fields here; Unity's Vector2Int keeps private fields behind x and y properties,
        /// so taking these by ref works only against this stub.
        /// </summary>
        public int x;
        public int y;

        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2Int zero => new Vector2Int(0, 0);
        public static Vector2Int one => new Vector2Int(1, 1);

        public static Vector2Int Max(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }

        public static Vector2Int operator +(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.x + b.x, a.y + b.y);
        }

        public static Vector2Int operator -(Vector2Int a, Vector2Int b)
        {
            return new Vector2Int(a.x - b.x, a.y - b.y);
        }

        public static bool operator ==(Vector2Int lhs, Vector2Int rhs)
        {
            return lhs.x == rhs.x && lhs.y == rhs.y;
        }

        public static bool operator !=(Vector2Int lhs, Vector2Int rhs)
        {
            return !(lhs == rhs);
        }

        public static implicit operator Vector2(Vector2Int v)
        {
            return new Vector2(v.x, v.y);
        }

        public bool Equals(Vector2Int other)
        {
            return this == other;
        }

        public override bool Equals(object other)
        {
            return other is Vector2Int v && this == v;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(" + x.ToString(c) + ", " + y.ToString(c) + ")";
        }
    }
}
