/*
 * Implements the INetwork queries with standard .NET networking calls. It filters the live network
 * interfaces, resolves host names through Dns, and picks the first IPv4 or IPv6 unicast address
 * from a collection. Both address-source methods return null, so this implementation never reports
 * where an address came from.
 */
namespace LensControlService.Utilities.Networking
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using LensControlService.Interfaces;

    /// <summary>
    /// Mac network.
    /// </summary>
    public sealed class MacNetwork : INetwork
    {
        /// <inheritdoc/>
        public IEnumerable<NetworkInterface> GetActivePhysicalInterfaces()
        {
            // Keeps interfaces that are up and are neither loopback nor tunnel, and drops any
            // whose description contains "virtual" in any letter case. The filter runs only when
            // the result is enumerated.
            return NetworkInterface.GetAllNetworkInterfaces()
                                   .Where(i =>
                                   i.OperationalStatus == OperationalStatus.Up &&
                                   i.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                   i.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                                   !i.Description.ToLower().Contains("virtual"));
        }

        /// <inheritdoc/>
        public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken)
        {
            return Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);
        }

        /// <inheritdoc/>
        public UnicastIPAddressInformation GetIpV4Address(UnicastIPAddressInformationCollection addresses)
        {
            // Returns null when the collection has no IPv4 entry. When there are several, the
            // first one in collection order wins.
            return addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
        }

        /// <inheritdoc/>
        public string GetIpV4AddressSource(UnicastIPAddressInformation address)
        {
            return null;
        }

        /// <inheritdoc/>
        public UnicastIPAddressInformation GetIpV6Address(UnicastIPAddressInformationCollection addresses)
        {
            return addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6);
        }

        /// <inheritdoc/>
        public string GetIpV6AddressSource(UnicastIPAddressInformation address)
        {
            return null;
        }
    }
}
