using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CallControl.Softphones;

/// <summary>
/// Interface for tracking plugin calls with automatic Guid generation.
/// </summary>
/// <typeparam name="TNativeId">Type of the native call identifier.</typeparam>
public interface IPluginCallTracker<TNativeId>
{
    /// <summary>
    /// Gets the number of tracked calls.
    /// </summary>
    int Count { get; }

    /// <summary>
    /// Registers a new call with immediate Guid generation.
    /// </summary>
    /// <param name="nativeId">The native call identifier.</param>
    /// <returns>The tracked call containing both nativeId and callGuid.</returns>
    TrackedCall<TNativeId> RegisterCall(TNativeId nativeId);

    /// <summary>
    /// Removes a call by its native identifier.
    /// </summary>
    /// <param name="nativeId">The native call identifier.</param>
    /// <returns>The removed tracked call, or null if not found.</returns>
    TrackedCall<TNativeId>? RemoveCall(TNativeId nativeId);

    /// <summary>
    /// Finds a call by its native identifier.
    /// </summary>
    /// <param name="nativeId">The native call identifier.</param>
    /// <returns>The tracked call, or null if not found.</returns>
    TrackedCall<TNativeId>? FindByNativeId(TNativeId nativeId);

    /// <summary>
    /// Finds a call by its Guid.
    /// </summary>
    /// <param name="callGuid">The call Guid.</param>
    /// <returns>The tracked call, or null if not found.</returns>
    TrackedCall<TNativeId>? FindByGuid(Guid callGuid);

    /// <summary>
    /// Gets the most recently added call.
    /// </summary>
    /// <returns>The last added tracked call, or null if no calls exist.</returns>
    TrackedCall<TNativeId>? GetLastAddedCall();

    /// <summary>
    /// Gets all tracked calls in insertion order.
    /// </summary>
    /// <returns>Collection of all tracked calls.</returns>
    IReadOnlyList<TrackedCall<TNativeId>> GetAll();

    /// <summary>
    /// Clears all tracked calls.
    /// </summary>
    void Clear();
}

/// <summary>
/// Thread-safe call tracker for softphone plugins with automatic Guid generation.
/// Maintains bidirectional mapping between native call IDs and generated Guids.
/// </summary>
/// <typeparam name="TNativeId">Type of the native call identifier (e.g., IntPtr, string, etc.)</typeparam>
public class PluginCallTracker<TNativeId> : IPluginCallTracker<TNativeId>
{
    private readonly ILogger logger;
    /// <summary>
    /// One lock guards all three collections, and they must always change together.
    /// GetLastAddedCall and GetAll index byNativeId with ids from insertionOrder, and a missing key
    /// there throws KeyNotFoundException.
    /// </summary>
    private readonly object lockObj = new();
    private readonly Dictionary<TNativeId, TrackedCall<TNativeId>> byNativeId = [];
    private readonly Dictionary<Guid, TrackedCall<TNativeId>> byGuid = [];
    /// <summary>
    /// RegisterCall returns early for a known id, so each native id appears here at most once.
    /// </summary>
    private readonly List<TNativeId> insertionOrder = [];

    public PluginCallTracker(ILogger logger)
    {
        this.logger = logger;
    }

    public int Count
    {
        get
        {
            lock (lockObj)
            {
                return byNativeId.Count;
            }
        }
    }

    /// <summary>
    /// A null nativeId throws ArgumentNullException from the dictionary.
    /// </summary>
    public TrackedCall<TNativeId> RegisterCall(TNativeId nativeId)
    {
        lock (lockObj)
        {
            // A repeated registration returns the existing entry with its original Guid and
            // position, so a re-reported call never gets a second Guid.
            if (byNativeId.TryGetValue(nativeId, out TrackedCall<TNativeId>? existing))
            {
                logger.LogDebug("Call with native ID {NativeId} already tracked as {CallGuid}.", nativeId, existing.CallGuid);
                return existing;
            }

            // The Guid is random, not derived from nativeId. The same native id registered again
            // after removal gets a new Guid.
            Guid callGuid = Guid.NewGuid();
            TrackedCall<TNativeId> tracked = new(callGuid, nativeId);

            byNativeId[nativeId] = tracked;
            byGuid[callGuid] = tracked;
            insertionOrder.Add(nativeId);

            logger.LogInformation("Registered call: NativeId={NativeId}, Guid={CallGuid}",
                nativeId, callGuid);
            return tracked;
        }
    }

    public TrackedCall<TNativeId>? RemoveCall(TNativeId nativeId)
    {
        lock (lockObj)
        {
            if (!byNativeId.Remove(nativeId, out TrackedCall<TNativeId>? tracked))
                return null;

            byGuid.Remove(tracked.CallGuid);
            // List.Remove scans linearly and drops the first match, which is the only one given
            // the uniqueness above.
            insertionOrder.Remove(nativeId);

            logger.LogInformation("Removed call: NativeId={NativeId}, Guid={CallGuid}",
                nativeId, tracked.CallGuid);
            return tracked;
        }
    }

    public TrackedCall<TNativeId>? FindByNativeId(TNativeId nativeId)
    {
        lock (lockObj)
        {
            return byNativeId.TryGetValue(nativeId, out TrackedCall<TNativeId>? tracked) ? tracked : null;
        }
    }

    public TrackedCall<TNativeId>? FindByGuid(Guid callGuid)
    {
        lock (lockObj)
        {
            return byGuid.TryGetValue(callGuid, out TrackedCall<TNativeId>? tracked) ? tracked : null;
        }
    }

    public TrackedCall<TNativeId>? GetLastAddedCall()
    {
        lock (lockObj)
        {
            if (insertionOrder.Count == 0)
            {
                return null;
            }

            int lastIndex = insertionOrder.Count - 1;
            TNativeId lastNativeId = insertionOrder[lastIndex];
            // This cannot throw while the collections are kept in step under the lock.
            return byNativeId[lastNativeId];
        }
    }

    public IReadOnlyList<TrackedCall<TNativeId>> GetAll()
    {
        lock (lockObj)
        {
            // This builds a new list under the lock, so callers get a snapshot that later
            // registrations or removals do not change.
            return [.. insertionOrder.Select(id => byNativeId[id])];
        }
    }

    /// <summary>
    /// Clear neither logs nor reports the removed calls.
    /// </summary>
    public void Clear()
    {
        lock (lockObj)
        {
            byNativeId.Clear();
            byGuid.Clear();
            insertionOrder.Clear();
        }
    }
}
