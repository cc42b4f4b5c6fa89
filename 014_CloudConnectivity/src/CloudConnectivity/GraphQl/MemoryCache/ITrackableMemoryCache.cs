namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <summary>
/// A memory cache of query answers that keeps each answer as long as its query's rule says.
/// </summary>
public interface ITrackableMemoryCache
{
    /// <summary>
    /// Keeps the answer of a query under a key.
    /// </summary>
    void Set<T>(string query, string key, T value);

    /// <summary>
    /// Gets a kept answer.
    /// </summary>
    bool TryGetValue<T>(object key, out T value);
}
