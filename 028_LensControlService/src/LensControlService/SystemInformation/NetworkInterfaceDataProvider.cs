/*
 * Turns the active physical network interfaces reported by the network abstraction into
 * NetworkInfoInterfaceData records, and finds a private IPv4 address. Each interface's IP
 * properties are read once and searched for its gateway, IPv4 and IPv6 addresses, DNS servers and
 * address sources, with "NA" standing in for anything absent. The records are produced by a
 * deferred LINQ projection, so interface properties are queried when the caller enumerates the
 * result, and again on each enumeration. The private IPv4 lookup examines only the first active
 * interface.
 */
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace LensControlService.SystemInformation
{
    public sealed class NetworkInterfaceDataProvider : INetworkInterfaceDataProvider
    {
        /// <summary>
        /// Written into each field whose value cannot be determined, and into the fields that have
        /// no source here, such as VLAN, EAP method and NTP server.
        /// </summary>
        private const string NotAvailable = "NA";

        private readonly INetwork network;
        private readonly ILogger<NetworkInterfaceDataProvider> logger;

        public NetworkInterfaceDataProvider(INetwork network, ILoggerFactory loggerFactory)
        {
            this.network = network;
            logger = loggerFactory.CreateLogger<NetworkInterfaceDataProvider>();
        }

        public IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData()
        {
            IEnumerable<NetworkInterface> networkInterfaces = network.GetActivePhysicalInterfaces();
            // Fetched once per call and shared by all interfaces, so every record carries the same
            // machine-wide DNS domain.
            IPGlobalProperties ipGlobal = IPGlobalProperties.GetIPGlobalProperties();

            return networkInterfaces.Select(networkInterface =>
            {
                IPInterfaceProperties networkInterfaceProperties = networkInterface.GetIPProperties();
                // Only the first gateway is reported; if there is none, the field becomes "NA".
                IPAddress? networkInterfaceGateway = networkInterfaceProperties.GatewayAddresses.FirstOrDefault()?.Address;

                // The network abstraction decides which IPv4 and global IPv6 address represent the
                // interface.
                UnicastIPAddressInformation? networkInterfaceIpv4 = network.GetIpV4Address(networkInterfaceProperties.UnicastAddresses);
                UnicastIPAddressInformation? networkInterfaceIpv6 = network.GetIpV6Address(networkInterfaceProperties.UnicastAddresses);

                // Link-local and unique-local IPv6 addresses are picked separately from the full
                // unicast list, taking the first of each kind.
                IEnumerable<UnicastIPAddressInformation> ipv6Addresses = networkInterfaceProperties.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
                UnicastIPAddressInformation? networkInterfaceLocalIpv6 = ipv6Addresses.FirstOrDefault(a => a.Address.IsIPv6LinkLocal);
                UnicastIPAddressInformation? networkInterfaceUniqueLocalIpv6 = ipv6Addresses.FirstOrDefault(a => a.Address.IsIPv6UniqueLocal);

                IPAddress? networkInterfaceDnsPrimaryAddress = networkInterfaceProperties.DnsAddresses.FirstOrDefault();
                // The second DNS server, if present, becomes the alternative; any later servers
                // are ignored.
                IPAddress? networkInterfaceDnsAltAddress = networkInterfaceProperties.DnsAddresses.Count > 1
                    ? networkInterfaceProperties.DnsAddresses[1] : null;

                // The address source is "NA" both when there is no address and when the
                // abstraction returns null for it.
                string dhcpNA = networkInterfaceIpv4 is null ? NotAvailable : network.GetIpV4AddressSource(networkInterfaceIpv4) ?? NotAvailable;
                string dhcpNAv6 = networkInterfaceIpv6 is null ? NotAvailable : network.GetIpV6AddressSource(networkInterfaceIpv6) ?? NotAvailable;

                // Speed is in bits per second, so 1000000000 becomes "1000 Mbps" and -1, meaning
                // unknown, becomes "NA"; Status802 is true only for Wi-Fi interfaces.
                return new NetworkInfoInterfaceData()
                {
                    ConnectionMode = networkInterface.IsReceiveOnly ? "simplex" : "full - duplex",
                    ConnectionSpeed = networkInterface.Speed == -1 ? NotAvailable : $"{networkInterface.Speed / 1000000} Mbps",
                    ConnectionType = $"{networkInterface.NetworkInterfaceType}",
                    DnsPrimaryAddress = networkInterfaceDnsPrimaryAddress is null ? NotAvailable : $"{networkInterfaceDnsPrimaryAddress}",
                    DnsAlternativeAddress = networkInterfaceDnsAltAddress is null ? NotAvailable : $"{networkInterfaceDnsAltAddress}",
                    DnsDomain = ipGlobal.DomainName,
                    Ipv4AddressSource = dhcpNA,
                    Ipv4Address = networkInterfaceIpv4 is null ? NotAvailable : $"{networkInterfaceIpv4.Address}",
                    Ipv4Gateway = networkInterfaceGateway is null ? NotAvailable : $"{networkInterfaceGateway}",
                    Ipv4Subnet = networkInterfaceIpv4?.IPv4Mask is null ? NotAvailable : $"{networkInterfaceIpv4.IPv4Mask}",
                    Ipv4Vlan = NotAvailable,
                    Ipv6AddressSource = dhcpNAv6,
                    Ipv6GlobalAddress = networkInterfaceIpv6 is null ? NotAvailable : $"{networkInterfaceIpv6.Address}",
                    Ipv6LinkLocalAddress = networkInterfaceLocalIpv6 is null ? NotAvailable : $"{networkInterfaceLocalIpv6.Address}",
                    Ipv6ULA = networkInterfaceUniqueLocalIpv6 is null ? NotAvailable : $"{networkInterfaceUniqueLocalIpv6.Address}",
                    Status802 = networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    EapMethod = NotAvailable,
                    NtpServer = NotAvailable
                };
            });
        }

        /// <summary>
        /// GetPrivateIPv4Address - gets the private IP v4 address
        /// </summary>
        /// <returns>A string IP Address</returns>
        public string GetPrivateIPv4Address()
        {
            try
            {
                // Looks only at the first active physical interface, and within it at the first
                // IPv4 address assigned by DHCP or set manually; the null-conditional chain turns
                // a missing interface or missing properties into null.
                UnicastIPAddressInformation? networkInterfacePrivateIpv4 = network.GetActivePhysicalInterfaces()
                    ?.FirstOrDefault()?.GetIPProperties()
                    ?.UnicastAddresses.FirstOrDefault(a => (a.PrefixOrigin == PrefixOrigin.Dhcp ||
                        a.PrefixOrigin == PrefixOrigin.Manual) &&
                        a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                // No matching address yields an empty string, as does any exception caught below.
                return networkInterfacePrivateIpv4 is null ? string.Empty : $"{networkInterfacePrivateIpv4.Address}";
            }
            catch (System.Exception ex)
            {
                logger.LogError(ex, "Failed to get system IP address");
                return string.Empty;
            }
        }
    }
}
