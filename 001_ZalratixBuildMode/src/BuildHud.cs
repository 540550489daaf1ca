/*
 * Draws the build-mode screen each frame from the BuildModeController it finds or is given. OnGUI
 * pulls the plan, registry and placement controller, then draws the cost readout followed by the
 * palette bar. Clicks on tabs and slots go back to the placement controller as SelectTab and
 * SelectSlot calls. The message text and the bar's last rectangle are static, so any caller can
 * post a message through ShowMessage, and the placement code can ask BlocksPointer without holding
 * a reference to the HUD.
 */
using UnityEngine;

namespace Zalratix.BuildMode
{
    /// <summary>
    /// All build-mode UI is immediate-mode: it is redrawn every frame from the
    /// controller's state, so there are no retained widgets to keep in sync.
    ///
    /// The screen carries two things: a cost readout across the top, and a bar of
    /// three rows — a mode line, the category tabs, and the piece row with its
    /// number keys and costs.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BuildHud : MonoBehaviour
    {
        /// <summary>
        /// How long a message stays up: ShowMessage stores an expiry this many seconds ahead, and
        /// DrawCostReadout compares Time.time against it.
        /// </summary>
        private const float MessageSeconds = 3f;
        /// <summary>
        /// An upper bound only; DrawPaletteBar narrows slots when the screen cannot fit them at
        /// this width.
        /// </summary>
        private const float SlotWidth = 104f;
        private const float SlotHeight = 56f;
        private const float SlotGap = 4f;
        private const float TabHeight = 24f;
        private const float ModeLineHeight = 22f;
        private const float BarMargin = 10f;

        [SerializeField] private BuildModeController _controller;

        private GUIStyle _labelStyle;
        private GUIStyle _selectedStyle;
        private GUIStyle _smallStyle;
        private GUIStyle _keyStyle;
        private GUIStyle _centredStyle;
        private Texture2D _pixel;

        /// <summary>
        /// Static so that messages posted while no HUD is drawing still show once one draws, within
        /// their time.
        /// </summary>
        private static string _message = string.Empty;
        private static float _messageExpiry;

        /// <summary>Where the palette bar was last drawn. Placement can ask whether
        /// a screen pixel is on it, so a click that selects a piece does not also
        /// act on the world behind the bar.</summary>
        private static Rect _barRect;
        /// <summary>
        /// Cleared on every path that skips drawing the bar, so a stale _barRect never swallows
        /// clicks.
        /// </summary>
        private static bool _barVisible;

        public static bool BlocksPointer(Vector2 screenPosition)
        {
            if (!_barVisible)
            {
                return false;
            }

            // Pointer positions count y up from the bottom, while GUI rects count down from the
            // top, so y is flipped first: on a 1080-high screen, a pointer at y 50 is tested as
            // GUI y 1030.
            return _barRect.Contains(new Vector2(screenPosition.x, Screen.height - screenPosition.y));
        }

        /// <summary>Shows a short message under the cost readout for a few seconds.</summary>
        public static void ShowMessage(string message)
        {
            // Null or empty input leaves any current message and its expiry untouched.
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            _message = message;
            // A message posted at Time.time 10 shows until 13.
            _messageExpiry = Time.time + MessageSeconds;
        }

        private void Awake()
        {
            if (_controller == null)
            {
                // Falls back to a scene search when nothing was assigned; if none is found, OnGUI
                // draws nothing.
                _controller = FindFirstObjectByType<BuildModeController>();
            }

            // A 1x1 white texture, tinted through GUI.color by DrawFilledBar to paint every panel
            // and bar.
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
        }

        private void OnDisable()
        {
            // A HUD that no longer draws has no bar to block the pointer; OnGUI sets it again.
            _barVisible = false;
        }

        private void OnDestroy()
        {
            if (_pixel != null)
            {
                // The texture was created at runtime, so it is destroyed here with the HUD.
                Destroy(_pixel);
            }
        }

        private void OnGUI()
        {
            if (_controller == null || !_controller.IsBuilding)
            {
                _barVisible = false;
                return;
            }

            // Styles are built here rather than in Awake because GUI.skin is only usable inside
            // OnGUI.
            EnsureStyles();

            BasePlan plan = _controller.Plan;
            ComponentRegistry registry = _controller.Registry;
            PlacementController placement = _controller.Placement;
            if (plan == null || registry == null || placement == null)
            {
                _barVisible = false;
                return;
            }

            DrawCostReadout(plan);
            DrawPaletteBar(plan, registry, placement);
        }

        /// <summary>Cost against the available building resource, across the top.</summary>
        private void DrawCostReadout(BasePlan plan)
        {
            float y = 16f;
            DrawLabel(new Rect(16f, y, 520f, ModeLineHeight), "BUILD MODE - " + _controller.BaseName, _labelStyle);
            y += 26f;

            int available = plan.Resources.Available;
            // Fill is cost over available: a cost of 150 against 200 gives 0.75, and a cost of 250
            // clamps to 1. Unlimited (int.MaxValue) or non-positive stores give 0, an empty bar.
            float fill = available <= 0 || available == int.MaxValue
                ? 0f
                : Mathf.Clamp01(plan.TotalBuildCost / (float)available);
            // Turns red once cost reaches or passes what is available.
            Color barColour = fill >= 1f ? new Color(0.85f, 0.25f, 0.20f) : new Color(0.30f, 0.60f, 0.85f);
            DrawFilledBar(new Rect(16f, y, 300f, ModeLineHeight), fill, barColour);
            // Unlimited resources show the cost alone; a finite store shows cost / available.
            string budget = available == int.MaxValue
                ? string.Format("Cost {0} building resource   ", plan.TotalBuildCost)
                : string.Format("Cost {0} / {1} building resource   ", plan.TotalBuildCost, available);
            DrawLabel(new Rect(22f, y, 420f, ModeLineHeight), budget + string.Format("({0} pieces, {1} wires)", plan.Count, plan.LinkCount), _labelStyle);
            y += 30f;

            if (Time.time < _messageExpiry && !string.IsNullOrEmpty(_message))
            {
                DrawLabel(new Rect(16f, y, 700f, ModeLineHeight), _message, _selectedStyle);
            }
        }

        /// <summary>The hotbar: a mode line, the tabs, then the piece row with its
        /// number keys and costs.</summary>
        private void DrawPaletteBar(BasePlan plan, ComponentRegistry registry, PlacementController placement)
        {
            BuildPalette palette = placement.Palette;
            if (palette == null || palette.TabCount == 0)
            {
                _barVisible = false;
                return;
            }

            // At least one slot, so an empty tab does not divide by zero below.
            int slots = Mathf.Max(1, palette.SlotCount);
            // On an 800-wide screen with 10 slots: (800 - 40 - 36) / 10 = 72.4, below 104, so
            // slots are 72.4 wide. contentWidth is then 760 and barWidth is max(760, 520) + 20 =
            // 780.
            float slotWidth = Mathf.Min(SlotWidth, (Screen.width - 40f - SlotGap * (slots - 1)) / slots);
            float contentWidth = slots * slotWidth + (slots - 1) * SlotGap;
            float barWidth = Mathf.Max(contentWidth, 520f) + 20f;
            // The three rows and their gaps: 10 + 22 + 10 + 24 + 10 + 56 = 132.
            float barHeight = BarMargin + ModeLineHeight + 10f + TabHeight + 10f + SlotHeight;

            // Centred horizontally and BarMargin above the screen bottom; this is the rect
            // BlocksPointer tests against.
            _barRect = new Rect((Screen.width - barWidth) * 0.5f, Screen.height - barHeight - BarMargin, barWidth, barHeight);
            _barVisible = true;
            DrawFilledBar(_barRect, 1f, new Color(0.08f, 0.11f, 0.14f, 0.82f));

            float rowY = _barRect.y + BarMargin;

            DrawModeLine(new Rect(_barRect.x + BarMargin, rowY, _barRect.width - 20f, ModeLineHeight), placement);
            rowY += ModeLineHeight + 10f;

            DrawTabs(new Rect(_barRect.x + BarMargin, rowY, _barRect.width - 20f, TabHeight), palette, placement);
            rowY += TabHeight + 10f;

            // The slot row is centred on the screen by its own width, not by the bar's, which may
            // be wider because of its 520 minimum.
            DrawSlots(new Rect((Screen.width - contentWidth) * 0.5f, rowY, contentWidth, SlotHeight), slotWidth, palette, registry, plan, placement);
        }

        /// <summary>The group row: what the number keys are currently choosing
        /// from, named.</summary>
        private void DrawTabs(Rect row, BuildPalette palette, PlacementController placement)
        {
            // Tabs share the row width evenly; TabCount is nonzero here, since DrawPaletteBar
            // returns early when it is zero.
            float tabWidth = row.width / palette.TabCount;
            for (int tab = 0; tab < palette.TabCount; tab++)
            {
                Rect rect = new Rect(row.x + tab * tabWidth, row.y, tabWidth - 2f, row.height);
                bool selected = tab == palette.ActiveTab;
                DrawFilledBar(rect, 1f, selected
                    ? new Color(0.22f, 0.40f, 0.55f, 0.95f)
                    : new Color(0.14f, 0.18f, 0.22f, 0.85f));
                DrawCentred(rect, BuildPalette.LabelFor(palette.CategoryAt(tab)), selected ? _selectedStyle : _labelStyle);

                if (Clicked(rect))
                {
                    placement.SelectTab(tab);
                    // Consuming the event stops the same mouse-down from reaching other GUI
                    // handlers this frame.
                    Event.current.Use();
                }
            }
        }

        private void DrawSlots(Rect row, float slotWidth, BuildPalette palette, ComponentRegistry registry, BasePlan plan, PlacementController placement)
        {
            for (int slot = 0; slot < palette.SlotCount; slot++)
            {
                ComponentDefinition definition = registry.At(palette.RegistryIndexAt(slot));
                // A missing definition is skipped, but positions come from the slot index, so its
                // place stays empty rather than closing up.
                if (definition == null)
                {
                    continue;
                }

                Rect rect = new Rect(row.x + slot * (slotWidth + SlotGap), row.y, slotWidth, row.height);
                // A slot is highlighted only while the Place tool is active, even if its piece is
                // still the selected index.
                bool selected = palette.RegistryIndexAt(slot) == placement.SelectedIndex && placement.Tool == BuildTool.Place;
                // Checks whether this piece would still fit on top of everything already in the
                // plan.
                bool affordable = plan.Resources.CanAfford(plan.TotalBuildCost + definition.BuildCost);

                Color background = selected
                    ? new Color(0.30f, 0.52f, 0.68f, 0.95f)
                    : affordable ? new Color(0.17f, 0.21f, 0.26f, 0.92f) : new Color(0.30f, 0.14f, 0.13f, 0.92f);
                DrawFilledBar(rect, 1f, background);

                // Slots one to nine read "1" to "9", the tenth reads "0", and any beyond ten get
                // an empty string and no key label.
                string number = BuildPalette.KeyNameFor(slot);
                if (number.Length > 0)
                {
                    DrawLabel(new Rect(rect.x + 5f, rect.y + 1f, 20f, 18f), number, _keyStyle);
                }

                DrawLabel(new Rect(rect.x + 5f, rect.y + 18f, rect.width - BarMargin, 18f), definition.DisplayName, selected ? _selectedStyle : _labelStyle);

                string cost = affordable ? $"{definition.BuildCost} res" : $"{definition.BuildCost} - too dear";
                if (definition.IsWirable)
                {
                    // For wirable pieces, the port counts replace the "too dear" text; the red
                    // background still marks them unaffordable.
                    cost = $"{definition.BuildCost} res  {definition.OutputPorts.Count}out {definition.InputPorts.Count}in";
                }

                DrawLabel(new Rect(rect.x + 5f, rect.y + 36f, rect.width - BarMargin, 18f), cost, _smallStyle);

                if (Clicked(rect))
                {
                    placement.SelectSlot(slot);
                    Event.current.Use();
                }
            }
        }

        /// <summary>Left-click on down. OnGUI sees both down and up events, so
        /// reacting to the up too would select twice per click.</summary>
        private static bool Clicked(Rect rect)
        {
            return Event.current.type == EventType.MouseDown
                && Event.current.button == 0
                && rect.Contains(Event.current.mousePosition);
        }

        /// <summary>
        /// One line of modal help across the top of the bar, saying which tool is
        /// active and which keys it answers to.
        /// </summary>
        private void DrawModeLine(Rect rect, PlacementController placement)
        {
            string text;
            switch (placement.Tool)
            {
                case BuildTool.Select:
                    if (!placement.HasSelection)
                    {
                        text = "SELECT (V) - click a placed piece to pick it up";
                    }
                    else
                    {
                        text = "SELECT (V) - hold to drag / arrows, PgUp, PgDn nudge / R turn / Del removes";

                        // A selected piece with an adjustable setting shows its current value.
                        ComponentDefinition piece = placement.SelectedPiece;
                        // Appends the setting, such as its label, value and unit, only for a
                        // selected piece that reports HasSetting.
                        if (piece != null && piece.HasSetting)
                        {
                            text += "   [ / ] " + piece.SettingLabel + ": "
                                + $"{placement.SelectedSetting}{piece.SettingUnit}";
                        }
                    }
                    break;

                case BuildTool.Excavate:
                    text = placement.Terrain != null
                        ? "EXCAVATE (X) - click the ground to dig a block out, it goes to your stash"
                        : "EXCAVATE (X) - nothing here can be dug";
                    break;

                case BuildTool.Wire:
                    text = placement.WirePending
                        ? $"WIRE (L) - from {placement.WireSourceName}: click what it should drive / middle click cuts a piece's wires"
                        : "WIRE (L) - click an output piece, then the piece it should drive";
                    break;

                default:
                    // Height choosing is tested before FillPending, so the later stage of a
                    // barrier fill takes the mode line.
                    if (placement.FillChoosingHeight)
                    {
                        text = $"BARRIER - move the mouse up to raise it ({placement.PendingFillCells} cells) / "
                             + "PgUp, PgDn trim / click to build / middle click cancel";
                    }
                    else if (placement.FillPending)
                    {
                        text = $"BARRIER - drag out the area ({placement.PendingFillCells} cells), "
                             + "then release to set its height";
                    }
                    else
                    {
                        text = "PLACE - left click places / R rotate / middle click deletes   "
                             + "Q,E tabs / 1-0 pieces / V select / L wire / X dig / Ctrl+S save / Tab playtest";
                    }
                    break;
            }

            DrawLabel(rect, text, _selectedStyle);
        }

        private void EnsureStyles()
        {
            // All styles are created together, so _labelStyle alone tells whether they exist.
            if (_labelStyle != null)
            {
                return;
            }

            _labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold };
            _labelStyle.normal.textColor = Color.white;

            // The other styles copy the label style, so they inherit its font and bold weight
            // unless overridden.
            _selectedStyle = new GUIStyle(_labelStyle);
            _selectedStyle.normal.textColor = new Color(1f, 0.92f, 0.55f);

            _smallStyle = new GUIStyle(_labelStyle) { fontSize = 11, fontStyle = FontStyle.Normal };
            _smallStyle.normal.textColor = new Color(0.80f, 0.84f, 0.88f);

            _keyStyle = new GUIStyle(_labelStyle) { fontSize = 13 };
            _keyStyle.normal.textColor = new Color(1f, 0.86f, 0.40f);

            _centredStyle = new GUIStyle(_labelStyle) { alignment = TextAnchor.MiddleCenter };
        }

        /// <summary>Centred text in a tab, in the colour of the given style.</summary>
        private void DrawCentred(Rect rect, string text, GUIStyle style)
        {
            // _centredStyle is shared, so its own colour is restored after borrowing the caller's.
            Color shadow = _centredStyle.normal.textColor;
            _centredStyle.normal.textColor = style.normal.textColor;
            DrawLabel(rect, text, _centredStyle);
            _centredStyle.normal.textColor = shadow;
        }

        /// <summary>Text with a one-pixel dark shadow — reads over anything behind it.</summary>
        private void DrawLabel(Rect rect, string text, GUIStyle style)
        {
            Color saved = style.normal.textColor;
            // The shadow pass draws one pixel down and right in translucent black, then the
            // style's colour is restored before the real label is drawn on top.
            style.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);
            style.normal.textColor = saved;
            GUI.Label(rect, text, style);
        }

        private void DrawFilledBar(Rect rect, float fill, Color colour)
        {
            Color previous = GUI.color;
            // A translucent black backdrop covers the whole rect, then the coloured portion is
            // drawn over its left part, in proportion to fill.
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(rect, _pixel);
            GUI.color = colour;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fill), rect.height), _pixel);
            // GUI.color is global GUI state, so it is restored for whatever draws next.
            GUI.color = previous;
        }
    }
}
