using Zalratix.Combat;
using Zalratix.Items;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// What a raider player's death leaves behind: the pack's contents, spawned as a pile where
    /// they fell.
    ///
    /// The drop hangs off <c>NetworkedHealth.ServerDied</c> instead of re-checking the health
    /// value every frame, so it runs once per death.
    ///
    /// <para>A missing pile prefab is logged as an error, never silently skipped. The pile's
    /// contents are whatever <c>ServerEmptyPack</c> returns.</para>
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkedHealth))]
    [RequireComponent(typeof(NetworkedInventory))]
    public sealed class RaiderDeathDrop : NetworkBehaviour
    {
        [Tooltip("The pile spawned where a raider dies. Must also be in the network manager's spawnable list — a prefab missing from that list fails silently at spawn time.")]
        [SerializeField] private GameObject _pilePrefab;

        private NetworkedHealth _health;
        private NetworkedInventory _inventory;

        private void Awake()
        {
            _health    = GetComponent<NetworkedHealth>();
            _inventory = GetComponent<NetworkedInventory>();
        }

        public override void OnStartServer()
        {
            base.OnStartServer();
            // Subscribed only while serving, and removed in OnStopServer, so a death drops one
            // pile per server lifetime of this object.
            _health.ServerDied += HandleServerDied;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            _health.ServerDied -= HandleServerDied;
        }

        private void HandleServerDied(DamageInfo killer)
        {
            // Guards against the event being raised where this object is not server-side.
            if (!isServer) { return; }

            SessionDebrief.Count("deaths", 1);

            // The contents are read and cleared before anything below can fail.
            // ServerEmptyPack clears what it reads, so the next read is empty.
            var contents = _inventory.ServerEmptyPack();
            // An empty pack leaves nothing behind and the player is not told anything.
            if (contents.Count == 0) { return; }

            // By this point the pack is already cleared, so returning here loses its contents;
            // hence an error rather than a warning.
            if (_pilePrefab == null)
            {
                Debug.LogError("[Zalratix] RaiderDeathDrop has no pile prefab, so a death silently destroyed a pack. Run Zalratix ▸ M4 ▸ Build Open-World Scene.");
                return;
            }
            SessionDebrief.Count("piles dropped", 1);

            // Raised half a metre so the pile spawns above the body's position rather than at its
            // feet.
            var pile = Instantiate(_pilePrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            pile.name = $"Dropped Pile ({BuildVersionAuthenticator.DisplayNameOf(connectionToClient)})";
            NetworkServer.Spawn(pile);
            // Filled after Spawn; a prefab without DroppedPile still spawns, but empty.
            pile.GetComponent<DroppedPile>()?.ServerFill(
                BuildVersionAuthenticator.DisplayNameOf(connectionToClient),
                contents);
            // Sent only to the dying raider's own client, not broadcast.
            TargetTold(connectionToClient, $"You dropped {contents.Count} thing(s) where you fell.");
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            RaidHud.ShowMessage(message);
        }
    }
}
