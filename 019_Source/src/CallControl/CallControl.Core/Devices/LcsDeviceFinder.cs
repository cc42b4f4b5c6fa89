/*
 * Picks one LCS device descriptor from the current snapshot by name, by serial number or by
 * connection type, and returns either that descriptor or an error string. Each public method reads
 * a fresh snapshot, rejects a null or empty one, hands it to a private matcher and turns a null
 * match into a logged warning. Whether a device is connected is asked of the connection service
 * one device ID at a time. Name lookups fall back to container IDs and system audio friendly
 * names, and connection-type lookups rank devices by LastAttachedUtc and may swap in a child's
 * parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallControl.Services;
using CallControl.Softphones;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Devices;

/// <summary>
/// Provides methods to find and match LCS devices with system audio devices.
/// </summary>
/// <param name="deviceSnapshotProvider">The snapshot source for known LCS devices.</param>
/// <param name="deviceConnectionService">The service responsible for managing device connections.</param>
/// <param name="containerIdResolver">The resolver used to recover LCS container IDs.</param>
/// <param name="systemAudioDeviceFinder">The finder used to resolve system audio devices by container ID.</param>
/// <param name="logger">The logger instance for logging information and errors.</param>
public sealed class LcsDeviceFinder(
    ILcsDeviceSnapshotProvider deviceSnapshotProvider,
    IDeviceConnectionService deviceConnectionService,
    IDeviceContainerIdResolver containerIdResolver,
    ISystemAudioDeviceFinder systemAudioDeviceFinder,
    ILogger<LcsDeviceFinder> logger) : ILcsDeviceFinder
{
    /// <summary>
    /// Each dependency is null-checked once here, so a missing one throws at construction rather
    /// than on first use.
    /// </summary>
    private readonly ILcsDeviceSnapshotProvider deviceSnapshotProvider = deviceSnapshotProvider ?? throw new ArgumentNullException(nameof(deviceSnapshotProvider));
    private readonly IDeviceConnectionService deviceConnectionService = deviceConnectionService ?? throw new ArgumentNullException(nameof(deviceConnectionService));
    private readonly IDeviceContainerIdResolver containerIdResolver = containerIdResolver ?? throw new ArgumentNullException(nameof(containerIdResolver));
    private readonly ISystemAudioDeviceFinder systemAudioDeviceFinder = systemAudioDeviceFinder ?? throw new ArgumentNullException(nameof(systemAudioDeviceFinder));
    private readonly ILogger<LcsDeviceFinder> logger = logger ?? throw new ArgumentNullException(nameof(logger));

    /// <summary>
    /// Finds the system audio device that matches the specified device name.
    /// </summary>
    public Result<LcsDeviceDescriptor, string> FindConnectedDeviceByName(string deviceName)
    {
        var devices = this.deviceSnapshotProvider.GetDevices();
        // The null-conditional makes a null snapshot give null, which is not true, so a null list
        // and an empty list both take this error path.
        if (devices?.Any() != true)
        {
            const string errorMessage = "LCS device list is empty";
            logger.LogWarning("FindConnectedDeviceByName: {Error}", errorMessage);
            // The plain string becomes the method's result through an implicit conversion to the
            // result type.
            return errorMessage;
        }

        var lcsDevice = this.FindConnectedDeviceByName(devices, deviceName);
        if (lcsDevice is null)
        {
            // The message lists the SystemName of every device in the snapshot, including
            // disconnected ones and empty names.
            var errorMessage = $"No connected LCS device matches name '{deviceName}' in LCS device list: [{string.Join(", ", devices.Select(d => d.SystemName))}]";
            logger.LogWarning("FindConnectedDeviceByName: {Error}", errorMessage);
            return errorMessage;
        }

        return lcsDevice;
    }

    /// <summary>
    /// Finds the system audio device that matches the specified device serial number.
    /// </summary>
    public Result<LcsDeviceDescriptor, string> FindConnectedDeviceBySerialNumber(string serialNumber)
    {
        var devices = this.deviceSnapshotProvider.GetDevices();
        if (devices?.Any() != true)
        {
            const string errorMessage = "LCS device list is empty";
            this.logger.LogWarning("FindConnectedDeviceBySerialNumber: {Error}", errorMessage);
            return errorMessage;
        }

        var lcsDevice = this.FindConnectedDeviceBySerialNumber(devices, serialNumber);
        if (lcsDevice is null)
        {
            var errorMessage = $"No connected LCS device matches serial number '{serialNumber}'";
            this.logger.LogWarning("FindConnectedDeviceBySerialNumber: {Error}", errorMessage);
            return errorMessage;
        }

        return lcsDevice;
    }

    /// <summary>
    /// Finds the system audio device that matches the specified device connection type.
    /// </summary>
    public Result<LcsDeviceDescriptor, string> FindLastConnectedDeviceByConnectionType(SupportedDeviceConnectionType connectionType)
    {
        var devices = this.deviceSnapshotProvider.GetDevices();
        if (devices?.Any() != true)
        {
            const string errorMessage = "LCS device list is empty";
            logger.LogWarning("FindLastConnectedDeviceByConnectionType: {Error}", errorMessage);
            return errorMessage;
        }

        // Any connection type other than USB or Bluetooth falls through to the general lookup,
        // which does not filter by transport.
        var lcsDevice = connectionType switch
        {
            SupportedDeviceConnectionType.USB => this.FindLastConnectedUsbDevice(devices),
            SupportedDeviceConnectionType.Bluetooth => this.FindLastConnectedBluetoothDevice(devices),
            _ => this.FindLastConnectedDevice(devices)
        };

        if (lcsDevice is null)
        {
            var errorMessage = $"No available LCS device found for connection type '{connectionType}'";
            logger.LogWarning("FindLastConnectedDeviceByConnectionType: {Error}", errorMessage);
            return errorMessage;
        }

        return lcsDevice;
    }

    private LcsDeviceDescriptor? FindConnectedDeviceByName(IEnumerable<LcsDeviceDescriptor> devices, string deviceName)
    {
        // The connected subset is materialized once, so IsDeviceConnected runs once per device and
        // the same list serves both the name pass and the container-ID fallback.
        var connectedDevices = devices.Where(lcsDevice => this.deviceConnectionService.IsDeviceConnected(lcsDevice.DeviceId)).ToList();
        // The requested name must contain the device's SystemName, not the reverse; for example
        // "Speakers (Model X)" matches a SystemName of "Model X". Empty names are skipped because
        // every string contains the empty string, and the first match in snapshot order wins.
        var nameMatchDevice = connectedDevices.FirstOrDefault(
            lcsDevice => !string.IsNullOrEmpty(lcsDevice.SystemName)
                      && deviceName.Contains(lcsDevice.SystemName, StringComparison.OrdinalIgnoreCase));
        return nameMatchDevice ?? this.FindConnectedDeviceByContainerId(connectedDevices, deviceName);
    }

    /// <summary>
    /// For each connected device in order, a missing container ID or a failed system lookup just
    /// moves on to the next device, and null comes back only when none of them yields a friendly
    /// name contained in the requested name.
    /// </summary>
    private LcsDeviceDescriptor? FindConnectedDeviceByContainerId(IEnumerable<LcsDeviceDescriptor> connectedDevices, string deviceName)
    {
        foreach (var lcsDevice in connectedDevices)
        {
            var containerId = this.containerIdResolver.TryResolveContainerId(lcsDevice);
            if (containerId is null)
            {
                continue;
            }

            var findResult = this.systemAudioDeviceFinder.FindMatchingSystemDeviceByContainerId(containerId.Value);
            if (findResult.IsFailure)
            {
                continue;
            }

            // The same containment rule as the SystemName pass is applied, here to the friendly
            // name of the system audio device.
            var friendlyName = findResult.Value.GetDeviceInterfaceFriendlyName();
            if (!string.IsNullOrEmpty(friendlyName) && deviceName.Contains(friendlyName, StringComparison.OrdinalIgnoreCase))
            {
                this.logger.LogInformation(
                    "FindConnectedDeviceByName - Name match failed for '{DeviceName}'; matched via Container ID fallback to LCS device {DeviceId} (ContainerId={ContainerId})",
                    deviceName, lcsDevice.DeviceId, containerId);
                return lcsDevice;
            }
        }

        return null;
    }

    private LcsDeviceDescriptor? FindConnectedDeviceBySerialNumber(
        IEnumerable<LcsDeviceDescriptor> devices,
        string serialNumber)
    {
        // The serial number must equal the requested one ignoring case, and the connection check
        // comes last, so it runs only for devices whose serial already matches.
        return devices.FirstOrDefault(
            lcsDevice =>
            !string.IsNullOrEmpty(lcsDevice.SerialNumber) &&
            string.Equals(lcsDevice.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase) &&
            this.deviceConnectionService.IsDeviceConnected(lcsDevice.DeviceId));
    }

    private LcsDeviceDescriptor? FindLastConnectedBluetoothDevice(IEnumerable<LcsDeviceDescriptor> devices)
    {
        // Bluetooth candidates are connected devices with a Bluetooth address and no USB
        // connection detail. The newest LastAttachedUtc wins, and since the sort is stable, ties
        // go to the earlier device in the snapshot.
        return devices
            .Where(lcsDevice => !lcsDevice.HasUsbConnection &&
                                !string.IsNullOrEmpty(lcsDevice.BluetoothAddress))
            .Where(lcsDevice => deviceConnectionService.IsDeviceConnected(lcsDevice.DeviceId))
            .OrderByDescending(d => d.LastAttachedUtc)
            .FirstOrDefault();
    }

    private LcsDeviceDescriptor? FindLastConnectedUsbDevice(IEnumerable<LcsDeviceDescriptor> devices)
    {
        // The child candidate is found over the whole snapshot and then weighed against the parent
        // candidate below.
        var lastConnectChildDevice = this.FindLastConnectedChildDevice(devices);

        // A USB parent candidate needs a USB connection detail, a serial number, no ParentId and a
        // connected state of its own.
        var lastConnectedParentDevice = devices
            .Where(lcsDevice =>
                lcsDevice.HasUsbConnection &&
                !string.IsNullOrEmpty(lcsDevice.SerialNumber) &&
                string.IsNullOrEmpty(lcsDevice.ParentId) && 
                this.deviceConnectionService.IsDeviceConnected(lcsDevice.DeviceId))
            .OrderByDescending(d => d.LastAttachedUtc)
            .FirstOrDefault();

        return this.FindLastConnectedParentDevice(devices, lastConnectChildDevice, lastConnectedParentDevice);
    }

    private LcsDeviceDescriptor? FindLastConnectedDevice(IEnumerable<LcsDeviceDescriptor> devices)
    {
        var lastConnectChildDevice = this.FindLastConnectedChildDevice(devices);
        // Unlike the USB path, there is no ParentId or transport filter here, so any connected
        // device with a SystemName can be the candidate.
        var lastConnectedParentDevice = devices.Where(
                lcsDevice => !string.IsNullOrEmpty(lcsDevice.SystemName) && this.deviceConnectionService.IsDeviceConnected(lcsDevice.DeviceId))
            .OrderByDescending(d => d.LastAttachedUtc)
            .FirstOrDefault();

        return this.FindLastConnectedParentDevice(devices, lastConnectChildDevice, lastConnectedParentDevice);
    }

    /// <summary>
    /// A child qualifies when its ParentId is reported connected; the child's own DeviceId is never
    /// checked.
    /// </summary>
    private LcsDeviceDescriptor? FindLastConnectedChildDevice(IEnumerable<LcsDeviceDescriptor> devices) => devices
        .Where(lcsDevice => !string.IsNullOrEmpty(lcsDevice.ParentId) && this.deviceConnectionService.IsDeviceConnected(lcsDevice.ParentId))
        .OrderByDescending(d => d.LastAttachedUtc)
        .FirstOrDefault();

    /// <summary>
    /// Only when both candidates exist and the child attached strictly later does the child's
    /// parent replace the parent candidate. Example: parent candidate attached at T, child at T+5
    /// gives the child's parent; child at T-5 gives the parent candidate. A child found with no
    /// parent candidate still yields null.
    /// </summary>
    private LcsDeviceDescriptor? FindLastConnectedParentDevice(IEnumerable<LcsDeviceDescriptor> devices, LcsDeviceDescriptor? lastConnectChildDevice, LcsDeviceDescriptor? lastConnectedParentDevice)
    {
        if (lastConnectChildDevice != null && lastConnectedParentDevice != null)
        {
            if (lastConnectChildDevice.LastAttachedUtc > lastConnectedParentDevice.LastAttachedUtc)
            {
                // The parent is looked up by an exact, case-sensitive DeviceId match across the
                // whole snapshot without the earlier filters, and the result is null if no device
                // has that ID.
                return devices.FirstOrDefault(d => d.DeviceId == lastConnectChildDevice.ParentId);
            }
        }

        return lastConnectedParentDevice;
    }
}
