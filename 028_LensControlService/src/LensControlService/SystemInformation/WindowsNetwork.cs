/*
 * Lists the machine's network interfaces that are up and not loopback, tunnel or described as
 * virtual, resolves host names through DNS, and picks one IPv4 and one IPv6 address of an
 * interface together with how each address was assigned.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Networking;

/// <summary>
/// Windows network: the interfaces that are up, not loopback, tunnel or virtual, and where their addresses came from.
/// </summary>
public sealed class WindowsNetwork : INetwork
{
    /// <summary>
    /// The "virtual" test is a case-insensitive substring match on the description, so an adapter
    /// described as "Virtual Ethernet Adapter" is dropped even when it is up.
    /// </summary>
    public IEnumerable<NetworkInterface> GetActivePhysicalInterfaces() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(i =>
            i.OperationalStatus == OperationalStatus.Up &&
            i.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
            i.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
            !i.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase));

    public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken) =>
        Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);

    /// <summary>
    /// FirstOrDefault yields null when the collection holds no IPv4 address, so callers receive
    /// null in that case despite the non-nullable return type.
    /// </summary>
    public UnicastIPAddressInformation GetIpV4Address(UnicastIPAddressInformationCollection addresses) =>
        addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)!;

    // PrefixOrigin is known on Windows only.
    public string GetIpV4AddressSource(UnicastIPAddressInformation address) => address.PrefixOrigin.ToString();

    /// <summary>
    /// Link-local addresses (fe80::/10) are skipped, so an interface with only a link-local IPv6
    /// address yields null.
    /// </summary>
    public UnicastIPAddressInformation GetIpV6Address(UnicastIPAddressInformationCollection addresses) =>
        addresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal)!;

    /// <summary>
    /// Gives the PrefixOrigin name, such as "Dhcp", "Manual" or "RouterAdvertisement".
    /// </summary>
    public string GetIpV6AddressSource(UnicastIPAddressInformation address) => address.PrefixOrigin.ToString();
}
