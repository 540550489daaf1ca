using Zalratix.Session;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>Which tool the builder is holding.</summary>
    public enum BuildTool
    {
        Place,
        Select,
        Wire,
        Excavate
    }

    /// <summary>
    /// The resources the builder can spend, asked of whatever owns them.
    /// </summary>
    public interface IBuildResourceLedger
    {
        /// <summary>
        /// This interface only reports and checks amounts; it does not spend them.
        /// </summary>
        int Available { get; }

        /// <summary>
        /// Takes one total, so a cost made of several parts is checked as a single sum.
        /// </summary>
        bool CanAfford( int totalCost );
    }
}
