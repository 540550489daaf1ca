namespace Zalratix.Traps
{
    /// <summary>
    /// A scene piece that injects a wire signal into the logic graph. Sensing
    /// is a property of the piece, because reading a stage is something the
    /// piece does (with timers, smoothing, or persistence of its own); the
    /// graph only wires the result forward.
    /// </summary>
    public interface ILogicSensor
    {
        /// <summary>
        /// Advance the piece's own sensing state by deltaSeconds and return
        /// the current reading.
        /// </summary>
        bool Sense(float deltaSeconds);
    }
}
