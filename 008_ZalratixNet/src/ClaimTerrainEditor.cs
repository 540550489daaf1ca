using Zalratix.BuildMode;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Build mode targeting for a raider: where on the terrain the cursor is,
    /// limited to the base they own. A voxel outside the claim is refused
    /// locally, where the player can see why, rather than sent as a dig request.
    /// </summary>
    public sealed partial class ClaimTerrainEditor : ITerrainEditor
    {
        private readonly VoxelMining _mining;
        private readonly BoundsInt _claimVolume;

        public ClaimTerrainEditor(VoxelMining mining, BoundsInt claimVolume)
        {
            _mining = mining;
            _claimVolume = claimVolume;
        }

        public bool TryTarget(Ray ray, out Vector3 voxelCentre)
        {
            voxelCentre = Vector3.zero;
            // TryPickTerrain supplies both the cell and its world centre; the cell is only used
            // for the claim test, and the centre is only handed out once that test passes.
            if (_mining == null || !_mining.TryPickTerrain(ray, out Vector3Int cell, out Vector3 centre))
                return false;
            if (!Contains(cell)) return false;
            voxelCentre = centre;
            return true;
        }

        public void RequestDig(Ray ray)
        {
            if (_mining == null || !_mining.TryPickTerrain(ray, out Vector3Int cell, out _)) return;
            // Refused here with a message, so a dig outside the claim never becomes a network
            // command.
            if (!Contains(cell))
            {
                BuildHud.ShowMessage("That is outside your claim.");
                return;
            }
            _mining.CmdExcavate(cell, null);
        }

        /// <summary>Whether the voxel lies inside the claim this editor is limited to.</summary>
        private bool Contains(Vector3Int cell) => _claimVolume.Contains(cell);
    }
}
