using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// Secrets kept encrypted on the machine.
/// </summary>
public interface IProtectedStorage
{
    Task TransferSecretsAsync(CancellationToken cancellationToken);
    string GetValue(string key);
}
