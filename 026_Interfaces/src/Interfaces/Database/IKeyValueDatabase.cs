using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Interfaces.Database;

/// <summary>
/// Small named values that the service keeps between runs (see <see cref="Keys"/>).
/// </summary>
public interface IKeyValueDatabase
{
    string Read(string key);
    void Save(string key, string value);
    void Delete(string key);
    T Read<T>(string key) where T : struct, Enum;
    void Save<T>(string key, T value) where T : struct, Enum;
    Task SaveAsync(string key, string value, CancellationToken cancellationToken = default);
    Task<string> ReadAsync(string key, CancellationToken cancellationToken = default);
}
