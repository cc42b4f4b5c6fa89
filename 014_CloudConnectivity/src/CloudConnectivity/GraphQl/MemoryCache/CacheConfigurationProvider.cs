/*
 * Decides how long GraphQL responses may be cached and derives their cache keys. Durations come
 * from configured substrings checked against the query text: exclusions first, then duration rules
 * in list order, then a default.
 */
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Options;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LensControlService.CloudConnectivity.GraphQl.MemoryCache;

/// <inheritdoc/>
public sealed class CacheConfigurationProvider : ICacheConfigurationProvider
{
    private readonly MemoryCacheConfiguration settings;

    /// <summary>
    /// Constructor for the CacheConfigurationProvider.
    /// </summary>
    /// <param name="options"></param>
    public CacheConfigurationProvider(IOptions<MemoryCacheConfiguration> options)
    {
        settings = options.Value;
        IsMemoryTrackingEnabled = options.Value.EnableMemoryTracking;
    }

    /// <inheritdoc/>
    public bool IsMemoryTrackingEnabled { get; private set; }

    /// <inheritdoc/>
    public static string GenerateCacheKey(GraphQL.GraphQLRequest request)
    {
        StringBuilder builder = new();
        builder.Append(request.Query);
        if (request.Variables is not null)
        {
            string variablesJson = JsonSerializer.Serialize(request.Variables, DefaultJsonOptions.Serialize);
            _ = builder.Append(variablesJson);
        }

        string rawKey = builder.ToString();
        // SHA-256 of the query plus the serialized variables gives a 44-character Base64 key; any
        // change in whitespace or in a variable value yields a different key.
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(rawKey));
        return Convert.ToBase64String(bytes);
    }

    /// <inheritdoc/>
    public TimeSpan? GetCacheDurationForQuery(string query)
    {
        // 1. Check if the query is excluded
        if (settings.ExcludeContaining.Any(exclude =>
            query.Contains(exclude, StringComparison.OrdinalIgnoreCase)))
        {
            return null; // Explicitly do not cache
        }

        // 2. Find the matching duration rule
        foreach (DurationRule rule in settings.DurationRules)
        {
            // The first rule whose name occurs anywhere in the query wins, so a broad name listed
            // before a narrower one, such as "firmware" before "firmwareInfo", captures both.
            if (query.Contains(rule.ContainsName, StringComparison.OrdinalIgnoreCase))
            {
                return rule.DurationInHours;
            }
        }


        // 3. Apply default
        return settings.DefaultDurationInHours;
    }

    /// <inheritdoc/>
    public static Match ExtractTwoFirstWordsPartFromQuery(string query)
    {
        // The result labels a skip message in TrackableMemoryCache; without at least two letters
        // after leading whitespace the Match fails and its value is empty.
        string pattern = @"^\s*(\p{L}+[^\p{L}\s]*[\s\S]*?\p{L}+[^\p{L}\s]*)";

        return Regex.Match(query, pattern);
    }
}
