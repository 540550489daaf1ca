namespace Zalratix.Traps
{
    /// <summary>
    /// A trap whose arming moment can be chosen at placement time.
    /// </summary>
    public interface IArmableTrap
    {
        /// <summary>
        /// Chosen at placement; the live check itself goes through TrapArmingRule.IsArmed.
        /// </summary>
        void SetArmMode(TrapArmMode mode);
    }
}
