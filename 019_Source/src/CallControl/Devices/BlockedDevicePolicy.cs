/*
 * Decides whether a USB device, given as hex vendor and product ID strings, is blocked, by
 * checking a vendor set and a (vendor, product) pair set that the constructor loads once from a
 * JSON file. The file path is either supplied by the caller or defaults to the application base
 * directory, with a macOS fallback to a Resources folder next to it. Loading does not throw: a
 * missing, empty, null or unreadable file gives empty sets, so nothing is blocked. A match on the
 * vendor alone is enough; otherwise the exact pair must be listed.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace CallControl.Devices;

/// <summary>
/// Identifies USB vendors and devices that are blocked from access.
/// Backed by a JSON configuration file (blocked_vendors_devices.json).
/// </summary>
public sealed class BlockedDevicePolicy : IBlockedDevicePolicy
{
    private const string ConfigFileName = "blocked_vendors_devices.json";

    private readonly HashSet<int> blockedVids;
    private readonly HashSet<(int Vid, int Pid)> blockedDevices;
    private readonly ILogger<BlockedDevicePolicy> logger;

    public BlockedDevicePolicy(ILogger<BlockedDevicePolicy> logger)
        : this(logger, configPath: null)
    {
    }

    // internal constructor allows passing a specific config path
    internal BlockedDevicePolicy(ILogger<BlockedDevicePolicy> logger, string? configPath)
    {
        // The logger must be assigned before loading, because LoadBlockedDevices logs through it.
        this.logger = logger;
        (blockedVids, blockedDevices) = LoadBlockedDevices(configPath);
    }

    /// <summary>
    /// Inputs are parsed as bare hex, so unlike the config entries a "0x" prefix here fails to
    /// parse and the device counts as not blocked.
    /// </summary>
    public bool IsBlocked(string vid, string pid)
    {
        if (!int.TryParse(vid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var vidInt))
        {
            return false;
        }

        // A vendor-wide block short-circuits, so the product ID is never parsed and may even be
        // malformed.
        if (blockedVids.Contains(vidInt))
        {
            return true;
        }

        if (!int.TryParse(pid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var pidInt))
        {
            return false;
        }

        return blockedDevices.Contains((vidInt, pidInt));
    }

    internal (HashSet<int> Vids, HashSet<(int Vid, int Pid)> Devices) LoadBlockedDevices(string? configPath = null)
    {
        var path = ResolveConfigFilePath(configPath, ConfigFileName);
        try
        {
            if (!File.Exists(path))
            {
                logger.LogInformation(
                    "Blocked devices configuration file not found at {Path}. No devices will be blocked.",
                    path);

                return (new HashSet<int>(), new HashSet<(int, int)>());
            }
            logger.LogInformation(
                "Loading blocked devices from configuration file at {Path}.",
                path);

            var json = File.ReadAllText(path);

            if (string.IsNullOrWhiteSpace(json))
            {
                logger.LogInformation(
                    "Blocked devices configuration file at {Path} is empty. No devices will be blocked.",
                    path);

                return (new HashSet<int>(), new HashSet<(int, int)>());
            }

            // Property names match case-insensitively, and JSON comments are skipped rather than
            // causing a parse error.
            var config = JsonSerializer.Deserialize<BlockedDeviceConfig>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip
                });

            // A file whose content is the JSON literal null deserializes to null.
            if (config is null)
            {
                return (new HashSet<int>(), new HashSet<(int, int)>());
            }

            var blockedVids = new HashSet<int>();
            if (config.BlacklistedVendors is not null)
            {
                foreach (var vid in config.BlacklistedVendors)
                {
                    // Entries that fail to parse are dropped without a log entry, while the rest
                    // of the list still loads.
                    if (TryParseHex(vid, out var value))
                    {
                        blockedVids.Add(value);
                    }
                }
            }

            var blockedDevices = new HashSet<(int Vid, int Pid)>();
            if (config.BlacklistedDevices is not null)
            {
                foreach (var entry in config.BlacklistedDevices)
                {
                    // Both halves must parse; a pair with one bad value is dropped entirely rather
                    // than treated as a vendor block.
                    if (TryParseHex(entry.Vid, out var v) && TryParseHex(entry.Pid, out var p))
                    {
                        blockedDevices.Add((v, p));
                    }
                }
            }

            logger.LogInformation(
                "Blocked VIDs loaded: {Vids}",
                string.Join(", ", blockedVids.Select(vid => $"0x{vid:X4}")));

            logger.LogInformation(
                "Blocked devices loaded: {Pairs}",
                string.Join(", ", blockedDevices.Select(p => $"(0x{p.Vid:X4}, 0x{p.Pid:X4})")));

            return (blockedVids, blockedDevices);
        }
        catch (Exception ex)
        {
            logger.LogError(
                ex,
                "Error loading blocked devices from configuration file at {Path}. No devices will be blocked.",
                path);

            return (new HashSet<int>(), new HashSet<(int, int)>());
        }
    }

    /// <summary>
    /// Accepts an optional case-insensitive "0x" prefix, e.g. "0x1A2b" is trimmed to "1A2b" and
    /// yields 6699; null, empty or whitespace-only input returns false with result 0.
    /// </summary>
    private static bool TryParseHex(string? value, out int result)
    {
        result = 0;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? value[2..] : value;
        return int.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
    }

    /// <summary>
    /// An explicit path is returned as-is, with no fallback. Without one, the default is the
    /// base-directory file; only on macOS, and only when that file is missing, the sibling
    /// ../Resources copy is used if it exists, otherwise the missing default path is returned and
    /// loading logs it as not found.
    /// </summary>
    private static string ResolveConfigFilePath(string? configPath, string defaultFileName)
    {
        var primaryPath = configPath ?? Path.Combine(AppContext.BaseDirectory, defaultFileName);
        if (configPath is null && RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && !File.Exists(primaryPath))
        {
            var bundledResourcePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", defaultFileName));
            if (File.Exists(bundledResourcePath))
            {
                primaryPath = bundledResourcePath;
            }
        }
        return primaryPath;
    }

    /// <summary>
    /// Shape of the JSON document; either list may be absent, which leaves it null, and both null
    /// checks in LoadBlockedDevices handle that.
    /// </summary>
    private sealed record BlockedDeviceConfig(
        string[]? BlacklistedVendors,
        BlockedDeviceEntry[]? BlacklistedDevices);

    /// <summary>
    /// TryParseHex takes nullable input, so an entry missing Vid or Pid is skipped rather than
    /// failing the whole load.
    /// </summary>
    private sealed record BlockedDeviceEntry(string Vid, string Pid);
}
