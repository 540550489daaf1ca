/*
 * Draws the local raider's raid HUD with immediate-mode GUI. Update finds the RaidParticipant
 * owned by the local player and its NetworkedHealth, and keeps them until that raider is gone or
 * no longer local. OnGUI reads them each GUI pass to draw the reticle, health bar, loot and cache
 * lines, phase hint, extraction bar and any transient message. ShowMessage writes static fields
 * shared by every HUD instance, so gameplay can post text without holding a reference. The one
 * white texture built in Awake is tinted through GUI.color for every bar and reticle tick.
 */
using Zalratix.Cache;
using Zalratix.Session;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// The slice's eyes and ears: whether a raid is in progress, what was taken, and whether
    /// the extraction visibly worked. Deliberately static layout — this is a prototype HUD,
    /// hidden while the player is in build mode.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class RaidHud : MonoBehaviour
    {
        /// <summary>
        /// ShowMessage sets the expiry to Time.time plus this, so a message posted at time 10 shows
        /// until 13.5.
        /// </summary>
        private const float MessageSeconds = 3.5f;

        /// <summary>
        /// Static, so a newer message replaces the current one and restarts its timer. The expiry
        /// starts at 0, so nothing shows before the first post.
        /// </summary>
        private static string _message = string.Empty;
        private static float _messageExpiry;

        private RaidParticipant _localRaider;
        private NetworkedHealth _localHealth;
        private GUIStyle _labelStyle;
        private Texture2D _pixel;

        /// <summary>Post a transient line. Called by gameplay, not by this view.</summary>
        public static void ShowMessage(string message)
        {
            _message = message;
            _messageExpiry = Time.time + MessageSeconds;
        }

        private void Awake()
        {
            // Every bar and reticle tick stretches and tints this pixel. OnDestroy frees it,
            // because a texture made with new is not destroyed along with the component.
            _pixel = new Texture2D(1, 1);
            _pixel.SetPixel(0, 0, Color.white);
            _pixel.Apply();
        }

        private void OnDestroy()
        {
            if (_pixel != null)
            {
                Destroy(_pixel);
            }
        }

        private void Update()
        {
            // Re-resolved rather than cached forever: the local raider may appear only after
            // this HUD comes alive.
            if (_localRaider != null && _localRaider.isLocalPlayer)
            {
                return;
            }

            // Cleared before searching so that, when no local candidate exists, OnGUI falls back
            // to the connecting state instead of drawing a stale raider.
            _localRaider = null;
            _localHealth = null;
            foreach (RaidParticipant candidate in UnityEngine.Object.FindObjectsByType<RaidParticipant>(FindObjectsSortMode.None))
            {
                if (!candidate.isLocalPlayer)
                {
                    continue;
                }

                _localRaider = candidate;
                _localHealth = candidate.GetComponent<NetworkedHealth>();
                break;
            }
        }

        private void OnGUI()
        {
            // Runs before the build-mode check because GUI.skin can only be read inside OnGUI.
            EnsureStyle();

            if (PlayerModeState.IsBuild)
            {
                return;
            }

            if (_localRaider == null)
            {
                // Until the local raider is found, only this line and any posted message show.
                DrawLabel(new Rect(16f, 16f, 420f, 24f), "Connecting…");
                DrawMessages(16f);
                return;
            }

            DrawReticle();
            DrawHealth();

            // The lines and the extraction bar stack down from the top edge.
            float y = RaidHudLayout.StateTop;
            DrawLabel(new Rect(16f, y, 420f, 22f),
                $"Loot carried: {_localRaider.CarriedLoot}    Deaths: {_localRaider.Deaths}");
            // Each line moves y down by its height plus a 2 px gap. With a cache, the lines sit at
            // 16, 40 and 64, the bar at 92 and messages at 122.
            y += 24f;

            NetworkedLootCache cache = _localRaider.Cache;
            if (cache != null)
            {
                DrawLabel(new Rect(16f, y, 420f, 22f),
                    $"Cache: {cache.Stockpile}    Raids left this window: {cache.RaidsRemaining}");
                y += 24f;
            }

            DrawLabel(new Rect(16f, y, 420f, 22f), PhaseHint(_localRaider.Phase));
            // The phase hint gets extra space so the extraction bar does not touch it.
            y += 28f;

            if (cache != null && cache.IsBeingExtracted)
            {
                Rect bar = new Rect(16f, y, 320f, 24f);
                DrawBar(bar, cache.ExtractionProgress, new Color(0.92f, 0.72f, 0.2f));
                // Inset 6 px to sit inside the bar. Progress is rounded, so 0.456 shows as 46%.
                DrawLabel(new Rect(22f, y, 320f, 24f),
                    $"Extracting… {Mathf.RoundToInt(cache.ExtractionProgress * 100f)}%  (hold E)");
                y += 30f;
            }

            DrawMessages(y);
        }

        private void DrawMessages(float y)
        {
            if (Time.time >= _messageExpiry || string.IsNullOrEmpty(_message))
            {
                return;
            }

            DrawLabel(new Rect(16f, y, 620f, 24f), _message);
        }

        private void DrawReticle()
        {
            // The reticle only appears while the cursor is locked.
            if (Cursor.lockState != CursorLockMode.Locked)
            {
                return;
            }

            float cx = Screen.width * 0.5f;
            float cy = Screen.height * 0.5f;

            Color previous = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.75f);
            // Four 7 px ticks start 3 px from the centre, leaving a gap, with a dark 2x2 dot drawn
            // last at the centre.
            GUI.DrawTexture(new Rect(cx - 3f - 7f, cy - 1f, 7f, 2f), _pixel);
            GUI.DrawTexture(new Rect(cx + 3f, cy - 1f, 7f, 2f), _pixel);
            GUI.DrawTexture(new Rect(cx - 1f, cy - 3f - 7f, 2f, 7f), _pixel);
            GUI.DrawTexture(new Rect(cx - 1f, cy + 3f, 2f, 7f), _pixel);
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(new Rect(cx - 1f, cy - 1f, 2f, 2f), _pixel);
            GUI.color = previous;
        }

        private void DrawHealth()
        {
            if (_localHealth == null)
            {
                return;
            }

            // Sits just above the hotbar, where the player's eye is already on.
            Rect bar = RaidHudLayout.HealthBar;
            DrawBar(bar, _localHealth.Fraction, new Color(0.75f, 0.2f, 0.18f));
            DrawLabel(
                new Rect(bar.x + 6f, bar.y + 1f, bar.width, bar.height),
                $"HP {Mathf.CeilToInt(_localHealth.Current)} / {Mathf.CeilToInt(_localHealth.Maximum)}");

            if (!_localHealth.IsAlive)
            {
                // Widened 90 px on each side of the bar so the longer text stays centred over it.
                DrawLabel(
                    new Rect(bar.x - 90f, bar.y - 24f, bar.width + 180f, 22f),
                    "Down — respawning at the entrance…");
            }
        }

        private static string PhaseHint(RaidPhase phase)
        {
            switch (phase)
            {
                case RaidPhase.Infiltrating: return "Find the cache and hold E to extract.";
                case RaidPhase.Escaping: return "You have the loot — return to the entrance.";
                case RaidPhase.Complete: return "Raid complete.";
                // Any phase not listed above reads as waiting to enter.
                default: return "Waiting to enter the base.";
            }
        }

        private void EnsureStyle()
        {
            if (_labelStyle != null)
            {
                return;
            }

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                fontStyle = FontStyle.Bold
            };
            _labelStyle.normal.textColor = Color.white;
        }

        private void DrawLabel(Rect rect, string text)
        {
            // The shadow is drawn first, 1 px down and right in translucent black, then the real
            // text on top. The shared style's colour is restored in between so later labels stay
            // white.
            Rect shadow = new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height);
            Color previous = _labelStyle.normal.textColor;
            _labelStyle.normal.textColor = new Color(0f, 0f, 0f, 0.7f);
            GUI.Label(shadow, text, _labelStyle);
            _labelStyle.normal.textColor = previous;
            GUI.Label(rect, text, _labelStyle);
        }

        private void DrawBar(Rect rect, float fill, Color colour)
        {
            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(rect, _pixel);
            GUI.color = colour;
            // Fill is clamped to 0..1 so the coloured part never runs past its background. A fill
            // of 0.5 on a 320 px bar draws 160 px.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fill), rect.height), _pixel);
            GUI.color = previous;
        }
    }
}
