/*
 * Each frame in first person, Update finds the local player, turns the C, F, G and E keys into
 * requests on the networked claims, mining, chest and raid objects, then checks whether the player
 * has crossed onto ground with a different owner. OnGUI builds a one-line prompt from the same
 * lookups, in rising priority: the ground's owner, a dropped pile in reach, then a break-in in
 * progress with its bar. The local player and camera are cached; rescanning for the player clears
 * the camera so it is fetched from whichever player is found.
 */
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>The client half of claiming, digging, banking and raiding.
    ///
    /// Ownership lives on the network; this object only asks for things and reports back.</summary>
    [DisallowMultipleComponent]
    public sealed class ClaimHud : MonoBehaviour
    {
        private const Key ClaimKey = Key.C;
        private const Key MineKey = Key.F;
        private const Key DepositKey = Key.G;
        private const Key RaidKey = Key.E;

        /// <summary>
        /// Remembered at the press so the release stops the raid on that same chest, even if
        /// another chest is nearer by then.
        /// </summary>
        private NetworkedChestRaid _breakingInto;
        private Config.ClaimSettings _settings;
        private Transform _localPlayer;
        private Camera _eye;
        private string _lastOwner;

        private void Awake()
        {
            _settings = Config.GameConfigProvider.Current.Claims;
        }

        private void Update()
        {
            if (!Session.PlayerModeState.IsFirstPerson)
            {
                return;
            }

            Transform player = LocalPlayer();
            if (player == null)
            {
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                if (keyboard[ClaimKey].wasPressedThisFrame)
                {
                    RequestClaim(player.position);
                }

                ReadRaidInput(keyboard, player);

                if (keyboard[MineKey].wasPressedThisFrame)
                {
                    RequestMine(player);
                }

                if (keyboard[DepositKey].wasPressedThisFrame)
                {
                    RequestDeposit(player);
                }
            }

            TrackCrossing(player.position);
        }

        private void RequestClaim(Vector3 position)
        {
            NetworkedClaims claims = NetworkedClaims.Instance;
            // Logged before the null check so a press with no claims object is still recorded,
            // with has_claims false.
            Diagnostics.Log.Info("claim", "claim.requested", Diagnostics.LogField.Flag("has_claims", claims != null),
                Diagnostics.LogField.Flag("ready", NetworkClient.ready),
                Diagnostics.LogField.Flag("connected", NetworkClient.isConnected));

            if (claims == null)
            {
                return;
            }

            // Sends the player's own position, so the chest is asked for where the player stands.
            claims.CmdPlaceChest(position);
        }

        private void RequestMine(Transform player)
        {
            VoxelMining mining = VoxelMining.Instance;
            if (mining == null)
            {
                Diagnostics.Log.Warn("claim", "dig.requested",
                    Diagnostics.LogField.Flag("has_mining", false));
                return;
            }

            if (_eye == null)
            {
                // Includes inactive children, so a camera that is switched off is still found; the
                // cache is cleared when a new local player is found.
                _eye = player.GetComponentInChildren<Camera>(true);
            }

            Diagnostics.Log.Info("claim", "dig.requested",
                Diagnostics.LogField.Flag("has_eye", _eye != null),
                Diagnostics.LogField.Flag("ready", NetworkClient.ready),
                Diagnostics.LogField.Flag("connected", NetworkClient.isConnected));

            if (_eye == null)
            {
                return;
            }

            // The dig ray starts at the camera and runs along its facing, so the dig is aimed
            // along the player's view.
            mining.CmdMine(_eye.transform.position, _eye.transform.forward);
        }

        /// <summary>Pressing the raid key opens a dropped pile in reach or starts breaking into a chest;
        /// letting go stops breaking in, with the pack open too.</summary>
        private void ReadRaidInput(Keyboard keyboard, Transform player)
        {
            // With the pack open, presses are ignored but a release still gets through, so a
            // break-in begun before opening the pack can be stopped; with the loot window open,
            // nothing is read.
            if (LootWindowHud.IsOpen || (InventoryHud.IsOpen && !keyboard[RaidKey].wasReleasedThisFrame))
            {
                return;
            }

            if (keyboard[RaidKey].wasPressedThisFrame)
            {
                // A pile in reach wins over a chest, so a press near both opens the pile and
                // starts no break-in.
                DroppedPile pile = DroppedPile.NearestInReach(player.position);
                if (pile != null)
                {
                    // A body's contents, not a stranger's door: those are taken with a click, never held.
                    pile.CmdOpen();
                    return;
                }

                NetworkedChest chest = NetworkedChest.NearestInReach(player.position);
                NetworkedChestRaid target = chest != null ? chest.GetComponent<NetworkedChestRaid>() : null;
                // A chest without the raid component cannot be broken into, and no ownership check
                // is made on this side.
                if (target == null)
                {
                    return;
                }

                _breakingInto = target;
                target.CmdBeginRaid();
                return;
            }

            // A release with nothing being broken into, as after opening a pile, sends nothing.
            if (keyboard[RaidKey].wasReleasedThisFrame && _breakingInto != null)
            {
                _breakingInto.CmdStopRaid();
                _breakingInto = null;
            }
        }

        private void RequestDeposit(Transform player)
        {
            NetworkedChest chest = NetworkedChest.NearestInReach(player.position);
            if (chest == null)
            {
                RaidHud.ShowMessage("No chest within reach.");
                return;
            }

            // Banking is sent for whichever chest is nearest in reach; the claim it stands on is
            // not checked here.
            chest.CmdDepositAll();
        }

        /// <summary>Announces claim borders as the player crosses them. This is presentation only.</summary>
        private void TrackCrossing(Vector3 position)
        {
            NetworkedClaims claims = NetworkedClaims.Instance;
            if (claims == null)
            {
                return;
            }

            string owner = claims.OwnerNameAt(position);
            // Owners are compared by name, and the first value is null, so starting on unclaimed
            // ground shows nothing and crossing between two claims whose owners share a name is
            // not announced.
            if (owner == _lastOwner)
            {
                return;
            }

            if (owner == null)
            {
                RaidHud.ShowMessage("Unclaimed ground.");
            }
            else if (claims.IsOwnedByLocalPlayer(position))
            {
                RaidHud.ShowMessage("Your ground.");
            }
            else
            {
                RaidHud.ShowMessage(owner + "'s ground — you cannot build or dig here.");
            }

            _lastOwner = owner;
        }

        private Transform LocalPlayer()
        {
            if (_localPlayer != null)
            {
                return _localPlayer;
            }

            NetworkedRaider[] candidates = Object.FindObjectsByType<NetworkedRaider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            NetworkedRaider found = null;
            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i].isLocalPlayer)
                {
                    found = candidates[i];
                    break;
                }
            }

            _localPlayer = found != null ? found.transform : null;
            // _eye is cleared on every rescan, found or not, so the camera is always taken from
            // the current player.
            _eye = null;
            return _localPlayer;
        }

        private GUIStyle _style;
        private Texture2D _pixel;

        private void OnGUI()
        {
            if (!Session.PlayerModeState.IsFirstPerson || NetworkedClaims.Instance == null)
            {
                return;
            }

            Transform player = LocalPlayer();
            if (player == null)
            {
                return;
            }

            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 12 };
            }

            string owner = NetworkedClaims.Instance.OwnerNameAt(player.position);
            bool yours = owner != null && NetworkedClaims.Instance.IsOwnedByLocalPlayer(player.position);
            bool nearChest = NetworkedChest.NearestInReach(player.position) != null;

            string prompt;
            if (owner == null)
            {
                prompt = "Unclaimed ground   ·   C to place a base chest   ·   F to dig";
            }
            else if (yours)
            {
                prompt = nearChest
                    ? "Your ground   ·   G to bank · B bench · T build · F to dig (to stash)"
                    : "Your ground   ·   F to dig (to stash)";
            }
            else
            {
                NetworkedChest raidChest = NetworkedChest.NearestInReach(player.position);
                // On foreign ground the break-in hint appears only when the nearest chest is not
                // on the local player's own claim.
                prompt = raidChest != null && !NetworkedClaims.Instance.IsOwnedByLocalPlayer(raidChest.transform.position)
                    ? owner + "'s chest   ·   hold E to break in"
                    : owner + "'s ground";
            }

            DroppedPile pile = DroppedPile.NearestInReach(player.position);
            if (pile != null)
            {
                prompt = pile.OwnerName + "'s things on the ground   ·   E to look";
            }

            NetworkedChest raidedChest = NetworkedChest.NearestInReach(player.position);
            NetworkedChestRaid raid = raidedChest != null ? raidedChest.GetComponent<NetworkedChestRaid>() : null;
            // A break-in on the nearest chest, by anyone, replaces every other prompt and draws a
            // bar; at progress 0.42 the bar fills 109.2 of its 260 px and reads 42%.
            if (raid != null && raid.IsBeingRaided)
            {
                Rect bar = new Rect(16.0f, Screen.height - 68.0f, 260.0f, 18.0f);
                DrawProgress(bar, raid.Progress);
                prompt = "Breaking in… " + Mathf.RoundToInt(raid.Progress * 100.0f) + "%";
            }

            GUI.Label(new Rect(16.0f, Screen.height - 44.0f, 460.0f, 20.0f), prompt, _style);
        }

        private void DrawProgress(Rect rect, float fill)
        {
            if (_pixel == null)
            {
                // One white pixel, made once and stretched, serves both bar layers, with GUI.color
                // tinting it.
                _pixel = new Texture2D(1, 1);
                _pixel.SetPixel(0, 0, Color.white);
                _pixel.Apply();
            }

            Color previous = GUI.color;
            GUI.color = new Color(0.0f, 0.0f, 0.0f, 0.55f);
            GUI.DrawTexture(rect, _pixel);
            GUI.color = new Color(0.9f, 0.35f, 0.25f);
            // Clamped so a progress outside 0 to 1 never overflows the frame.
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width * Mathf.Clamp01(fill), rect.height), _pixel);
            // Restoring the colour keeps later GUI drawing in this pass from inheriting the bar's
            // tint.
            GUI.color = previous;
        }
    }
}
