using System.Collections.Generic;
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Draws every wire between placed pieces, so what a builder has connected is visible.
    ///
    /// Each conduit is a straight line renderer segment between the two pieces. Unlit and
    /// unshadowed — it is an overlay, not part of the base.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LinkVisualiser : MonoBehaviour
    {
        /// <summary>False while the conduits are hidden.</summary>
        public bool Visible { get; private set; } = true;

        [SerializeField]
        private Color _colour = new Color(0.35f, 0.85f, 1f, 0.85f);

        [SerializeField]
        private float _width = 0.08f;

        /// <summary>Height above a piece's origin the conduit attaches at, in metres.</summary>
        [Tooltip("Height above a piece's origin the conduit attaches at, in metres.")]
        [SerializeField]
        private float _attachHeight = 0.6f;

        [Tooltip("Material for the conduits. Left empty, an unlit one is made at runtime.")]
        [SerializeField]
        private Material _lineMaterial;

        private readonly List<LineRenderer> _lines = new List<LineRenderer>();
        private BaseAssembler _assembler;
        private Material _runtimeMaterial;

        /// <summary>Binds to the assembler whose linkages it should draw.</summary>
        public void Initialise(BaseAssembler assembler)
        {
            _assembler = assembler;
        }

        private void OnDestroy()
        {
            if (_runtimeMaterial != null)
            {
                Destroy(_runtimeMaterial);
            }
        }

        /// <summary>Shows or hides every conduit without rebuilding them.</summary>
        public void SetVisible(bool visible)
        {
            Visible = visible;
            for (int i = 0; i < _lines.Count; i++)
            {
                if (_lines[i] != null)
                {
                    // Lines with no positions stay hidden even when visibility is turned on, so
                    // unused pooled lines do not appear.
                    _lines[i].enabled = visible && _lines[i].positionCount > 0;
                }
            }
        }

        /// <summary>Redraws every conduit from the current plan and placements.</summary>
        public void Rebuild(BasePlan plan)
        {
            if (plan == null || _assembler == null)
            {
                // Without a plan or assembler every pooled line is hidden rather than left showing
                // old wires.
                Hide(0);
                return;
            }

            int used = 0;
            for (int i = 0; i < plan.LinkCount; i++)
            {
                PlanLink link = plan.Links[i];
                GameObject from = _assembler.ObjectForId(link.FromId);
                GameObject to = _assembler.ObjectForId(link.ToId);
                if (from == null || to == null)
                {
                    // A conduit with a missing end is not drawn.
                    continue;
                }

                // Lines are reused in order; only links with both ends present use up a slot.
                LineRenderer line = LineAt(used++);
                line.positionCount = 2;
                line.SetPosition(0, from.transform.position + Vector3.up * _attachHeight);
                line.SetPosition(1, to.transform.position + Vector3.up * _attachHeight);
                line.enabled = Visible;
            }

            // Disables the pooled lines past the last one drawn this time, so removed wires
            // disappear without destroying objects.
            Hide(used);
        }

        private void Hide(int from)
        {
            for (int i = from; i < _lines.Count; i++)
            {
                if (_lines[i] != null)
                {
                    // Emptied as well, so SetVisible leaves an unused line hidden.
                    _lines[i].positionCount = 0;
                    _lines[i].enabled = false;
                }
            }
        }

        private LineRenderer LineAt(int index)
        {
            // Grows the pool on demand; lines are never destroyed, only disabled.
            while (_lines.Count <= index)
            {
                _lines.Add(CreateLine(_lines.Count));
            }

            return _lines[index];
        }

        private LineRenderer CreateLine(int index)
        {
            var go = new GameObject($"Conduit {index}");
            // Parented to this object so the lines go away with it.
            go.transform.SetParent(transform, false);

            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.widthMultiplier = _width;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.material = ResolveMaterial();
            line.startColor = _colour;
            line.endColor = _colour;
            return line;
        }

        private Material ResolveMaterial()
        {
            if (_lineMaterial != null)
            {
                return _lineMaterial;
            }

            // A single runtime material is shared by every line and destroyed in OnDestroy.
            if (_runtimeMaterial != null)
            {
                return _runtimeMaterial;
            }

            // Tries the URP unlit shader first, then the built-in sprite shader.
            Shader shader = Shader.Find("Universal Render Pipeline/Unlit")
                            ?? Shader.Find("Sprites/Default");
            _runtimeMaterial = new Material(shader) { name = "Conduit (runtime)" };
            _runtimeMaterial.color = _colour;
            return _runtimeMaterial;
        }
    }
}
