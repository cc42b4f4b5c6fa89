namespace LensControlService.Utilities.Networking
{
    using System.Net;
    using System.Net.Sockets;

    /// <summary>
    /// Networking extensions.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Gets the port.
        /// </summary>
        /// <param name="listener">The listener.</param>
        /// <returns>a port.</returns>
        public static int GetPort(this TcpListener listener)
        {
            // Returns 0 when the local endpoint is not an IPEndPoint, so 0 means no port could be
            // read.
            return (listener.LocalEndpoint as IPEndPoint)?.Port ?? 0;
        }
    }
}
