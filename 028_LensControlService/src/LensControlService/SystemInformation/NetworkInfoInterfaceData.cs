/*
 * Carries one host interface's readings as init-only properties, set once in an object
 * initializer. Every string starts as "" rather than null and Status802 starts false, so a reading
 * that is never set reads as "" or false.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// One network interface of the host as the system information reads it: connection, addresses and 802.1X state.
/// </summary>
public sealed class NetworkInfoInterfaceData
{
    /// <summary>
    /// All values here, including speed and addresses, are stored as text; nothing is parsed into
    /// numbers or IPAddress values.
    /// </summary>
    public string ConnectionMode { get; init; } = "";
    public string ConnectionSpeed { get; init; } = "";
    public string ConnectionType { get; init; } = "";
    public string DnsPrimaryAddress { get; init; } = "";
    public string DnsAlternativeAddress { get; init; } = "";
    public string DnsDomain { get; init; } = "";
    public string Ipv4AddressSource { get; init; } = "";
    public string Ipv4Address { get; init; } = "";
    public string Ipv4Gateway { get; init; } = "";
    public string Ipv4Subnet { get; init; } = "";
    public string Ipv4Vlan { get; init; } = "";
    public string Ipv6AddressSource { get; init; } = "";
    public string Ipv6GlobalAddress { get; init; } = "";
    public string Ipv6LinkLocalAddress { get; init; } = "";
    public string Ipv6ULA { get; init; } = "";
    public bool Status802 { get; init; }
    public string EapMethod { get; init; } = "";
    public string NtpServer { get; init; } = "";
}
