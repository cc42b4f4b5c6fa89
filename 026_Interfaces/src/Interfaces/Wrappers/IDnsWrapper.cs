using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// Name resolution, replaceable in tests.
/// </summary>
public interface IDnsWrapper
{
    Task<IPAddress[]> GetHostAddressesAsync(string hostNameOrAddress, CancellationToken cancellationToken);
    string GetHostEntryHostName(string hostNameOrAddress);
}
