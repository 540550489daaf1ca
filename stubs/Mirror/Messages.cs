// Stand-in for Mirror's NetworkMessage, Channels and its internal messages. Each message crosses
// the transport as [ushort id][fields], the id a stable hash of the message type's full name.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public interface NetworkMessage
    {
    }

    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    internal struct ReadyMessage : NetworkMessage
    {
    }

    internal struct AddPlayerMessage : NetworkMessage
    {
    }

    /// <summary>A [Command] (to the server) or an RPC (to a client) on one behaviour of a spawned object.</summary>
    internal struct RemoteCallMessage : NetworkMessage
    {
        public uint netId;
        public byte componentIndex;
        public int functionHash;
        public byte[] payload;
    }

    internal struct SpawnMessage : NetworkMessage
    {
        public uint netId;
        public bool isOwner;
        public bool isLocalPlayer;
        public ulong sceneId;
        public uint assetId;
        public Vector3 position;
        public Quaternion rotation;
        public byte[] payload;
    }

    internal struct ObjectDestroyMessage : NetworkMessage
    {
        public uint netId;
    }

    /// <summary>SyncVar and SyncList/SyncDictionary changes of one spawned object.</summary>
    internal struct EntityStateMessage : NetworkMessage
    {
        public uint netId;
        public byte[] payload;
    }

    internal struct NetworkPingMessage : NetworkMessage
    {
        public double clientTime;
    }

    internal struct NetworkPongMessage : NetworkMessage
    {
        public double clientTime;
    }

    internal static class MessagePacking
    {
        internal static ushort IdOf(Type type) => unchecked((ushort)StableHash.Of(type.FullName));

        internal static byte[] Pack<T>(T message) where T : struct, NetworkMessage
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            writer.WriteUInt64(IdOf(typeof(T)), 2);
            Serializer.Write(writer, typeof(T), message);
            byte[] bytes = writer.ToArray();
            NetworkWriterPool.Return(writer);
            return bytes;
        }

        /// <summary>Wraps a typed handler as one that reads its message first.</summary>
        internal static Action<TConnection, NetworkReader> Wrap<TConnection, T>(Action<TConnection, T> handler) where T : struct, NetworkMessage =>
            (connection, reader) => handler(connection, (T)Serializer.Read(reader, typeof(T)));

        /// <summary>Reads the id and runs its handler; an exception in a handler is logged, as Mirror does.</summary>
        internal static void Dispatch<TConnection>(Dictionary<ushort, (Action<TConnection, NetworkReader> Handler, bool Auth)> handlers,
            TConnection connection, ArraySegment<byte> data, bool authenticated, Action<string> refuse)
        {
            var reader = new NetworkReader(data);
            ushort id;
            try
            {
                id = (ushort)reader.ReadUInt64(2);
            }
            catch (Exception)
            {
                refuse("a message too short to carry an id");
                return;
            }

            if (!handlers.TryGetValue(id, out var entry))
            {
                Debug.LogWarning($"Unknown message id: {id} for connection: {connection}. This can happen if no handler was registered for this message.");
                return;
            }

            if (entry.Auth && !authenticated)
            {
                refuse($"message {id} before authentication");
                return;
            }

            try
            {
                entry.Handler(connection, reader);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
