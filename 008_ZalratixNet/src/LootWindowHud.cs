using Zalratix.Items;
using Zalratix.Session;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>
    /// The contents dialog a chest pops up when opened, listing every item in it; clicking a line
    /// asks the chest to hand that item over.
    /// </summary>
    /// <remarks>
    /// Deliberately the simplest dialog that works: no container window, no stack resizing, no
    /// taking onto the cursor. It carries the chest's net id, which is how a request reaches the
    /// right chest, and heads the list with the owner's name. Escape asks the chest to close. One
    /// of these exists per client; the chest it talks to is whichever opened it last.
    /// </remarks>
    [DisallowMultipleComponent]
    public sealed class LootWindowHud : MonoBehaviour
    {
        private const float PanelWidth = 340f;
        private const float RowHeight = 26f;
        private const float Padding = 10f;

        /// <summary>
        /// All dialog state is static, so Open and Close need no reference to the component, and
        /// requests always go to the chest passed to the latest Open.
        /// </summary>
        private static uint _chestNetId;
        private static string _ownerName = string.Empty;
        private static int[] _instanceIds;
        private static string[] _definitionIds;
        private static int[] _units;
        private static bool _open;

        private GUIStyle _lineStyle;
        private GUIStyle _headingStyle;
        private Texture2D _pixel;

        /// <summary>Whether a dialog is currently on screen.</summary>
        public static bool IsOpen => _open;

        /// <summary>Opens (or retargets) the dialog for one chest's handed-over contents.</summary>
        public static void Open(uint chestNetId, string ownerName, int[] instanceIds, string[] definitionIds,
                                int[] units)
        {
            _chestNetId = chestNetId;
            // A null or empty owner still gives a readable heading.
            _ownerName = string.IsNullOrEmpty(ownerName) ? "someone" : ownerName;
            // The arrays are kept as given, not copied. The definition ids decide how many rows
            // are drawn, and the other two arrays may be shorter.
            _instanceIds = instanceIds;
            _definitionIds = definitionIds;
            _units = units;
            _open = true;
        }

        /// <summary>Closes the dialog.</summary>
        public static void Close()
        {
            _open = false;
            _instanceIds = null;
            _definitionIds = null;
            _units = null;
        }

        private void Awake()
        {
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
        }

        private void OnDestroy()
        {
            // The static state outlives this component, so it is cleared here; otherwise the
            // dialog would come back open with the old chest's contents.
            if (_pixel != null) Destroy(_pixel);
            Close();
        }

        private void Update()
        {
            if (!_open) return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame) RequestClose();
        }

        private void OnGUI()
        {
            // In build mode the dialog is hidden but not closed. Its state is kept and it shows
            // again when build mode ends, and Escape in Update still acts meanwhile.
            if (!_open || PlayerModeState.IsBuild) return;
            EnsureStyles();

            int count = _definitionIds != null ? _definitionIds.Length : 0;
            // The height covers the heading, the hint and one spare row for the empty-list line,
            // around the item rows. For example, 4 items give 20 + 26 × 7 = 202 pixels.
            float height = Padding * 2f + RowHeight * (count + 3);
            Rect panel = new Rect(Screen.width - PanelWidth - 16f, 120f, PanelWidth, height);
            Fill(panel, new Color(0.100f, 0.080f, 0.060f, 0.88f));

            float cursorY = panel.y + Padding;
            Label(new Rect(panel.x + Padding, cursorY, panel.width - Padding * 2f, RowHeight),
                _ownerName + " — TAKE ONLY", _headingStyle);
            cursorY += RowHeight;
            Label(new Rect(panel.x + Padding, cursorY, panel.width - Padding * 2f, RowHeight),
                "Click a line to take it · Esc closes", _lineStyle);
            cursorY += RowHeight;

            for (int line = 0; line < count; line++)
            {
                // Each row is two pixels shorter than the step, which leaves a gap between rows.
                Rect row = new Rect(panel.x + Padding, cursorY, panel.width - Padding * 2f, RowHeight - 2f);
                bool hovered = row.Contains(Event.current.mousePosition);
                Fill(row, hovered ? new Color(0.32f, 0.26f, 0.14f, 0.95f) : new Color(0.18f, 0.16f, 0.13f, 0.90f));

                string name = NameOf(_definitionIds[line]);
                // A missing units entry is shown as a single item with no count.
                int units = _units != null && line < _units.Length ? _units[line] : 1;
                string text = units > 1 ? string.Format("{0}  × {1}", name, units) : name;
                Label(new Rect(row.x + 6f, row.y, row.width - 12f, row.height), text, _lineStyle);

                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && hovered)
                {
                    RequestTake(line);
                    // Consumes the click so no other GUI handles it in this pass.
                    Event.current.Use();
                    // On a host the answer (a new offer, or a close) may already have replaced the
                    // lists this loop was reading.
                    break;
                }
                cursorY += RowHeight;
            }

            if (count == 0)
            {
                Label(new Rect(panel.x + Padding, cursorY, panel.width - Padding * 2f, RowHeight),
                    "Nothing left worth taking.", _lineStyle);
            }
        }

        private static string NameOf(string definitionId)
        {
            NetworkedInventory inventory = FindFirstObjectByType<NetworkedInventory>();
            ItemDefinition definition = inventory != null && inventory.Registry != null
                ? inventory.Registry.Find(definitionId) : null;
            return definition != null ? definition.DisplayName : definitionId;
        }

        private static ILootWindow Source()
        {
            // The chest is looked up by net id on every request. If it has despawned on this
            // client, the request is dropped.
            if (!NetworkClient.spawned.TryGetValue(_chestNetId, out NetworkIdentity identity)
                || identity == null)
            {
                return null;
            }
            return identity.GetComponent<ILootWindow>();
        }

        private static void RequestTake(int index)
        {
            ILootWindow window = Source();
            if (window != null) window.RequestTake(index);
        }

        private void RequestClose()
        {
            ILootWindow window = Source();
            if (window != null) window.RequestClose();
            // Closed locally even when the chest is gone, so the dialog cannot stay stuck open.
            Close();
        }

        private void EnsureStyles()
        {
            // GUI.skin is only usable inside OnGUI, so the styles are built there on first use.
            if (_lineStyle != null) return;
            _lineStyle = new GUIStyle(GUI.skin.label) { fontSize = 13 };
            _lineStyle.normal.textColor = new Color(0.94f, 0.90f, 0.82f);
            _headingStyle = new GUIStyle(_lineStyle) { fontStyle = FontStyle.Bold };
            _headingStyle.normal.textColor = new Color(1f, 0.86f, 0.45f);
        }

        private void Fill(Rect rect, Color colour)
        {
            // The white pixel takes its colour from GUI.color. The previous colour is restored so
            // later GUI draws are not tinted.
            Color previous = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(rect, _pixel);
            GUI.color = previous;
        }

        private void Label(Rect rect, string text, GUIStyle style)
        {
            GUI.Label(rect, text, style);
        }
    }
}
