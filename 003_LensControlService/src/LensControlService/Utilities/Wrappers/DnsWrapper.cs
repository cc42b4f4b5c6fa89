/*
 * Passes name lookups straight to System.Net.Dns: an asynchronous, cancellable address lookup, and
 * a blocking lookup of a host's canonical name.
 */
using System.Net;
using LensControlService.Interfaces;

namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// Name resolution through the system's resolver.
/// </summary>
public sealed class DnsWrapper : IDnsWrapper
{
    public Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken)
        => Dns.GetHostAddressesAsync(hostNameOrAddress, cancellationToken);

    public string GetHostEntryHostName(string hostNameOrAddress) => Dns.GetHostEntry(hostNameOrAddress).HostName;
}
