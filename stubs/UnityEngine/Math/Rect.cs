// Stand-in for Unity's UnityEngine.Rect: only the members this project calls.
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        /// <summary>
        /// Plain public fields here, while Unity's Rect keeps private fields behind x, y, width and
        /// height properties, so passing these by ref, or Newtonsoft seeing them as fields, works
        /// only against this stub.
        /// </summary>
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        [Newtonsoft.Json.JsonIgnore]
        public float xMin => x;

        [Newtonsoft.Json.JsonIgnore]
        public float yMin => y;

        [Newtonsoft.Json.JsonIgnore]
        public float xMax => x + width;

        [Newtonsoft.Json.JsonIgnore]
        public float yMax => y + height;

        [Newtonsoft.Json.JsonIgnore]
        public Vector2 position => new Vector2(x, y);

        [Newtonsoft.Json.JsonIgnore]
        public Vector2 size => new Vector2(width, height);

        [Newtonsoft.Json.JsonIgnore]
        public Vector2 center => new Vector2(x + width * 0.5f, y + height * 0.5f);

        // Min edges inside, max edges outside.
        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }

        public static bool operator ==(Rect a, Rect b)
        {
            return a.x == b.x && a.y == b.y && a.width == b.width && a.height == b.height;
        }

        public static bool operator !=(Rect a, Rect b)
        {
            return !(a == b);
        }

        public bool Equals(Rect other)
        {
            return x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        }

        public override bool Equals(object other)
        {
            return other is Rect r && Equals(r);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(x, y, width, height);
        }

        public override string ToString()
        {
            CultureInfo c = CultureInfo.InvariantCulture;
            return "(x:" + x.ToString("F2", c) + ", y:" + y.ToString("F2", c) + ", width:" + width.ToString("F2", c) + ", height:" + height.ToString("F2", c) + ")";
        }
    }
}
