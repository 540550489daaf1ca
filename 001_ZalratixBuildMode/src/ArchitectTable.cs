using Zalratix.Config;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// The snap point that marks the work bench the player builds from (M2.1-T1).
    ///
    /// Players can only build while within <see cref="InteractRange"/> of this object.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ArchitectTable : MonoBehaviour
    {
        /// <summary>
        /// Any value at or below zero, including a negative one, falls back to the config range.
        /// </summary>
        [Tooltip("Overrides the config range when positive. Normally leave at zero.")]
        [SerializeField] private float _rangeOverride;

        public float InteractRange
        {
            get
            {
                // Read on every call, so a change to the current config takes effect without
                // touching the table.
                return _rangeOverride > 0f
                    ? _rangeOverride
                    : GameConfigProvider.Current.Build.TableInteractRange;
            }
        }

        /// <summary>True when the position is within reach of the bench.</summary>
        public bool IsInRange(Vector3 worldPosition)
        {
            // The edge counts as in reach: a point exactly InteractRange away passes.
            return Vector3.Distance(worldPosition, transform.position) <= InteractRange;
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.3f, 0.7f, 1f, 0.35f);
            Gizmos.DrawWireSphere(transform.position, InteractRange);
        }
    }
}
