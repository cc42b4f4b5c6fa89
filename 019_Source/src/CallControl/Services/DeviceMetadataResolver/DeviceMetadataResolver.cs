using System.Globalization;
using CallControl.ActiveDevices;
using CallControl.Devices;
using CallControl.Softphones;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Services.DeviceMetadataResolver;

/// <summary>
/// Resolves device metadata using a hybrid strategy:
/// - Uses existing firmware-provided active device metadata when available
/// - Falls back to LCS-provided device metadata when firmware data is missing
/// </summary>
public sealed class DeviceMetadataResolver : IDeviceMetadataResolver
{
    private readonly ILogger<DeviceMetadataResolver> logger;
    private readonly IActiveDeviceStore activeDeviceStore;

    public DeviceMetadataResolver(ILogger<DeviceMetadataResolver> logger, IActiveDeviceStore activeDeviceStore)
    {
        this.logger = logger;
        this.activeDeviceStore = activeDeviceStore;
    }

    /// <summary>
    /// Resolves device metadata using a hybrid strategy: tries to use firmware-provided data from existing ActiveDevice entries first,
    /// then falls back to LCS-provided device data when needed.
    /// </summary>
    /// <param name="pluginId">The plugin ID to resolve metadata for.</param>
    /// <param name="lcsDeviceDesc">The LCS device descriptor providing fallback metadata.</param>
    /// <returns>
    /// A <see cref="Result{T}"/> indicating success or failure.
    /// </returns>
    public Result<string> ResolveMetadata(Guid pluginId, LcsDeviceDescriptor lcsDeviceDesc)
    {
        // Any exception, from the store or from a resolver, becomes a failure result instead of
        // propagating, so callers must check the result. A throw before SetActiveDevice leaves the
        // store unchanged.
        try
        {
            //
            // Retrieve existing firmware-provided active device metadata (if any)
            //
            ActiveAudioDeviceInfo? existing = activeDeviceStore.GetActiveDevice(pluginId);

            // Resolve DevicePath using hybrid strategy: existing ActiveDevice metadata first, then LCS metadata
            string devicePath = ResolveDevicePath(pluginId, lcsDeviceDesc, existing);

            // Resolve DevicePid  using hybrid strategy: existing ActiveDevice metadata first, then LCS metadata
            uint devicePid = ResolveDevicePid(pluginId, lcsDeviceDesc, existing);

            // Resolve SerialNumber  using hybrid strategy: existing ActiveDevice metadata first, then LCS metadata
            string serialNumber = ResolveSerialNumber(pluginId, lcsDeviceDesc, existing);

            //
            // Build hybrid metadata
            //
            ActiveAudioDeviceInfo activeDevice = new()
            {
                PluginId = pluginId,
                DeviceName = string.IsNullOrEmpty(existing?.DeviceName) ? lcsDeviceDesc.SystemName : existing.DeviceName,
                DeviceId = lcsDeviceDesc.DeviceId,
                DevicePath = devicePath,
                DevicePid = devicePid,
                SerialNumber = serialNumber,
                Activated = false,
            };

            //
            // Store hybrid metadata in ActiveDeviceStore (update or add)
            //
            activeDeviceStore.SetActiveDevice(pluginId, activeDevice);

            // Each field comes from the stored entry when it has a usable value, otherwise from
            // the LCS descriptor, so one entry can mix both sources. DeviceId always comes from
            // the descriptor, and Activated is always written as false, even if the previous entry
            // had it set.
            logger.LogInformation("ResolveMetadata() Resolved active audio device for PluginId: {PluginName}: DeviceName: {DeviceName}, DeviceId: {DeviceId}, DevicePath: {DevicePath}, DevicePid: {DevicePid}, SerialNumber: {SerialNumber}", PluginGuid.ToDisplayName(pluginId), activeDevice.DeviceName, activeDevice.DeviceId, activeDevice.DevicePath, activeDevice.DevicePid, activeDevice.SerialNumber);
            // Success carries no value; the resolved metadata is only reachable through the active
            // device store.
            return Result<string>.Success();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "ResolveMetadata() Exception occurred for plugin {PluginName}", PluginGuid.ToDisplayName(pluginId));
            // The failure text uses the raw plugin Guid, while the log line above uses its display
            // name.
            return Result<string>.Failure($"Failed to resolve metadata for plugin {pluginId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves the device path, preferring existing active device metadata over LCS-provided data.
    /// </summary>
    /// <param name="pluginId">The plugin ID.</param>
    /// <param name="lcsDevice">The LCS device descriptor.</param>
    /// <param name="existingDevice">The existing active device metadata, if any.</param>
    /// <returns>The resolved device path.</returns>
    private string ResolveDevicePath(Guid pluginId, LcsDeviceDescriptor lcsDevice, ActiveAudioDeviceInfo? existingDevice)
    {
        // Prefer existing firmware metadata if available
        if (existingDevice is not null && !string.IsNullOrEmpty(existingDevice.DevicePath))
        {
            // An empty stored path counts as missing. The LCS path is then returned as is, even
            // when it is itself empty or null.
            logger.LogDebug("ResolveDevicePath() Using existing device path {Path} for plugin {PluginId}", existingDevice.DevicePath, pluginId);
            return existingDevice.DevicePath;
        }

        // Fallback to LCS-provided path if no existing firmware metadata
        logger.LogDebug("ResolveDevicePath() Using LCS device path {Path} for plugin {PluginId}", lcsDevice.DevicePath, pluginId);
        return lcsDevice.DevicePath;
    }

    /// <summary>
    /// Resolves the device PID, preferring existing active device metadata over LCS-provided data.
    /// </summary>
    /// <param name="pluginId">The plugin ID.</param>
    /// <param name="lcsDevice">The LCS device descriptor.</param>
    /// <param name="existingDevice">The existing active device metadata, if any.</param>
    /// <returns>The resolved device PID.</returns>
    private uint ResolveDevicePid(Guid pluginId, LcsDeviceDescriptor lcsDevice, ActiveAudioDeviceInfo? existingDevice)
    {
        // Prefer existing firmware metadata if available
        if (existingDevice is not null && existingDevice.DevicePid != 0)
        {
            // A stored PID of 0 counts as missing and always falls through to the LCS value.
            logger.LogDebug("ResolveDevicePid() Using existing device PID {DevicePid} for plugin {PluginId}", existingDevice.DevicePid, pluginId);
            return existingDevice.DevicePid;
        }

        // Fallback to LCS-provided PID if no existing firmware metadata
        if (uint.TryParse(lcsDevice.DevicePid, NumberStyles.HexNumber, null, out uint lcsPid))
        {
            // The LCS PID is parsed as hex without a "0x" prefix, so "1A" gives 26 while "0x1A",
            // null, or anything above FFFFFFFF fails.
            logger.LogDebug("ResolveDevicePid() Using LCS provided device PID {DevicePid} for plugin {PluginId}", lcsPid, pluginId);
            return lcsPid;
        }
        else
        {
            logger.LogWarning("ResolveDevicePid() Failed to parse LCS provided device PID {DevicePid} for plugin {PluginId}. Setting PID to 0.", lcsDevice.DevicePid, pluginId);
            // 0 is also the value treated as missing above, so the next resolve for this plugin
            // tries the LCS PID again.
            return 0;
        }
    }

    /// <summary>
    /// Resolves the device serial number, preferring existing active device metadata over LCS-provided data.
    /// </summary>
    /// <param name="pluginId">The plugin ID.</param>
    /// <param name="lcsDevice">The LCS device descriptor.</param>
    /// <param name="existingDevice">The existing active device metadata, if any.</param>
    /// <returns>The resolved serial number.</returns>
    private string ResolveSerialNumber(Guid pluginId, LcsDeviceDescriptor lcsDevice, ActiveAudioDeviceInfo? existingDevice)
    {
        // Prefer existing firmware metadata if available
        if (existingDevice is not null && !string.IsNullOrEmpty(existingDevice.SerialNumber))
        {
            // Same rule as the device path: an empty stored serial counts as missing, and the LCS
            // value is returned unchecked.
            logger.LogDebug("ResolveSerialNumber() Using existing device serial number {SerialNumber} for plugin {PluginId}", existingDevice.SerialNumber, pluginId);
            return existingDevice.SerialNumber;
        }

        // Fallback to LCS-provided serial number if no existing firmware metadata
        logger.LogDebug("ResolveSerialNumber() Using LCS device serial number {SerialNumber} for plugin {PluginId}", lcsDevice.SerialNumber, pluginId);
        return lcsDevice.SerialNumber;
    }
}
