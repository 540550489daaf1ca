// Stand-in for Mirror's remote call machinery (Mirror.RemoteCalls): the registry of [Command],
// [ClientRpc] and [TargetRpc] functions, the sending and receiving of calls, and WovenCalls, the
// entry point that the stand-in's weaver puts at the top of each such method. Hand-woven classes
// register delegates by function name; for woven ones the methods are found by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace Mirror.RemoteCalls
{
    public delegate void RemoteCallDelegate(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection);

    internal enum RemoteCallType { Command, ClientRpc, TargetRpc }

    internal sealed class Invoker
    {
        public Type ComponentType;
        public RemoteCallType CallType;
        public string Name;
        public int Hash;
        public bool RequiresAuthority;
        public RemoteCallDelegate Function;
        public MethodInfo Method;
        public ParameterInfo[] Parameters;

        public static bool IsConnection(ParameterInfo parameter) => typeof(NetworkConnection).IsAssignableFrom(parameter.ParameterType);
    }

    public static class RemoteProcedureCalls
    {
        private static readonly Dictionary<int, Invoker> Invokers = new Dictionary<int, Invoker>();
        private static readonly Dictionary<RuntimeMethodHandle, Invoker> ByMethod = new Dictionary<RuntimeMethodHandle, Invoker>();
        private static readonly HashSet<Type> Scanned = new HashSet<Type>();

        public static void RegisterCommand(Type componentType, string functionFullName, RemoteCallDelegate func, bool requiresAuthority) =>
            Register(new Invoker { ComponentType = componentType, CallType = RemoteCallType.Command, Name = functionFullName, Function = func, RequiresAuthority = requiresAuthority });

        public static void RegisterRpc(Type componentType, string functionFullName, RemoteCallDelegate func) =>
            Register(new Invoker { ComponentType = componentType, CallType = RemoteCallType.ClientRpc, Name = functionFullName, Function = func });

        private static void Register(Invoker invoker)
        {
            invoker.Hash = StableHash.Of(invoker.Name);
            if (Invokers.TryGetValue(invoker.Hash, out Invoker existing) && existing.Name != invoker.Name)
            {
                Debug.LogError($"Remote call hash collision: {existing.Name} and {invoker.Name}.");
            }

            Invokers[invoker.Hash] = invoker;
        }

        /// <summary>The function a message names, if the behaviour's class has it.</summary>
        internal static Invoker Find(int hash, NetworkBehaviour behaviour)
        {
            RuntimeHelpers.RunClassConstructor(behaviour.GetType().TypeHandle);
            for (Type type = behaviour.GetType(); type != typeof(NetworkBehaviour) && Scanned.Add(type); type = type.BaseType)
            {
                if (type.GetMethod(nameof(NetworkBehaviour.Weaved)).DeclaringType != typeof(NetworkBehaviour)) continue;
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (method.IsDefined(typeof(CommandAttribute)) || method.IsDefined(typeof(ClientRpcAttribute)) || method.IsDefined(typeof(TargetRpcAttribute)))
                    {
                        ForMethod(method.MethodHandle);
                    }
                }
            }

            return Invokers.TryGetValue(hash, out Invoker invoker) && invoker.ComponentType.IsInstanceOfType(behaviour) ? invoker : null;
        }

        /// <summary>A woven method's invoker, named by its class, name and parameter types.</summary>
        internal static Invoker ForMethod(RuntimeMethodHandle handle)
        {
            if (ByMethod.TryGetValue(handle, out Invoker invoker)) return invoker;
            var method = (MethodInfo)MethodBase.GetMethodFromHandle(handle);
            var command = method.GetCustomAttribute<CommandAttribute>();
            invoker = new Invoker
            {
                ComponentType = method.DeclaringType,
                CallType = command != null ? RemoteCallType.Command : method.IsDefined(typeof(TargetRpcAttribute)) ? RemoteCallType.TargetRpc : RemoteCallType.ClientRpc,
                Name = $"{method.DeclaringType.FullName}::{method.Name}({string.Join(",", method.GetParameters().Select(p => p.ParameterType.FullName))})",
                RequiresAuthority = command?.requiresAuthority ?? false,
                Method = method,
                Parameters = method.GetParameters(),
            };
            Register(invoker);
            ByMethod[handle] = invoker;
            return invoker;
        }
    }

    /// <summary>
    /// What the weaver calls first in every [Command], [ClientRpc] and [TargetRpc] method (with the
    /// arguments boxed), and in every [Server] and [Client] method. Intercept returns false to let the
    /// body run here, true to return at once because the call went elsewhere.
    /// </summary>
    public static class WovenCalls
    {
        [ThreadStatic] private static RuntimeMethodHandle _passThrough;

        public static bool Intercept(NetworkBehaviour behaviour, RuntimeMethodHandle method, object[] args)
        {
            if (_passThrough.Equals(method))
            {
                _passThrough = default;
                return false;
            }

            Invoker invoker = RemoteProcedureCalls.ForMethod(method);
            switch (invoker.CallType)
            {
                case RemoteCallType.Command:
                    return RemoteCallDispatch.WovenCommand(behaviour, invoker, args);
                case RemoteCallType.ClientRpc:
                    return RemoteCallDispatch.WovenClientRpc(behaviour, invoker, args);
                default:
                    return RemoteCallDispatch.WovenTargetRpc(behaviour, invoker, args);
            }
        }

        public static bool ServerInactive(string function)
        {
            if (NetworkServer.active) return false;
            Debug.LogWarning($"[Server] function '{function}' called when server was not active");
            return true;
        }

        public static bool ClientInactive(string function)
        {
            if (NetworkClient.active) return false;
            Debug.LogWarning($"[Client] function '{function}' called when client was not active");
            return true;
        }

        /// <summary>Runs a woven method's body: its prologue lets this one call through.</summary>
        internal static void Run(Invoker invoker, NetworkBehaviour behaviour, object[] args)
        {
            _passThrough = invoker.Method.MethodHandle;
            try
            {
                invoker.Method.Invoke(behaviour, args);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
            }
            finally
            {
                _passThrough = default;
            }
        }
    }

    /// <summary>Where each kind of call goes, for woven and hand-woven classes alike.</summary>
    internal static class RemoteCallDispatch
    {
        internal static bool WovenCommand(NetworkBehaviour behaviour, Invoker invoker, object[] args)
        {
            if (NetworkServer.active && NetworkClient.active)
            {
                NetworkConnectionToClient local = NetworkServer.localConnection;
                if (!Accepts(behaviour, invoker, local)) return true;
                if (!invoker.Parameters.Any(Invoker.IsConnection)) return false;
                for (int i = 0; i < args.Length; i++)
                {
                    if (Invoker.IsConnection(invoker.Parameters[i])) args[i] = local;
                }

                WovenCalls.Run(invoker, behaviour, args);
                return true;
            }

            // Always Reliable in this stub: Mirror sends a [Command] on the channel named by its
            // attribute's channel field.
            SendCommand(behaviour, invoker.Hash, invoker.Name, WriteArguments(invoker, args), Channels.Reliable, invoker.RequiresAuthority);
            return true;
        }

        internal static bool WovenClientRpc(NetworkBehaviour behaviour, Invoker invoker, object[] args)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError($"RPC Function {invoker.Name} called without an active server.");
                return true;
            }

            NetworkIdentity identity = behaviour.netIdentity;
            if (identity == null || !identity.isServer)
            {
                Debug.LogWarning($"ClientRpc {invoker.Name} called on un-spawned object: {behaviour.name}");
                return true;
            }

            byte[] message = Pack(behaviour, invoker.Hash, WriteArguments(invoker, args));
            foreach (NetworkConnectionToClient conn in NetworkServer.connections.Values.ToArray())
            {
                // In this stub, every observer except the host's own connection gets the message.
                // Mirror's [ClientRpc] also skips the owner's connection when includeOwner is
                // false and sends on the attribute's channel, and this stub reads neither setting.
                if (!conn.IsLocal && conn.Observing.Contains(identity)) conn.SendBytes(message, Channels.Reliable);
            }

            return !identity.isClient;
        }

        internal static bool WovenTargetRpc(NetworkBehaviour behaviour, Invoker invoker, object[] args)
        {
            NetworkConnection given = invoker.Parameters.Length > 0 && Invoker.IsConnection(invoker.Parameters[0]) ? (NetworkConnection)args[0] : null;
            NetworkConnectionToClient target = TargetOf(behaviour, given, invoker.Name);
            if (target == null) return true;
            if (target.IsLocal) return false;
            // Always Reliable in this stub, whereas Mirror sends a [TargetRpc] on the channel set
            // in its attribute.
            target.SendBytes(Pack(behaviour, invoker.Hash, WriteArguments(invoker, args)), Channels.Reliable);
            return true;
        }

        internal static void SendCommand(NetworkBehaviour behaviour, int hash, string name, byte[] payload, int channelId, bool requiresAuthority)
        {
            if (!NetworkClient.active)
            {
                Debug.LogError($"Command Function {name} called on {behaviour.name} without an active client.");
                return;
            }

            if (!NetworkClient.ready)
            {
                Debug.LogWarning($"Command {name} called on {behaviour.name} while NetworkClient is not ready.\nThis may be ignored if you just disconnected.");
                return;
            }

            if (behaviour.netId == 0 || !behaviour.isClient)
            {
                Debug.LogWarning($"Command {name} called on {behaviour.name}, which is not spawned on this client.");
                return;
            }

            if (requiresAuthority && !behaviour.netIdentity.isOwned)
            {
                Debug.LogWarning($"Command Function {name} called on {behaviour.name} without authority.");
                return;
            }

            NetworkClient.connection.SendBytes(Pack(behaviour, hash, payload), channelId);
        }

        internal static void SendTargetRpc(NetworkBehaviour behaviour, NetworkConnection conn, int hash, string name, byte[] payload, int channelId)
        {
            NetworkConnectionToClient target = TargetOf(behaviour, conn, name);
            if (target == null) return;
            if (!target.IsLocal)
            {
                target.SendBytes(Pack(behaviour, hash, payload), channelId);
                return;
            }

            Invoker invoker = RemoteProcedureCalls.Find(hash, behaviour);
            // Hand-woven TargetRpcs that target the host's own connection run at once here, with
            // no message sent.
            invoker?.Function(behaviour, new NetworkReader(payload), null);
        }

        /// <summary>A command arriving at the server, from a client (or the host's own client).</summary>
        internal static void HandleCommand(NetworkConnectionToClient conn, RemoteCallMessage message)
        {
            if (!NetworkServer.spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling Command message netId={message.netId}");
                return;
            }

            NetworkBehaviour behaviour = identity.BehaviourAt(message.componentIndex);
            Invoker invoker = behaviour != null ? RemoteProcedureCalls.Find(message.functionHash, behaviour) : null;
            if (invoker == null || invoker.CallType != RemoteCallType.Command)
            {
                Debug.LogWarning($"Found no Command {message.functionHash} on {identity.name} component {message.componentIndex}.");
                return;
            }

            if (Accepts(behaviour, invoker, conn)) Invoke(invoker, behaviour, message.payload, conn);
        }

        /// <summary>A [ClientRpc] or [TargetRpc] arriving at a client.</summary>
        internal static void HandleRpc(RemoteCallMessage message)
        {
            if (!NetworkClient.spawned.TryGetValue(message.netId, out NetworkIdentity identity) || identity == null)
            {
                Debug.LogWarning($"Spawned object not found when handling ClientRpc message [netId={message.netId}]");
                return;
            }

            NetworkBehaviour behaviour = identity.BehaviourAt(message.componentIndex);
            Invoker invoker = behaviour != null ? RemoteProcedureCalls.Find(message.functionHash, behaviour) : null;
            if (invoker == null || invoker.CallType == RemoteCallType.Command)
            {
                Debug.LogWarning($"Found no RPC {message.functionHash} on {identity.name} component {message.componentIndex}.");
                return;
            }

            Invoke(invoker, behaviour, message.payload, NetworkClient.connection);
        }

        private static void Invoke(Invoker invoker, NetworkBehaviour behaviour, byte[] payload, NetworkConnection connection)
        {
            var reader = new NetworkReader(payload ?? Array.Empty<byte>());
            if (invoker.Function != null)
            {
                invoker.Function(behaviour, reader, connection as NetworkConnectionToClient);
                return;
            }

            object[] args = invoker.Parameters
                .Select(p => Invoker.IsConnection(p) ? (p.ParameterType.IsInstanceOfType(connection) ? connection : null) : Serializer.Read(reader, p.ParameterType))
                .ToArray();
            WovenCalls.Run(invoker, behaviour, args);
        }

        private static bool Accepts(NetworkBehaviour behaviour, Invoker invoker, NetworkConnectionToClient sender)
        {
            if (behaviour.netIdentity == null || !behaviour.netIdentity.isServer)
            {
                Debug.LogWarning($"Command {invoker.Name} called on {behaviour.name}, which is not spawned on the server.");
                return false;
            }

            if (invoker.RequiresAuthority && behaviour.connectionToClient != sender)
            {
                Debug.LogWarning($"Command {invoker.Name} received for {behaviour.name} [netId={behaviour.netId}] without authority");
                return false;
            }

            return true;
        }

        private static NetworkConnectionToClient TargetOf(NetworkBehaviour behaviour, NetworkConnection given, string name)
        {
            if (!NetworkServer.active)
            {
                Debug.LogError($"TargetRPC {name} was called on {behaviour.name} when server not active.");
                return null;
            }

            if (behaviour.netIdentity == null || !behaviour.netIdentity.isServer)
            {
                Debug.LogWarning($"TargetRpc {name} called on {behaviour.name} but that object has not been spawned or has been unspawned.");
                return null;
            }

            if ((given ?? behaviour.connectionToClient) is NetworkConnectionToClient target) return target;
            Debug.LogError($"TargetRPC {name} can't be sent because it was given a null connection. Make sure {behaviour.name} is owned by a connection, or if you pass a connection manually then make sure it's not null.");
            return null;
        }

        private static byte[] WriteArguments(Invoker invoker, object[] args)
        {
            NetworkWriterPooled writer = NetworkWriterPool.Get();
            for (int i = 0; i < invoker.Parameters.Length; i++)
            {
                if (!Invoker.IsConnection(invoker.Parameters[i])) Serializer.Write(writer, invoker.Parameters[i].ParameterType, args[i]);
            }

            byte[] bytes = writer.ToArray();
            NetworkWriterPool.Return(writer);
            return bytes;
        }

        private static byte[] Pack(NetworkBehaviour behaviour, int hash, byte[] payload) => MessagePacking.Pack(new RemoteCallMessage
        {
            netId = behaviour.netId,
            componentIndex = behaviour.ComponentIndex,
            functionHash = hash,
            payload = payload,
        });
    }
}
