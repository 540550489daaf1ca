using System;

namespace Zalratix.Net
{
    /// <summary>
    /// The multiplayer session as the rest of the game sees it: start, stop and what is running.
    /// <see cref="MirrorNetworkService"/> is the adapter that does it over Mirror.
    /// </summary>
    public interface INetworkService
    {
        /// <summary>Whether this process is listening as a server (dedicated or host).</summary>
        bool IsServerRunning { get; }

        /// <summary>Whether this process's client is connected.</summary>
        bool IsClientConnected { get; }

        /// <summary>Whether this process is both the server and a local player.</summary>
        bool IsHost { get; }

        /// <summary>Raised with true when the server starts listening and false when it stops.</summary>
        event Action<bool> ServerRunningChanged;

        /// <summary>Raised with true when the client connects and false when it disconnects.</summary>
        event Action<bool> ClientConnectedChanged;

        /// <summary>The port actually listened on; 0 when nothing is listening.</summary>
        ushort BoundPort { get; }

        /// <summary>Starts a server with a local player on the first free port from <paramref name="port"/>.</summary>
        void StartHost(ushort port);

        /// <summary>Starts a dedicated server on the first free port from <paramref name="port"/>.</summary>
        void StartServer(ushort port);

        /// <summary>Connects to a server at <paramref name="address"/>:<paramref name="port"/>.</summary>
        void StartClient(string address, ushort port);

        /// <summary>Stops whatever is running.</summary>
        void Stop();
    }
}
