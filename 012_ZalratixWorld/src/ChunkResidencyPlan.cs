using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.World
{
    /// <summary>
    /// The pure chunk-residency decision: <see cref="Compute"/> turns the chunks resident now, the chunks around the viewers and the (two-radius)
    /// hysteresis budgets into the missing chunks to load and the out-of-band resident chunks to evict.
    /// </summary>
    /// <remarks>
    /// A chunk is loaded once it falls inside the <em>load</em> band and evicted only once it falls out of the wider <em>unload</em> band, so
    /// the band the viewer sits in never thrashes while the viewer moves.
    /// </remarks>
    public sealed class ChunkResidencyPlan
    {
        private readonly List<Vector3Int> _wanted = new List<Vector3Int>();
        private readonly HashSet<Vector3Int> _wantedSet = new HashSet<Vector3Int>();
        private readonly HashSet<Vector3Int> _keepSet = new HashSet<Vector3Int>();
        private readonly List<Vector3Int> _toLoad = new List<Vector3Int>();
        private readonly List<Vector3Int> _toUnload = new List<Vector3Int>();

        /// <summary>The wanted chunks that are not resident yet, nearest viewer first.</summary>
        public IReadOnlyList<Vector3Int> ToLoad => _toLoad;

        /// <summary>The resident chunks the decision has marked to evict.</summary>
        public IReadOnlyList<Vector3Int> ToUnload => _toUnload;

        /// <summary>The chunks that fall inside the load band after the last <see cref="Compute"/>.</summary>
        public IReadOnlyList<Vector3Int> Wanted => _wanted;

        /// <summary>
        /// Computes the loads and unloads for the given residency picture. <paramref name="viewerChunks"/> are the chunks the load band is centred on;
        /// a chunk in any (x,z) column within <paramref name="radiusChunks"/> of any viewer is wanted at every height. <paramref name="chunkCount"/>
        /// clips the columns to the chunk grid; <paramref name="resident"/> is the set currently loaded. A chunk is kept resident while it falls inside
        /// the looser unload band (<c>radiusChunks + unloadPaddingChunks</c>); anything resident beyond that is marked for eviction. With no viewers,
        /// every resident chunk is marked for eviction.
        /// </summary>
        public void Compute(
            IReadOnlyList<Vector3Int> viewerChunks,
            ICollection<Vector3Int> resident,
            Vector3Int chunkCount,
            int radiusChunks,
            int unloadPaddingChunks)
        {
            _wanted.Clear();
            _wantedSet.Clear();
            _keepSet.Clear();
            _toLoad.Clear();
            _toUnload.Clear();

            // With no viewer nothing is wanted, so everything resident is evicted and nothing is
            // loaded.
            if (viewerChunks == null || viewerChunks.Count == 0)
            {
                if (resident != null) _toUnload.AddRange(resident);
                return;
            }

            // Negative padding counts as zero, so the keep band is never smaller than the load
            // band.
            int keepRadius = radiusChunks + Mathf.Max(0, unloadPaddingChunks);

            // The load band fills both the ordered list and the set used by IsWanted.
            CollectColumns(viewerChunks, chunkCount, radiusChunks, _wanted, _wantedSet);
            // Only the set is needed for the keep band, so no list is passed.
            CollectColumns(viewerChunks, chunkCount, keepRadius, null, _keepSet);

            for (int i = 0; i < _wanted.Count; i++)
            {
                // A null resident collection counts as empty, so every wanted chunk is loaded.
                if (resident == null || !resident.Contains(_wanted[i])) _toLoad.Add(_wanted[i]);
            }

            // Sorting after filtering orders only the chunks that actually need loading.
            SortByNearestViewer(_toLoad, viewerChunks);

            if (resident == null) return;
            foreach (Vector3Int chunk in resident)
            {
                // Chunks in the keep band but not the load band are neither loaded nor evicted;
                // that gap is the hysteresis.
                if (!_keepSet.Contains(chunk)) _toUnload.Add(chunk);
            }
        }

        /// <summary>True if <paramref name="coord"/> falls inside the load band computed by the last <see cref="Compute"/>.</summary>
        public bool IsWanted(Vector3Int coord) => _wantedSet.Contains(coord);

        private static void CollectColumns(
            IReadOnlyList<Vector3Int> viewerChunks,
            Vector3Int chunkCount,
            int radius,
            List<Vector3Int> list,
            HashSet<Vector3Int> set)
        {
            for (int v = 0; v < viewerChunks.Count; v++)
            {
                Vector3Int viewer = viewerChunks[v];
                for (int dz = -radius; dz <= radius; dz++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        // A disc of radius 2 keeps offsets such as (1,1) and (2,0) but drops
                        // (2,1), since 5 > 4.
                        if (dx * dx + dz * dz > radius * radius) continue; // outside this viewer's column disc

                        int x = viewer.x + dx;
                        int z = viewer.z + dz;
                        // Viewers near the grid's edge get their columns clipped rather than
                        // wrapped.
                        if (x < 0 || z < 0 || x >= chunkCount.x || z >= chunkCount.z) continue;

                        // Every height of this (x,z) column.
                        for (int y = 0; y < chunkCount.y; y++)
                        {
                            var coord = new Vector3Int(x, y, z);
                            // The set removes overlap between viewers, so each chunk is listed
                            // once, in first-seen order.
                            if (set.Add(coord)) list?.Add(coord);
                        }
                    }
                }
            }
        }

        private static void SortByNearestViewer(List<Vector3Int> chunks, IReadOnlyList<Vector3Int> viewerChunks)
        {
            if (chunks.Count < 2) return;
            // This sort is not stable, so chunks at equal distance can come out in any order.
            chunks.Sort((a, b) => SquaredDistance(a, viewerChunks).CompareTo(SquaredDistance(b, viewerChunks)));
        }

        // Vertical distance is down-weighted by a factor of four against horizontal distance.
        private static int SquaredDistance(Vector3Int coord, IReadOnlyList<Vector3Int> viewerChunks)
        {
            int nearest = int.MaxValue;
            for (int i = 0; i < viewerChunks.Count; i++)
            {
                int dx = coord.x - viewerChunks[i].x;
                int dz = coord.z - viewerChunks[i].z;
                int dy = coord.y - viewerChunks[i].y;
                // Example: an offset of (1, 2, 1) in x, y, z gives 1 + 1 + 4/4 = 3; integer
                // division rounds a dy of 1 down to 0.
                int distance = dx * dx + dz * dz + (dy * dy) / 4;
                if (distance < nearest) nearest = distance;
            }
            return nearest;
        }
    }
}
