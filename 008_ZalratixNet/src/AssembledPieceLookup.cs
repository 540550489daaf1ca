using Zalratix.BuildMode;
using Zalratix.Traps;

namespace Zalratix.Net
{
    // Adapts the live base's assembler to the pieces' own scripts. Stateless: each device owns its
    // logic, so this only says which GameObject a plan node produced and what it can do.
    public sealed class AssembledPieceLookup : IBasePieceLookup
    {
        private readonly BaseAssembler _assembler;

        public AssembledPieceLookup(BaseAssembler assembler) { _assembler = assembler; }

        public ILogicSensor SensorFor(int nodeId)
        {
            return ComponentFor<ILogicSensor>(nodeId);
        }

        public ILogicActuator ActuatorFor(int nodeId)
        {
            return ComponentFor<ILogicActuator>(nodeId);
        }

        /// <summary>
        /// Searches inactive children too, so a device that is currently disabled still resolves. A
        /// missing assembler or unknown node gives null.
        /// </summary>
        private T ComponentFor<T>(int nodeId) where T : class
        {
            var go = _assembler != null ? _assembler.ObjectForId(nodeId) : null;
            return go != null ? go.GetComponentInChildren<T>(true) : null;
        }
    }
}
