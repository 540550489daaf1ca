using Zalratix.BuildMode;
using Mirror;
using UnityEngine;

namespace Zalratix.Net
{
    /// <summary>
    /// Puts one claim's assembled base on the network. Every peer assembles the same plan itself,
    /// so the pieces are not sent: each piece's NetworkIdentity gets an id made from the claim and
    /// the piece's plan id, the same on every peer, and the server spawns its own copies under
    /// those ids. A client's assembly is then the server's pieces — a switch thrown reaches the
    /// server's switch, and a plate's or a trap's state comes back to every copy.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class NetworkedBaseAssembly : MonoBehaviour
    {
        /// <summary>Marks a base piece's id, so it can never equal a scene object's.</summary>
        private const ulong PieceMark = 1UL << 63;

        private NetworkedBases _bases;
        private BaseAssembler _assembler;

        private void Awake()
        {
            _assembler = GetComponent<BaseAssembler>();
        }

        private void OnEnable()
        {
            _bases = NetworkedBases.Instance;
            if (_bases != null) _bases.BaseAssembled += HandleBaseAssembled;
        }

        private void OnDisable()
        {
            if (_bases != null) _bases.BaseAssembled -= HandleBaseAssembled;
        }

        private void HandleBaseAssembled(int claimId, BasePlan plan, BaseAssembler assembler)
        {
            // Every claim's base raises the same event; only this one's pieces are ours.
            if (assembler != _assembler) return;

            for (int i = 0; i < plan.Count; i++)
            {
                int pieceId = plan.IdAt(i);
                GameObject piece = assembler.ObjectForId(pieceId);
                if (piece == null) continue;

                NetworkIdentity[] identities = piece.GetComponentsInChildren<NetworkIdentity>(true);
                for (int index = 0; index < identities.Length; index++)
                {
                    NetworkIdentity identity = identities[index];
                    // A piece kept from the last assembly is already on the network.
                    if (identity.netId != 0) continue;

                    identity.sceneId = PieceMark | ((ulong)(uint)claimId << 32) | ((ulong)(uint)pieceId << 8) | (uint)index;
                    if (NetworkServer.active) NetworkServer.Spawn(identity.gameObject);
                }
            }
        }
    }
}
