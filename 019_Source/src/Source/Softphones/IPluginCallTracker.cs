using System;
using System.Collections.Generic;

namespace CallControl.Softphones;

/// <summary>
/// Manages tracked call objects for a single plugin. Two identification dimensions:
/// - nativeId: the raw type that SDK returns (string for Teams, int for Avaya) — used to look up SDK calls
/// - callGuid: the internal Guid we generate — used for cross-plugin coordination
/// </summary>
public interface IPluginCallTracker<TNativeId>
{
    int Count { get; }
    /// <summary>
    /// Registers the native id and returns the tracked call, which carries the internal Guid.
    /// </summary>
    TrackedCall<TNativeId> RegisterCall(TNativeId nativeId);
    /// <summary>
    /// Returns the removed call, or null when nothing was removed.
    /// </summary>
    TrackedCall<TNativeId>? RemoveCall(TNativeId nativeId);
    TrackedCall<TNativeId>? FindByNativeId(TNativeId nativeId);
    TrackedCall<TNativeId>? FindByGuid(Guid callGuid);
    /// <summary>
    /// Returns null when no calls are tracked.
    /// </summary>
    TrackedCall<TNativeId>? GetLastAddedCall();
    IReadOnlyList<TrackedCall<TNativeId>> GetAll();
    void Clear();
}
