namespace Zalratix.Items
{
    /// <summary>Why a placement in the backpack grid succeeded or failed.</summary>
    public enum PackResult
    {
        /// <summary>
        /// Placed is the success value, and callers compare against it.
        /// </summary>
        Placed,
        OutsidePack,
        Occupied,
        NoRoom,
        UnknownItem,
        Duplicate
    }
}
