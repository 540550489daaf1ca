// Stand-in for Mirror's NetworkBehaviour: a MonoBehaviour on a NetworkIdentity's object, with the
// network state of that object, the start/stop callbacks, and the SyncVar plumbing. Classes that
// carry hand-written weaver output override Weaved() and their own (De)SerializeSyncVars; for the
// rest the base versions read and write the [SyncVar] fields by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mirror.RemoteCalls;
using UnityEngine;

namespace Mirror
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        private NetworkIdentity _identity;

        /// <summary>Position among the identity's behaviours, the same on every peer.</summary>
        internal byte ComponentIndex;

        /// <summary>The last SyncVar values the server's frame check saw.</summary>
        internal object[] Snapshot;

        internal SyncObject[] SyncObjects = Array.Empty<SyncObject>();

        public NetworkIdentity netIdentity => _identity != null ? _identity : _identity = GetComponentInParent<NetworkIdentity>();

        public bool isServer => netIdentity != null && netIdentity.isServer;

        public bool isClient => netIdentity != null && netIdentity.isClient;

        public bool isLocalPlayer => netIdentity != null && netIdentity.isLocalPlayer;

        public uint netId => netIdentity != null ? netIdentity.netId : 0;

        public NetworkConnectionToClient connectionToClient => netIdentity != null ? netIdentity.connectionToClient : null;

        public ulong syncVarDirtyBits { get; protected set; }

        internal SyncVarInfo Info => SyncVarInfo.Of(GetType());

        /// <summary>True when the class carries its own weaver output (its own serialization and calls).</summary>
        public virtual bool Weaved() => false;

        public virtual void OnStartServer()
        {
        }

        public virtual void OnStopServer()
        {
        }

        public virtual void OnStartClient()
        {
        }

        public virtual void OnStopClient()
        {
        }

        public virtual void OnStartLocalPlayer()
        {
        }

        /// <summary>
        /// For a delta, the dirty mask goes first as a var-length ulong, followed only by the
        /// fields whose bit i is set. Field i is the i-th [SyncVar] in SyncVarInfo order. A full
        /// write sends every field, with no mask.
        /// </summary>
        public virtual void SerializeSyncVars(NetworkWriter writer, bool forceAll)
        {
            if (Weaved()) return;
            FieldInfo[] fields = Info.Fields;
            if (!forceAll) writer.WriteVarULong(syncVarDirtyBits);
            for (int i = 0; i < fields.Length; i++)
            {
                if (forceAll || (syncVarDirtyBits & (1UL << i)) != 0) Serializer.Write(writer, fields[i].FieldType, fields[i].GetValue(this));
            }
        }

        public virtual void DeserializeSyncVars(NetworkReader reader, bool initialState)
        {
            if (Weaved()) return;
            FieldInfo[] fields = Info.Fields;
            ulong mask = initialState ? ulong.MaxValue : reader.ReadVarULong();
            for (int i = 0; i < fields.Length; i++)
            {
                if ((mask & (1UL << i)) == 0) continue;
                object value = Serializer.Read(reader, fields[i].FieldType);
                object previous = fields[i].GetValue(this);
                fields[i].SetValue(this, value);
                if (!Equals(previous, value)) InvokeHook(i, previous, value);
            }
        }

        /// <summary>Sets a SyncVar and marks it dirty; the hook runs from the frame check, so only once.</summary>
        protected void GeneratedSyncVarSetter<T>(T value, ref T field, ulong dirtyBit, Action<T, T> OnChanged)
        {
            // The OnChanged argument is never called here. Mirror's setter invokes the hook itself
            // when the object is both server and client, while this stub leaves every hook to
            // CheckSyncVars.
            if (EqualityComparer<T>.Default.Equals(value, field)) return;
            field = value;
            syncVarDirtyBits |= dirtyBit;
            NetworkServer.MarkChanged(this);
        }

        protected void GeneratedSyncVarDeserialize<T>(ref T field, Action<T, T> OnChanged, T value)
        {
            T previous = field;
            field = value;
            if (OnChanged != null && !EqualityComparer<T>.Default.Equals(previous, value)) OnChanged(previous, value);
        }

        /// <summary>
        /// functionHashCode is ignored, and the id sent is recomputed from functionFullName with
        /// StableHash.Of. Mirror sends the hash the weaver passes in.
        /// </summary>
        protected void SendCommandInternal(string functionFullName, int functionHashCode, NetworkWriter writer, int channelId, bool requiresAuthority = true) =>
            RemoteCallDispatch.SendCommand(this, StableHash.Of(functionFullName), functionFullName, writer.ToArray(), channelId, requiresAuthority);

        /// <summary>
        /// Here too the passed functionHashCode is unused, and the id comes from hashing
        /// functionFullName.
        /// </summary>
        protected void SendTargetRPCInternal(NetworkConnection conn, string functionFullName, int functionHashCode, NetworkWriter writer, int channelId) =>
            RemoteCallDispatch.SendTargetRpc(this, conn, StableHash.Of(functionFullName), functionFullName, writer.ToArray(), channelId);

        /// <summary>The server's frame check: a changed [SyncVar] runs its hook on a host and, in a class without
        /// its own weaver output, marks its dirty bit for the remote clients.</summary>
        internal void CheckSyncVars(bool runHooks)
        {
            FieldInfo[] fields = Info.Fields;
            if (Snapshot == null)
            {
                TakeSnapshot();
                return;
            }

            bool woven = Weaved();
            for (int i = 0; i < fields.Length; i++)
            {
                object value = fields[i].GetValue(this);
                object previous = Snapshot[i];
                if (Equals(previous, value)) continue;
                Snapshot[i] = value;
                if (!woven && i < 64)
                {
                    syncVarDirtyBits |= 1UL << i;
                    NetworkServer.MarkChanged(this);
                }

                if (runHooks) InvokeHook(i, previous, value);
            }
        }

        internal void TakeSnapshot() => Snapshot = Info.Fields.Select(f => f.GetValue(this)).ToArray();

        private void InvokeHook(int index, object previous, object value)
        {
            MethodInfo hook = Info.Hooks[index];
            if (hook == null) return;
            try
            {
                hook.Invoke(this, new[] { previous, value });
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        internal void SerializeAll(NetworkWriter writer)
        {
            foreach (SyncObject syncObject in SyncObjects) syncObject.WriteAll(writer);
            SerializeSyncVars(writer, true);
        }

        internal void DeserializeAll(NetworkReader reader)
        {
            foreach (SyncObject syncObject in SyncObjects) syncObject.ReadAll(reader);
            DeserializeSyncVars(reader, true);
        }

        /// <summary>Writes what changed since the last call; false when nothing did.</summary>
        internal bool SerializeDelta(NetworkWriter writer)
        {
            bool vars = syncVarDirtyBits != 0;
            if (!vars && !SyncObjects.Any(o => o.HasChanges)) return false;
            foreach (SyncObject syncObject in SyncObjects) syncObject.WriteChanges(writer);
            writer.WriteByte(vars ? (byte)1 : (byte)0);
            if (vars) SerializeSyncVars(writer, false);
            return true;
        }

        internal void DeserializeDelta(NetworkReader reader)
        {
            foreach (SyncObject syncObject in SyncObjects) syncObject.ReadChanges(reader);
            if (reader.ReadByte() != 0) DeserializeSyncVars(reader, false);
        }

        internal void ClearDelta()
        {
            syncVarDirtyBits = 0;
            foreach (SyncObject syncObject in SyncObjects) syncObject.ClearChanges();
        }

        internal void ResetState()
        {
            Snapshot = null;
            ClearDelta();
        }
    }

    /// <summary>A behaviour class's [SyncVar] fields with their hooks, and its SyncList/SyncDictionary fields.</summary>
    internal sealed class SyncVarInfo
    {
        private static readonly Dictionary<Type, SyncVarInfo> Cache = new Dictionary<Type, SyncVarInfo>();

        internal FieldInfo[] Fields;
        internal MethodInfo[] Hooks;
        internal FieldInfo[] SyncObjectFields;

        internal static SyncVarInfo Of(Type type)
        {
            if (Cache.TryGetValue(type, out SyncVarInfo info)) return info;
            var chain = new List<Type>();
            for (Type current = type; current != null && current != typeof(NetworkBehaviour); current = current.BaseType) chain.Insert(0, current);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            FieldInfo[] all = chain.SelectMany(t => t.GetFields(flags).OrderBy(f => f.MetadataToken)).ToArray();
            info = new SyncVarInfo
            {
                Fields = all.Where(f => f.IsDefined(typeof(SyncVarAttribute), false)).ToArray(),
                SyncObjectFields = all.Where(f => typeof(SyncObject).IsAssignableFrom(f.FieldType)).ToArray(),
            };
            info.Hooks = info.Fields.Select(f => FindHook(chain, f)).ToArray();
            Cache[type] = info;
            return info;
        }

        private static MethodInfo FindHook(List<Type> chain, FieldInfo field)
        {
            string name = field.GetCustomAttribute<SyncVarAttribute>().hook;
            if (string.IsNullOrEmpty(name)) return null;
            for (int i = chain.Count - 1; i >= 0; i--)
            {
                MethodInfo hook = chain[i].GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new[] { field.FieldType, field.FieldType }, null);
                if (hook != null) return hook;
            }

            Debug.LogError($"SyncVar hook '{name}' for {field.DeclaringType.Name}.{field.Name} was not found: it needs two parameters of type {field.FieldType.Name}.");
            return null;
        }
    }
}
