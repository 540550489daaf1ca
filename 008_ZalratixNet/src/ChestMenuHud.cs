/*
 * Update toggles the window on B and shuts it whenever the player leaves first person or has no
 * owned chest in reach, and OnGUI repeats that chest check before drawing, so the window never
 * acts on a chest the player has walked away from. The list of craftable items is rebuilt only
 * when the window opens, while repair costs are worked out afresh on every GUI pass. Buttons only
 * send commands to the chest, and the local player and its inventory are found lazily and cached.
 */
using System.Collections.Generic;
using Zalratix.Config;
using Zalratix.Items;
using Zalratix.Session;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Zalratix.Net
{
    /// <summary>Crafting and repairing at a bench: the craftable items from the registry, paid for from
    /// the nearest chest on the local player's own claim, and a repair section for worn items.</summary>
    [DisallowMultipleComponent]
    public sealed class ChestMenuHud : MonoBehaviour
    {
        private const Key MenuKey = Key.B;
        private const float PanelWidth = 420.0f;
        private const float RowHeight = 24.0f;

        /// <summary>
        /// Filled from the registry on opening; items added to the registry while the window is
        /// open do not show until it is reopened.
        /// </summary>
        private readonly List<ItemDefinition> _craftable = new List<ItemDefinition>();

        private bool _open;
        private Transform _localPlayer;
        private NetworkedInventory _inventory;
        private Vector2 _scroll;
        private GUIStyle _heading;

        private void Update()
        {
            // Leaving first person closes the window and skips the key read, so B does nothing
            // outside first person.
            if (!PlayerModeState.IsFirstPerson)
            {
                _open = false;
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard != null && keyboard[MenuKey].wasPressedThisFrame)
            {
                Toggle();
            }

            // Walking out of reach or off one's own claim closes the window without a message;
            // only a refused open shows one.
            if (_open && CurrentChest() == null)
            {
                _open = false;
            }
        }

        private void Toggle()
        {
            if (CurrentChest() == null)
            {
                RaidHud.ShowMessage("Stand at your own chest to craft or repair.");
                return;
            }

            _open = !_open;
            if (_open)
            {
                RefreshCraftable();
            }
        }

        /// <summary>The chest this bench would talk to: in reach and on the local player's own claim.
        /// Checked here so the window can refuse to open at all.</summary>
        private NetworkedChest CurrentChest()
        {
            Transform player = LocalPlayer();
            if (player == null)
            {
                return null;
            }

            NetworkedChest chest = NetworkedChest.NearestInReach(player.position);
            if (chest == null)
            {
                return null;
            }

            // A missing claims object counts as not owned, so no bench opens until claims exist.
            if (NetworkedClaims.Instance == null || !NetworkedClaims.Instance.IsOwnedByLocalPlayer(chest.transform.position))
            {
                return null;
            }

            return chest;
        }

        private void RefreshCraftable()
        {
            _craftable.Clear();

            // With no local inventory yet, the list stays empty until the next opening.
            Items.ItemRegistry registry = Inventory()?.Registry;
            if (registry == null)
            {
                return;
            }

            for (int i = 0; i < registry.Count; i++)
            {
                ItemDefinition definition = registry.At(i);
                if (definition != null && definition.IsCraftable)
                {
                    _craftable.Add(definition);
                }
            }
        }

        private void OnGUI()
        {
            if (!_open)
            {
                return;
            }

            NetworkedChest chest = CurrentChest();
            NetworkedInventory inventory = Inventory();
            if (chest == null || inventory == null)
            {
                return;
            }

            if (_heading == null)
            {
                _heading = new GUIStyle(GUI.skin.label) { fontStyle = FontStyle.Bold };
            }

            // Height grows by one row per craftable item plus four rows for headings and spacing,
            // capped to leave 120 px of screen; five items give 140 + 9 × 24 = 356 px, cut to 280
            // px on a 400 px screen.
            float panelHeight = Mathf.Min(Screen.height - 120.0f, 140.0f + (_craftable.Count + 4) * RowHeight);
            // RowHeight doubles as the right margin, so the panel sits 24 px from the screen edge
            // and 80 px down.
            Rect panel = new Rect(Screen.width - PanelWidth - RowHeight, 80.0f, PanelWidth, panelHeight);
            GUI.Box(panel, GUIContent.none);

            GUILayout.BeginArea(new Rect(panel.x + 12.0f, panel.y + 10.0f, panel.width - RowHeight, panel.height - 20.0f));
            GUILayout.Label("Bench — B to close", _heading);
            GUILayout.Label("Crafting draws from this chest. Made items go to your pack.");
            GUILayout.Space(6.0f);

            _scroll = GUILayout.BeginScrollView(_scroll);

            GUILayout.Label("Make", _heading);
            for (int i = 0; i < _craftable.Count; i++)
            {
                ItemDefinition definition = _craftable[i];
                // Clicks only send the command; whether the chest can pay is not checked here.
                if (GUILayout.Button(definition.DisplayName + "  —  " + definition.CraftCost + " crafting"))
                {
                    chest.CmdCraft(definition.Id);
                }
            }

            GUILayout.Space(8.0f);
            GUILayout.Label("Repair", _heading);
            DrawRepairs(chest, inventory);

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        /// <summary>Worn items the player is carrying, each with what restoring it costs in crafting.</summary>
        private void DrawRepairs(NetworkedChest chest, NetworkedInventory inventory)
        {
            float fraction = GameConfigProvider.Current.Inventory.RepairCostFraction;
            bool drew = false;

            IReadOnlyList<ItemInstance> items = inventory.Pack.Items;
            for (int i = 0; i < items.Count; i++)
            {
                ItemInstance instance = items[i];
                ItemDefinition definition = inventory.DefinitionFor(instance);
                if (definition == null || !definition.IsCraftable || instance.IsUnlimited)
                {
                    continue;
                }

                int cost = CraftingRules.RepairCost(definition, ref instance, fraction);
                // Items whose repair would cost nothing are left out, and if every item is, the
                // fallback label below shows.
                if (cost <= 0)
                {
                    continue;
                }

                drew = true;
                // Shown as uses left over maximum, such as 3/10.
                string label = instance.UsesRemaining + "/" + instance.MaxUses;
                if (GUILayout.Button(definition.DisplayName + " (" + label + ")  —  " + cost + " crafting"))
                {
                    chest.CmdRepair(instance.InstanceId);
                }
            }

            if (!drew)
            {
                GUILayout.Label("Nothing you are carrying is worn.");
            }
        }

        private NetworkedInventory Inventory()
        {
            if (_inventory != null)
            {
                return _inventory;
            }

            Transform player = LocalPlayer();
            // Cached after the first lookup; LocalPlayer clears it when it finds a new player, so
            // it is read again from that player.
            _inventory = player != null ? player.GetComponent<NetworkedInventory>() : null;
            return _inventory;
        }

        private Transform LocalPlayer()
        {
            if (_localPlayer != null)
            {
                return _localPlayer;
            }

            // Runs on every call until a local player is found; a destroyed player compares equal
            // to null, so the search then runs again.
            NetworkedRaider[] candidates = FindObjectsByType<NetworkedRaider>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            for (int i = 0; i < candidates.Length; i++)
            {
                if (candidates[i].isLocalPlayer)
                {
                    _localPlayer = candidates[i].transform;
                    // The cached inventory belonged to any earlier player, so it is cleared for
                    // Inventory to fetch again.
                    _inventory = null;
                    break;
                }
            }

            return _localPlayer;
        }
    }
}
