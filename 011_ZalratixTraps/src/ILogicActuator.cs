namespace Zalratix.Traps
{
    /// <summary>
    /// A scene piece that turns a logic-graph signal into a mechanical effect
    /// while driven.
    /// </summary>
    public interface ILogicActuator
    {
        /// <summary>
        /// Called with the wired signal; the effect lasts only while it is true.
        /// </summary>
        void SetDriven(bool driven);
    }
}
