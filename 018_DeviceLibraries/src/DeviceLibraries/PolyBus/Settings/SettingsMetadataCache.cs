using System.Collections.Concurrent;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// Per-device cache of settings metadata and of selected setting values. Metadata is loaded once
/// per device under a per-device semaphore. Values are cached with a TTL, and concurrent fetches of
/// the same value share one device call.
/// </summary>
public sealed class SettingsMetadataCache : ISettingsMetadataCache, IDisposable
{
    private readonly ILogger<SettingsMetadataCache> logger;
    private readonly ISettingsRegistryCache settingsRegistryCache;
    private readonly TimeProvider timeProvider;
    private readonly TimeSpan cacheTtl;
    private readonly bool cachingEnabled;

    // Thread-safe cache: Device ID -> Per-device cache
    private readonly ConcurrentDictionary<string, DeviceSettingsCache> deviceCache = new();
    private bool disposed;

    /// <summary>
    /// A TTL of 0 or less turns off value caching. Concurrent fetches are still coalesced, but each
    /// completed value is discarded on the next read.
    /// </summary>
    public SettingsMetadataCache(
        ILogger<SettingsMetadataCache> logger,
        IOptions<DeviceSettingsOptions> options,
        ISettingsRegistryCache settingsRegistryCache,
        TimeProvider? timeProvider = null)
    {
        this.logger = logger;
        this.settingsRegistryCache = settingsRegistryCache;
        this.timeProvider = timeProvider ?? TimeProvider.System;
        // Example: 5 gives a 5-second TTL. A negative value gives a negative TimeSpan, but
        // cachingEnabled stays false, so it is never compared.
        cacheTtl = TimeSpan.FromSeconds(options.Value.SettingValueCacheTtlSeconds);
        cachingEnabled = options.Value.SettingValueCacheTtlSeconds > 0;
        if (this.cachingEnabled)
        {
            this.logger.LogDebug("[SettingCache] Setting value cache enabled with TTL of {TtlSeconds} seconds", options.Value.SettingValueCacheTtlSeconds);
        }
        else
        {
            this.logger.LogDebug("[SettingCache] Setting value cache disabled (TTL=0), only request coalescing is active");
        }
    }

    public async Task<List<Setting>> GetSettingsWithMetadataAsync(
        string deviceId,
        bool includeValues,
        IDeviceSettingsMetadataProvider loadSettings,
        CancellationToken cancellationToken)
    {
        DeviceSettingsCache cache = GetOrCreateDeviceCache(deviceId);

        // If we need values, always load fresh (don't cache with values)
        if (includeValues)
        {
            // This path neither reads nor populates the metadata cache, although the device entry
            // is still created above.
            return await loadSettings.LoadSettingsFromDeviceAsync(deviceId, includeValues, cancellationToken);
        }

        // Fast path: return cached metadata if already initialized
        if (cache.IsInitialized)
        {
            return GetDistinctSettingsFromCache(cache);
        }

        // Slow path: initialize cache with lock
        await cache.InitializationLock.WaitAsync(cancellationToken);
        // The wait sits before this try so that a cancelled wait never reaches the Release in
        // finally.
        try
        {
            // Double-check after acquiring lock (another thread may have initialized)
            if (cache.IsInitialized)
            {
                return GetDistinctSettingsFromCache(cache);
            }

            logger.LogDebug("[{DeviceId}] Loading settings metadata", deviceId);

            List<Setting> settings = await loadSettings.LoadSettingsFromDeviceAsync(deviceId, false, cancellationToken);

            // Cache all settings AND compound children
            PopulateCacheIncludingCompoundSettings(cache, settings, deviceId);

            // Set only after the dictionary is filled, so that lock-free fast-path readers never
            // see a partial list.
            cache.IsInitialized = true;
            // Remembers the provider for ContainsSettingAsync, which takes none.
            cache.LoadSettingsFunction = (id, includeVals, ct) => loadSettings.LoadSettingsFromDeviceAsync(id, includeVals, ct);

            logger.LogInformation("[{DeviceId}] Settings metadata cache initialized with {Count} unique settings",
                deviceId, settings.Count);

            // The first caller gets the loader's list as loaded. Later callers get dictionary
            // contents, whose order is unspecified and where duplicate names were dropped.
            return settings;
        }
        catch (Exception ex)
        {
            // IsInitialized stays false, so the next call retries the load.
            logger.LogError(ex, "[{DeviceId}] Failed to load and cache settings metadata", deviceId);
            throw;
        }
        finally
        {
            cache.InitializationLock.Release();
        }
    }

    /// <summary>
    /// Exact, case-sensitive lookup that also matches compound child names, because those are keys
    /// in the same dictionary.
    /// </summary>
    public async Task<bool> ContainsSettingAsync(
        string deviceId,
        string settingName,
        CancellationToken cancellationToken)
    {
        DeviceSettingsCache cache = GetOrCreateDeviceCache(deviceId);

        // If cache is already initialized, use it
        if (cache.IsInitialized)
        {
            return cache.SettingNameSettingPairs.ContainsKey(settingName);
        }

        // Cache not initialized - trigger lazy initialization
        await cache.InitializationLock.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            if (cache.IsInitialized)
            {
                return cache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // Initialize cache by loading settings
            if (cache.LoadSettingsFunction != null)
            {
                logger.LogDebug("[{DeviceId}] Initializing settings metadata cache during ContainsSettingAsync", deviceId);

                List<Setting> settings = await cache.LoadSettingsFunction(deviceId, false, cancellationToken);

                // Cache all settings AND compound children
                PopulateCacheIncludingCompoundSettings(cache, settings, deviceId);

                cache.IsInitialized = true;

                logger.LogInformation("[{DeviceId}] Settings metadata cache initialized during ContainsSettingAsync with {Count} settings",
                    deviceId, cache.SettingNameSettingPairs.Count);

                return cache.SettingNameSettingPairs.ContainsKey(settingName);
            }

            // No load function available - can't initialize cache
            logger.LogDebug("[{DeviceId}] Cannot initialize settings metadata cache - no load function available", deviceId);
            return true; // Default to true to avoid blocking valid requests
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{DeviceId}] Failed to check if setting {SettingName} exists", deviceId, settingName);
            throw;
        }
        finally
        {
            cache.InitializationLock.Release();
        }
    }

    /// <summary>
    /// Searches only top-level setting names, case-insensitively, so a compound child name returns
    /// null. Null means either not found or the load failed; only cancellation propagates.
    /// </summary>
    public async Task<BusListSettingsMetadata?> GetSettingMetadataAsync(
        string deviceId,
        string settingName,
        IDeviceSettingsMetadataProvider loadSettings,
        CancellationToken cancellationToken)
    {
        try
        {
            List<Setting> settings = await GetSettingsWithMetadataAsync(deviceId, false, loadSettings, cancellationToken);

            // Find the setting by name (case-insensitive)
            Setting? setting = settings.FirstOrDefault(s =>
                s.Name.Equals(settingName, StringComparison.OrdinalIgnoreCase));

            return setting?.Meta;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "[{DeviceId}] Failed to retrieve metadata for setting {SettingName}", deviceId, settingName);
            return null;
        }
    }

    /// <summary>
    /// Entries live until ClearCache or Dispose; a cleared device gets a fresh, uninitialized cache
    /// on next access.
    /// </summary>
    private DeviceSettingsCache GetOrCreateDeviceCache(string deviceId)
    {
        return deviceCache.GetOrAdd(deviceId, _ => new DeviceSettingsCache());
    }

    private static List<Setting> GetDistinctSettingsFromCache(DeviceSettingsCache cache)
    {
        // Distinct by reference since compound settings are added as parent setting reference
        return cache.SettingNameSettingPairs.Values.Distinct().ToList();
    }

    /// <summary>
    /// Example: compound "A" with children "B" and "C" yields keys A, B and C, all referencing the
    /// A setting. GetDistinctSettingsFromCache then returns it once.
    /// </summary>
    private void PopulateCacheIncludingCompoundSettings(DeviceSettingsCache cache, List<Setting> settings, string deviceId)
    {
        // Cleared first so that a reload does not keep names the device no longer reports.
        cache.SettingNameSettingPairs.Clear();

        // TryAdd means the first name wins. A later setting, or a child whose name is already
        // used, does not replace the earlier mapping.
        foreach (Setting setting in settings)
        {
            // Cache the parent setting by name
            cache.SettingNameSettingPairs.TryAdd(setting.Name, setting);

            // If this is a compound setting, also cache each child setting name
            // They all map to the same parent setting object
            if (setting.Meta is { Type: "compound" } metadata)
            {
                // Compound settings without children have nothing more to map
                if (metadata.Compound is null || metadata.Compound.Length == 0)
                {
                    continue;
                }

                foreach (BusListSettingsMetadataCompound child in metadata.Compound)
                {
                    if (!string.IsNullOrEmpty(child.Name))
                    {
                        // All children map to the same parent setting object (by name)
                        cache.SettingNameSettingPairs.TryAdd(child.Name, setting);
                        logger.LogDebug("[{DeviceId}] Added compound child mapping: {ChildName} → {ParentName}", deviceId, child.Name, setting.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Drops both metadata and cached values for the device and disposes its semaphore.
    /// </summary>
    public void ClearCache(string deviceId)
    {
        if (deviceCache.TryRemove(deviceId, out DeviceSettingsCache? cache))
        {
            cache.Dispose();
            logger.LogDebug("[{DeviceId}] Cleared settings metadata cache", deviceId);
        }
    }

    /// <summary>
    /// Disposes every per-device semaphore; the instance must not be used afterwards.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        foreach (DeviceSettingsCache cache in deviceCache.Values)
        {
            cache.Dispose();
        }

        deviceCache.Clear();
        disposed = true;
    }

    public async Task<Setting?> GetOrFetchSettingValueAsync(
        string deviceId,
        string settingName,
        Func<CancellationToken, Task<Setting?>> fetchFunc,
        CancellationToken cancellationToken)
    {
        // Non-cacheable settings skip coalescing too, so every call reaches the device.
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            if (!ShouldSkipDirectFetchTraceLog(settingName))
            {
                logger.LogTrace("[SettingCache] Setting {SettingName} is not registered for caching, fetching directly from device {DeviceId}", settingName, deviceId);
            }
            return await fetchFunc(cancellationToken);
        }

        DeviceSettingsCache cache = GetOrCreateDeviceCache(deviceId);
        // The registry matches names case-insensitively, but this dictionary is case-sensitive, so
        // "Volume" and "volume" are separate entries.
        string cacheKey = settingName;

        // Check if entry exists in cache dictionary (even if task is still in-flight)
        Setting? existingResult = await TryGetFromExistingCacheEntryAsync(cache, cacheKey, settingName, deviceId);
        // Null means no usable entry (missing, expired, discarded, or a fetch that produced null),
        // and the call then goes to FetchAndCacheAsync.
        if (existingResult is not null)
        {
            return existingResult;
        }

        // No existing entry or entry was removed - fetch and cache
        return await FetchAndCacheAsync(cache, cacheKey, settingName, deviceId, fetchFunc, cancellationToken);
    }

    private static readonly HashSet<string> settingsExcludedFromDirectFetchTraceLogging = new()
    {
        "Participant Count",
        "Participant Count Interval"
    };

    private static bool ShouldSkipDirectFetchTraceLog(string settingName)
    {
        return settingsExcludedFromDirectFetchTraceLogging.Contains(settingName);
    }

    /// <summary>
    /// Returns a cached or in-flight value, or null after removing an entry that must not be
    /// reused.
    /// </summary>
    private async Task<Setting?> TryGetFromExistingCacheEntryAsync(
        DeviceSettingsCache cache,
        string cacheKey,
        string settingName,
        string deviceId)
    {
        if (!cache.SettingValues.TryGetValue(cacheKey, out CachedSettingValue? cachedValue))
        {
            return null;
        }

        // Entry exists - check if it's in-flight (task not completed)
        if (cachedValue.FetchTask is not null && !cachedValue.FetchTask.IsCompleted)
        {
            // Wait for in-flight fetch (request coalescing)
            logger.LogTrace("[SettingCache] Request coalescing: Awaiting in-flight fetch for {SettingName} on device {DeviceId}", settingName, deviceId);
            // The fetch runs under the initiating caller's token; this waiter's own token is not
            // observed here. A faulted fetch rethrows to every waiter.
            return await cachedValue.FetchTask;
        }

        // Entry exists and completed - check TTL
        // However cache value can be null if fetch resulted with null value (e.g. setting not supported)
        // Such an entry is removed so that a fresh fetch can take place
        if (this.cachingEnabled && cachedValue.CachedResult is not null)
        {
            // Entry exists and completed - check TTL if caching is enabled
            DateTimeOffset now = timeProvider.GetUtcNow();
            // Example: TTL 5 s, stored at 12:00:00. A read at 12:00:04.9 is a hit; a read at
            // 12:00:05 is expired, because the comparison is strict.
            TimeSpan cacheAge = now.UtcDateTime - cachedValue.CachedAt;
            if (cacheAge < cacheTtl)
            {
                // Cache hit - still fresh
                logger.LogTrace("[SettingCache] Cache hit: Returning cached value for {SettingName} on device {DeviceId} (age: {AgeMs}ms)", settingName, deviceId, cacheAge.TotalMilliseconds);
                return cachedValue.CachedResult;
            }
            // Cache expired - remove and fetch fresh
            logger.LogTrace("[SettingCache] Cache expired: TTL exceeded for {SettingName} on device {DeviceId} (age: {AgeMs}ms > TTL: {TtlMs}ms)", settingName, deviceId, cacheAge.TotalMilliseconds, cacheTtl.TotalMilliseconds);
            cache.SettingValues.TryRemove(cacheKey, out _);
        }
        else if (!cachingEnabled && cachedValue.CachedResult is not null)
        {
            // Caching is disabled and entry completed - remove to allow fresh fetch
            logger.LogTrace("[SettingCache] Caching disabled: Removing completed entry for {SettingName} on device {DeviceId} to allow fresh fetch", settingName, deviceId);
            cache.SettingValues.TryRemove(cacheKey, out _);
        }
        else if (cachedValue.CachedResult is null)
        {
            // Completed without a value - remove to allow fresh fetch
            cache.SettingValues.TryRemove(new KeyValuePair<string, CachedSettingValue>(cacheKey, cachedValue));
        }

        // The key-and-value removal of a null result deletes the entry only if it is still the one
        // read here, so a newer entry written meanwhile survives.
        return null;
    }

    /// <summary>
    /// A placeholder holding a TaskCompletionSource task is inserted before fetching so that
    /// concurrent callers await it. RunContinuationsAsynchronously keeps their continuations from
    /// running inline inside SetResult.
    /// </summary>
    private async Task<Setting?> FetchAndCacheAsync(
        DeviceSettingsCache cache,
        string cacheKey,
        string settingName,
        string deviceId,
        Func<CancellationToken, Task<Setting?>> fetchFunc,
        CancellationToken cancellationToken)
    {
        // Create a TaskCompletionSource to represent the in-flight fetch
        // This allows concurrent callers to await the same task
        var fetchTaskCompletionSource = new TaskCompletionSource<Setting?>(TaskCreationOptions.RunContinuationsAsynchronously);

        // CachedAt is ignored while FetchTask is set; the TTL counts from the completed entry.
        var newEntry = new CachedSettingValue
        {
            FetchTask = fetchTaskCompletionSource.Task,
            CachedResult = null,
            CachedAt = timeProvider.GetUtcNow().UtcDateTime
        };

        // Atomically add if missing - if another thread beat us, use their task
        CachedSettingValue actualEntry = cache.SettingValues.GetOrAdd(cacheKey, newEntry);

        // A different instance means another caller's entry won GetOrAdd. That entry may be in
        // flight, or already completed with FetchTask cleared.
        if (!ReferenceEquals(actualEntry, newEntry))
        {
            // Another thread initiated the fetch - wait for it
            logger.LogTrace("[SettingCache] Request coalescing: Another thread initiated fetch for {SettingName} on device {DeviceId}", settingName, deviceId);
            return actualEntry.FetchTask is not null ? await actualEntry.FetchTask : actualEntry.CachedResult;
        }

        logger.LogTrace("[SettingCache] Cache miss: Fetching {SettingName} from device {DeviceId}", settingName, deviceId);

        try
        {
            Setting? result = await fetchFunc(cancellationToken);

            // Replace in-flight entry with the completed result
            var updatedEntry = new CachedSettingValue
            {
                FetchTask = null,
                CachedResult = result,
                CachedAt = timeProvider.GetUtcNow().UtcDateTime
            };

            // Replaces only the placeholder inserted above. If Invalidate or Update removed or
            // replaced it meanwhile, this result is returned but not stored, and the newer state
            // is kept.
            cache.SettingValues.TryUpdate(cacheKey, updatedEntry, actualEntry);

            // Stored before completing the task, so waiters that read the dictionary again see the
            // completed entry, not the placeholder.
            fetchTaskCompletionSource.SetResult(result);

            logger.LogDebug("[SettingCache] Stored value for {SettingName} on device {DeviceId}", settingName, deviceId);

            return result;
        }
        catch (Exception ex)
        {
            // Remove from cache on error
            cache.SettingValues.TryRemove(cacheKey, out _);

            // Callers already awaiting receive this exception; with the entry removed above, later
            // callers start a new fetch.
            fetchTaskCompletionSource.SetException(ex);

            throw;
        }
    }

    /// <summary>
    /// Removing an in-flight placeholder makes the pending fetch's TryUpdate fail, so its result is
    /// not stored.
    /// </summary>
    public void InvalidateSettingValue(string deviceId, string settingName)
    {
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            return;
        }

        DeviceSettingsCache cache = GetOrCreateDeviceCache(deviceId);

        // Remove the specific setting from cache
        if (cache.SettingValues.TryRemove(settingName, out _))
        {
            logger.LogDebug("[SettingCache] Invalidated cached value for {SettingName} on device {DeviceId}", settingName, deviceId);
        }
    }

    /// <summary>
    /// Overwrites any entry, including an in-flight placeholder, and restarts the TTL from now.
    /// Waiters on that placeholder still receive the fetched value, but the value written here is
    /// the one kept.
    /// </summary>
    public void UpdateSettingValue(string deviceId, string settingName, Setting newValue)
    {
        if (!settingsRegistryCache.IsSettingCacheable(settingName))
        {
            return;
        }

        DeviceSettingsCache cache = GetOrCreateDeviceCache(deviceId);

        // Update the cache with the new value
        var updatedEntry = new CachedSettingValue
        {
            FetchTask = null,  // No in-flight fetch
            CachedResult = newValue,
            CachedAt = timeProvider.GetUtcNow().UtcDateTime
        };

        // Atomically replace the entry
        cache.SettingValues.AddOrUpdate(settingName, updatedEntry, (_, oldValue) => updatedEntry);

        logger.LogDebug("[SettingCache] Updated cached value for {SettingName} on device {DeviceId}", settingName, deviceId);
    }

    // Nested class representing per-device cache state
    private sealed class DeviceSettingsCache : IDisposable
    {
        // Cache for settings metadata (type, min, max, default, etc.)
        public ConcurrentDictionary<string, Setting> SettingNameSettingPairs { get; } = [];
        /// <summary>
        /// Never reset; after ClearCache a new DeviceSettingsCache starts uninitialized.
        /// </summary>
        public bool IsInitialized { get; set; }
        public Func<string, bool, CancellationToken, Task<List<Setting>>>? LoadSettingsFunction { get; set; }

        // Cache for current setting values (with request coalescing and configurable TTL)
        public ConcurrentDictionary<string, CachedSettingValue> SettingValues { get; } = [];

        // Lock for thread-safe initialization
        public SemaphoreSlim InitializationLock { get; } = new(1, 1);

        private bool disposed;

        /// <summary>
        /// Only the semaphore holds a resource; the dictionaries are left to the garbage collector.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                InitializationLock.Dispose();
                disposed = true;
            }
        }
    }

    // Nested class for cached setting values with request coalescing support
    private class CachedSettingValue
    {
        /// <summary>
        /// Entries are never mutated; every change swaps in a new object, which the reference
        /// comparisons in TryUpdate and TryRemove depend on.
        /// </summary>
        public Task<Setting?>? FetchTask { get; init; }  // In-flight fetch (for coalescing)
        public Setting? CachedResult { get; init; }       // Cached result after completion
        public DateTime CachedAt { get; init; }           // Timestamp for TTL expiration
    }
}
