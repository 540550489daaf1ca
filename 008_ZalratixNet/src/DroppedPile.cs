/*
 * Keeps a copy of a dying player's items on the server at the spot where they fell. Nearby clients
 * can open it, take from it and close it through commands, and the server answers each one with a
 * target RPC. Awake adds every pile to a static list for nearest-pile lookups and turns the
 * configured lifetime into seconds. The server ages the pile on each network tick and syncs a 0–1
 * remaining fraction, whose hook recolours the body on clients. Each take rebuilds the offer from
 * the contents and then either sends a fresh offer or closes the window and destroys the pile.
 */
using System;
using System.Collections.Generic;
using Zalratix.Config;
using Zalratix.Items;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// What falls out of you when you are killed, left where you fell rather than
    /// exploded away into thin air.
    ///
    /// It opens through the shared loot-window contract, <see cref="ILootWindow"/>.
    /// The server's <see cref="DroppedPile.CmdOpen"/> / <c>CmdTake</c> /
    /// <c>CmdClose</c> trio answers with an offer, and the client's
    /// <see cref="LootWindowHud"/> shows it.
    ///
    /// Server-authoritative. Taken items come off the pile's own list, and the
    /// pile goes once it is empty or its lifetime has run out.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkIdentity))]
    public sealed class DroppedPile : NetworkBehaviour, ILootWindow
    {
        /// <summary>
        /// Radius used both for the client-side nearest lookup and the server-side command check,
        /// always compared squared against squared distances.
        /// </summary>
        [SerializeField] private float _reach = 3f;

        [Tooltip("Body of the pile, tinted as it ages so a stale one reads as about to go.")]
        [SerializeField] private Renderer _bodyRenderer;

        /// <summary>
        /// Synced so clients have the name, though the offer title is built from the server's copy.
        /// </summary>
        [SyncVar] private string _ownerName = string.Empty;
        /// <summary>
        /// Starts at 1, meaning fresh. Only the server writes it, and the hook recolours the body
        /// on every client.
        /// </summary>
        [SyncVar(hook = nameof(OnRemainingChanged))] private float _remaining = 1f;

        /// <summary>
        /// Filled only on the server through ServerFill. The offer is rebuilt from it row for row,
        /// so offer index i matches contents index i as of the last rebuild.
        /// </summary>
        private readonly List<ItemInstance> _contents = new List<ItemInstance>();
        private readonly List<RaidOfferEntry> _offer = new List<RaidOfferEntry>();
        private NetworkTicker _ticker;
        private MaterialPropertyBlock _propertyBlock;
        private float _lifetimeSeconds;
        private float _ageSeconds;

        /// <summary>Every live pile in the world.
        /// Registered here rather than found with <c>FindObjectsByType</c> so the
        /// nearest one can be picked without walking everything else placed in
        /// the scene.</summary>
        private static readonly List<DroppedPile> All = new List<DroppedPile>();

        public string OwnerName
        {
            get { return _ownerName; }
        }

        public float Reach
        {
            get { return _reach; }
        }

        public float Remaining
        {
            get { return _remaining; }
        }

        // ---- lifecycle ------------------------------------------------------

        private void Awake()
        {
            All.Add(this);
            _propertyBlock = new MaterialPropertyBlock();
            // A configured value below one hour is raised to one hour. For example, 0.25 hours
            // becomes 3600 seconds and 2 hours becomes 7200 seconds.
            _lifetimeSeconds = Mathf.Max(1f, GameConfigProvider.Current.Loot.PileLifetimeHours) * 3600f;
            // Draws the fresh colour straight away, because _remaining still holds its initial 1.
            ApplyVisual();
        }

        private void OnDestroy()
        {
            All.Remove(this);
        }

        private void OnEnable()
        {
            _ticker = NetworkTicker.Instance;
            _ticker.Ticked += HandleTick;
        }

        private void OnDisable()
        {
            if (_ticker != null)
            {
                _ticker.Ticked -= HandleTick;
            }
        }

        /// <summary>The nearest pile within its own reach of <paramref name="position"/>,
        /// or null.</summary>
        public static DroppedPile NearestInReach(Vector3 position)
        {
            DroppedPile best = null;
            float bestSqr = float.MaxValue;
            for (int i = 0; i < All.Count; i++)
            {
                DroppedPile pile = All[i];
                // Unity's overloaded null check also skips an entry whose object has already been
                // destroyed.
                if (pile == null)
                {
                    continue;
                }

                float sqr = (pile.transform.position - position).sqrMagnitude;
                // Each pile is tested against its own reach. With reach 3 the limit is 9, so a
                // pile 2 away (4) qualifies. Using >= means that on an exact tie the pile found
                // first wins.
                if (sqr > pile._reach * pile._reach || sqr >= bestSqr)
                {
                    continue;
                }

                bestSqr = sqr;
                best = pile;
            }

            return best;
        }

        // ---- server-side ----------------------------------------------------

        /// <summary>Fill the pile from a dying player's carried items. The
        /// items are copied from <paramref name="items"/>; the caller's list is
        /// left as it is.</summary>
        [Server]
        public void ServerFill(string ownerName, IReadOnlyList<ItemInstance> items)
        {
            // An empty or null name falls back to "someone", which gives the offer title
            // "someone's things".
            _ownerName = string.IsNullOrEmpty(ownerName) ? "someone" : ownerName;
            _contents.Clear();
            if (items != null)
            {
                _contents.AddRange(items);
            }
        }

        private void HandleTick()
        {
            // The ticker fires on clients too, but only the server advances age and writes the
            // synced value.
            if (!isServer)
            {
                return;
            }

            _ageSeconds += _ticker.TickDelta;
            // With a lifetime of 3600 s and an age of 900 s, this gives 0.75.
            _remaining = Mathf.Clamp01(1f - _ageSeconds / _lifetimeSeconds);

            if (_ageSeconds >= _lifetimeSeconds)
            {
                NetworkServer.Destroy(gameObject);
            }
        }

        // ---- loot contract, client-facing -----------------------------------

        /// <summary>Ask to open this pile. The server answers with the offer, or
        /// calls <see cref="RaidHud.ShowMessage"/> if it is already empty.</summary>
        [Command(requiresAuthority = false)]
        public void CmdOpen(NetworkConnectionToClient sender = null)
        {
            // Any client may call this, and Mirror supplies the sender. The caller must have a
            // player object within the pile's reach.
            if (!isServer || sender?.identity == null || !ServerInReach(sender))
            {
                return;
            }

            if (_contents.Count == 0)
            {
                TargetTold(sender, "Nothing left in it.");
                return;
            }

            ServerSendOffer(sender);
        }

        [Command(requiresAuthority = false)]
        public void CmdTake(int index, NetworkConnectionToClient sender = null)
        {
            if (!isServer || sender?.identity == null || !ServerInReach(sender))
            {
                return;
            }

            // Rebuilt before indexing so the index refers to the current contents rather than a
            // stale list.
            ServerRefreshOffer();
            if (index < 0 || index >= _offer.Count)
            {
                return;
            }

            NetworkedInventory inventory = sender.identity.GetComponent<NetworkedInventory>();
            if (inventory == null)
            {
                return;
            }

            RaidOfferEntry row = _offer[index];
            // The row is matched back by instance id, not by position.
            int contentIndex = IndexOfInstance(row.InstanceId);
            if (contentIndex < 0)
            {
                return;
            }

            ItemInstance item = _contents[contentIndex];

            if (item.IsStackable)
            {
                // The return value is treated as the part that did not fit. For example, a stack
                // of 10 with 4 returned gives added = 6, and 4 stay in the pile.
                int added = item.StackCount - inventory.ServerGiveResource(item.DefinitionId, item.StackCount);
                if (added <= 0)
                {
                    TargetTold(sender, "No room in your pack.");
                    return;
                }

                item.StackCount -= added;
                if (item.StackCount <= 0)
                {
                    _contents.RemoveAt(contentIndex);
                }
                else
                {
                    // Stores the reduced count back into the list.
                    _contents[contentIndex] = item;
                }
            }
            else
            {
                // Non-stackable items move whole or not at all. On failure the inventory's reason
                // is shown to the player.
                string reason;
                if (!inventory.ServerTryCarry(item, out reason))
                {
                    TargetTold(sender, reason);
                    return;
                }

                _contents.RemoveAt(contentIndex);
            }

            // Taking the last item closes the taker's window and removes the pile for everyone.
            if (_contents.Count == 0)
            {
                TargetCloseOffer(sender);
                NetworkServer.Destroy(gameObject);
                return;
            }

            // Otherwise only the taker gets the refreshed offer.
            ServerSendOffer(sender);
        }

        [Command(requiresAuthority = false)]
        public void CmdClose(NetworkConnectionToClient sender = null)
        {
            // There is no reach or server check here. This only closes the calling client's
            // window.
            TargetCloseOffer(sender);
        }

        [Server]
        private void ServerRefreshOffer()
        {
            _offer.Clear();
            for (int i = 0; i < _contents.Count; i++)
            {
                ItemInstance item = _contents[i];
                // A stack count of zero or less is offered as one unit.
                _offer.Add(new RaidOfferEntry(item.InstanceId, item.DefinitionId, Mathf.Max(1, item.StackCount)));
            }
        }

        [Server]
        private void ServerSendOffer(NetworkConnectionToClient target)
        {
            ServerRefreshOffer();

            // The offer is flattened into parallel arrays so it can be sent as TargetRpc
            // parameters.
            int[] instanceIds = new int[_offer.Count];
            string[] definitionIds = new string[_offer.Count];
            int[] units = new int[_offer.Count];
            for (int i = 0; i < _offer.Count; i++)
            {
                instanceIds[i] = _offer[i].InstanceId;
                definitionIds[i] = _offer[i].DefinitionId;
                units[i] = _offer[i].Units;
            }

            // Sends the pile's netId with the offer so the HUD knows which pile the rows belong
            // to.
            TargetOffer(target, netId, _ownerName + "'s things", instanceIds, definitionIds, units);
        }

        [Server]
        private bool ServerInReach(NetworkConnectionToClient sender)
        {
            Vector3 offset = sender.identity.transform.position - transform.position;
            // Measured from the sender's player object on the server, not from any client-reported
            // position.
            return offset.sqrMagnitude <= _reach * _reach;
        }

        private int IndexOfInstance(int instanceId)
        {
            for (int i = 0; i < _contents.Count; i++)
            {
                if (_contents[i].InstanceId == instanceId)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// The HUD calls these on the client. Each becomes a command, and Mirror fills in the
        /// sender.
        /// </summary>
        void ILootWindow.RequestTake(int index)
        {
            CmdTake(index);
        }

        void ILootWindow.RequestClose()
        {
            CmdClose();
        }

        // ---- target rpcs ----------------------------------------------------

        [TargetRpc]
        private void TargetOffer(NetworkConnection target, uint pileNetId, string title, int[] instanceIds, string[] definitionIds, int[] units)
        {
            // Runs only on the connection passed as target.
            LootWindowHud.Open(pileNetId, title, instanceIds, definitionIds, units);
        }

        [TargetRpc]
        private void TargetCloseOffer(NetworkConnection target)
        {
            LootWindowHud.Close();
        }

        [TargetRpc]
        private void TargetTold(NetworkConnection target, string message)
        {
            RaidHud.ShowMessage(message);
        }

        // ---- client visual --------------------------------------------------

        private void OnRemainingChanged(float previous, float current)
        {
            // Runs on clients when the synced remaining value changes.
            ApplyVisual();
        }

        private void ApplyVisual()
        {
            if (_bodyRenderer == null)
            {
                return;
            }

            // Warm and bright while fresh, grey as it ages.
            Color colour = Color.Lerp(new Color(0.30f, 0.26f, 0.20f), new Color(0.95f, 0.82f, 0.35f), Mathf.Clamp01(_remaining));

            _bodyRenderer.GetPropertyBlock(_propertyBlock);
            // Both names are set so the tint applies whether the shader reads _BaseColor or
            // _Color. Using a property block avoids creating a material instance for each pile.
            _propertyBlock.SetColor("_BaseColor", colour);
            _propertyBlock.SetColor("_Color", colour);
            _bodyRenderer.SetPropertyBlock(_propertyBlock);
        }
    }
}
