/*
 * Wraps an IMemoryCache so that writes follow the per-query durations from the cache configuration
 * provider and can log an estimate of the memory each entry adds. Reads pass straight through to
 * the inner cache.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <inheritdoc/>
public sealed class TrackableMemoryCache : ITrackableMemoryCache
{
    private readonly IMemoryCache innerCache;
    private readonly ILogger<TrackableMemoryCache> logger;
    private readonly ICacheConfigurationProvider cacheConfigurationProvider;

    /// <summary>
    /// Constructor for the TrackableMemoryCache.
    /// </summary>
    /// <param name="innerCache"></param>
    /// <param name="logger"></param>
    /// <param name="cacheConfigurationProvider"></param>
    public TrackableMemoryCache(IMemoryCache innerCache
        , ILogger<TrackableMemoryCache> logger
        , ICacheConfigurationProvider cacheConfigurationProvider)
    {
        this.innerCache = innerCache;
        this.logger = logger;
        this.cacheConfigurationProvider = cacheConfigurationProvider;
    }

    /// <inheritdoc/>
    public void Set<T>(string query, string key, T value)
    {
        // Memory figures are gathered only when tracking is configured and Information logging is
        // enabled, which avoids the GC calls otherwise.
        bool isMemoryTrackingEnabled = cacheConfigurationProvider.IsMemoryTrackingEnabled && logger.IsEnabled(LogLevel.Information);
        TimeSpan? durationOfCacheInHours = cacheConfigurationProvider.GetCacheDurationForQuery(query);
        // Null marks an excluded query and zero a rule that turns caching off; in both cases
        // nothing is stored, so a later TryGetValue misses.
        if (durationOfCacheInHours is null || durationOfCacheInHours == TimeSpan.Zero)
        {
            Match matchedWords = CacheConfigurationProvider.ExtractTwoFirstWordsPartFromQuery(query);
            logger.LogDebug("Skipping cache for query starting with '{ExtractedWords}' due to exclusion rules.", matchedWords);
            return;
        }

        long beforeMem = 0;
        if (isMemoryTrackingEnabled)
        {
            beforeMem = GC.GetTotalMemory(false);
        }

        // This overload sets an expiration relative to now, after which the entry is evicted
        // however often it is read.
        _ = innerCache.Set(key, value, durationOfCacheInHours.Value);
        if (isMemoryTrackingEnabled)
        {
            long afterMem = GC.GetTotalMemory(false);
            // GetTotalMemory(false) forces no collection, so the difference is an estimate that
            // includes other threads' allocations and can be negative if a collection ran in
            // between.
            long diff = afterMem - beforeMem;

            logger.LogInformation("Cached key '{Key}' with expiration {Value}. Memory increased by {Diff} bytes. Current usage: {AfterMem} bytes.", key, durationOfCacheInHours.Value, diff, afterMem);
        }
    }

    /// <inheritdoc/>
    public bool TryGetValue<T>(object key, out T value)
    {
        bool hit = innerCache.TryGetValue(key, out object? valueObject);
        // A hit that holds a different type throws InvalidCastException, so a key must be read
        // with the type it was stored under.
        value = !hit ? default! : (T)valueObject!;
        return hit;
    }
}
