namespace Zalratix.Net
{
    /// <summary>How this process takes part in the session.</summary>
    public enum NetworkMode
    {
        /// <summary>A server with a local player.</summary>
        Host,
        /// <summary>A server with no local player (-mode=server, or batch mode).</summary>
        DedicatedServer,
        /// <summary>A player connecting to a server elsewhere.</summary>
        Client
    }
}
