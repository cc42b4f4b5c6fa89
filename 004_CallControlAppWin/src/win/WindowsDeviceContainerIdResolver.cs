/*
 * Maps a device descriptor to the Windows container ID of its device node, never throwing once the
 * descriptor is non-null. TryResolveContainerId picks the USB or Bluetooth path, each of which
 * produces a PnP device instance ID, either built from the hardware identity or found by searching
 * the machine's instance IDs. TryGetContainerIdForInstance then locates the device node through
 * ISystemDevicesConfigManager, reads its container property and discards values listed in
 * NonUniqueContainerIds. Missing identity, a missing node or property, or any exception all yield
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CallControl.Devices;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Win;

/// <summary>
/// Resolves the Windows DEVPKEY_Device_ContainerId of an LCS device descriptor
/// by querying the device configuration manager on this machine.
/// 
/// Resolution strategy:
/// - USB transport (descriptor has Vid/PID + SerialNumber): "USB\VID_XXXX&amp;PID_XXXX\SERIAL"
/// - Bluetooth transport (descriptor has BluetoothAddress): found by scanning the device
///   instance IDs for one containing the normalized bluetooth address.
/// </summary>
public sealed class WindowsDeviceContainerIdResolver : IDeviceContainerIdResolver
{
    private readonly ISystemDevicesConfigManager configManager;
    private readonly ILogger<WindowsDeviceContainerIdResolver> logger;

    public WindowsDeviceContainerIdResolver(ILogger<WindowsDeviceContainerIdResolver> logger)
        : this(new WinSystemDevicesConfigManager(), logger) { }

    /// <summary>
    /// Accepts any ISystemDevicesConfigManager; the public constructor supplies
    /// WinSystemDevicesConfigManager.
    /// </summary>
    internal WindowsDeviceContainerIdResolver(
        ISystemDevicesConfigManager configManager,
        ILogger<WindowsDeviceContainerIdResolver> logger)
    {
        this.configManager = configManager;
        this.logger = logger;
    }

    public Guid? TryResolveContainerId(LcsDeviceDescriptor lcsDevice)
    {
        ArgumentNullException.ThrowIfNull(lcsDevice);

        try
        {
            // HasUsbConnection alone chooses the path; a USB descriptor that fails to resolve does
            // not fall back to the Bluetooth search.
            return lcsDevice.HasUsbConnection
                ? TryResolveUsbContainerId(lcsDevice)
                : TryResolveBluetoothContainerId(lcsDevice);
        }
        catch (Exception ex)
        {
            // Resolution is best-effort by contract; surface it at Warning so a broken registry read is diagnosable.
            logger.LogWarning(ex, "TryResolveContainerId - Unexpected error resolving Container ID for device {DeviceId}", lcsDevice.DeviceId);
            return null;
        }
    }

    private Guid? TryResolveUsbContainerId(LcsDeviceDescriptor lcsDevice)
    {
        // Both IDs must parse as hex and a serial number must be present; a null or non-hex Vid or
        // Pid makes TryParseHex return false.
        if (!TryParseHex(lcsDevice.Vid, out int vid) ||
            !TryParseHex(lcsDevice.DevicePid, out int pid) ||
            string.IsNullOrEmpty(lcsDevice.SerialNumber))
        {
            logger.LogDebug("TryResolveUsbContainerId - Insufficient USB hardware identity for device {DeviceId} (Vid={Vid}, Pid={Pid})",
                lcsDevice.DeviceId, lcsDevice.Vid, lcsDevice.DevicePid);
            return null;
        }

        // Example: Vid "a1" and Pid "2b" become VID_00A1 and PID_002B, upper-case and zero-padded
        // to four digits; the serial number is inserted unchanged.
        string instanceId = $"USB\\VID_{vid:X4}&PID_{pid:X4}\\{lcsDevice.SerialNumber}";

        return TryGetContainerIdForInstance(instanceId, lcsDevice.DeviceId);
    }

    private Guid? TryResolveBluetoothContainerId(LcsDeviceDescriptor lcsDevice)
    {
        if (string.IsNullOrEmpty(lcsDevice.BluetoothAddress))
        {
            return null;
        }

        string normalizedAddress = NormalizeBluetoothAddress(lcsDevice.BluetoothAddress);
        // An address of only "BTH:" or colons normalizes to an empty string, which every instance
        // ID would contain, so it is rejected here.
        if (string.IsNullOrEmpty(normalizedAddress))
        {
            return null;
        }

        string? instanceId = FindDeviceInstanceIdContaining(normalizedAddress);
        if (instanceId is null)
        {
            logger.LogDebug("TryResolveBluetoothContainerId - No PnP device instance found containing address {Address} for device {DeviceId}",
                normalizedAddress, lcsDevice.DeviceId);
            return null;
        }

        return TryGetContainerIdForInstance(instanceId, lcsDevice.DeviceId);
    }

    private Guid? TryGetContainerIdForInstance(string instanceId, string lcsDeviceId)
    {
        // Null means no device node has this instance ID on the machine, kept apart in the logs
        // from a node that lacks the container property.
        uint? devInst = configManager.LocateDevNode(instanceId);
        if (devInst is null)
        {
            logger.LogDebug("TryGetContainerIdForInstance - No device node found for instance '{InstanceId}' (LCS device {DeviceId})",
                instanceId, lcsDeviceId);
            return null;
        }

        Guid? containerId = configManager.GetContainerId(devInst.Value);
        if (containerId is null)
        {
            logger.LogDebug("TryGetContainerIdForInstance - Container ID property unavailable for instance '{InstanceId}' (LCS device {DeviceId})",
                instanceId, lcsDeviceId);
            return null;
        }

        // These values do not single out one device container, so they are treated as unresolved.
        if (NonUniqueContainerIds.Contains(containerId.Value))
        {
            logger.LogDebug("TryGetContainerIdForInstance - Instance '{InstanceId}' (LCS device {DeviceId}) reported a non-unique Container ID {ContainerId}; ignoring",
                instanceId, lcsDeviceId, containerId);
            return null;
        }

        logger.LogInformation("TryGetContainerIdForInstance - Resolved ContainerId={ContainerId} from device instance '{InstanceId}' (LCS device {DeviceId})",
            containerId, instanceId, lcsDeviceId);

        return containerId;
    }

    private string? FindDeviceInstanceIdContaining(string substring)
    {
        // Matching ignores case, and the first match in the config manager's enumeration order
        // wins; any other instance IDs containing the address are not considered.
        return configManager.GetDeviceInstanceIds()
            .FirstOrDefault(id => id.Contains(substring, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Normalizes a Bluetooth address into the bare upper-case hex string used in
    /// Windows device instance IDs (e.g. "BTH:00:11:22:AA:BB:CC" -> "001122AABBCC").
    /// </summary>
    internal static string NormalizeBluetoothAddress(string bluetoothAddress)
    {
        string address = bluetoothAddress;
        if (address.StartsWith("BTH:", StringComparison.OrdinalIgnoreCase))
        {
            address = address[4..];
        }

        // The "BTH:" prefix is stripped regardless of case, but only colons are removed as
        // separators; hyphens or other characters stay in the result.
        return address.Replace(":", string.Empty).ToUpperInvariant();
    }

    internal static bool TryParseHex(string? value, out int result)
    {
        // Surrounding whitespace is allowed but a sign is not; a null or empty string returns
        // false with result 0.
        return int.TryParse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result);
    }

    private static readonly HashSet<Guid> NonUniqueContainerIds = new HashSet<Guid>
    {
        Guid.Empty,
        new Guid("00000000-0000-0000-FFFF-FFFFFFFFFFFF")
    };
}
