/*
 * Declares the network lookups components use: the active physical interfaces, name resolution
 * with cancellation, and one IPv4 or IPv6 address chosen from an interface's unicast collection,
 * with a text form of that address's source.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// The machine's network interfaces and addresses.
/// </summary>
public interface INetwork
{
    IEnumerable<NetworkInterface> GetActivePhysicalInterfaces();
    Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken);
    UnicastIPAddressInformation GetIpV4Address(UnicastIPAddressInformationCollection addresses);
    string GetIpV4AddressSource(UnicastIPAddressInformation address);
    UnicastIPAddressInformation GetIpV6Address(UnicastIPAddressInformationCollection addresses);
    string GetIpV6AddressSource(UnicastIPAddressInformation address);
}
