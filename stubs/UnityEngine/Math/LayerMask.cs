// Stand-in for Unity's UnityEngine.LayerMask: only the members this project calls.
namespace UnityEngine
{
    public struct LayerMask
    {
        private int _mask;

        // The bits themselves: one per layer.
        public int value
        {
            get
            {
                return _mask;
            }
            set
            {
                _mask = value;
            }
        }

        public static implicit operator int(LayerMask mask)
        {
            return mask._mask;
        }

        public static implicit operator LayerMask(int intVal)
        {
            LayerMask mask;
            mask._mask = intVal;
            return mask;
        }
    }
}
