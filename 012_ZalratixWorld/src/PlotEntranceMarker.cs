using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// Moves its transform to the plot's authored raider entrance at start, so the base's gate marker is visibly
    /// where the raider starts.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlotEntranceMarker : MonoBehaviour
    {
        [Tooltip("The plot whose entrance this marker tracks.")]
        [SerializeField] private VoxelPlotBehaviour _plot;

        private void Start()
        {
            // Falling back to the first plot in the scene picks any one plot when several exist.
            if (_plot == null) _plot = FindFirstObjectByType<VoxelPlotBehaviour>();
            if (_plot == null)
            {
                Debug.LogWarning("[Zalratix] PlotEntranceMarker found no plot; leaving its authored position.");
                return;
            }

            // This runs once in Start, so a base applied later does not move the marker.
            transform.position = _plot.EntranceSpawnPosition;
        }
    }
}
