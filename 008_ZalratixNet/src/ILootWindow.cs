namespace Zalratix.Net
{
    /// <summary>
    /// Something the loot window can take from: a dropped pile or a broken-into chest. The window
    /// finds it on the networked object it was offered, and asks it to take or to close.
    /// </summary>
    public interface ILootWindow
    {
        /// <summary>Asks the server for the offered entry at <paramref name="index"/>.</summary>
        void RequestTake(int index);

        /// <summary>Tells the server the window was closed.</summary>
        void RequestClose();
    }
}
