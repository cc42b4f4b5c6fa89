using System;
using System.Collections.Generic;

namespace LensControlService.Utilities.ConfigurationOptions;

/// <summary>
/// Configuration options for memory cache including duration defaults and behavior settings.
/// </summary>
public sealed class MemoryCacheConfiguration
{
    /// <summary>
    /// List of cache key patterns that should not be cached.
    /// Any cache key containing these patterns (case-insensitive) will skip memory cache operations.
    /// </summary>
    public List<string> ExcludeContaining { get; set; } = [];

    /// <summary>
    /// Default duration for cached items if no specific rule matches.
    /// </summary>
    public TimeSpan DefaultDurationInHours { get; set; }
    
    /// <summary>
    /// List of duration rules that determine cache duration based on cache key name patterns.
    /// </summary>
    public List<DurationRule> DurationRules { get; set; } = [];
    
    /// <summary>
    /// Flag indicating if memory tracking should be enable for caching.
    /// </summary>
    public bool EnableMemoryTracking { get; set; }
}

/// <summary>
/// Represents a single duration rule that maps cache key name patterns to specific cache durations.
/// </summary>
public sealed class DurationRule
{
    /// <summary>
    /// Cache key name pattern to match (case-insensitive contains check).
    /// The rule will apply to any cache key name that contains this string.
    /// </summary>
    public string ContainsName { get; set; } = "";

    /// <summary>
    /// Duration in hours for cached items that match the ContainsName pattern.
    /// </summary>
    public TimeSpan DurationInHours { get; set; }
}
