using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// The game's colours, keyed by what the colour *names*, and nothing else.
    ///
    /// One asset, two readers. The world's greedy mesh sorts its quads into sub-meshes
    /// by <see cref="VoxelType"/>, and the set holds the material for each type;
    /// every other surface in the game — a placed Plot and whatever rides on it — names
    /// a <see cref="SurfaceRole"/>, and the set holds the material for that.
    ///
    /// Keyed on name rather than slot index, and read the same in the editor and in a
    /// build. An empty entry leaves the reader's own material in place.
    /// </summary>
    [CreateAssetMenu(fileName = "SurfaceMaterialSet", menuName = "Zalratix/Surface Material Set", order = 30)]
    public sealed class SurfaceMaterialSet : ScriptableObject
    {
        [Header("Voxel terrain (index matches VoxelType)")]
        [Tooltip("Solid terrain. Empty leaves the plot's own material alone.")]
        [SerializeField] private Material _solid;

        [Tooltip("Flammable terrain — the only raid-destructible voxel.")]
        [SerializeField] private Material _flammable;

        [Tooltip("Decorative / painted terrain. Also the world's surface soil (M4).")]
        [SerializeField] private Material _decorative;

        [Tooltip("Building-resource node seams (M4). Empty keeps the world's own material.")]
        [SerializeField] private Material _resourceBuilding;

        [Tooltip("Crafting-resource node seams (M4). Empty keeps the world's own material.")]
        [SerializeField] private Material _resourceCrafting;

        [Header("Placed pieces")]
        [Tooltip("Material per surface role. Empty entries leave the prefab's own material alone.")]
        [SerializeField] private List<RoleMaterial> _roles = new List<RoleMaterial>();

        private Dictionary<SurfaceRole, Material> _byRole;

        public Material For(SurfaceRole role)
        {
            // None never maps to a material, even if an entry lists it.
            if (role == SurfaceRole.None)
            {
                return null;
            }
            // The index is built on first use; Configure and OnValidate clear it so the next
            // lookup sees the edited list.
            BuildIndex();
            Material material;
            return _byRole.TryGetValue(role, out material) ? material : null;
        }

        public Material For(VoxelType type)
        {
            switch (type)
            {
                case VoxelType.Solid:            return _solid;
                case VoxelType.Flammable:        return _flammable;
                case VoxelType.Decorative:       return _decorative;
                case VoxelType.ResourceBuilding: return _resourceBuilding;
                case VoxelType.ResourceCrafting: return _resourceCrafting;
                // Every other type, including Grass and Soil, has no slot here, so the reader
                // keeps its own material.
                default:                         return null;
            }
        }

        /// <summary>
        /// Fill the set without an editor — for a test that wants the real thing rather
        /// than a mock.
        /// </summary>
        public void Configure(IEnumerable<RoleMaterial> roles, Material solid, Material flammable,
                              Material decorative, Material resourceBuilding = null,
                              Material resourceCrafting = null)
        {
            _roles.Clear();
            if (roles != null)
            {
                _roles.AddRange(roles);
            }
            _solid = solid;
            _flammable = flammable;
            _decorative = decorative;
            _resourceBuilding = resourceBuilding;
            _resourceCrafting = resourceCrafting;
            // Drops the cached index; otherwise lookups would keep returning the old role entries.
            _byRole = null;
        }

        private void BuildIndex()
        {
            if (_byRole != null)
            {
                return;
            }
            _byRole = new Dictionary<SurfaceRole, Material>(_roles.Count);
            for (int i = 0; i < _roles.Count; i++)
            {
                RoleMaterial entry = _roles[i];
                if (entry.Role != SurfaceRole.None)
                {
                    // When a role appears twice, the later entry wins.
                    _byRole[entry.Role] = entry.Material;
                }
            }
        }

        private void OnValidate()
        {
            // An inspector edit clears the cache, so the next lookup rebuilds it.
            _byRole = null;
        }

        [Serializable]
        public struct RoleMaterial
        {
            public SurfaceRole Role;
            public Material Material;
        }
    }
}
