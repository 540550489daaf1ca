using Zalratix.World;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Burns flammable voxels around a point on the server and replays the burn on the clients.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class VoxelBurns : NetworkBehaviour
    {
        private static VoxelBurns _instance;
        private VoxelPlotBehaviour _plot;

        public int BurnedCount { get; private set; }

        private void Awake()
        {
            // The last instance to wake becomes the one the static calls use.
            _instance = this;
            _plot = FindFirstObjectByType<VoxelPlotBehaviour>();
        }

        private void OnDestroy()
        {
            // Clear only if this is still the instance, so destroying an older copy leaves a newer
            // one registered.
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>Server only. Burns everything flammable within `radius` voxels of `worldPoint`.</summary>
        public static int ServerBurn(Vector3 worldPoint, int radius)
        {
            // Returns 0 on clients or when there is no instance.
            if (_instance == null || !NetworkServer.active)
            {
                return 0;
            }

            return _instance.ServerBurnInternal(worldPoint, radius);
        }

        /// <summary>True if this plot has a flammable block near the point.</summary>
        public static bool HasFlammableNear(Vector3 worldPoint, int radius)
        {
            return _instance != null && _instance._plot != null
                && _instance._plot.HasFlammableNear(worldPoint, radius);
        }

        private int ServerBurnInternal(Vector3 worldPoint, int radius)
        {
            if (_plot == null)
            {
                return 0;
            }

            Vector3Int centre = _plot.WorldToVoxel(worldPoint);
            int burned = _plot.BurnFlammable(centre, radius);
            if (burned <= 0)
            {
                return 0;
            }

            BurnedCount += burned;

            // The voxel centre is sent rather than the world point, so clients burn around the
            // same voxel the server used. Nothing is sent when nothing burned.
            RpcBurn(centre, radius);
            return burned;
        }

        [ClientRpc]
        private void RpcBurn(Vector3Int centre, int radius)
        {
            // On a host, isServer is true, which keeps the burn from being applied and counted
            // twice.
            if (isServer || _plot == null)
            {
                return; // the host and server already did it
            }
            BurnedCount += _plot.BurnFlammable(centre, radius);
        }
    }
}
