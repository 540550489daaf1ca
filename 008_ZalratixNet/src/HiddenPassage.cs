using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// A hidden passage: every collider under it starts switched off, so it can
    /// be walked through, and in the editor it shows only as a wire gizmo.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class HiddenPassage : MonoBehaviour
    {
        [Tooltip("Leave on so the illusion holds up: a passage that shimmers is not hidden.")]
        [SerializeField] private bool _matchBarrierAppearance = true;

        private void Awake()
        {
            // Every collider under the passage starts switched off.
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
            {
                // Passing true includes inactive children, so colliders under disabled objects are
                // switched off as well and stay off when those objects are later activated.
                collider.enabled = false;
            }
        }

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.4f, 0.9f, 1f, 0.35f);
            Gizmos.DrawWireCube(transform.position + Vector3.up * 0.5f, Vector3.one * 0.98f);
        }
    }
}
