namespace Zalratix.Traps
{
    /// <summary>
    /// The stable node vocabulary of the wire-trigger graph.
    /// Append only — renaming or reordering is a compatibility change.
    /// </summary>
    public enum LogicNodeKind
    {
        /// <summary>Sensor — drives its wire high while the sensor reads high.</summary>
        Source,
        /// <summary>
        /// AND needs at least one wired port; all wired ports must be high.
        /// </summary>
        And,
        Or,
        /// <summary>
        /// Reads port 0 only, and is low when nothing is wired.
        /// </summary>
        Not,
        /// <summary>In-order latch with a reset window.</summary>
        Sequence,
        /// <summary>Retriggerable wire-output window.</summary>
        Timer,
        /// <summary>Trap input node; ORs all connected inputs.</summary>
        Sink,
        /// <summary>Exclusive or; named by the indicator's colour key, not yet evaluated by the graph.</summary>
        Xor
    }
}
