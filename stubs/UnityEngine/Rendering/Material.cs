// Stand-in for Unity's Material, Shader and MaterialPropertyBlock: they keep the values they
// are given; there is no GPU to send them to.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }

        public Shader shader { get; set; }

        /// <summary>The main colour.</summary>
        public Color color { get; set; } = Color.white;
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        private Shader(string name)
        {
            this.name = name;
        }

        /// <summary>Every shader name is taken to be in the build: the same Shader comes back for the same name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!Known.TryGetValue(name, out Shader shader) || shader.IsDestroyed)
            {
                shader = new Shader(name);
                Known[name] = shader;
            }

            return shader;
        }
    }

    /// <summary>Per-renderer overrides of material values; only colours are used by this project.</summary>
    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();

        public bool isEmpty => _colors.Count == 0;

        public void SetColor(string name, Color value) => _colors[name] = value;

        /// <summary>The colour set under <paramref name="name"/>, or clear black when none is.</summary>
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color value) ? value : default;

        public void Clear() => _colors.Clear();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            _colors.Clear();
            if (other == null) return;
            foreach (KeyValuePair<string, Color> pair in other._colors) _colors[pair.Key] = pair.Value;
        }
    }
}
