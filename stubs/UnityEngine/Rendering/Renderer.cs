// Stand-in for Unity's Renderer, MeshRenderer and LineRenderer: they keep their materials,
// property block and settings, and draw nothing.
using System;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        [SerializeField] private Material[] m_Materials = Array.Empty<Material>();
        [SerializeField] private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        [SerializeField] private bool m_ReceiveShadows = true;

        // Per-renderer overrides; like Unity's, not serialized, so a copy starts without them.
        private MaterialPropertyBlock _block;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        /// <summary>The material in slot 0; setting it replaces slot 0 only.</summary>
        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                Material[] materials = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                materials[0] = value;
                m_Materials = materials;
            }
        }

        /// <summary>Unity hands out a per-renderer copy here; nothing draws, so the shared one is returned.</summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }

        /// <summary>One material per sub-mesh slot; reads and writes copy the array.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = value == null ? Array.Empty<Material>() : (Material[])value.Clone();
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_CastShadows;
            set => m_CastShadows = value;
        }

        public bool receiveShadows
        {
            get => m_ReceiveShadows;
            set => m_ReceiveShadows = value;
        }

        /// <summary>Copies this renderer's overrides into <paramref name="properties"/> (emptied first).</summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) throw new ArgumentNullException(nameof(properties));
            properties.CopyFrom(_block);
        }

        /// <summary>Takes a copy of <paramref name="properties"/> as this renderer's overrides; null clears them.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }

            _block ??= new MaterialPropertyBlock();
            _block.CopyFrom(properties);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class LineRenderer : Renderer
    {
        [SerializeField] private bool m_UseWorldSpace = true;
        [SerializeField] private float m_WidthMultiplier = 1f;
        [SerializeField] private int m_NumCapVertices;
        [SerializeField] private Color m_StartColor = Color.white;
        [SerializeField] private Color m_EndColor = Color.white;
        [SerializeField] private Vector3[] m_Positions = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace
        {
            get => m_UseWorldSpace;
            set => m_UseWorldSpace = value;
        }

        public float widthMultiplier
        {
            get => m_WidthMultiplier;
            set => m_WidthMultiplier = value;
        }

        public int numCapVertices
        {
            get => m_NumCapVertices;
            set => m_NumCapVertices = Math.Max(0, value);
        }

        public Color startColor
        {
            get => m_StartColor;
            set => m_StartColor = value;
        }

        public Color endColor
        {
            get => m_EndColor;
            set => m_EndColor = value;
        }

        /// <summary>Growing keeps the existing points and adds zero ones; shrinking drops the tail.</summary>
        public int positionCount
        {
            get => m_Positions.Length;
            set
            {
                if (value < 0) value = 0;
                if (value != m_Positions.Length) Array.Resize(ref m_Positions, value);
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= m_Positions.Length)
            {
                Debug.LogError($"LineRenderer.SetPosition index out of bounds: {index} (positionCount {m_Positions.Length})");
                return;
            }

            m_Positions[index] = position;
        }

        public Vector3 GetPosition(int index) => index >= 0 && index < m_Positions.Length ? m_Positions[index] : Vector3.zero;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
