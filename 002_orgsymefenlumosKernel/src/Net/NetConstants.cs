namespace org.symefen.lumos.Kernel.Net
{
    /// <summary>
    /// Ports of the kernel's network services.
    /// </summary>
    public static class NetConstants
    {
        /// <summary>
        /// UDP port of the kernel discovery.
        /// </summary>
        public const int NETMANAGER_KERNEL_UDP_LISTEN_PORT = 9190;

        /// <summary>
        /// TCP port a GUI serves its ConnectionManager on (tcp://host:port/ConnectionManager).
        /// </summary>
        public const int CONNECTIONMANAGER_LISTEN_PORT = 9191;

        /// <summary>
        /// TCP port the kernel serves its SessionManager on (tcp://host:port/SessionManager).
        /// </summary>
        public const int SESSIONMANAGER_LISTEN_PORT = 9192;
    }
}
