using Zalratix.Traps;

namespace Zalratix.Net
{
    /// <summary>
    /// Finds the live device a logic node was built into, so a base's logic can read its sensors
    /// and drive its actuators. Null when the node has no such device (yet).
    /// </summary>
    public interface IBasePieceLookup
    {
        ILogicSensor SensorFor(int nodeId);

        ILogicActuator ActuatorFor(int nodeId);
    }
}
