/*
 * Keeps a lock-guarded list of devices reported by the lens control service. It admits only
 * devices that pass the handled-by filter and the support checks (a Bluetooth address, or a serial
 * number with a hex VID/PID that policy does not block) and that are attached and online. Full
 * list replacements, attach, update and detach messages all change the list under one lock, and
 * most connection-service calls are deferred until the lock is released. After most changes, and
 * whenever the system audio device list changes, each tracked device is matched again against a
 * system audio device and then connected or disconnected. Disposal unsubscribes from the finder
 * event and resets the list, disconnecting every device it still held.
 */
using System.Globalization;
using CallControl.Services;
using CallControl.Utilities;
using LensControlService.LensServiceApi.Messages;
using Microsoft.Extensions.Logging;

namespace CallControl.Devices;

public sealed class LcsDeviceRepository : ILcsDeviceRepository, ILcsDeviceSnapshotProvider, IDisposable
{
    /// <summary>
    /// Every read and write of this list goes through lcsDevicesLock; UpsertDevice replaces an
    /// entry with a matching DeviceId rather than appending a second one.
    /// </summary>
    private readonly List<LcsDeviceDescriptor> lcsDevices = [];
    private readonly ISystemAudioDeviceFinder systemDeviceFinder;
    private readonly IDeviceConnectionService deviceConnectionService;
    private readonly IBlockedDevicePolicy blockedDevicePolicy;
    /// <summary>
    /// When false, IsSupportedHandledBy admits every device whatever providers it reports.
    /// </summary>
    private readonly bool isHandledByFilterEnabled;
    /// <summary>
    /// Entries are trimmed, blank ones dropped, and compared case-insensitively, so " Abc " and
    /// "abc" in the options collapse to one member.
    /// </summary>
    private readonly HashSet<string> supportedHandledBy;
    private readonly object lcsDevicesLock = new();
    private readonly ILogger<LcsDeviceRepository> logger;
    /// <summary>
    /// Zero until Dispose runs; it is swapped to 1 atomically so the disposal body executes only
    /// once.
    /// </summary>
    private int disposed;

    public LcsDeviceRepository(ISystemAudioDeviceFinder systemDeviceFinder, IDeviceConnectionService deviceConnectionService, IBlockedDevicePolicy blockedDevicePolicy, LcsDeviceFilterOptions lcsDeviceFilterOptions, ILogger<LcsDeviceRepository> logger)
    {
        this.logger = logger;
        this.deviceConnectionService = deviceConnectionService;
        this.systemDeviceFinder = systemDeviceFinder;
        this.blockedDevicePolicy = blockedDevicePolicy;
        this.isHandledByFilterEnabled = lcsDeviceFilterOptions.Enabled;
        this.supportedHandledBy = new HashSet<string>(
            lcsDeviceFilterOptions.SupportedHandledBy
                .Where(handledBy => !string.IsNullOrWhiteSpace(handledBy))
                .Select(handledBy => handledBy.Trim()),
            StringComparer.OrdinalIgnoreCase);

        // The handler can run on whichever thread raises the event, which is one reason every list
        // access takes the lock.
        systemDeviceFinder.SystemAudioDeviceListUpdated += UpdateAllDeviceConnectionStatus;
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so a second or concurrent Dispose sees 1 and
        // returns without disconnecting twice.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        logger.LogDebug("Disposing DeviceRepository");

        systemDeviceFinder.SystemAudioDeviceListUpdated -= UpdateAllDeviceConnectionStatus;
        // Unsubscribing first means a later system list change no longer triggers re-evaluation of
        // the devices being cleared here.
        this.Reset();

        GC.SuppressFinalize(this);
        logger.LogDebug("DeviceRepository disposed successfully");
    }

    public bool Any()
    {
        lock (this.lcsDevicesLock)
        {
            return lcsDevices.Count > 0;
        }
    }

    public void Reset()
    {
        List<string> deviceIdsToDisconnect;
        lock (this.lcsDevicesLock)
        {
            logger.LogInformation("Resetting device repository. Current device count: {Count}", lcsDevices.Count);
            // The IDs are copied under the lock so the disconnection requests below run without
            // holding it.
            deviceIdsToDisconnect = [.. lcsDevices.Select(d => d.DeviceId)];

            lcsDevices.Clear();
        }

        foreach (var deviceId in deviceIdsToDisconnect)
        {
            deviceConnectionService.RequestDeviceDisconnection(deviceId);
        }

        logger.LogInformation("Reset complete. Disconnected {Count} device(s)", deviceIdsToDisconnect.Count);
    }

    public IReadOnlyList<LcsDeviceDescriptor> GetDevices()
    {
        lock (this.lcsDevicesLock)
        {
            // Returns a copy of the list, so callers can enumerate it while the repository
            // changes; the descriptor objects themselves are shared, not cloned.
            return lcsDevices.ToList().AsReadOnly();
        }
    }

    /// <summary>
    /// Treats deviceList as the complete current set: it drops tracked devices that are missing or
    /// no longer valid, upserts each incoming device, then disconnects what was dropped and
    /// re-evaluates the remaining devices.
    /// </summary>
    public void SetDevices(DeviceList deviceList)
    {
        logger.LogInformation("Set device list requested. Device count: {DeviceCount}", deviceList.Devices.Count);
        List<string> deviceIdsToDisconnect = [];
        lock (this.lcsDevicesLock)
        {
            // Remove stale devices
            this.RemoveStaleDevices(deviceList, deviceIdsToDisconnect);
            this.RemoveLcsDevicesMovedToInvalidState(deviceList, deviceIdsToDisconnect);

            // Add new devices
            foreach (var device in deviceList.Devices)
            {
                var descriptor = LcsDeviceDescriptor.FromDevice(device);
                logger.LogInformation(
                    "Name: {ProductName} SystemName: {SystemName} DeviceId: {DeviceId} State: {State} Is Attached: {Attached} btMacAddress: {BluetoothAddress} serialNumber: {SerialNumber}",
                    device.ProductName,
                    device.SystemName,
                    device.DeviceId,
                    device.State,
                    device.Attached,
                    device.BluetoothAddress ?? string.Empty,
                    device.SerialNumber ?? string.Empty);
                // Invalid incoming devices that are not tracked are only logged and skipped;
                // tracked ones were already removed by the pass above.
                var wasUpserted = UpsertDevice(descriptor, "device list update", "device list addition");

                // Unlike the single-device handlers, this parent reconnection request is issued
                // while the lock is still held.
                if (wasUpserted && this.IsChildDevice(descriptor))
                {
                    logger.LogInformation("Device {ProductName} is a child device. Reconnecting parent...", descriptor.ProductName);
                    deviceConnectionService.RequestDeviceReconnection(descriptor.ParentId);
                }
            }
        }

        // Distinct leaves one disconnection request per ID even if both removal passes recorded
        // it.
        foreach (var deviceId in deviceIdsToDisconnect.Distinct())
        {
            deviceConnectionService.RequestDeviceDisconnection(deviceId);
        }

        // Runs after the disconnections, so only devices that survived the update are matched
        // against system audio devices.
        this.UpdateAllDeviceConnectionStatus();
    }

    /// <summary>
    /// Caller must hold lcsDevicesLock. Returns false and leaves the list untouched when validation
    /// fails, and true after a replace or append.
    /// </summary>
    private bool UpsertDevice(LcsDeviceDescriptor descriptor, string updateOperationContext, string addOperationContext)
    {
        if (!this.IsSupportedDeviceAndInValidState(descriptor, updateOperationContext))
        {
            logger.LogWarning("Device {SystemName} with DeviceId {DeviceId} is not in a valid state during device update. Skipping update.", descriptor.SystemName, descriptor.DeviceId);
            return false;
        }

        // Replacing at the found index keeps the device's position in the list.
        var existingIndex = lcsDevices.FindIndex(d => d.DeviceId == descriptor.DeviceId);
        if (existingIndex >= 0)
        {
            this.UpdateExistingDeviceInList(descriptor, existingIndex, updateOperationContext);
        }
        else
        {
            this.AddDeviceToList(descriptor, addOperationContext);
        }

        return true;
    }

    private void UpdateExistingDeviceInList(LcsDeviceDescriptor descriptor, int existingIndex, string operationContext)
    {
        lcsDevices[existingIndex] = descriptor;
        logger.LogInformation("Device updated during {Operation}: {DeviceInfo}", operationContext, FormatDeviceInfo(descriptor));
    }

    private void AddDeviceToList(LcsDeviceDescriptor descriptor, string operationContext)
    {
        lcsDevices.Add(descriptor);
        logger.LogInformation("Device added during {Operation}: {DeviceInfo}", operationContext, FormatDeviceInfo(descriptor));
    }

    /// <summary>
    /// Example: tracked IDs A and B with incoming IDs B and C removes A and queues it for
    /// disconnection; C is added later by the upsert loop.
    /// </summary>
    private void RemoveStaleDevices(DeviceList deviceList, List<string> deviceIdsToDisconnect)
    {
        logger.LogInformation(
            "Checking for stale devices to remove. Incoming device count: {DeviceCount}, Current repository count: {RepositoryCount}",
            deviceList.Devices.Count,
            lcsDevices.Count);
        HashSet<string> incomingDeviceIds = new(deviceList.Devices.Select(d => d.DeviceId));

        List<string> staleDeviceIds = [.. lcsDevices.Where(d => !incomingDeviceIds.Contains(d.DeviceId)).Select(d => d.DeviceId)];

        foreach (var deviceId in staleDeviceIds)
        {
            if (RemoveDeviceFromList(deviceId))
            {
                deviceIdsToDisconnect.Add(deviceId);
            }
        }
    }

    private void RemoveLcsDevicesMovedToInvalidState(DeviceList deviceList, List<string> deviceIdsToDisconnect)
    {
        // Iterates a copy because RemoveDeviceFromList mutates lcsDevices during the loop.
        var lcsDevicesSnapshot = lcsDevices.ToList();
        foreach (var lcsDevice in lcsDevicesSnapshot)
        {
            var matchedDevice = deviceList.Devices.FirstOrDefault(d => d.DeviceId == lcsDevice.DeviceId);
            if (matchedDevice is null)
            {
                // Devices absent from the incoming list were already handled by
                // RemoveStaleDevices.
                continue;
            }

            var descriptor = LcsDeviceDescriptor.FromDevice(matchedDevice);
            if (!IsSupportedDeviceAndInValidState(descriptor, "device list update"))
            {
                if (RemoveDeviceFromList(lcsDevice.DeviceId))
                {
                    deviceIdsToDisconnect.Add(lcsDevice.DeviceId);
                }
            }
        }
    }

    /// <summary>
    /// A device that fails validation is removed if tracked. A child device always triggers a
    /// parent reconnection, a removed device is disconnected, and any other outcome re-evaluates
    /// every tracked device.
    /// </summary>
    public void UpdateDevice(DeviceUpdated deviceUpdated)
    {
        var descriptor = LcsDeviceDescriptor.FromDevice(deviceUpdated.Device);
        logger.LogInformation("Device update requested: {DeviceInfo}", FormatDeviceInfo(descriptor));
        bool wasRemovedFromList;

        lock (this.lcsDevicesLock)
        {
            var wasUpdated = UpsertDevice(descriptor, "device update", "device update");
            // Short-circuit: removal is only attempted when the upsert rejected the device, so a
            // valid update never removes it.
            wasRemovedFromList = !wasUpdated && RemoveDeviceFromList(descriptor.DeviceId);
        }

        // Checked whether or not the device was accepted, so a rejected child still reconnects its
        // parent and is not itself disconnected.
        if (this.IsChildDevice(descriptor))
        {
            logger.LogInformation("Device {ProductName} is a child device. Reconnecting parent...", descriptor.ProductName);
            deviceConnectionService.RequestDeviceReconnection(descriptor.ParentId);
        }
        else if (wasRemovedFromList)
        {
            deviceConnectionService.RequestDeviceDisconnection(descriptor.DeviceId);
        }
        else
        {
            this.UpdateAllDeviceConnectionStatus();
        }
    }

    /// <summary>
    /// Follows the same rules as UpdateDevice, so an attach message for an invalid device also
    /// evicts an existing entry with that ID.
    /// </summary>
    public void AddDevice(DeviceAttached deviceAttached)
    {
        var descriptor = LcsDeviceDescriptor.FromDevice(deviceAttached.Device);
        logger.LogInformation("Device addition requested: {DeviceInfo}", FormatDeviceInfo(descriptor));
        bool wasRemovedFromList;

        lock (this.lcsDevicesLock)
        {
            var wasAdded = UpsertDevice(descriptor, "device attached", "device attached");
            wasRemovedFromList = !wasAdded && RemoveDeviceFromList(descriptor.DeviceId);
        }

        if (this.IsChildDevice(descriptor))
        {
            logger.LogInformation("Device {ProductName} is a child device. Reconnecting parent...", descriptor.ProductName);
            deviceConnectionService.RequestDeviceReconnection(descriptor.ParentId);
        }
        else if (wasRemovedFromList)
        {
            deviceConnectionService.RequestDeviceDisconnection(descriptor.DeviceId);
        }
        else
        {
            this.UpdateAllDeviceConnectionStatus();
        }
    }

    public void RemoveDevice(DeviceDetached deviceDetached)
    {
        bool wasRemoved;
        LcsDeviceDescriptor? deviceToRemove;
        lock (this.lcsDevicesLock)
        {
            // The descriptor is captured before removal because its ParentId is still needed after
            // it has left the list.
            deviceToRemove = lcsDevices.FirstOrDefault(d => d.DeviceId == deviceDetached.DeviceId);
            wasRemoved = RemoveDeviceFromList(deviceDetached.DeviceId);
        }

        // An unknown DeviceId changes nothing and sends no request; other devices are not
        // re-evaluated here.
        if (wasRemoved)
        {
            if (deviceToRemove is not null && this.IsChildDevice(deviceToRemove))
            {
                logger.LogInformation("Device {ProductName} is a child device. Reconnecting parent...", deviceToRemove.ProductName);
                deviceConnectionService.RequestDeviceReconnection(deviceToRemove.ParentId);
            }
            else
            {
                logger.LogInformation("Requesting disconnection for device with DeviceId {DeviceId}", deviceDetached.DeviceId);
                deviceConnectionService.RequestDeviceDisconnection(deviceDetached.DeviceId);
            }
        }
    }

    /// <summary>
    /// Caller must hold lcsDevicesLock. RemoveAll deletes every entry with the ID, so any
    /// duplicates are cleared together.
    /// </summary>
    private bool RemoveDeviceFromList(string deviceId)
    {
        logger.LogInformation("Device removal requested: DeviceId: {DeviceId}", deviceId);
        var removedCount = lcsDevices.RemoveAll(item => item.DeviceId == deviceId);
        logger.LogInformation("Removed {Count} device(s) with DeviceId {DeviceId}", removedCount, deviceId);
        return removedCount > 0;
    }

    /// <summary>
    /// Checks run in order: handled-by filter, device support, attachment, online state. The first
    /// failure logs its reason and returns false.
    /// </summary>
    private bool IsSupportedDeviceAndInValidState(LcsDeviceDescriptor descriptor, string operationContext)
    {
        if (!this.IsSupportedHandledBy(descriptor, operationContext))
        {
            return false;
        }

        if (!IsSupportedDevice((descriptor)))
        {
            logger.LogInformation("Device {SystemName} is not supported during {Operation}", descriptor.SystemName, operationContext);
            return false;
        }

        if (!descriptor.Attached)
        {
            logger.LogWarning("Device {SystemName} is not attached, skipping during {Operation}", descriptor.SystemName, operationContext);
            return false;
        }

        if (!descriptor.IsOnline)
        {
            logger.LogWarning(
                "Device {SystemName} is not online, which does not allow call control support during {Operation}",
                descriptor.SystemName,
                operationContext);
            return false;
        }

        return true;
    }

    private void UpdateDeviceConnectionStatus(string deviceId)
    {
        // Re-reads the device under the lock because the ID may have been collected before another
        // thread removed it.
        LcsDeviceDescriptor? deviceSnapshot = FindDeviceById(deviceId);
        if (deviceSnapshot is null)
        {
            logger.LogWarning("Device {DeviceId} is no longer tracked; skipping stale evaluation.", deviceId);
            return;
        }

        logger.LogDebug("Updating connection status for device {SystemName} with DeviceId {DeviceId}", deviceSnapshot.SystemName, deviceSnapshot.DeviceId);

        // A successful match connects the device to the found system device; any failure requests
        // disconnection, so a device with no audio endpoint is not left connected.
        var result = systemDeviceFinder.FindMatchingSystemDevice(deviceSnapshot);
        if (result.IsSuccess)
        {
            deviceConnectionService.RequestDeviceConnection(deviceSnapshot, result.Value);
        }
        else
        {
            deviceConnectionService.RequestDeviceDisconnection(deviceSnapshot.DeviceId);
        }
    }

    private LcsDeviceDescriptor? FindDeviceById(string deviceId)
    {
        lock (this.lcsDevicesLock)
        {
            return lcsDevices.FirstOrDefault(d => d.DeviceId == deviceId);
        }
    }

    /// <summary>
    ///  Ensures all devices are connected/disconnected as needed
    /// </summary>
    private void UpdateAllDeviceConnectionStatus()
    {
        logger.LogInformation("Re-evaluating devices connection.");
        List<string> deviceIds;
        lock (this.lcsDevicesLock)
        {
            // Only IDs are copied under the lock; the finder and connection-service calls then run
            // outside it, once per device.
            deviceIds = [.. lcsDevices.Select(d => d.DeviceId)];
        }

        foreach (var deviceId in deviceIds)
        {
            this.UpdateDeviceConnectionStatus(deviceId);
        }
    }

    /// <summary>
    /// Builds the single-line device summary used in log messages.
    /// </summary>
    private static string FormatDeviceInfo(LcsDeviceDescriptor descriptor)
    {
        return $"DeviceId={descriptor.DeviceId} Name={descriptor.ProductName} SystemName={descriptor.SystemName} " +
               $"IsOnline={descriptor.IsOnline} Attached={descriptor.Attached} " +
               $"BT={descriptor.BluetoothAddress} SN={descriptor.SerialNumber} " +
               $"VID={descriptor.Vid} PID={descriptor.DevicePid} " +
               $"DeviceType={descriptor.DeviceType} HandledBy=[{string.Join(",", descriptor.HandledByProviders)}] " +
               $"ConnectionTime={descriptor.LastAttachedUtc}";
    }

    /// <summary>
    /// Filter disabled: every device passes. Enabled with no configured values: none pass. A device
    /// with no providers fails. Otherwise the device passes if any provider is in the configured
    /// set.
    /// </summary>
    private bool IsSupportedHandledBy(LcsDeviceDescriptor descriptor, string operationContext)
    {
        if (!this.isHandledByFilterEnabled)
        {
            return true;
        }

        if (this.supportedHandledBy.Count == 0)
        {
            logger.LogWarning(
                "No supported handled_by values are configured. Skipping device {SystemName} during {Operation}",
                descriptor.SystemName,
                operationContext);
            return false;
        }

        if (descriptor.HandledByProviders.Count == 0)
        {
            logger.LogInformation(
                "Device {SystemName} has no handled_by values during {Operation}. Skipping device.",
                descriptor.SystemName,
                operationContext);
            return false;
        }

        // Matching uses the set's case-insensitive comparer, but the device's own values are not
        // trimmed. Example: configured {"abc"} and providers ["X","ABC"] pass.
        if (descriptor.HandledByProviders.Any(handledBy => this.supportedHandledBy.Contains(handledBy)))
        {
            return true;
        }

        logger.LogInformation(
            "Device {SystemName} has unsupported handled_by values [{HandledBy}] during {Operation}. Supported values: [{SupportedHandledBy}]",
            descriptor.SystemName,
            string.Join(", ", descriptor.HandledByProviders),
            operationContext,
            string.Join(", ", this.supportedHandledBy));
        return false;
    }

    /// <summary>
    /// A non-empty Bluetooth address alone makes a device supported, skipping the VID/PID and
    /// block-policy checks. Otherwise a serial number is required, VID and PID must parse as hex
    /// integers, and the pair must not be blocked.
    /// </summary>
    private bool IsSupportedDevice(LcsDeviceDescriptor descriptor)
    {
        if (!string.IsNullOrEmpty(descriptor.BluetoothAddress))
        {
            return true;
        }

        if (string.IsNullOrEmpty(descriptor.SerialNumber))
        {
            return false;
        }

        // NumberStyles.HexNumber rejects a "0x" prefix, and more than eight hex digits overflow
        // int, so values like "0x1A" or "123456789" fail here.
        if (!int.TryParse(descriptor.Vid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        if (!int.TryParse(descriptor.DevicePid, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        if (this.blockedDevicePolicy.IsBlocked(descriptor.Vid, descriptor.DevicePid))
        {
            logger.LogInformation(
                "Device {SystemName} with VID {Vid} and PID {Pid} is blocked by policy.",
                descriptor.SystemName,
                descriptor.Vid,
                descriptor.DevicePid);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Any non-empty ParentId marks a child device, whose changes are handled by reconnecting the
    /// parent instead of the device itself.
    /// </summary>
    private bool IsChildDevice(LcsDeviceDescriptor device)
    {
        return !string.IsNullOrEmpty(device.ParentId);
    }
}
