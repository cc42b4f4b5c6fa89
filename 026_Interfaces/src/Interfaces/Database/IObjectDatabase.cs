using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// Objects that the service keeps between runs, one JSON file each.
/// </summary>
public interface IObjectDatabase
{
    void Save<T>(T instance, string fileName, string directory = "") where T : class;
    Task SaveAsync<T>(T instance, string fileName, CancellationToken cancellationToken, string directory = "") where T : class;
    T Read<T>(string fileName, string directory = "") where T : new();
    Task<T> ReadAsync<T>(string fileName, CancellationToken cancellationToken, string directory = "") where T : new();
}
