using System.Collections.Generic;
using Zalratix.Config;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// Runs the whole build mode. Everything it decides reaches the <see cref="BasePlan"/>
    /// as a method call.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlacementController : MonoBehaviour
    {
        // Shared scratch for the raycast, so a mouse move does not allocate.
        private const int HitBufferSize = 32;

        [Tooltip("Material used for the preview piece. A translucent colour reads best.")]
        [SerializeField] private Material _ghostMaterial;
        [SerializeField] private Color _validColour = new Color(0.35f, 0.85f, 0.45f, 0.45f);
        [SerializeField] private Color _blockedColour = new Color(0.9f, 0.3f, 0.25f, 0.45f);

        [Tooltip("Tint on the piece currently selected, so it is obvious what the keys will move.")]
        [SerializeField] private Color _selectedColour = new Color(1f, 0.85f, 0.3f, 1f);

        [Tooltip("Layers the placement ray can land on (the plot's geometry).")]
        [SerializeField] private LayerMask _surfaceMask = ~0;

        private BuildSettings _settings;
        private ComponentRegistry _registry;
        private BasePlan _plan;
        private PlacementGrid _grid;
        private BaseAssembler _assembler;
        private Camera _camera;
        private Transform _plotRoot;

        public int SelectedIndex { get { return _selectedIndex; } }

        // The thumb-reach layer over the flat registry. Built in Initialise.
        public BuildPalette Palette { get; private set; }

        // The palette's number keys pick SLOTS; this resolves the slot to the piece it
        // currently holds, so the rest of this class never has to know the difference.
        public ComponentDefinition Selected
        {
            // Null until Initialise has run.
            get { return _registry != null ? _registry.At(_selectedIndex) : null; }
        }
        public BuildTool Tool { get; private set; }

        // Supplied by the host scene. Left null in a plot that has no
        // diggable terrain, and excavation simply does nothing there.
        public ITerrainEditor Terrain { get; set; }

        public bool HasSelection
        {
            // The id must still resolve in the plan, so a piece removed elsewhere never counts as
            // selected.
            get { return _selectedId != 0 && _plan != null && _plan.IndexOfId(_selectedId) >= 0; }
        }

        public bool FillPending
        {
            get { return _fillStage != FillStage.None; }
        }

        public bool FillChoosingHeight
        {
            get { return _fillStage == FillStage.ChoosingHeight; }
        }

        public int PendingFillCells { get; private set; }

        public PlacementResult LastResult { get; private set; }

        private GameObject _ghost;
        private ComponentDefinition _ghostDefinition;
        private GameObject _fillGhost;
        private GameObject _digGhost;
        private MaterialPropertyBlock _propertyBlock;
        private Renderer[] _highlighted;
        private GameObject _highlightedObject;
        private MaterialPropertyBlock[] _savedBlocks;

        private int _selectedIndex;
        private int _quarterTurns;
        private Vector3Int _targetCell;
        private bool _hasTarget;

        // Carried rather than hovering, so it can be nudged past the raycast.
        private Vector3Int _manualCell;
        private bool _hasManualCell;
        private Vector2 _mouseAnchor;

        // Select mode state.
        private int _selectedId;
        private bool _dragging;
        private bool _grabPending;
        private float _grabStartedAt;
        private Vector3Int _dragOffset;

        // Volume fill state.
        private Vector3Int _fillAnchor;
        private FillStage _fillStage;
        private BoundsInt _fillFootprint;
        private float _heightAnchorY;
        private int _heightNudge;

        private int _wireSourceId;

        private readonly RaycastHit[] _hits = new RaycastHit[HitBufferSize];
        private readonly List<Vector3Int> _fillScratch = new List<Vector3Int>();

        private enum FillStage
        {
            None = 0,
            DraggingFootprint = 1,
            ChoosingHeight = 2
        }

        // Build-time wiring, re-aimed at each new plot.
        public void Initialise(ComponentRegistry registry, BasePlan plan, PlacementGrid grid,
                               BaseAssembler assembler, Camera camera, Transform plotRoot)
        {
            _settings = GameConfigProvider.Current.Build;
            _registry = registry;
            _plan = plan;
            _grid = grid;
            _assembler = assembler;
            _camera = camera;
            _plotRoot = plotRoot;

            // The block is kept across Initialise calls, so a new plot does not allocate another
            // one.
            if (_propertyBlock == null)
            {
                _propertyBlock = new MaterialPropertyBlock();
            }

            Palette = new BuildPalette(registry);
            // Old ids and fills belong to the previous plan. They are cleared before Select(0),
            // which also resets the ghost.
            ClearSelection();
            CancelFill();
            CancelWire();
            _hasManualCell = false;
            Tool = BuildTool.Place;
            Select(0);
        }

        /// <summary>
        /// Ghosts and tints are removed when the component is disabled, so none stay in the scene.
        /// </summary>
        private void OnDisable()
        {
            DestroyGhost();
            DestroyFillGhost();
            DestroyDigGhost();
            ClearHighlight();
        }

        public void Select(int index)
        {
            if (_registry == null || _registry.Count == 0)
            {
                return;
            }

            // True modulo, so negative or oversized indices wrap around. Example: with 5 pieces,
            // -1 becomes 4 and 7 becomes 2. A plain % would give -1.
            _selectedIndex = ((index % _registry.Count) + _registry.Count) % _registry.Count;
            // Whichever piece the keys now mean, the page that holds it comes with them.
            if (Palette != null) Palette.Follow(_selectedIndex);
            DestroyGhost();
            CancelFill();
        }

        // A palette slot rather than a raw index — pressing the same key again brings
        // back what was selected before, which is what building actually looks like.
        public void SelectSlot(int slot)
        {
            int index = Palette != null ? Palette.RegistryIndexAt(slot) : -1;
            if (index < 0) return;
            Select(index);
            SetTool(BuildTool.Place);
        }

        // Q/E and the page dots both land here. Put the cursor on the first piece of the
        // new page, which is the obvious place to press once more and start placing.
        public void SelectTab(int tab)
        {
            if (Palette == null || Palette.TabCount == 0) return;
            Palette.SetActiveTab(tab);
            SelectSlot(0);
        }

        private void Update()
        {
            if (_registry == null || _plan == null || _camera == null)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;

            if (keyboard != null)
            {
                ReadPaletteInput(keyboard);
            }

            if (mouse == null)
            {
                return;
            }

            // The pointer over the HUD is doing something else, and this same click would
            // otherwise reach the raycast below and place down through the panel.
            bool overHud = BuildHud.BlocksPointer(mouse.position.ReadValue());

            if (!overHud)
            {
                UpdateTargetCell(mouse);
            }

            // Keys are still read over the HUD, so rotate, delete and nudge keep working there.
            if (keyboard != null)
            {
                ReadNudgeInput(keyboard);
                ReadEditInput(keyboard);
            }

            if (overHud)
            {
                SetGhostVisible(false);
                SetFillGhostVisible(false);
                SetDigGhostVisible(false);
                return;
            }

            switch (Tool)
            {
                case BuildTool.Select:
                    UpdateSelectTool(mouse);
                    break;
                case BuildTool.Wire:
                    UpdateWireTool(mouse);
                    break;
                case BuildTool.Excavate:
                    UpdateExcavateTool(mouse);
                    break;
                default:
                    UpdatePlaceTool(mouse);
                    break;
            }
        }

        #region Input

        // Numbers now pick a SLOT, not a piece: the same key turns into a different
        // component when the tab changes, which is the whole point of having tabs.
        private void ReadPaletteInput(Keyboard keyboard)
        {
            // The array is built every frame, which allocates each time.
            Key[] slotKeys =
            {
                Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
                Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0
            };
            for (int i = 0; i < slotKeys.Length; i++)
            {
                if (keyboard[slotKeys[i]].wasPressedThisFrame) SelectSlot(i);
            }

            if (keyboard.qKey.wasPressedThisFrame && Palette != null) SelectTab(Palette.ActiveTab - 1);
            if (keyboard.eKey.wasPressedThisFrame && Palette != null) SelectTab(Palette.ActiveTab + 1);

            if (keyboard.vKey.wasPressedThisFrame)
            {
                SetTool(Tool == BuildTool.Select ? BuildTool.Place : BuildTool.Select);
            }
            if (keyboard.lKey.wasPressedThisFrame)
            {
                SetTool(Tool == BuildTool.Wire ? BuildTool.Place : BuildTool.Wire);
            }
            if (keyboard.xKey.wasPressedThisFrame)
            {
                SetTool(Tool == BuildTool.Excavate ? BuildTool.Place : BuildTool.Excavate);
            }
        }

        // Arrow keys slide along the plane the camera is looking down — the floor when
        // looking at the base, a wall when looking at a cliff. Page Up / Down always climb.
        // During HEIGHT selection the same keys adjust the prism's height instead.
        private void ReadNudgeInput(Keyboard keyboard)
        {
            // One press moves NudgeCells cells. Several keys in one frame add together, so two
            // keys can give a diagonal step.
            int step = _settings.NudgeCells;

            // In height selection the page keys add whole cells, which HeightFromMouse adds on top
            // of the mouse travel.
            if (_fillStage == FillStage.ChoosingHeight)
            {
                // Arrow keys are ignored in this stage.
                if (keyboard.pageUpKey.wasPressedThisFrame) _heightNudge += step;
                if (keyboard.pageDownKey.wasPressedThisFrame) _heightNudge -= step;
                return;
            }

            Vector3Int delta = Vector3Int.zero;

            if (keyboard.leftArrowKey.wasPressedThisFrame) delta += CameraRight() * -step;
            if (keyboard.rightArrowKey.wasPressedThisFrame) delta += CameraRight() * step;
            if (keyboard.upArrowKey.wasPressedThisFrame) delta += CameraForward() * step;
            if (keyboard.downArrowKey.wasPressedThisFrame) delta += CameraForward() * -step;

            if (keyboard.pageUpKey.wasPressedThisFrame) delta += Vector3Int.up * step;
            if (keyboard.pageDownKey.wasPressedThisFrame) delta += Vector3Int.down * step;

            if (delta == Vector3Int.zero)
            {
                return;
            }

            Nudge(delta);
        }

        private void ReadEditInput(Keyboard keyboard)
        {
            if (keyboard.rKey.wasPressedThisFrame)
            {
                Rotate();
            }

            // Deleting works in every mode: in a build mode over empty cells there is
            // nothing to do, so reusing Backspace costs nothing and saves a binding.
            if (keyboard.deleteKey.wasPressedThisFrame ||
                keyboard.backspaceKey.wasPressedThisFrame)
            {
                DeleteSelection();
            }

            // A placed piece's setting is edited in place, as you would turn a dial on it.
            if (keyboard.leftBracketKey.wasPressedThisFrame)
            {
                AdjustSetting(-1);
            }
            if (keyboard.rightBracketKey.wasPressedThisFrame)
            {
                AdjustSetting(+1);
            }
        }

        // Edits the setting of the selected piece in place.
        private void AdjustSetting(int delta)
        {
            if (!HasSelection)
            {
                return;
            }

            ComponentDefinition definition = _plan.DefinitionOfId(_selectedId);
            if (definition == null || !definition.HasSetting)
            {
                return;
            }

            int index = _plan.IndexOfId(_selectedId);
            // ResolveSetting turns the stored value into the one shown. The value is read again
            // after SetSetting, so the message shows the result after any limit the plan applies.
            int before = definition.ResolveSetting(_plan.Components[index].Setting);

            // Nothing is shown when the plan rejects the change.
            if (!_plan.SetSetting(index, before + delta)) return;
            int after = definition.ResolveSetting(_plan.Components[index].Setting);

            BuildHud.ShowMessage(definition.DisplayName + ": " + definition.SettingLabel + " " +
                                 after + definition.SettingUnit);
        }

        public int SelectedSetting
        {
            get { return HasSelection ? _plan.SettingOfId(_selectedId) : 0; }
        }

        public ComponentDefinition SelectedPiece
        {
            get { return HasSelection ? _plan.DefinitionOfId(_selectedId) : null; }
        }

        #endregion

        #region Tools

        private void SetTool(BuildTool tool)
        {
            if (Tool == tool)
            {
                return;
            }

            Tool = tool;
            // A drag or grab from the old tool must not carry into the new one.
            _dragging = false;
            _grabPending = false;
            CancelFill();
            CancelWire();
            DestroyGhost();
            SetDigGhostVisible(false);

            // The Select tool keeps the current selection. Every other tool drops it.
            if (tool != BuildTool.Select)
            {
                ClearSelection();
            }
        }

        // RESPONSIVENESS: MOUSE ALWAYS WINS ONE
        // --------------------------------------
        // A nudge stays in force only until the mouse moves `MouseRetakePixels` from where
        // it was when the nudge happened. Small corrections stay cheap; a deliberate move
        // takes the cursor back. Inside the dead zone the target does not change at all.
        private void UpdateTargetCell(Mouse mouse)
        {
            Vector2 mousePosition = mouse.position.ReadValue();

            if (_hasManualCell)
            {
                // Squared distances are compared so no square root is needed. A retake distance of
                // 12 px is compared as 144.
                float travelled = (mousePosition - _mouseAnchor).sqrMagnitude;
                if (travelled > _settings.MouseRetakePixels * _settings.MouseRetakePixels)
                {
                    _hasManualCell = false;
                }
            }

            // The anchor follows the mouse while no nudge is active, so a nudge measures travel
            // from the position the mouse had when it happened.
            if (!_hasManualCell)
            {
                _mouseAnchor = mousePosition;
            }

            if (_hasManualCell)
            {
                _targetCell = _manualCell;
                _hasTarget = true;
                return;
            }

            // While dragging the ray is cast past the piece itself so the piece cannot
            // occlude its own surface and strand the ghost.
            int ignoreId = _dragging ? _selectedId : 0;
            _hasTarget = TryGetTargetCell(mouse, ignoreId, out _targetCell);
        }

        private bool TryGetTargetCell(Mouse mouse, int ignoreId, out Vector3Int cell)
        {
            cell = default(Vector3Int);

            Ray ray = _camera.ScreenPointToRay(mouse.position.ReadValue());
            int hitCount = Physics.RaycastNonAlloc(ray, _hits, 500f, _surfaceMask,
                                                   QueryTriggerInteraction.Ignore);
            if (hitCount <= 0)
            {
                return false;
            }

            RaycastHit nearest = default(RaycastHit);
            float nearestDistance = float.MaxValue;
            bool found = false;

            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit candidate = _hits[i];
                // Hits from RaycastNonAlloc come back in no set order, so the nearest one is found
                // by hand. A hit on the piece being dragged is skipped so the surface behind it is
                // chosen instead.
                if (candidate.distance >= nearestDistance)
                {
                    continue;
                }

                if (ignoreId != 0 && _assembler != null &&
                    _assembler.IdForTransform(candidate.transform) == ignoreId)
                {
                    continue;
                }

                nearest = candidate;
                nearestDistance = candidate.distance;
                found = true;
            }

            if (!found)
            {
                return false;
            }

            // Step a hair INTO the surface and snap the hit normal to an axis, so a ray
            // striking a slope or an edge still resolves to one unambiguous cell.
            Vector3 local = _plotRoot.InverseTransformPoint(
                nearest.point - nearest.normal * 0.01f);

            Vector3Int hitCell = _grid.ToCell(local);

            Vector3 localNormal = _plotRoot.InverseTransformDirection(nearest.normal);
            Vector3Int normal = new Vector3Int(
                Mathf.RoundToInt(localNormal.x), Mathf.RoundToInt(localNormal.y), Mathf.RoundToInt(localNormal.z));

            cell = _grid.Clamp(hitCell + normal);
            return true;
        }

        // The piece under the cursor, or 0.
        private int PieceUnderMouse(Mouse mouse)
        {
            if (_assembler == null)
            {
                return 0;
            }

            if (!Physics.Raycast(_camera.ScreenPointToRay(mouse.position.ReadValue()),
                                 out RaycastHit hit, 500f, _surfaceMask, QueryTriggerInteraction.Ignore))
            {
                return 0;
            }

            return _assembler.IdForTransform(hit.transform);
        }

        #endregion

        #region Place tool

        private void UpdatePlaceTool(Mouse mouse)
        {
            ComponentDefinition definition = Selected;

            if (definition == null || !_hasTarget)
            {
                SetGhostVisible(false);
                SetFillGhostVisible(false);
                return;
            }

            if (definition.SupportsVolumeFill)
            {
                UpdateVolumeFill(mouse, definition);
                return;
            }

            SetFillGhostVisible(false);
            UpdateGhost(definition, _targetCell);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                TryPlace(definition, _targetCell);
            }

            if (mouse.middleButton.wasPressedThisFrame)
            {
                TryDeleteAt(_targetCell);
            }
        }

        private void TryPlace(ComponentDefinition definition, Vector3Int cell)
        {
            // Placed pieces always start with setting 0.
            LastResult = _plan.Place(definition.Id, cell, _quarterTurns, 0);

            if (LastResult != PlacementResult.Placed)
            {
                BuildHud.ShowMessage(Explain(LastResult, definition));
                return;
            }

            // After a successful placement the cursor goes back to following the mouse.
            _hasManualCell = false;
        }

        private void TryDeleteAt(Vector3Int cell)
        {
            int index = _plan.IndexAt(cell);
            if (index < 0)
            {
                return;
            }

            // Clears the selection first so it never points at a piece that has been deleted.
            if (_plan.IdAt(index) == _selectedId)
            {
                ClearSelection();
            }

            _plan.RemoveAt(index);
        }

        #endregion

        #region Select tool

        private void UpdateSelectTool(Mouse mouse)
        {
            SetGhostVisible(false);
            SetFillGhostVisible(false);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                int id = PieceUnderMouse(mouse);
                _selectedId = id;
                _hasManualCell = false;
                _dragging = false;

                // Picked up after a HOLD rather than on the first frame, so that a single
                // click leaves the piece where it is and only a deliberate grab moves one.
                _grabPending = id != 0;
                _grabStartedAt = Time.unscaledTime;
            }

            if (mouse.leftButton.wasReleasedThisFrame)
            {
                _dragging = false;
                _grabPending = false;
            }

            // The grab uses unscaled time so it still works when the game's time scale is paused
            // or slowed.
            if (_grabPending && Time.unscaledTime - _grabStartedAt >= _settings.GrabDelaySeconds)
            {
                _grabPending = false;
                // The piece may have been removed during the hold, so dragging starts only if the
                // id still resolves.
                _dragging = HasSelection;

                if (_dragging && _hasTarget)
                {
                    // Hold the grab point's offset from the piece's own cell, so the piece
                    // does not snap its corner to the cursor the moment the drag starts.
                    int index = _plan.IndexOfId(_selectedId);
                    PlacedComponent held = _plan.Components[index];
                    // The offset is stored in cells. Example: the piece is at (4,0,4) and the grab
                    // lands on (5,0,4), giving an offset of (-1,0,0) that is kept for the rest of
                    // the drag.
                    _dragOffset = held.Cell - _targetCell;
                }
            }

            // While a nudge is in force the mouse does not drive the drag, so the nudged cell
            // holds.
            if (_dragging && _hasTarget && !_hasManualCell && HasSelection)
            {
                int index = _plan.IndexOfId(_selectedId);
                PlacedComponent held = _plan.Components[index];
                Vector3Int wanted = _grid.Clamp(_targetCell + _dragOffset);

                // MoveTo is called only when the cell actually changes, so holding still costs
                // nothing per frame.
                if (held.Cell != wanted)
                {
                    LastResult = _plan.MoveTo(index, wanted, held.QuarterTurns);
                }
            }

            if (mouse.middleButton.wasPressedThisFrame)
            {
                DeleteSelection();
            }
        }

        #endregion

        #region Wire tool

        // Two clicks make a connection: the first chooses what is driving, the second
        // chooses what it drives.
        private void UpdateWireTool(Mouse mouse)
        {
            SetGhostVisible(false);
            SetFillGhostVisible(false);

            // Middle-click always means the same thing as elsewhere: get rid of it.
            // Here that is cutting any wires touching the piece, not deleting the piece.
            if (mouse.middleButton.wasPressedThisFrame)
            {
                int target = PieceUnderMouse(mouse);
                if (target != 0)
                {
                    int cut = _plan.RemoveLinksInvolving(target);
                    BuildHud.ShowMessage(cut > 0 ? "Cut " + cut + " wire(s)." : "Nothing wired to that.");
                }
                CancelWire();
                return;
            }

            if (!mouse.leftButton.wasPressedThisFrame)
            {
                return;
            }

            int clicked = PieceUnderMouse(mouse);

            // Clicking empty space drops the half-made wire.
            if (clicked == 0)
            {
                if (WirePending)
                {
                    BuildHud.ShowMessage("Wire cancelled.");
                }
                CancelWire();
                return;
            }

            ComponentDefinition definition = _plan.DefinitionOfId(clicked);
            if (definition == null || !definition.IsWirable)
            {
                BuildHud.ShowMessage("That piece has nothing to wire.");
                return;
            }

            if (!WirePending)
            {
                if (!definition.HasOutputs)
                {
                    BuildHud.ShowMessage(definition.DisplayName + " has no output to wire from.");
                    return;
                }

                _wireSourceId = clicked;
                _selectedId = clicked; // shows which piece the next click completes at
                BuildHud.ShowMessage("Wiring from " + definition.DisplayName + " — click what it should drive.");
                return;
            }

            CompleteWire(clicked, definition);
        }

        private void CompleteWire(int targetId, ComponentDefinition target)
        {
            if (!target.HasInputs)
            {
                BuildHud.ShowMessage(target.DisplayName + " has no input to wire into.");
                return;
            }

            // The wire always goes into the lowest free input, and always out of port 0 of the
            // source.
            int port = _plan.FirstFreeInputPort(targetId);
            if (port < 0)
            {
                BuildHud.ShowMessage("Every input on " + target.DisplayName + " is already wired.");
                return;
            }

            LinkResult added = _plan.AddLink(_wireSourceId, 0,
                                             targetId, port);

            BuildHud.ShowMessage(added == LinkResult.Linked
                ? "Wired " + WireSourceName + " into " + target.DisplayName + "'s '" +
                  target.InputPortName(port) + "'."
                : ExplainLink(added));

            CancelWire();
        }

        private void CancelWire()
        {
            // Only clears the selection when it was made by choosing the wire source.
            if (_wireSourceId != 0 && _selectedId == _wireSourceId)
            {
                ClearSelection();
            }
            _wireSourceId = 0;
        }

        public bool WirePending
        {
            // A source piece deleted after the first click counts as no pending wire.
            get { return _wireSourceId != 0 && _plan != null && _plan.IndexOfId(_wireSourceId) >= 0; }
        }

        public string WireSourceName
        {
            get
            {
                if (!WirePending) return string.Empty;
                ComponentDefinition d = _plan.DefinitionOfId(_wireSourceId);
                return d != null ? d.DisplayName : "that piece";
            }
        }

        private static string ExplainLink(LinkResult result)
        {
            switch (result)
            {
                case LinkResult.SelfLink: return "A piece cannot drive itself.";
                case LinkResult.PortTaken: return "Something is already wired into that input.";
                case LinkResult.NoSuchPort: return "That piece has no such port.";
                case LinkResult.UnknownPiece: return "That piece is no longer in the plan.";
                default: return string.Empty;
            }
        }

        #endregion

        #region Excavate tool

        // Asks the terrain editor what the cursor is pointing at, shows where the carve
        // would land, and carves it on click. The ghost is a cell-sized cube, so "how
        // much will this remove" is answered by eye the same way it is with building.
        private void UpdateExcavateTool(Mouse mouse)
        {
            SetGhostVisible(false);
            SetFillGhostVisible(false);

            if (Terrain == null)
            {
                SetDigGhostVisible(false);
                return;
            }

            Ray ray = _camera.ScreenPointToRay(mouse.position.ReadValue());

            if (Terrain.TryTarget(ray, out Vector3 worldCentre))
            {
                ShowDigGhost(worldCentre);
            }
            else
            {
                SetDigGhostVisible(false);
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                Terrain.RequestDig(ray);
            }
        }

        private void ShowDigGhost(Vector3 worldCentre)
        {
            if (_digGhost == null)
            {
                _digGhost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _digGhost.name = "Ghost (excavate)";
                StripToVisuals(_digGhost);
            }

            _digGhost.transform.SetPositionAndRotation(worldCentre, Quaternion.identity);
            // Slightly bigger than a cell, so the cube's faces do not flicker against the terrain
            // surface.
            _digGhost.transform.localScale = Vector3.one * (_grid.CellSize * 1.02f);
            Tint(_digGhost, _blockedColour);
            SetDigGhostVisible(true);
        }

        private void SetDigGhostVisible(bool visible)
        {
            if (_digGhost != null && _digGhost.activeSelf != visible)
            {
                _digGhost.SetActive(visible);
            }
        }

        private void DestroyDigGhost()
        {
            if (_digGhost == null)
            {
                return;
            }

            Destroy(_digGhost);
            _digGhost = null;
        }

        #endregion

        #region Selection actions

        private void DeleteSelection()
        {
            if (!HasSelection)
            {
                return;
            }

            _plan.RemoveId(_selectedId);
            ClearSelection();
        }

        private void ClearSelection()
        {
            _selectedId = 0;
            _dragging = false;
            _grabPending = false;
            ClearHighlight();
        }

        private void Rotate()
        {
            if (Tool == BuildTool.Select && HasSelection)
            {
                // Turns in place. If the turned shape does not fit, the plan reports it and the
                // piece is left unchanged.
                int index = _plan.IndexOfId(_selectedId);
                PlacedComponent held = _plan.Components[index];
                LastResult = _plan.MoveTo(index, held.Cell,
                                          PlacementGrid.NormaliseTurns(held.QuarterTurns + 1));

                if (LastResult != PlacementResult.Placed)
                {
                    BuildHud.ShowMessage("No room to turn that here.");
                }
                return;
            }

            // Without a selection, R turns the next piece to be placed.
            _quarterTurns = PlacementGrid.NormaliseTurns(_quarterTurns + 1);
        }

        // Slides a piece one cell along the chosen axis. Works whether you keep holding
        // the mouse down or have let go — the nudged cell wins until the mouse moves on.
        private void Nudge(Vector3Int delta)
        {
            // With a selection the piece itself moves. Without one only the cursor cell moves.
            if (Tool == BuildTool.Select && HasSelection)
            {
                int index = _plan.IndexOfId(_selectedId);
                PlacedComponent held = _plan.Components[index];
                Vector3Int wanted = _grid.Clamp(held.Cell + delta);

                LastResult = _plan.MoveTo(index, wanted, held.QuarterTurns);

                if (LastResult != PlacementResult.Placed)
                {
                    BuildHud.ShowMessage(Explain(LastResult,
                        _registry.Find(held.ComponentId)));
                }

                // The cursor cell is held as it is, so a drag in progress leaves the nudged piece
                // where it is until the mouse moves on.
                _manualCell = _targetCell;
                _hasManualCell = _hasTarget;
                return;
            }

            if (!_hasTarget)
            {
                return;
            }

            // Repeated nudges build on the last manual cell instead of going back to the hover
            // cell.
            _manualCell = _grid.Clamp((_hasManualCell ? _manualCell : _targetCell) + delta);
            _hasManualCell = true;
            // Set straight away, so the ghost moves on the frame of the press.
            _targetCell = _manualCell;
        }

        // Which way is "away from the camera" on the ground, as a whole-cell step.
        // This is what makes the arrow keys intuitive instead of world-relative: on a
        // 45° camera one key should not mean "+X forever".
        private Vector3Int CameraForward()
        {
            Vector3 forward = _camera != null ? _camera.transform.forward : Vector3.forward;

            // Judge "forward" against the PLOT, which may itself be tilted.
            forward = _plotRoot != null ? _plotRoot.InverseTransformDirection(forward) : forward;

            // Whichever of x or z dominates wins. An exact 45° tie goes to z, and vertical travel
            // is ignored, so the result is always one flat axis step.
            if (Mathf.Abs(forward.x) > Mathf.Abs(forward.z))
            {
                return new Vector3Int(forward.x >= 0f ? 1 : -1, 0, 0);
            }

            return new Vector3Int(0, 0, forward.z >= 0f ? 1 : -1);
        }

        // Perpendicular to forward, for left/right arrows.
        private Vector3Int CameraRight()
        {
            Vector3Int forward = CameraForward();
            // Turns the forward step a quarter turn about the up axis. Forward (0,0,1) gives right
            // (1,0,0), and forward (1,0,0) gives (0,0,-1).
            return new Vector3Int(forward.z, 0, -forward.x);
        }

        #endregion

        #region Volume fill

        private void UpdateVolumeFill(Mouse mouse, ComponentDefinition definition)
        {
            // Changing your mind is one key regardless of how far through a fill you are.
            if (mouse.middleButton.wasPressedThisFrame && _fillStage != FillStage.None)
            {
                CancelFill();
                BuildHud.ShowMessage("Fill cancelled.");
                return;
            }

            switch (_fillStage)
            {
                case FillStage.None:
                    UpdateFillIdle(mouse, definition);
                    break;

                case FillStage.DraggingFootprint:
                    UpdateFillFootprint(mouse);
                    break;

                case FillStage.ChoosingHeight:
                    UpdateFillHeight(mouse, definition);
                    break;
            }
        }

        // Nothing pressed yet: present a single-cell ghost exactly like any other piece,
        // so filling is always an obvious EXTENSION of the ordinary gesture.
        private void UpdateFillIdle(Mouse mouse, ComponentDefinition definition)
        {
            UpdateGhost(definition, _targetCell);
            SetFillGhostVisible(false);
            PendingFillCells = 0;

            if (!mouse.leftButton.wasPressedThisFrame)
            {
                return;
            }

            _fillAnchor = _targetCell;
            _fillStage = FillStage.DraggingFootprint;
            _heightNudge = 0;
            SetGhostVisible(false);
        }

        // First drag: sweep out a flat rectangle on the anchor's level.
        private void UpdateFillFootprint(Mouse mouse)
        {
            SetGhostVisible(false);

            // The corner takes the anchor's y, so the first drag is always one layer thick,
            // whatever height the cursor crosses.
            Vector3Int corner = new Vector3Int(_targetCell.x, _fillAnchor.y, _targetCell.z);
            _fillFootprint = CapBox(BoxBetween(_fillAnchor, corner), _settings.MaxFillCells, _fillAnchor);
            PendingFillCells = _fillFootprint.size.x * _fillFootprint.size.y * _fillFootprint.size.z;
            ShowFillGhost(_fillFootprint);

            if (!mouse.leftButton.wasReleasedThisFrame)
            {
                return;
            }

            _fillStage = FillStage.ChoosingHeight;
            _heightAnchorY = mouse.position.ReadValue().y;
        }

        // Second drag: raise or lower the prism, measured by how far the mouse has travelled
        // since the footprint was committed. Up is taller; page keys also add, so a large
        // prism can still be trimmed without leaving the mouse.
        private void UpdateFillHeight(Mouse mouse, ComponentDefinition definition)
        {
            SetGhostVisible(false);

            BoundsInt prism = _fillFootprint;
            // Height is rebuilt from the footprint every frame, so moving the mouse back down
            // shrinks the prism again.
            prism.size = new Vector3Int(prism.size.x, HeightFromMouse(mouse), prism.size.z);
            prism = CapBox(prism, _settings.MaxFillCells, _fillAnchor);
            PendingFillCells = prism.size.x * prism.size.y * prism.size.z;
            ShowFillGhost(prism);

            if (mouse.leftButton.wasPressedThisFrame)
            {
                CommitFill(definition, prism);
            }
        }

        private int HeightFromMouse(Mouse mouse)
        {
            float travelled = mouse.position.ReadValue().y - _heightAnchorY;
            // Floor makes downward travel below the anchor remove cells. Example: 20 px per cell
            // and -45 px of travel gives -3. Max then keeps the height at least 1.
            int extra = Mathf.FloorToInt(travelled / _settings.HeightPixelsPerCell);
            return Mathf.Max(1, 1 + extra + _heightNudge);
        }

        private void CommitFill(ComponentDefinition definition, BoundsInt box)
        {
            _fillScratch.Clear();

            // Cells are copied into the reused list, so committing does not allocate a new one
            // each time.
            foreach (Vector3Int cell in EnumerateBox(box))
            {
                _fillScratch.Add(cell);
            }

            // PlaceMany reports one reason for the cells that failed. The counts below separate a
            // full failure from a partial one.
            int placed = _plan.PlaceMany(definition.Id, _fillScratch, _quarterTurns, out PlacementResult reason);
            int asked = _fillScratch.Count;

            // The fill state is reset before any message is shown, so every outcome, including
            // zero cells placed, ends the fill.
            CancelFill();
            // The nudge belonged to the volume the player had in their hands. Once that is
            // committed, a leftover nudge would sneak the NEXT piece off to one side.
            _hasManualCell = false;

            if (placed == 0)
            {
                BuildHud.ShowMessage(Explain(reason, definition));
                return;
            }

            if (placed < asked)
            {
                // Some cells could not be filled: say how many were, and why the rest were not.
                BuildHud.ShowMessage("Filled " + placed + " of " + asked + " cells — " + Explain(reason, definition));
                return;
            }

            BuildHud.ShowMessage("Filled " + placed + " cell(s) with " + definition.DisplayName + ".");
        }

        private void CancelFill()
        {
            _fillStage = FillStage.None;
            _heightNudge = 0;
            PendingFillCells = 0;
            SetFillGhostVisible(false);
        }

        // Axis-aligned box spanned by two corner cells, in whichever order they arrive.
        public static BoundsInt BoxBetween(Vector3Int a, Vector3Int b)
        {
            Vector3Int min = Vector3Int.Min(a, b);
            Vector3Int max = Vector3Int.Max(a, b);
            // Size is inclusive of both corners. Example: corners (2,0,5) and (0,0,3) give min
            // (0,0,3) and size (3,1,3), nine cells.
            return new BoundsInt(min, (max - min) + Vector3Int.one);
        }

        // Trims a box down to at most `maxCells` without losing the side the player dragged
        // FROM. Shrinking from the face itself would move the anchor and make the ghost hop.
        public static BoundsInt CapBox(BoundsInt box, int maxCells, Vector3Int anchor)
        {
            // A cap of zero or below is treated as one cell, so the loop can always end at a 1x1x1
            // box.
            maxCells = Mathf.Max(1, maxCells);
            Vector3Int size = box.size;

            // Shrinks the longest side one cell at a time until the volume fits, so the box stays
            // roughly proportional. Ties go to x, then y, then z. Example: 10x1x10 with a cap of
            // 50 trims x to 9, then z to 9, and so on, ending at 7x1x7 (49 cells). The long cast
            // keeps a large product from overflowing int.
            while ((long)size.x * size.y * size.z > maxCells)
            {
                if (size.x >= size.y && size.x >= size.z && size.x > 1)
                {
                    size.x--;
                }
                else if (size.y >= size.z && size.y > 1)
                {
                    size.y--;
                }
                else if (size.z > 1)
                {
                    size.z--;
                }
                else
                {
                    // Every side is already 1, so nothing more can be cut. Because maxCells is at
                    // least 1, this is reached only when the box is already within the cap.
                    break;
                }
            }

            // Trimming comes off the side away from the anchor: where the anchor is on the max side
            // of x or z, that side is kept; otherwise the min side is (a prism grows up from it).
            Vector3Int min = box.min;
            if (anchor.x == box.max.x - 1) min.x = box.max.x - size.x;
            if (anchor.z == box.max.z - 1) min.z = box.max.z - size.z;
            return new BoundsInt(min, size);
        }

        private static IEnumerable<Vector3Int> EnumerateBox(BoundsInt box)
        {
            for (int x = 0; x < box.size.x; x++)
            {
                for (int y = 0; y < box.size.y; y++)
                {
                    for (int z = 0; z < box.size.z; z++)
                    {
                        yield return new Vector3Int(box.min.x + x, box.min.y + y, box.min.z + z);
                    }
                }
            }
        }

        #endregion

        #region Ghost

        private void UpdateGhost(ComponentDefinition definition, Vector3Int cell)
        {
            if (definition.Prefab == null)
            {
                SetGhostVisible(false);
                return;
            }

            // The ghost is rebuilt only when the chosen piece changes. Moving the cursor just
            // moves the existing ghost.
            if (_ghost == null || _ghostDefinition != definition)
            {
                CreateGhost(definition);
            }

            if (_ghost == null)
            {
                return;
            }

            // A zero setting is used for the preview, matching what TryPlace places.
            PlacedComponent preview = new PlacedComponent(definition.Id, cell, _quarterTurns, 0);
            _assembler.PoseOf(preview, definition, out Vector3 position, out Quaternion rotation);
            _ghost.transform.SetPositionAndRotation(position, rotation);

            // The tint shows the same placement check that Place will run, and LastResult exposes
            // it.
            LastResult = _plan.CanPlace(definition.Id, cell, _quarterTurns);
            Tint(_ghost, LastResult == PlacementResult.Placed ? _validColour : _blockedColour);
            SetGhostVisible(true);
        }

        private void CreateGhost(ComponentDefinition definition)
        {
            DestroyGhost();

            _ghostDefinition = definition;
            _ghost = Instantiate(definition.Prefab);
            _ghost.name = "Ghost (" + definition.DisplayName + ")";
            StripToVisuals(_ghost);
        }

        private void ShowFillGhost(BoundsInt box)
        {
            if (_fillGhost == null)
            {
                _fillGhost = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _fillGhost.name = "Ghost (fill volume)";
                StripToVisuals(_fillGhost);
            }

            // Bounds min is a corner of the minimum cell, in grid-local coordinates. A unit
            // cube is centred on its own pivot, so move half a box up the outside of the
            // corner and let the localScale stretch it to cover the whole volume.
            Vector3 cornerLocal = _grid.ToLocalPosition(box.min)
                                  - new Vector3(0.5f, 0f, 0.5f) * _grid.CellSize;
            Vector3 sizeLocal = new Vector3(box.size.x, box.size.y, box.size.z) * _grid.CellSize;

            _fillGhost.transform.SetPositionAndRotation(
                _plotRoot.TransformPoint(cornerLocal + sizeLocal * 0.5f), _plotRoot.rotation);
            _fillGhost.transform.localScale = sizeLocal;

            // CapBox already limits PendingFillCells to MaxFillCells, so with the shown flow this
            // tint is always the valid colour.
            bool affordable = PendingFillCells <= _settings.MaxFillCells;
            Tint(_fillGhost, affordable ? _validColour : _blockedColour);
            SetFillGhostVisible(true);
        }

        // Keeps only what the player should SEE. Everything behaves ghost-ly anyway
        // (it never joins the host or the plan), but leaving a ghost's colliders live
        // would let the next frame's raycast land on it and jiggle the preview.
        private void StripToVisuals(GameObject preview)
        {
            // Colliders are included even on inactive children, so none is missed if the child is
            // switched on later.
            Collider[] colliders = preview.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                colliders[i].enabled = false;
            }

            // Scripts on the preview are switched off, so a ghost copy does not act like a real
            // piece.
            MonoBehaviour[] behaviours = preview.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < behaviours.Length; i++)
            {
                behaviours[i].enabled = false;
            }

            if (_ghostMaterial != null)
            {
                Renderer[] renderers = preview.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    renderers[i].sharedMaterial = _ghostMaterial;
                }
            }
        }

        // Targets this project's two lit shaders: URP Lit drives _BaseColor, Unlit drives
        // _Color. Setting both is harmless and keeps the ghost reading as one colour
        // regardless of which shader is on the preview model.
        private void Tint(GameObject target, Color colour)
        {
            if (target == null)
            {
                return;
            }

            Renderer[] renderers = target.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                SetTint(renderers[i], colour);
            }
        }

        private void SetTint(Renderer renderer, Color colour)
        {
            // One shared block is read, edited and written back, so other properties on the
            // renderer are kept and no block is allocated per call.
            renderer.GetPropertyBlock(_propertyBlock);
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            renderer.SetPropertyBlock(_propertyBlock);
        }

        // Run after everything has rebuilt for the frame, so the highlight is not painted
        // over by a later rebuild and then left stale.
        private void LateUpdate()
        {
            // Reapplied every frame, because a rebuild can replace the renderers or their blocks.
            GameObject target = HasSelection && _assembler != null
                ? _assembler.ObjectForId(_selectedId) : null;

            if (target != _highlightedObject)
            {
                ClearHighlight();
                _highlightedObject = target;

                if (target != null)
                {
                    _highlighted = target.GetComponentsInChildren<Renderer>(true);
                    // Blocks are saved before the first tint, so ClearHighlight can put back what
                    // the piece had.
                    _savedBlocks = new MaterialPropertyBlock[_highlighted.Length];

                    for (int i = 0; i < _highlighted.Length; i++)
                    {
                        if (_highlighted[i] == null)
                        {
                            continue;
                        }

                        _savedBlocks[i] = new MaterialPropertyBlock();
                        _highlighted[i].GetPropertyBlock(_savedBlocks[i]);
                    }
                }
            }

            if (_highlighted == null)
            {
                return;
            }

            for (int i = 0; i < _highlighted.Length; i++)
            {
                if (_highlighted[i] != null)
                {
                    SetTint(_highlighted[i], _selectedColour);
                }
            }
        }

        // Restores the original block rather than clearing it, so whatever the piece
        // carried before it was highlighted survives the deselect.
        private void ClearHighlight()
        {
            _highlightedObject = null;

            if (_highlighted == null)
            {
                return;
            }

            for (int i = 0; i < _highlighted.Length; i++)
            {
                if (_highlighted[i] == null)
                {
                    continue;
                }

                if (_savedBlocks != null && i < _savedBlocks.Length && _savedBlocks[i] != null)
                {
                    _highlighted[i].SetPropertyBlock(_savedBlocks[i]);
                }
                else
                {
                    // With no saved block the override is removed entirely.
                    _highlighted[i].SetPropertyBlock(null);
                }
            }

            _highlighted = null;
            _savedBlocks = null;
        }

        private void SetGhostVisible(bool visible)
        {
            if (_ghost != null && _ghost.activeSelf != visible)
            {
                _ghost.SetActive(visible);
            }
        }

        private void SetFillGhostVisible(bool visible)
        {
            if (_fillGhost != null && _fillGhost.activeSelf != visible)
            {
                _fillGhost.SetActive(visible);
            }
        }

        private void DestroyGhost()
        {
            if (_ghost == null)
            {
                return;
            }

            Destroy(_ghost);
            _ghost = null;
            _ghostDefinition = null;
        }

        private void DestroyFillGhost()
        {
            if (_fillGhost == null)
            {
                return;
            }

            Destroy(_fillGhost);
            _fillGhost = null;
        }

        private static string Explain(PlacementResult result, ComponentDefinition definition)
        {
            string name = definition != null ? definition.DisplayName : "that piece";

            switch (result)
            {
                case PlacementResult.OutsidePlot: return "That is outside the plot.";
                case PlacementResult.Occupied: return "Something is already there.";
                case PlacementResult.NotEnoughResource:
                    return "Not enough building resource for " + name + ". " +
                           "Gather more, or bank what you are carrying.";
                case PlacementResult.UnknownComponent: return "That piece is not in the registry.";
                default: return string.Empty;
            }
        }

        #endregion
    }
}
