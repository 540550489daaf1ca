namespace Zalratix.Traps
{
    /// <summary>
    /// A piece that draws itself differently per programmed node kind.
    /// </summary>
    public interface ILogicKindVisual
    {
        /// <summary>
        /// Called with the kind the graph node was programmed as, so the piece can match its look
        /// to it.
        /// </summary>
        void SetLogicKind(LogicNodeKind kind);
    }
}
