using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// The plot's construction grid – the snap grid for placed pieces and the
    /// coordinate system everything uses to agree where a piece is.
    /// Pure arithmetic, no scene state.
    /// </summary>
    public sealed partial class PlacementGrid
    {
        readonly float _cellSize;
        readonly Vector3Int _sizeInCells;

        public PlacementGrid( float cellSize, Vector3Int sizeInCells )
        {
            // Clamped so ToCell never divides by zero; a zero or negative size becomes 0.01.
            _cellSize = Mathf.Max( 0.01f, cellSize );
            // Each axis holds at least one cell.
            _sizeInCells = Vector3Int.Max( sizeInCells, Vector3Int.one );
        }

        public float CellSize { get { return _cellSize; } }
        public Vector3Int SizeInCells { get { return _sizeInCells; } }

        /// <summary>The cell containing a point given in the plot's local space.</summary>
        public Vector3Int ToCell( Vector3 localPosition )
        {
            // FloorToInt rounds negatives down: with cell size 2, x = -0.5 lands in cell -1, not
            // 0.
            return new Vector3Int(
                Mathf.FloorToInt( localPosition.x / _cellSize ),
                Mathf.FloorToInt( localPosition.y / _cellSize ),
                Mathf.FloorToInt( localPosition.z / _cellSize ) );
        }

        /// <summary>Local-space centre of a cell – where its piece is placed.</summary>
        public Vector3 ToLocalPosition( Vector3Int cell )
        {
            // X and z are centred but y is the cell floor, so pieces rest on the cell bottom. Cell
            // size 2, cell (1,0,3) gives (3,0,7).
            return new Vector3(
                ( cell.x + 0.5f ) * _cellSize,
                cell.y * _cellSize,
                ( cell.z + 0.5f ) * _cellSize );
        }

        /// <summary>True when the cell lies in the plot.</summary>
        public bool Contains( Vector3Int cell )
        {
            return cell.x >= 0 && cell.y >= 0 && cell.z >= 0
                && cell.x < _sizeInCells.x && cell.y < _sizeInCells.y && cell.z < _sizeInCells.z;
        }

        /// <summary>The nearest cell inside the plot.</summary>
        public Vector3Int Clamp( Vector3Int cell )
        {
            return Vector3Int.Min( Vector3Int.Max( cell, Vector3Int.zero ), _sizeInCells - Vector3Int.one );
        }

        /// <summary>True when every cell a footprint would occupy lies in the plot.</summary>
        public bool ContainsFootprint( Vector3Int origin, Vector3Int footprint )
        {
            Vector3Int cellExtent = footprint;
            // Last occupied cell: origin (2,0,2) with footprint (3,1,2) gives (4,0,3). For a box,
            // checking both corners covers every cell.
            Vector3Int max = origin + cellExtent - Vector3Int.one;

            return Contains( origin ) && Contains( max );
        }

        /// <summary>Swaps the horizontal axes for odd quarter-turns; height stays.</summary>
        public static Vector3Int RotateFootprint( Vector3Int footprint, int quarterTurns )
        {
            // Abs makes -1 and 3 both swap; (2,1,3) becomes (3,1,2).
            return Mathf.Abs( quarterTurns ) % 2 == 1
                ? new Vector3Int( footprint.z, footprint.y, footprint.x )
                : footprint;
        }

        public static int NormaliseTurns( int quarterTurns )
        {
            // C# % keeps the dividend's sign, so -1 % 4 is -1; adding 4 gives 3. The result is
            // always 0 to 3.
            int turns = quarterTurns % 4;
            return turns < 0 ? turns + 4 : turns;
        }
    }
}
