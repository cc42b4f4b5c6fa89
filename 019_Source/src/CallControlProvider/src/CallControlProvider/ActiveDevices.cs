using Microsoft.Extensions.Logging;
using CallControl.Softphones;

namespace CallControl.ActiveDevices;

/// <summary>
/// Represents the state of a plugin's active audio device.
/// </summary>
/// <remarks>
/// Cross-references:
/// - <see cref="PluginGuid"/> - Plugin identification
/// - <see cref="ActiveDeviceStore"/> - Stores device info per plugin
/// </remarks>
public sealed record ActiveAudioDeviceInfo()
{
    /// <summary>
    /// Plugin identifier.
    /// </summary>
    public Guid PluginId 
    { 
        // Defaults to Guid.Empty. The store keys entries by the plugin GUID passed to
        // SetActiveDevice, not by this value, so the two are never checked against each other.
        get;
        init; 
    } = Guid.Empty;

    /// <summary>
    /// Human-readable device name.
    /// </summary>
    public string DeviceName
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Persisted device identifier if present.
    /// </summary>
    public string DeviceId
    {
        get;
        init;
    }  = string.Empty;

    /// <summary>
    /// Device path for DJ-specific device selection if present.
    /// </summary>
    public string DevicePath
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// USB product ID if device is USB device.
    /// </summary>
    public uint DevicePid
    {
        get;
        init;
    }

    /// <summary>
    /// Device serial number for unique identification.
    /// </summary>
    public string SerialNumber
    {
        get;
        init;
    } = string.Empty;

    /// <summary>
    /// Activation state - only activated devices receive audio data.
    /// </summary>
    public bool Activated { get; set; }

    /// <summary>
    /// Timestamp when this device was set as active.
    /// </summary>
    public DateTime CreatedAt
    {
        // Set when the record is constructed, not when it is stored, and a with-copy keeps the
        // original value. A record built early and stored later sorts as older in
        // GetPluginsWithInactiveDevices.
        get;
        init;
    } = DateTime.UtcNow;
}

/// <summary>
/// Default implementation of IActiveDeviceStore using a thread-safe dictionary.
/// </summary>
/// <remarks>
/// Cross-references:
/// - <see cref="IActiveDeviceStore"/> - Interface contract
/// - <see cref="ActiveAudioDeviceInfo"/> - Device state record
/// </remarks>
public sealed class ActiveDeviceStore : IActiveDeviceStore
{
    /// <summary>
    /// A plain Dictionary, so every access, reads included, goes through storeLock.
    /// </summary>
    private readonly Dictionary<Guid, ActiveAudioDeviceInfo> plugin2ActiveDevice = new();
    private readonly ILogger<ActiveDeviceStore> logger;
    private readonly object storeLock = new();

    /// <summary>
    /// Initializes a new instance of the ActiveDeviceStore class.
    /// </summary>
    /// <param name="logger">Logger for diagnostic output.</param>
    public ActiveDeviceStore(ILogger<ActiveDeviceStore> logger)
    {
        this.logger = logger;
    }

    /// <inheritdoc/>
    public ActiveAudioDeviceInfo GetActiveDevice(Guid pluginGuid)
    {
        lock (storeLock)
        {
            // Returns null when the plugin has no entry, because TryGetValue leaves the out value
            // at its default.
            plugin2ActiveDevice.TryGetValue(pluginGuid, out var deviceInfo);
            return deviceInfo;
        }
    }

    /// <inheritdoc/>
    public bool HasActiveDevice(Guid pluginGuid)
    {
        lock (storeLock)
        {
            return plugin2ActiveDevice.ContainsKey(pluginGuid);
        }
    }

    /// <inheritdoc/>
    public void SetActiveDevice(Guid pluginGuid, ActiveAudioDeviceInfo deviceInfo)
    {
        ArgumentNullException.ThrowIfNull(deviceInfo);

        lock (storeLock)
        {
            // Overwrites any previous entry, so each plugin holds at most one device.
            plugin2ActiveDevice[pluginGuid] = deviceInfo;
            logger.LogInformation("SetActiveDevice: Plugin {PluginName} -> Device {DeviceName} (Activated: {Activated})",
                PluginGuid.ToDisplayName(pluginGuid), deviceInfo.DeviceName, deviceInfo.Activated);
        }
    }

    /// <inheritdoc/>
    public bool SetActivated(Guid pluginGuid, bool activated)
    {
        lock (storeLock)
        {
            if (!plugin2ActiveDevice.TryGetValue(pluginGuid, out var originalDeviceInfo))
            {
                logger.LogWarning("SetActivated: Plugin {PluginName} has no active device to update",
                    PluginGuid.ToDisplayName(pluginGuid));
                return false;
            }

            // Mutates the stored record in place rather than replacing it. Any caller already
            // holding this instance from GetActiveDevice or GetAllActiveDevices sees the new
            // value.
            originalDeviceInfo.Activated = activated;

            logger.LogInformation("SetActivated: Plugin {PluginName} device {DeviceName} activated = {Activated}",
                PluginGuid.ToDisplayName(pluginGuid), originalDeviceInfo.DeviceName, activated);
            return true;
        }
    }

    /// <inheritdoc/>
    public bool Remove(Guid pluginGuid)
    {
        lock (storeLock)
        {
            var removed = plugin2ActiveDevice.Remove(pluginGuid, out var deviceInfo);
            if (removed)
            {
                logger.LogInformation("Removed active device {DeviceName} for plugin {PluginName}", 
                    deviceInfo?.DeviceName ?? "unknown", PluginGuid.ToDisplayName(pluginGuid));
            }
            return removed;
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<(Guid PluginGuid, ActiveAudioDeviceInfo Device)> GetAllActiveDevices()
    {
        lock (storeLock)
        {
            // The list is a snapshot taken under the lock, but its records are the same instances
            // the store holds.
            return plugin2ActiveDevice.Select(kv => (kv.Key, kv.Value)).ToList().AsReadOnly();
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Results are ordered by CreatedAt timestamp (newest first).
    /// </remarks>
    public IReadOnlyList<Guid> GetPluginsWithInactiveDevices()
    {
        lock (storeLock)
        {
            // OrderByDescending is stable, so entries with equal CreatedAt keep Dictionary
            // enumeration order, which is unspecified.
            return plugin2ActiveDevice
                .Where(kv => !kv.Value.Activated)
                .OrderByDescending(kv => kv.Value.CreatedAt) // Newest first for allocation pre-emption
                .Select(kv => kv.Key)
                .ToList()
                .AsReadOnly();
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<Guid> GetPluginsWithActivatedDevices()
    {
        lock (storeLock)
        {
            return plugin2ActiveDevice
                .Where(kv => kv.Value.Activated)
                .Select(kv => kv.Key)
                .ToList()
                .AsReadOnly();
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        lock (storeLock)
        {
            var count = plugin2ActiveDevice.Count;
            plugin2ActiveDevice.Clear();
            logger.LogDebug("Clear: Removed {Count} active device entries", count);
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<Guid> GetPluginsWithDeviceId(string deviceId)
    {
        lock (storeLock)
        {
            return plugin2ActiveDevice
                .Where(kv => kv.Value.DeviceId == deviceId)
                .Select(kv => kv.Key)
                .ToList()
                .AsReadOnly();
        }
    }
}
