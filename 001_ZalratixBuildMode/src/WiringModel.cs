using Zalratix.Traps;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>The category a component belongs to.</summary>
    public enum ComponentCategory
    {
        Structural,
        Spatial,
        Logic,
        Trap
    }

    /// <summary>Result of trying to link two ports.</summary>
    public enum LinkResult
    {
        Linked,
        UnknownPiece,
        NoSuchPort,
        /// <summary>
        /// Both ends would be on the same piece.
        /// </summary>
        SelfLink,
        /// <summary>
        /// The target port already has a link.
        /// </summary>
        PortTaken
    }
}
