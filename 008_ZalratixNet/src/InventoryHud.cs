/*
 * Draws the raider's inventory HUD with Unity's immediate-mode GUI and turns keyboard and mouse
 * input into requests on the local player's NetworkedInventory. Update finds the local inventory,
 * reads hotkeys and switches between closed, pack and loadout modes. OnGUI draws the hotbar and
 * effect timers in every mode; when a mode is open it also draws the pack grid and the overlays,
 * and in loadout the stash grid and the debug list as well. Hover, menu, inspect and drag state
 * are kept as instance ids where 0 means none; OnGUI writes the hovered id and Update reads it on
 * the next frame for the F and R keys. In this class, items change only through the inventory's
 * Cmd methods; the pack, stash and hotbar are only read, to draw them and to check a placement
 * before asking.
 */
using System.Collections.Generic;
using Zalratix.Config;
using Zalratix.Items;
using Zalratix.RaiderController;
using Zalratix.Session;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// IsOpen is static and the pointer hold is keyed by the class name, so any second live HUD
    /// would share both.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class InventoryHud : MonoBehaviour
    {
        /// <summary>
        /// Cells sit on a 46-pixel pitch (CellSize plus CellGap), which is why 46f appears
        /// throughout the layout and hit-testing maths; an item spanning n cells is n * 46 - 2
        /// wide, so 2 cells give 90 pixels, covering the gap between them.
        /// </summary>
        private const float CellSize = 44f;
        private const float CellGap = 2f;
        /// <summary>
        /// Side of each hotbar square; slots sit 2 pixels apart, giving a pitch of 54.
        /// </summary>
        private const float SlotSize = 52f;

        /// <summary>
        /// Index i of this table is the key for hotbar slot i, so slot 9 uses Digit0 and any slot
        /// past the tenth has no key.
        /// </summary>
        private static readonly Key[] SlotKeys =
        {
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5,
            Key.Digit6, Key.Digit7, Key.Digit8, Key.Digit9, Key.Digit0
        };

        /// <summary>
        /// The local player's inventory, found again by FindLocalInventory while it is null or no
        /// longer local; while it is null nothing is drawn and no hotkeys are read.
        /// </summary>
        private NetworkedInventory _inventory;
        private ItemSettings _itemSettings;
        /// <summary>
        /// Seconds a left press must be held before mouse movement counts as a drag, read once from
        /// build config in Awake.
        /// </summary>
        private float _grabDelay;

        private HudMode _mode = HudMode.Closed;

        private GUIStyle _labelStyle;
        private GUIStyle _titleStyle;
        private GUIStyle _smallStyle;
        private Texture2D _pixel;

        /// <summary>
        /// Instance id under the mouse, or 0; reset at the start of each open-mode OnGUI pass and
        /// set by HandleItemMouse, so Update sees the value left by the last GUI event of the
        /// previous frame.
        /// </summary>
        private int _hoveredId;
        /// <summary>
        /// The item whose context menu is open, or 0; _menuRect keeps the rectangle that menu was
        /// last drawn in, so the next pass can keep clicks on the menu from reaching items beneath
        /// it.
        /// </summary>
        private int _menuId;
        private Vector2 _menuPosition;
        private Rect _menuRect;
        /// <summary>
        /// Item shown on the inspect card, or 0.
        /// </summary>
        private int _inspectId;

        /// <summary>
        /// Drag state taken at the left press: the item, whether it came from the stash, whether it
        /// has moved past the threshold or been turned, its rotation as toggled by R, and where and
        /// when the press began.
        /// </summary>
        private int _draggingId;
        private bool _draggingFromStash;
        private bool _dragMoved;
        private bool _dragRotated;
        private Vector2 _dragStart;
        private float _dragStartedAt;

        /// <summary>
        /// Overwritten on each open-mode OnGUI pass; CellAt uses it to map mouse positions to pack
        /// cells for the ghost and for the release.
        /// </summary>
        private Vector2 _packOrigin = new Vector2(40f, 90f);
        private Vector2 _stashOrigin;

        private bool _showDebugItems;
        private Vector2 _debugScroll;

        /// <summary>
        /// Effect icon under the mouse, cleared at the start of each OnGUI pass and turned into a
        /// tooltip later in the same pass.
        /// </summary>
        private ItemEffect? _hoveredEffect;

        /// <summary>
        /// Static, so it is shared across instances; set from the mode in Update, and forced false
        /// in build mode and in OnDestroy.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Reads item settings and the grab delay once, so later config changes are not seen here,
        /// and builds a 1x1 white texture that DrawBox stretches and tints for every box.
        /// </summary>
        private void Awake()
        {
            _itemSettings = GameConfigProvider.Current.Items;
            _grabDelay = GameConfigProvider.Current.Build.GrabDelaySeconds;
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
        }

        /// <summary>
        /// Frees the texture made in Awake and releases this class's pointer hold, so the pointer
        /// is not left held once the HUD is gone.
        /// </summary>
        private void OnDestroy()
        {
            if (_pixel != null)
            {
                Destroy(_pixel);
            }

            IsOpen = false;
            RaiderView.HoldPointer(typeof(InventoryHud).Name, false);
        }

        /// <summary>
        /// Runs before OnGUI each frame. In build mode the HUD is forced closed, the pointer hold
        /// is released every frame and no hotkeys are read; otherwise hotkeys may change the mode,
        /// and IsOpen and the pointer hold follow the resulting mode.
        /// </summary>
        private void Update()
        {
            FindLocalInventory();

            if (PlayerModeState.IsBuild)
            {
                if (_mode != HudMode.Closed)
                {
                    SetMode(HudMode.Closed);
                }

                IsOpen = false;
                RaiderView.HoldPointer(typeof(InventoryHud).Name, false);
                return;
            }

            ReadHotkeys();
            IsOpen = _mode != HudMode.Closed;
            RaiderView.HoldPointer(typeof(InventoryHud).Name, IsOpen);
        }

        /// <summary>
        /// Keeps the cached inventory while it is still the local player's; otherwise scans every
        /// NetworkedInventory in the scene and takes the first local one, leaving null if there is
        /// none, in which case the scan repeats next frame.
        /// </summary>
        private void FindLocalInventory()
        {
            if (_inventory != null && _inventory.isLocalPlayer)
            {
                return;
            }

            _inventory = null;
            NetworkedInventory[] inventories = FindObjectsByType<NetworkedInventory>(FindObjectsSortMode.None);
            for (int i = 0; i < inventories.Length; i++)
            {
                if (inventories[i].isLocalPlayer)
                {
                    _inventory = inventories[i];
                    return;
                }
            }
        }

        private void ReadHotkeys()
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || _inventory == null)
            {
                return;
            }

            if (keyboard.iKey.wasPressedThisFrame)
            {
                SetMode(_mode == HudMode.Pack ? HudMode.Closed : HudMode.Pack);
            }

            if (keyboard.lKey.wasPressedThisFrame)
            {
                SetMode(_mode == HudMode.Loadout ? HudMode.Closed : HudMode.Loadout);
            }

            ReadHotbarKeys(keyboard);

            if (_mode == HudMode.Closed)
            {
                return;
            }

            // F takes the hovered id recorded by the last OnGUI pass.
            if (keyboard.fKey.wasPressedThisFrame && _hoveredId != 0)
            {
                _inspectId = _hoveredId;
            }

            if (keyboard.rKey.wasPressedThisFrame)
            {
                RotateHeldOrHovered();
            }

            // Esc backs out one level: it first dismisses the inspect card and menu together, and
            // only a press with neither open closes the HUD.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                if (_inspectId != 0 || _menuId != 0)
                {
                    _inspectId = 0;
                    _menuId = 0;
                }
                else
                {
                    SetMode(HudMode.Closed);
                }
            }
        }

        /// <summary>
        /// Checks slots in order and acts on the first pressed key only, so two digits in one frame
        /// use the lower slot; the loop stops at the hotbar's count, so keys for slots that do not
        /// exist are ignored.
        /// </summary>
        private void ReadHotbarKeys(Keyboard keyboard)
        {
            if (_inventory.Hotbar == null || _inventory.Hotbar.Count == 0)
            {
                return;
            }

            for (int i = 0; i < SlotKeys.Length && i < _inventory.Hotbar.Count; i++)
            {
                if (!keyboard[SlotKeys[i]].wasPressedThisFrame)
                {
                    continue;
                }

                // An empty slot holds 0; the message names the key through SlotKeyName.
                if (_inventory.Hotbar[i] == 0)
                {
                    RaidHud.ShowMessage("Nothing on key " + NetworkedInventory.SlotKeyName(i) + ".");
                }
                else
                {
                    _inventory.CmdUseHotbarSlot(i);
                }

                return;
            }
        }

        /// <summary>
        /// While dragging, R only flips the ghost's rotation and marks the drag as moved, so the
        /// ghost appears and the release is treated as a placement rather than a click. Otherwise
        /// it turns the hovered pack item in place; a hovered stash item is ignored because only
        /// Pack.TryGet is tried.
        /// </summary>
        private void RotateHeldOrHovered()
        {
            if (_draggingId != 0)
            {
                _dragRotated = !_dragRotated;
                _dragMoved = true;
                return;
            }

            if (_hoveredId == 0)
            {
                return;
            }

            ItemInstance item;
            if (!_inventory.Pack.TryGet(_hoveredId, out item))
            {
                return;
            }

            // Checks the turned footprint at the same cell, with the item's own id excluded,
            // before asking to move it; a failed check shows a message and sends nothing.
            if (_inventory.Pack.CanPlace(item.Footprint, item.Cell, !item.Rotated, _hoveredId) != PackResult.Placed)
            {
                RaidHud.ShowMessage("No room to turn that here.");
                return;
            }

            _inventory.CmdMoveItem(_hoveredId, item.Cell, !item.Rotated);
        }

        /// <summary>
        /// Any mode change drops the menu, inspect card, drag and hover, so none of them carries
        /// into the next mode. The cursor is left alone while a BuildModeController reports
        /// IsBuilding; otherwise it is locked and hidden on closing and freed and shown on opening.
        /// </summary>
        private void SetMode(HudMode mode)
        {
            _mode = mode;
            _menuId = 0;
            _inspectId = 0;
            _draggingId = 0;
            _hoveredId = 0;

            BuildMode.BuildModeController build = FindFirstObjectByType<BuildMode.BuildModeController>();
            if (build != null && build.IsBuilding)
            {
                return;
            }

            Cursor.lockState = mode == HudMode.Closed ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = mode != HudMode.Closed;
        }

        /// <summary>
        /// Unity calls this several times per frame, once per GUI event, so each pass redraws
        /// everything and hit-tests against the current event. Order matters: the grids set
        /// _hoveredId and start drags, the overlays draw on top and read that state, and
        /// HandleDragRelease runs last so that a release anywhere on screen finishes the drag.
        /// </summary>
        private void OnGUI()
        {
            // Styles copy GUI.skin, which is only available inside OnGUI, so they are built lazily
            // here.
            EnsureStyles();

            if (_inventory == null || PlayerModeState.IsBuild)
            {
                return;
            }

            _hoveredEffect = null;

            DrawHotbar();
            DrawActiveEffects();

            if (_mode == HudMode.Closed)
            {
                // The empty-pack hint needs a non-null pack with no items; a null pack falls back
                // to the key hint.
                bool empty = _inventory.Pack != null && _inventory.Pack.Count == 0;
                DrawLabel(
                    new Rect(16f, RaidHudLayout.HealthBar.y - 24f, 620f, 20f),
                    empty ? "Your pack is empty — press L to choose what to carry" : "I — pack · L — loadout · 1-0 — hotbar",
                    empty ? _titleStyle : _smallStyle);
                DrawEffectTooltip();
                return;
            }

            // Cleared before the grids, so an item counts as hovered only if the mouse is over it
            // in this pass.
            _hoveredId = 0;

            // Tall enough for the deeper of the two grids; the stash is only shown in the loadout.
            float top = RaidHudLayout.PackTop(Mathf.Max(_inventory.Pack.Height, _inventory.Stash.Height) * 46f);
            // The height of the deeper grid in pixels, for example 6 rows * 46 = 276, is what
            // PackTop receives, and both grids share the resulting top edge.
            _packOrigin = new Vector2(40f, top);
            DrawGrid("PACK — what you are carrying", _packOrigin, _inventory.Pack, false);

            if (_mode == HudMode.Loadout)
            {
                // The stash starts 60 pixels right of the pack: a 5-wide pack at x 40 gives 40 +
                // 230 + 60 = 330.
                float stashX = _packOrigin.x + _inventory.Pack.Width * 46f + 60f;
                _stashOrigin = new Vector2(stashX, top);
                DrawGrid("STASH — what you are leaving behind", _stashOrigin, _inventory.Stash, true);
                // The debug list sits another 60 pixels past the stash's right edge.
                DrawDebugPanel(new Vector2(_stashOrigin.x + _inventory.Stash.Width * 46f + 60f, top));
            }

            DrawDragGhost();
            DrawHelp();
            DrawTooltip();
            DrawEffectTooltip();
            DrawContextMenu();
            DrawInspection();

            HandleDragRelease();
        }

        /// <summary>
        /// Draws the title above, a dark backing 4 pixels wider than the grid on every side, one
        /// faint square per cell, then each item in list order; each item hit-tests the mouse as it
        /// is drawn.
        /// </summary>
        private void DrawGrid(string title, Vector2 origin, InventoryPack pack, bool isStash)
        {
            if (pack == null)
            {
                return;
            }

            DrawLabel(new Rect(origin.x, origin.y - 26f, 520f, 22f), title, _titleStyle);

            float width = pack.Width * 46f;
            float height = pack.Height * 46f;
            DrawBox(new Rect(origin.x - 4f, origin.y - 4f, width + 8f, height + 8f), new Color(0f, 0f, 0f, 0.65f));

            for (int x = 0; x < pack.Width; x++)
            {
                for (int y = 0; y < pack.Height; y++)
                {
                    DrawBox(CellRect(origin, x, y), new Color(1f, 1f, 1f, 0.06f));
                }
            }

            for (int i = 0; i < pack.Count; i++)
            {
                DrawItem(origin, pack.Items[i], isStash);
            }
        }

        /// <summary>
        /// Sizes the item from its placed footprint, so a turned item is drawn with its sides
        /// swapped, and falls back to grey and the raw definition id when no definition is found.
        /// </summary>
        private void DrawItem(Vector2 origin, ItemInstance item, bool isStash)
        {
            ItemDefinition definition = _inventory.DefinitionFor(item);
            Vector2Int footprint = item.PlacedFootprint;
            Rect rect = CellRect(origin, item.Cell.x, item.Cell.y);
            rect.width = footprint.x * 46f - CellGap;
            rect.height = footprint.y * 46f - CellGap;

            bool spent = item.IsSpent;
            Color body = definition != null ? definition.Colour : new Color(0.5f, 0.5f, 0.55f);
            if (spent)
            {
                // Spent items are pulled three quarters of the way toward dark grey.
                body = Color.Lerp(body, new Color(0.25f, 0.25f, 0.27f), 0.75f);
            }

            DrawBox(rect, body);

            string name = definition != null ? definition.DisplayName : item.DefinitionId;
            DrawLabel(new Rect(rect.x + 4f, rect.y + 2f, rect.width - 6f, 18f), name, _smallStyle);

            // Stash items never show a hotbar badge.
            int slot = isStash ? -1 : _inventory.HotbarSlotOf(item.InstanceId);
            if (slot >= 0)
            {
                Rect badge = new Rect(rect.xMax - 20f, rect.y + 2f, 18f, 16f);
                DrawBox(badge, new Color(0f, 0f, 0f, 0.55f));
                DrawLabel(new Rect(badge.x + 4f, badge.y, 16f, 16f), NetworkedInventory.SlotKeyName(slot), _smallStyle);
            }

            // Items with a use limit get a bar scaled by BudgetFraction, red once spent, and a
            // remaining/max count above it.
            if (!item.IsUnlimited)
            {
                Rect bar = new Rect(rect.x + 4f, rect.yMax - 10f, rect.width - 8f, 5f);
                DrawBox(bar, new Color(0f, 0f, 0f, 0.6f));
                DrawBox(new Rect(bar.x, bar.y, bar.width * item.BudgetFraction, bar.height),
                        spent ? new Color(0.7f, 0.2f, 0.2f) : new Color(0.35f, 0.8f, 0.45f));

                DrawLabel(
                    new Rect(rect.x + 4f, rect.yMax - 28f, rect.width - 6f, 16f),
                    item.UsesRemaining + "/" + item.MaxUses,
                    _smallStyle);
            }

            // Mouse handling comes after drawing, so it uses this item's final rectangle.
            HandleItemMouse(rect, item, isStash);
        }

        /// <summary>
        /// A right press opens the menu at the mouse and cancels any drag; a left press closes the
        /// menu and starts a possible drag. Both call Use, which marks the event as used, so later
        /// code in this pass, such as the menu's click-outside check, does not react to it.
        /// </summary>
        private void HandleItemMouse(Rect rect, ItemInstance item, bool isStash)
        {
            Event e = Event.current;
            // The open menu is drawn over the grid, so a press on it is the menu's, not the item's below.
            if (!rect.Contains(e.mousePosition) || (_menuId != 0 && _menuRect.Contains(e.mousePosition)))
            {
                return;
            }

            // Set for every event type, including repaint, so hover follows the mouse without a
            // click.
            _hoveredId = item.InstanceId;

            if (e.type == EventType.MouseDown && e.button == 1)
            {
                _menuId = item.InstanceId;
                _menuPosition = e.mousePosition;
                _draggingId = 0;
                e.Use();
                return;
            }

            if (e.type == EventType.MouseDown && e.button == 0)
            {
                _menuId = 0;
                _draggingId = item.InstanceId;
                _draggingFromStash = isStash;
                _dragMoved = false;
                // The drag starts from the item's current rotation; R then toggles this copy, not
                // the item.
                _dragRotated = item.Rotated;
                _dragStart = e.mousePosition;
                _dragStartedAt = Time.unscaledTime;
                e.Use();
            }
        }

        /// <summary>
        /// Shown only once the drag has moved or been turned. The ghost is offset by 22 pixels,
        /// half a cell, so the mouse sits in the middle of its first cell.
        /// </summary>
        private void DrawDragGhost()
        {
            if (_draggingId == 0 || !_dragMoved)
            {
                return;
            }

            ItemInstance item;
            ItemDefinition definition;
            if (!TryFindItem(_draggingId, out item, out definition))
            {
                return;
            }

            // Uses the drag's own rotation rather than the item's stored one.
            Vector2Int footprint = ItemInstance.FootprintAt(item.Footprint, _dragRotated);
            Vector2 point = Event.current.mousePosition;
            Rect ghost = new Rect(point.x - 22f, point.y - 22f, footprint.x * 46f - CellGap, footprint.y * 46f - CellGap);

            // Works out where the release would land so the player sees a red box
            // instead of finding out after letting go.
            Vector2Int cell = CellAt(_packOrigin, point, _inventory.Pack);
            bool overPack = cell.x >= 0;
            // A pack item is checked with its own id excluded so it does not block itself; a stash
            // item passes 0 because it is not in the pack.
            bool valid = overPack && _inventory.Pack.CanPlace(
                item.Footprint, cell, _dragRotated,
                _draggingFromStash ? 0 : _draggingId) == PackResult.Placed;

            Color colour = definition != null ? definition.Colour : new Color(0.5f, 0.5f, 0.55f);
            colour.a = 0.75f;
            // Red only when over the pack and not fitting; away from the pack the ghost keeps the
            // item's colour.
            DrawBox(ghost, overPack && !valid ? new Color(0.85f, 0.25f, 0.2f, 0.7f) : colour);

            string name = definition != null ? definition.DisplayName : item.DefinitionId;
            DrawLabel(new Rect(ghost.x + 4f, ghost.y + 2f, ghost.width - 6f, 18f), name, _smallStyle);
        }

        /// <summary>
        /// A drag counts as moved only once the grab delay has passed and a MouseDrag event is more
        /// than 5 pixels (25 squared) from the press point; with a delay of 0.2 seconds, for
        /// example, movement in the first 0.2 seconds is ignored and a quick release stays a click.
        /// </summary>
        private void HandleDragRelease()
        {
            Event e = Event.current;

            bool delayPassed = Time.unscaledTime - _dragStartedAt >= _grabDelay;
            if (_draggingId != 0 && e.type == EventType.MouseDrag && delayPassed)
            {
                if ((e.mousePosition - _dragStart).sqrMagnitude > 25f)
                {
                    _dragMoved = true;
                }
            }

            if (e.type != EventType.MouseUp || e.button != 0 || _draggingId == 0)
            {
                return;
            }

            // The state is copied and the drag cleared before any request is made, so the drag
            // ends even when the release lands nowhere useful.
            int instanceId = _draggingId;
            bool fromStash = _draggingFromStash;
            bool rotated = _dragRotated;

            _draggingId = 0;

            if (!_dragMoved)
            {
                // A click, not a drag: in the pack it uses the item, in the
                // loadout it is the quick way to take something across.
                if (_mode == HudMode.Loadout)
                {
                    if (fromStash)
                    {
                        _inventory.CmdCarry(instanceId);
                    }
                    else
                    {
                        _inventory.CmdStow(instanceId);
                    }
                    return;
                }

                // A click on a stash item outside loadout does nothing.
                if (!fromStash)
                {
                    _inventory.CmdUseItem(instanceId);
                }

                return;
            }

            // The target is the cell under the mouse, which is the ghost's first cell since the
            // ghost is centred there.
            Vector2Int cell = CellAt(_packOrigin, e.mousePosition, _inventory.Pack);
            bool overPack = cell.x >= 0;

            if (fromStash)
            {
                if (overPack)
                {
                    // Over the pack, a stash item is carried to that cell with the drag's
                    // rotation; anywhere else it is carried with no cell given.
                    _inventory.CmdCarryTo(instanceId, cell, rotated);
                }
                else
                {
                    _inventory.CmdCarry(instanceId);
                }

                return;
            }

            if (overPack)
            {
                _inventory.CmdMoveItem(instanceId, cell, rotated);
                return;
            }

            // A pack item dropped off the pack is stowed only in loadout; in pack mode nothing is
            // requested.
            if (_mode == HudMode.Loadout)
            {
                _inventory.CmdStow(instanceId);
            }
        }

        /// <summary>
        /// Centres the bar: ten 52-pixel slots 2 pixels apart are 10 * 54 - 2 = 538 pixels wide,
        /// starting at (Screen.width - 538) / 2.
        /// </summary>
        private void DrawHotbar()
        {
            IReadOnlyList<int> slots = _inventory.Hotbar;
            if (slots == null || slots.Count == 0)
            {
                return;
            }

            float width = slots.Count * (SlotSize + 2f) - 2f;
            float x = (Screen.width - width) * 0.5f;
            float y = RaidHudLayout.HotbarTop;

            DrawBox(new Rect(x - 4f, y - 4f, width + 8f, SlotSize + 8f), new Color(0f, 0f, 0f, 0.6f));

            for (int i = 0; i < slots.Count; i++)
            {
                Rect rect = new Rect(x + i * (SlotSize + 2f), y, SlotSize, SlotSize);
                DrawHotbarSlot(rect, i, slots[i]);
            }
        }

        /// <summary>
        /// Looks the id up only in the pack, so a slot whose item is not in the pack draws as
        /// empty; the key label is drawn either way.
        /// </summary>
        private void DrawHotbarSlot(Rect rect, int slot, int instanceId)
        {
            ItemInstance item = default;
            bool held = instanceId != 0 && _inventory.Pack.TryGet(instanceId, out item);
            ItemDefinition definition = held ? _inventory.DefinitionFor(item) : null;

            Color body = new Color(1f, 1f, 1f, 0.07f);
            if (held)
            {
                body = definition != null ? definition.Colour : new Color(0.5f, 0.5f, 0.55f);
                if (item.IsSpent)
                {
                    body = Color.Lerp(body, new Color(0.25f, 0.25f, 0.27f), 0.75f);
                }
            }

            DrawBox(rect, body);
            DrawLabel(new Rect(rect.x + 4f, rect.y + 2f, 20f, 16f), NetworkedInventory.SlotKeyName(slot), _smallStyle);

            if (!held)
            {
                return;
            }

            DrawLabel(
                new Rect(rect.x + 3f, rect.y + 18f, rect.width - 6f, 32f),
                definition != null ? definition.DisplayName : item.DefinitionId,
                _smallStyle);

            // Unlimited kit shows no count.
            if (item.IsUnlimited)
            {
                return;
            }

            DrawLabel(
                new Rect(rect.x + rect.width - 26f, rect.y + 2f, 24f, 16f),
                item.UsesRemaining.ToString(),
                _smallStyle);
        }

        /// <summary>
        /// Stacks icons down the top-right corner 58 pixels apart, so parachute sits under fly when
        /// both are active; totals come from item settings, so each bar shows time left out of a
        /// full use.
        /// </summary>
        private void DrawActiveEffects()
        {
            NetworkedRaider raider = _inventory.GetComponent<NetworkedRaider>();
            if (raider == null || raider.Body == null)
            {
                return;
            }

            RaiderAbilityState state = raider.Body.Abilities;
            float x = Screen.width - SlotSize - 16f;
            float y = 16f;

            if (state.Flying)
            {
                DrawEffectIcon(
                    new Rect(x, y, SlotSize, SlotSize),
                    ItemEffect.Fly,
                    state.FlySeconds,
                    _itemSettings.FlySeconds,
                    new Color(0.55f, 0.50f, 0.90f));
                y += SlotSize + 6f;
            }

            if (state.Parachuting)
            {
                DrawEffectIcon(
                    new Rect(x, y, SlotSize, SlotSize),
                    ItemEffect.Parachute,
                    state.ParachuteSeconds,
                    _itemSettings.ParachuteSeconds,
                    new Color(0.85f, 0.87f, 0.92f));
            }
        }

        /// <summary>
        /// The bar is remaining over total clamped to 0..1, or 1 when total is not positive; 3 of
        /// 12 seconds gives 0.25, still green, since red starts below a quarter. Hovering records
        /// the effect for DrawEffectTooltip later in the same pass.
        /// </summary>
        private void DrawEffectIcon(Rect rect, ItemEffect effect, float remaining, float total, Color colour)
        {
            DrawBox(new Rect(rect.x - 3f, rect.y - 3f, rect.width + 6f, rect.height + 6f), new Color(0f, 0f, 0f, 0.6f));
            DrawBox(rect, colour);

            DrawLabel(new Rect(rect.x + 3f, rect.y + 2f, rect.width - 6f, 16f), ItemEffectInfo.Name(effect), _smallStyle);
            DrawLabel(new Rect(rect.x + 3f, rect.y + 20f, rect.width - 6f, 22f), remaining.ToString("0.0") + "s", _titleStyle);

            float fraction = total <= 0f ? 1f : Mathf.Clamp01(remaining / total);
            Rect bar = new Rect(rect.x + 3f, rect.yMax - 9f, rect.width - 6f, 5f);
            DrawBox(bar, new Color(0f, 0f, 0f, 0.6f));
            DrawBox(new Rect(bar.x, bar.y, bar.width * fraction, bar.height),
                    fraction < 0.25f ? new Color(0.85f, 0.25f, 0.2f) : new Color(0.35f, 0.8f, 0.45f));

            if (rect.Contains(Event.current.mousePosition))
            {
                _hoveredEffect = effect;
            }
        }

        private void DrawEffectTooltip()
        {
            if (!_hoveredEffect.HasValue)
            {
                return;
            }

            // The tooltip is drawn after the icons, 16 pixels right of and below the mouse, so it
            // covers them.
            ItemEffect effect = _hoveredEffect.Value;
            string controls = ItemEffectInfo.Controls(effect);

            // The box only grows when there are controls to explain.
            Vector2 point = Event.current.mousePosition + new Vector2(16f, 16f);
            Rect box = new Rect(point.x, point.y, 340f, string.IsNullOrEmpty(controls) ? SlotSize : 108f);
            DrawBox(box, new Color(0.05f, 0.06f, 0.08f, 0.94f));

            DrawLabel(new Rect(box.x + 8f, box.y + 4f, box.width - 16f, 20f), ItemEffectInfo.Name(effect), _titleStyle);
            DrawLabel(new Rect(box.x + 8f, box.y + 24f, box.width - 16f, 40f), ItemEffectInfo.Summary(effect), _labelStyle);

            if (!string.IsNullOrEmpty(controls))
            {
                DrawLabel(new Rect(box.x + 8f, box.y + 58f, box.width - 16f, 46f), controls, _smallStyle);
            }
        }

        /// <summary>
        /// Hidden while the menu or inspect card is open, so it does not cover them; works for pack
        /// and stash items alike through TryFindItem.
        /// </summary>
        private void DrawTooltip()
        {
            if (_hoveredId == 0 || _menuId != 0 || _inspectId != 0)
            {
                return;
            }

            ItemInstance item;
            ItemDefinition definition;
            if (!TryFindItem(_hoveredId, out item, out definition))
            {
                return;
            }

            string title = definition != null ? definition.DisplayName : item.DefinitionId;

            // Only the first line is shown here; the full read-out lives on the
            // inspect card (F).
            string brief = definition != null ? FirstLine(definition.Description) : string.Empty;

            Vector2 point = Event.current.mousePosition + new Vector2(16f, 16f);
            // 26 pixels tall for a title alone, 46 with a description line.
            Rect box = new Rect(point.x, point.y, 300f, string.IsNullOrEmpty(brief) ? 26f : 46f);
            DrawBox(box, new Color(0.05f, 0.06f, 0.08f, 0.92f));

            DrawLabel(new Rect(box.x + 6f, box.y + 3f, box.width - 12f, 20f), title, _labelStyle);

            if (!string.IsNullOrEmpty(brief))
            {
                DrawLabel(new Rect(box.x + 6f, box.y + 23f, box.width - 12f, 20f), brief, _smallStyle);
            }

            DrawLabel(new Rect(box.x + box.width - 74f, box.y + 3f, 70f, 20f), "F: more", _smallStyle);
        }

        /// <summary>
        /// Closes itself when the item can no longer be found in pack or stash. Stash items get
        /// four rows with Move to pack in place of Use and no hotbar row; pack items get five,
        /// making the menu 26 * 5 + 8 = 138 pixels tall. The first clicked entry acts, clears the
        /// menu and returns.
        /// </summary>
        private void DrawContextMenu()
        {
            if (_menuId == 0)
            {
                return;
            }

            ItemInstance item;
            ItemDefinition definition;
            if (!TryFindItem(_menuId, out item, out definition))
            {
                _menuId = 0;
                return;
            }

            // The stash holding the id decides which rows are shown.
            bool inStash = _inventory.Stash.IndexOf(_menuId) >= 0;
            int boundSlot = _inventory.HotbarSlotOf(_menuId);
            string binding = boundSlot >= 0
                ? "Remove from hotbar (key " + NetworkedInventory.SlotKeyName(boundSlot) + ")"
                : "Add item to hotbar";

            int rows = inStash ? 4 : 5;
            Rect menu = new Rect(_menuPosition.x, _menuPosition.y, 220f, 26f * rows + 8f);
            // Stored for HandleItemMouse, which runs earlier in the next pass, to tell clicks on
            // the menu from clicks on items.
            _menuRect = menu;
            DrawBox(menu, new Color(0.05f, 0.06f, 0.08f, 0.96f));

            float y = menu.y + 4f;

            if (MenuEntry(menu, ref y, inStash ? "Move to pack" : "Use"))
            {
                if (inStash)
                {
                    _inventory.CmdCarry(_menuId);
                }
                else
                {
                    _inventory.CmdUseItem(_menuId);
                }

                _menuId = 0;
                return;
            }

            if (!inStash && MenuEntry(menu, ref y, binding))
            {
                AssignOrClearHotbar(boundSlot);
                _menuId = 0;
                return;
            }

            if (MenuEntry(menu, ref y, "View more info"))
            {
                _inspectId = _menuId;
                _menuId = 0;
                return;
            }

            if (MenuEntry(menu, ref y, "Drop"))
            {
                _inventory.CmdDropItem(_menuId);
                _menuId = 0;
                return;
            }

            if (MenuEntry(menu, ref y, "Destroy"))
            {
                _inventory.CmdDestroyItem(_menuId);
                _menuId = 0;
                return;
            }

            // A press already used by an item or an entry no longer has type MouseDown and is
            // skipped here, so a right click on another item keeps the menu it just opened; any
            // other press outside the menu closes it.
            Event e = Event.current;
            if (e.type == EventType.MouseDown && !menu.Contains(e.mousePosition))
            {
                _menuId = 0;
            }
        }

        /// <summary>
        /// A bound item is cleared by assigning 0 to its slot; an unbound one goes into the lowest
        /// empty slot, or a message is shown when every slot holds an id.
        /// </summary>
        private void AssignOrClearHotbar(int boundSlot)
        {
            if (boundSlot >= 0)
            {
                _inventory.CmdAssignHotbar(boundSlot, 0);
                return;
            }

            int free = -1;
            for (int i = 0; i < _inventory.Hotbar.Count; i++)
            {
                if (_inventory.Hotbar[i] == 0)
                {
                    free = i;
                    break;
                }
            }

            if (free < 0)
            {
                RaidHud.ShowMessage("The hotbar is full — take something off it first.");
                return;
            }

            _inventory.CmdAssignHotbar(free, _menuId);
        }

        /// <summary>
        /// Advances y by 26 whether or not the entry is clicked, so entries stack in call order;
        /// returns true only for a left press over the entry, which it marks as used.
        /// </summary>
        private bool MenuEntry(Rect menu, ref float y, string label)
        {
            Rect entry = new Rect(menu.x + 4f, y, menu.width - 8f, 24f);
            y += 26f;

            bool hover = entry.Contains(Event.current.mousePosition);
            if (hover)
            {
                DrawBox(entry, new Color(0.2f, 0.35f, 0.5f, 0.85f));
            }

            DrawLabel(new Rect(entry.x + 6f, entry.y + 2f, entry.width - 8f, 20f), label, _labelStyle);

            Event e = Event.current;
            if (!hover || e.type != EventType.MouseDown || e.button != 0)
            {
                return false;
            }

            e.Use();
            return true;
        }

        /// <summary>
        /// Lays out top to bottom by advancing y past each block plus a small gap, inside a fixed
        /// 440 by 380 box centred horizontally. Closes itself if the item can no longer be found.
        /// </summary>
        private void DrawInspection()
        {
            if (_inspectId == 0)
            {
                return;
            }

            ItemInstance item;
            ItemDefinition definition;
            if (!TryFindItem(_inspectId, out item, out definition))
            {
                _inspectId = 0;
                return;
            }

            // Big enough for usage plus the key bound to it.
            Rect box = new Rect(Screen.width * 0.5f - 220f, 100f, 440f, 380f);
            DrawBox(box, new Color(0.05f, 0.06f, 0.08f, 0.96f));

            float y = box.y + 10f;
            string name = definition != null ? definition.DisplayName : item.DefinitionId;
            DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 24f), name, _titleStyle);
            y += 28f;

            if (definition != null)
            {
                DrawLabel(
                    new Rect(box.x + 12f, y, box.width - 24f, 20f),
                    definition.Category + "   ·   " + definition.Footprint.x + "x" + definition.Footprint.y + " cells",
                    _smallStyle);
                y += 24f;

                DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 90f), definition.Description, _labelStyle);
                y += 94f;
            }

            if (item.IsUnlimited)
            {
                DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 20f), "Never wears out.", _labelStyle);
                y += 24f;
            }
            else
            {
                // Items that disappear when spent show Charges, the rest Durability.
                string label = item.DisappearsWhenSpent ? "Charges" : "Durability";
                DrawLabel(
                    new Rect(box.x + 12f, y, box.width - 24f, 20f),
                    label + ": " + item.UsesRemaining + " / " + item.MaxUses
                        + (item.IsSpent ? "   — spent" : string.Empty),
                    _labelStyle);
                y += 22f;

                Rect bar = new Rect(box.x + 12f, y, box.width - 24f, 10f);
                DrawBox(bar, new Color(0f, 0f, 0f, 0.6f));
                DrawBox(new Rect(bar.x, bar.y, bar.width * item.BudgetFraction, bar.height),
                        item.IsSpent ? new Color(0.7f, 0.2f, 0.2f) : new Color(0.35f, 0.8f, 0.45f));
                y += 18f;
            }

            // Only usable items get the effect section and the hotbar line.
            if (definition != null && definition.IsUsable)
            {
                y += 6f;
                DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 20f), "ON USE — " + ItemEffectInfo.Name(definition.Effect), _titleStyle);
                y += 22f;
                DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 40f), ItemEffectInfo.Summary(definition.Effect), _labelStyle);
                y += 42f;

                if (ItemEffectInfo.HasControls(definition.Effect))
                {
                    DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 20f), "HOW TO USE IT", _titleStyle);
                    y += 20f;
                    DrawLabel(new Rect(box.x + 12f, y, box.width - 24f, 56f), ItemEffectInfo.Controls(definition.Effect), _labelStyle);
                    y += 58f;
                }

                int slot = _inventory.HotbarSlotOf(item.InstanceId);
                DrawLabel(
                    new Rect(box.x + 12f, y, box.width - 24f, 20f),
                    slot >= 0
                        ? "Bound to key " + NetworkedInventory.SlotKeyName(slot) + "."
                        : "Not on the hotbar — right click it to add it.",
                    _smallStyle);
            }

            DrawLabel(new Rect(box.x + box.width - 90f, box.yMax - 24f, 80f, 20f), "Esc closes", _smallStyle);
        }

        /// <summary>
        /// Reached only in loadout. The list stays behind a button until first opened, then stays
        /// open for this component's life. Each registry entry is a 30-pixel row in a scroll view
        /// whose content is Count * 30 + 4 pixels tall; null entries are skipped but keep their row
        /// space, since rows are placed by index.
        /// </summary>
        private void DrawDebugPanel(Vector2 origin)
        {
            ItemRegistry registry = _inventory.Registry;
            if (registry == null)
            {
                return;
            }

            DrawLabel(new Rect(origin.x, origin.y - 26f, 320f, 22f), "DEBUG — spawn items", _titleStyle);

            Rect area = new Rect(origin.x, origin.y, 260f, 300f);
            DrawBox(area, new Color(0f, 0f, 0f, 0.65f));

            if (!_showDebugItems)
            {
                if (GUI.Button(new Rect(area.x + 8f, area.y + 8f, area.width - 16f, 26f), "Show item list"))
                {
                    _showDebugItems = true;
                }

                DrawLabel(
                    new Rect(area.x + 8f, area.y + 42f, area.width - 16f, 60f),
                    "Test tooling only. Spawned items obey the same fit rule.",
                    _smallStyle);
                return;
            }

            _debugScroll = GUI.BeginScrollView(
                new Rect(area.x + 6f, area.y + 6f, area.width - 12f, area.height - 12f),
                _debugScroll,
                new Rect(0f, 0f, area.width - 34f, registry.Count * 30f + 4f));

            for (int i = 0; i < registry.Count; i++)
            {
                ItemDefinition definition = registry.At(i);
                if (definition == null)
                {
                    continue;
                }

                if (GUI.Button(
                        new Rect(2f, i * 30f, area.width - 40f, 26f),
                        "+ " + definition.DisplayName + " (" + definition.Footprint.x + "x" + definition.Footprint.y + ")"))
                {
                    // Requests an item by the definition's id.
                    _inventory.CmdSpawnDebugItem(definition.Id);
                }
            }

            GUI.EndScrollView();
        }

        /// <summary>
        /// Two lines, 48 and 26 pixels above the health bar's top; the first line's text follows
        /// the mode.
        /// </summary>
        private void DrawHelp()
        {
            float y = RaidHudLayout.HealthBar.y - 48f;
            DrawLabel(
                new Rect(40f, y, 940f, 20f),
                _mode == HudMode.Loadout
                    ? "Drag an item into the pack to carry it · drag it out to leave it · click to move it across · R turns it"
                    : "Click an item to use it · drag to re-pack · R turns it · right click for actions",
                _labelStyle);

            y += 22f;
            DrawLabel(
                new Rect(40f, y, 940f, 20f),
                "F on a hovered item opens its details · I closes the pack · L opens the loadout · Esc backs out",
                _smallStyle);
        }

        /// <summary>
        /// Looks in the pack first, then the stash; the definition can still be null when
        /// DefinitionFor finds none, and callers then fall back to the raw definition id.
        /// </summary>
        private bool TryFindItem(int instanceId, out ItemInstance item, out ItemDefinition definition)
        {
            definition = null;

            if (!_inventory.Pack.TryGet(instanceId, out item) && !_inventory.Stash.TryGet(instanceId, out item))
            {
                return false;
            }

            definition = _inventory.DefinitionFor(item);
            return true;
        }

        /// <summary>
        /// Cell (2, 1) from origin (40, 90) starts at (132, 136) and is 44 pixels square, leaving a
        /// 2-pixel gap to the next.
        /// </summary>
        private static Rect CellRect(Vector2 origin, int x, int y)
        {
            return new Rect(origin.x + x * 46f, origin.y + y * 46f, CellSize, CellSize);
        }

        /// <summary>
        /// Floors the offset over the 46-pixel pitch: point (140, 200) from origin (40, 90) gives
        /// cell (2, 2). Returns (-1, -1) when the pack is null or the cell lies outside it, and
        /// callers test x &gt;= 0; points in a 2-pixel gap map to the cell left of or above it.
        /// </summary>
        private static Vector2Int CellAt(Vector2 origin, Vector2 point, InventoryPack pack)
        {
            int x = Mathf.FloorToInt((point.x - origin.x) / 46f);
            int y = Mathf.FloorToInt((point.y - origin.y) / 46f);
            Vector2Int cell = new Vector2Int(x, y);
            if (pack == null || !pack.Contains(cell))
            {
                return new Vector2Int(-1, -1);
            }

            return cell;
        }

        /// <summary>
        /// Cuts at the first newline only; text with none is returned whole.
        /// </summary>
        private static string FirstLine(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            int cut = text.IndexOf('\n');
            return cut >= 0 ? text.Substring(0, cut) : text;
        }

        /// <summary>
        /// The title and small styles copy the label style, so they share its wrapping and differ
        /// only in size, weight and colour.
        /// </summary>
        private void EnsureStyles()
        {
            if (_labelStyle != null)
            {
                return;
            }

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                wordWrap = true
            };
            _labelStyle.normal.textColor = Color.white;

            _titleStyle = new GUIStyle(_labelStyle)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold
            };
            _titleStyle.normal.textColor = new Color(1f, 0.92f, 0.55f);

            _smallStyle = new GUIStyle(_labelStyle)
            {
                fontSize = 11
            };
            _smallStyle.normal.textColor = new Color(0.85f, 0.87f, 0.9f);
        }

        // Draws a dark drop shadow first, then the text in its own colour.
        private void DrawLabel(Rect rect, string text, GUIStyle style)
        {
            // The shared style's colour is swapped for the shadow and then put back, because the
            // same style objects serve every label.
            Color was = style.normal.textColor;

            style.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);

            style.normal.textColor = was;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Tints the white pixel through GUI.color and restores the previous colour, so later GUI
        /// calls are not tinted.
        /// </summary>
        private void DrawBox(Rect rect, Color colour)
        {
            Color was = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(rect, _pixel);
            GUI.color = was;
        }

        /// <summary>
        /// Closed hides the grids and overlays, while the hotbar, effect icons and key hint are
        /// still drawn.
        /// </summary>
        private enum HudMode
        {
            Closed,
            Pack,
            Loadout
        }
    }
}
