namespace Zalratix.Traps
{
    /// <summary>
    /// A piece with discrete per-instance settings, configured at place time.
    /// The index is the piece's own vocabulary (a sensing channel, a carrier
    /// colour); the piece clamps what it does not know.
    /// </summary>
    public interface IConfigurablePiece
    {
        /// <summary>
        /// Out-of-range values are the piece's to clamp; callers may pass any int.
        /// </summary>
        void SetSetting(int value);
    }
}
