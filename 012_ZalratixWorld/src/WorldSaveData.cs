using System;
using System.Collections.Generic;

namespace Zalratix.World
{
    /// <summary>
    /// Serializable snapshot of a world's state.
    /// </summary>
    /// <remarks>
    /// The diff is stored as explicit parallel arrays — coordinates and type — rather than
    /// as a flat voxel array.  An explicit coordinate cannot be reinterpreted, whatever the
    /// chunk dimensions are.
    /// </remarks>
    [Serializable]
    public sealed class WorldSaveData
    {
        /// <summary>
        /// Raising this makes every older build refuse headers written by this one.
        /// </summary>
        public const int CurrentVersion = 2;

        /// <summary>
        /// The oldest format this build still reads: a whole world in one file.
        /// </summary>
        public const int LegacyFlatVersion = 1;

        public int Seed;
        public double SimTime;
        public long Tick;

        /// <summary>How many changes the save holds.</summary>
        public int DiffCount => DiffX?.Count ?? 0;

        /// <summary>
        /// True when the four parallel arrays the restorer reads as one record per change
        /// are all present and the same length.  JsonUtility reconstructs whatever arrived,
        /// and a damaged save can leave one array shorter than another.
        /// </summary>
        public bool IsWellFormed =>
            DiffX != null && DiffY != null && DiffZ != null && DiffType != null &&
            DiffY.Count == DiffX.Count && DiffZ.Count == DiffX.Count && DiffType.Count == DiffX.Count;

        public int FormatVersion = CurrentVersion;
        /// <summary>
        /// Assigned before deserialising, so a save without these fields keeps the current version,
        /// size 16 and empty lists.
        /// </summary>
        public int ChunkSize = 16;
        public List<int> DiffX = new List<int>();
        public List<int> DiffY = new List<int>();
        public List<int> DiffZ = new List<int>();
        public List<int> DiffType = new List<int>();
    }
}
