// Stand-in for Unity's Texture and Texture2D: a texture keeps its size and pixels; Apply has no
// GPU copy to update.
namespace UnityEngine
{
    public class Texture : Object
    {
        public virtual int width => 0;

        public virtual int height => 0;
    }

    public class Texture2D : Texture
    {
        private readonly int _width;
        private readonly int _height;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = System.Math.Max(0, width);
            _height = System.Math.Max(0, height);
            _pixels = new Color[_width * _height];
        }

        public override int width => _width;

        public override int height => _height;

        /// <summary>Out-of-range coordinates are ignored.</summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < _width && y < _height) _pixels[y * _width + x] = color;
        }

        public Color GetPixel(int x, int y) =>
            x >= 0 && y >= 0 && x < _width && y < _height ? _pixels[y * _width + x] : default;

        public void Apply()
        {
        }
    }
}
