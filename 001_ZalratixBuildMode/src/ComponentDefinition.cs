using System.Collections.Generic;
using Zalratix.Traps;
using Zalratix.World;
using UnityEngine;
using UnityEngine.Serialization;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// One placeable piece and what it costs. Authored as an asset so new pieces are added
    /// without editing code.
    ///
    /// A declaration of what a piece *is*, for the builder. The piece's behaviour when a base is
    /// raided lives with the raiding systems, which can depend on this without the builder
    /// depending on them.
    /// </summary>
    [CreateAssetMenu(fileName = "Component", menuName = "Zalratix/Build Component", order = 20)]
    public sealed class ComponentDefinition : ScriptableObject
    {
        /// <summary>Stable identifier written into saved bases. Renaming this breaks existing saves.</summary>
        [Tooltip("Stable identifier written into saved bases. Renaming this breaks existing saves.")]
        [SerializeField]
        private string _id = "component";

        /// <summary>Name shown in the palette.</summary>
        [Tooltip("Name shown in the palette.")]
        [SerializeField]
        private string _displayName = "Component";

        /// <summary>
        /// Category of the piece.
        /// </summary>
        [SerializeField]
        private ComponentCategory _category;

        /// <summary>What gets instantiated, both in the designer preview and in a live raid.</summary>
        [Tooltip("What gets instantiated, both in the designer preview and in a live raid.")]
        [SerializeField]
        private GameObject _prefab;

        /// <summary>Building resource this piece costs to place (M4-E6), drawn from the claim's chest.</summary>
        [FormerlySerializedAs("_budgetWeight")]
        [Tooltip("Building resource this piece costs to place (M4-E6), drawn from the claim's chest.")]
        [SerializeField]
        private int _buildCost = 1;

        /// <summary>Footprint in grid cells. Used to keep pieces from overlapping.</summary>
        [Tooltip("Footprint in grid cells. Used to keep pieces from overlapping.")]
        [SerializeField]
        private Vector3Int _footprint = Vector3Int.one;

        /// <summary>Vertical offset from the cell floor when placed, in metres.</summary>
        [Tooltip("Vertical offset from the cell floor when placed, in metres.")]
        [SerializeField]
        private float _heightOffset;

        /// <summary>
        /// M2.1-T4: barrier-style piece. Click a corner, drag out a box, and the box is filled
        /// with one of these per cell — the way large walls and floors get built.
        /// </summary>
        [Tooltip("M2.1-T4: barrier-style piece. Click a corner, drag out a box, and the box is filled with one of these per cell — the way large walls and floors get built.")]
        [SerializeField]
        private bool _supportsVolumeFill;

        /// <summary>
        /// M2.1-T5: which material slot this piece takes from the surface material set. Leave as
        /// None to keep whatever material the prefab already has.
        /// </summary>
        [Tooltip("M2.1-T5: which material slot this piece takes from the surface material set. Leave as None to keep whatever material the prefab already has.")]
        [SerializeField]
        private SurfaceRole _surfaceRole;

        /// <summary>Named inputs a builder can wire something into. Order matters for a sequence lock — port 0 is the first input that must fire.</summary>
        [Tooltip("Named inputs a builder can wire something into. Order matters for a sequence lock — port 0 is the first input that must fire.")]
        [SerializeField]
        private string[] _inputPorts = System.Array.Empty<string>();

        /// <summary>Named outputs a builder can wire out of.</summary>
        [Tooltip("Named outputs a builder can wire out of.")]
        [SerializeField]
        private string[] _outputPorts = System.Array.Empty<string>();

        /// <summary>What this piece does with its inputs. Only read when it has ports.</summary>
        [Header("Wiring (M3-T17)")]
        [Tooltip("What this piece does with its inputs. Only read when it has ports.")]
        [SerializeField]
        private LogicNodeKind _logicKind;

        /// <summary>What the number means, shown while the piece is selected.</summary>
        [Tooltip("What the number means, shown while the piece is selected.")]
        [SerializeField]
        private string _settingLabel = "Setting";

        /// <summary>Unit shown after the number, e.g. 's'.</summary>
        [Tooltip("Unit shown after the number, e.g. 's'.")]
        [SerializeField]
        private string _settingUnit = "s";

        /// <summary>
        /// Lowest value a builder may set; read through SettingMin, which never goes below 1.
        /// </summary>
        [SerializeField]
        private int _settingMin = 1;

        /// <summary>
        /// Highest value a builder may set; read through SettingMax, which never goes below
        /// SettingMin.
        /// </summary>
        [SerializeField]
        private int _settingMax = 30;

        /// <summary>Used when a placed piece has not been tuned. Also what a 0 on disk means.</summary>
        [Tooltip("Used when a placed piece has not been tuned. Also what a 0 on disk means.")]
        [SerializeField]
        private int _settingDefault = 5;

        /// <summary>
        /// Whether a builder can tune one number on each placed copy of this piece — how long a
        /// timed gate holds, how long a sequence lock waits.
        /// </summary>
        [Header("Builder-adjustable setting")]
        [Tooltip("Whether a builder can tune one number on each placed copy of this piece — how long a timed gate holds, how long a sequence lock waits.")]
        [SerializeField]
        private bool _hasSetting;

        /// <summary>When this trap wakes up. Non-trap pieces ignore it.</summary>
        [Header("Trap behaviour (M3-T20)")]
        [Tooltip("When this trap wakes up. Non-trap pieces ignore it.")]
        [SerializeField]
        private TrapArmMode _armMode;

        /// <summary>
        /// Free text for the palette; empty by default.
        /// </summary>
        [TextArea]
        [Tooltip("What this piece does, shown in the palette.")]
        [SerializeField]
        private string _description = string.Empty;

        public string Id => _id;
        /// <summary>
        /// Falls back to the id when no display name is authored, so the palette never shows a
        /// blank label.
        /// </summary>
        public string DisplayName => string.IsNullOrEmpty(_displayName) ? _id : _displayName;
        public ComponentCategory Category => _category;
        public GameObject Prefab => _prefab;
        /// <summary>
        /// Negative authored costs read as 0, so placing a piece can never add resource back.
        /// </summary>
        public int BuildCost => Mathf.Max(0, _buildCost);
        /// <summary>
        /// Each axis is raised to at least 1; a zero or negative footprint still occupies one cell
        /// for overlap checks.
        /// </summary>
        public Vector3Int Footprint => Vector3Int.Max(_footprint, Vector3Int.one);
        public float HeightOffset => _heightOffset;
        public bool SupportsVolumeFill => _supportsVolumeFill;
        public SurfaceRole SurfaceRole => _surfaceRole;
        public string Description => _description;
        public LogicNodeKind LogicKind => _logicKind;
        public IReadOnlyList<string> InputPorts => _inputPorts;
        public IReadOnlyList<string> OutputPorts => _outputPorts;
        public bool HasInputs => _inputPorts != null && _inputPorts.Length > 0;
        public bool HasOutputs => _outputPorts != null && _outputPorts.Length > 0;
        public bool IsWirable => HasInputs || HasOutputs;
        public TrapArmMode ArmMode => _armMode;
        public bool HasSetting => _hasSetting;
        public string SettingLabel => string.IsNullOrEmpty(_settingLabel) ? "Setting" : _settingLabel;
        public string SettingUnit => _settingUnit;
        /// <summary>
        /// The minimum is floored at 1 because a stored 0 means "untuned", so 0 can never be a real
        /// chosen value.
        /// </summary>
        public int SettingMin => Mathf.Max(1, _settingMin);
        /// <summary>
        /// Max never falls below Min; with Min 5 and an authored Max of 2, the range collapses to
        /// exactly 5.
        /// </summary>
        public int SettingMax => Mathf.Max(SettingMin, _settingMax);
        /// <summary>
        /// Kept inside the clamped range, so an authored default of 40 against a 1..30 range
        /// resolves to 30.
        /// </summary>
        public int SettingDefault => Mathf.Clamp(_settingDefault, SettingMin, SettingMax);

        /// <summary>The value a placed piece actually uses — the builder's choice if set, else the default.</summary>
        public int ResolveSetting(int stored) => stored > 0
            ? Mathf.Clamp(stored, SettingMin, SettingMax)
            : SettingDefault;

        /// <summary>
        /// Fills the whole adjustable-number block in one call.
        /// </summary>
        public void ConfigureSetting(string label, string unit, int min, int max, int settingDefault)
        {
            // Turns the setting on as well, since filling the block only makes sense for a tunable
            // piece.
            _hasSetting = true;
            _settingLabel = label;
            _settingUnit = unit;
            // Stored raw; the Setting properties clamp on read, so inverted or zero bounds passed
            // here are corrected there.
            _settingMin = min;
            _settingMax = max;
            _settingDefault = settingDefault;
        }

        /// <summary>Display name for an input port, with a positional fallback.</summary>
        public string InputPortName(int port) =>
            _inputPorts != null && port >= 0 && port < _inputPorts.Length ? _inputPorts[port] : $"in {port}";

        /// <summary>Display name for an output port, with a positional fallback.</summary>
        public string OutputPortName(int port) =>
            _outputPorts != null && port >= 0 && port < _outputPorts.Length ? _outputPorts[port] : $"out {port}";

        /// <summary>
        /// Sets identity, cost and placement data without touching wiring or the setting block;
        /// budgetWeight lands in the build cost.
        /// </summary>
        public void Configure(string id, string displayName, ComponentCategory category,
            GameObject prefab, int budgetWeight, Vector3Int footprint, float heightOffset, string description,
            bool supportsVolumeFill = false, SurfaceRole surfaceRole = SurfaceRole.None)
        {
            _id = id;
            _displayName = displayName;
            _category = category;
            _prefab = prefab;
            _buildCost = budgetWeight;
            _footprint = footprint;
            _heightOffset = heightOffset;
            _description = description;
            _supportsVolumeFill = supportsVolumeFill;
            _surfaceRole = surfaceRole;
        }

        /// <summary>
        /// Null port arrays become empty so HasInputs, HasOutputs and the port-name lookups see no
        /// ports rather than failing.
        /// </summary>
        public void ConfigureWiring(LogicNodeKind logicKind, string[] inputPorts, string[] outputPorts,
            TrapArmMode armMode = TrapArmMode.Always)
        {
            _logicKind = logicKind;
            _inputPorts = inputPorts ?? System.Array.Empty<string>();
            _outputPorts = outputPorts ?? System.Array.Empty<string>();
            _armMode = armMode;
        }
    }
}
