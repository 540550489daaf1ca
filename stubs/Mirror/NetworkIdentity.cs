// Stand-in for Mirror's NetworkIdentity: what makes an object networked. It holds the object's
// netId and its state on this peer (server, client, local player, owner), finds its
// NetworkBehaviours, runs their start/stop callbacks and (de)serializes their state. A registered
// prefab carries an asset id (copied by Instantiate); an object present in the scene when the
// network starts gets a scene id from its hierarchy path, computed the same way on every peer
// (the game may also set one itself, the same on every peer, before spawning the object).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Mirror
{
    [DisallowMultipleComponent]
    public sealed class NetworkIdentity : MonoBehaviour
    {
        [SerializeField] internal uint _assetId;

        private ulong _sceneId;
        internal bool isOwned;
        private NetworkBehaviour[] _behaviours;
        private bool _serverStarted, _clientStarted;

        public uint netId { get; internal set; }

        /// <summary>Non-zero for a scene object: a server's spawn naming it finds this object on each client.</summary>
        public ulong sceneId
        {
            get => _sceneId;
            set
            {
                _sceneId = value;
                NetworkClient.SceneIdAssigned(this);
            }
        }

        public bool isServer { get; internal set; }

        public bool isClient { get; internal set; }

        public bool isLocalPlayer { get; internal set; }

        public NetworkConnectionToClient connectionToClient { get; internal set; }

        internal uint assetId => _assetId;

        /// <summary>The object's NetworkBehaviours (children included), in a fixed order, with their
        /// SyncList/SyncDictionary fields bound to them.</summary>
        internal NetworkBehaviour[] Behaviours
        {
            get
            {
                if (_behaviours != null) return _behaviours;
                _behaviours = GetComponentsInChildren<NetworkBehaviour>(true);
                for (int i = 0; i < _behaviours.Length; i++)
                {
                    NetworkBehaviour behaviour = _behaviours[i];
                    behaviour.ComponentIndex = (byte)i;
                    behaviour.SyncObjects = behaviour.Info.SyncObjectFields.Select(f => (SyncObject)f.GetValue(behaviour)).Where(o => o != null).ToArray();
                    foreach (SyncObject syncObject in behaviour.SyncObjects) syncObject.Owner = behaviour;
                }

                return _behaviours;
            }
        }

        internal NetworkBehaviour BehaviourAt(int index) => index < Behaviours.Length ? Behaviours[index] : null;

        internal void StartServer()
        {
            _serverStarted = true;
            Each(b => b.OnStartServer());
        }

        internal void StopServer()
        {
            if (!_serverStarted) return;
            _serverStarted = false;
            Each(b => b.OnStopServer());
        }

        internal void StartClient()
        {
            _clientStarted = true;
            Each(b => b.OnStartClient());
            if (isLocalPlayer) Each(b => b.OnStartLocalPlayer());
        }

        internal void StopClient()
        {
            if (!_clientStarted) return;
            _clientStarted = false;
            Each(b => b.OnStopClient());
        }

        /// <summary>Unspawned when the network stops: a scene object stays, a prefab's instance goes.</summary>
        internal void Release()
        {
            bool sceneObject = sceneId != 0;
            ResetState();
            if (!sceneObject) Destroy(gameObject);
        }

        /// <summary>Back to an unspawned object, as it was before the network saw it.</summary>
        internal void ResetState()
        {
            netId = 0;
            isServer = isClient = isLocalPlayer = isOwned = false;
            connectionToClient = null;
            foreach (NetworkBehaviour behaviour in Behaviours) behaviour.ResetState();
        }

        /// <summary>Each behaviour's state, as [index][length][bytes]; null for a delta with no change.</summary>
        internal byte[] SerializeState(bool initial)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            NetworkWriterPooled part = NetworkWriterPool.Get();
            bool any = false;
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                part.Reset();
                if (initial) behaviour.SerializeAll(part);
                else if (!behaviour.SerializeDelta(part)) continue;
                writer.WriteVarULong(behaviour.ComponentIndex);
                writer.WriteBlob(part.ToArraySegment());
                any = true;
            }

            byte[] bytes = any || initial ? writer.ToArray() : null;
            NetworkWriterPool.Return(part);
            NetworkWriterPool.Return(writer);
            return bytes;
        }

        internal void DeserializeState(byte[] payload, bool initial)
        {
            var reader = new NetworkReader(payload ?? Array.Empty<byte>());
            while (reader.Remaining > 0)
            {
                NetworkBehaviour behaviour = BehaviourAt((int)reader.ReadVarULong());
                byte[] part = reader.ReadBlob() ?? Array.Empty<byte>();
                if (behaviour == null) continue;
                try
                {
                    if (initial) behaviour.DeserializeAll(new NetworkReader(part));
                    else behaviour.DeserializeDelta(new NetworkReader(part));
                }
                catch (Exception exception)
                {
                    Debug.LogError($"Failed to deserialize the state of {behaviour.GetType().Name} on {name} (netId={netId}): {exception}");
                }
            }
        }

        internal void ClearDelta()
        {
            foreach (NetworkBehaviour behaviour in Behaviours) behaviour.ClearDelta();
        }

        private void Each(Action<NetworkBehaviour> callback)
        {
            foreach (NetworkBehaviour behaviour in Behaviours)
            {
                if (behaviour == null) continue;
                try
                {
                    callback(behaviour);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        /// <summary>Destroyed while spawned (a plain Destroy, or the scene torn down): unspawned as NetworkServer.Destroy would.</summary>
        private void OnDestroy()
        {
            if (netId == 0) return;
            if (isServer && NetworkServer.active) NetworkServer.Unspawn(this);
            else if (isClient) NetworkClient.Forget(this);
        }

        /// <summary>
        /// Gives a scene id to each scene object that has none: a NetworkIdentity that is not a
        /// registered prefab (asset id), not spawned and not under an inactive parent (a prefab's
        /// template; a scene object itself waits inactive until it is spawned), keyed by its
        /// hierarchy path and its place among objects with the same path (bit 63 clear: the game
        /// marks its own ids with it). Returns every unspawned scene object, in creation order.
        /// </summary>
        internal static List<NetworkIdentity> SceneObjects()
        {
            var seen = new Dictionary<string, int>();
            var found = new List<NetworkIdentity>();
            foreach (NetworkIdentity identity in FindObjectsByType<NetworkIdentity>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
            {
                if (identity.assetId != 0 || identity.netId != 0 || (identity.sceneId == 0 && identity.gameObject.activeSelf && !identity.gameObject.activeInHierarchy)) continue;
                string path = identity.name;
                for (Transform parent = identity.transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
                seen.TryGetValue(path, out int index);
                seen[path] = index + 1;
                if (identity.sceneId == 0) identity.sceneId = (StableHash.Of64(path + "#" + index) & ~(1UL << 63)) | 1;
                found.Add(identity);
            }

            return found;
        }
    }
}
