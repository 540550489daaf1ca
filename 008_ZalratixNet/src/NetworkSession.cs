namespace Zalratix.Net
{
    /// <summary>
    /// The running session's service and mode, for the session's users. NetworkBootstrap installs
    /// them before anything starts and clears them when it goes.
    /// </summary>
    public static class NetworkSession
    {
        /// <summary>The installed service, or null outside a session.</summary>
        public static INetworkService Service { get; private set; }

        /// <summary>The mode the session was started in.</summary>
        public static NetworkMode Mode { get; private set; }

        public static void Install(INetworkService service, NetworkMode mode)
        {
            Service = service;
            Mode = mode;
        }

        public static void Clear()
        {
            Service = null;
            Mode = NetworkMode.Host;
        }
    }
}
