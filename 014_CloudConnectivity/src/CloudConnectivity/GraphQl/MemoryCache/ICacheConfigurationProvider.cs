namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <summary>
/// The rules that say whether and how long a query's answer is kept in the cache.
/// </summary>
public interface ICacheConfigurationProvider
{
    /// <summary>
    /// Gets whether the memory that each cached answer takes is logged.
    /// </summary>
    bool IsMemoryTrackingEnabled { get; }

    /// <summary>
    /// Gets how long the answer of a query is kept, or null when it is not cached.
    /// </summary>
    TimeSpan? GetCacheDurationForQuery(string query);
}
