/*
 * Keeps a lock-guarded list of system audio capture devices, seeded from the watcher at
 * construction and then kept current by the watcher's attach and detach callbacks, which raise
 * SystemAudioDeviceListUpdated only when the list actually changes. Lookups match an LCS device
 * descriptor to one tracked device, first by a case-insensitive friendly-name substring and then
 * by Container ID. Every read or write of the list takes systemAudioDevicesLock, and events and
 * device disposal run after the lock is released. Dispose unhooks the watcher and empties the
 * list, and only its first call does anything.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CallControl.Utilities;
using Microsoft.Extensions.Logging;

namespace CallControl.Devices;

/// <summary>
/// Discovers, tracks, and matches system audio (capture) devices as they are
/// attached and detached, and answers lookups against the current device list.
/// </summary>
public class SystemAudioDeviceRepository : ISystemAudioDeviceFinder, ISystemAudioDeviceListener, IDisposable
{
    private readonly ISystemAudioDeviceWatcher systemAudioDeviceWatcher;
    private readonly IDeviceContainerIdResolver containerIdResolver;
    private readonly ILogger<SystemAudioDeviceRepository> logger;
    /// <summary>
    /// Set to 1 by the first Dispose call through Interlocked.Exchange, so later or concurrent
    /// calls return early.
    /// </summary>
    private int disposed;

    /// <summary>
    /// Fired when the set of system audio devices changes.
    /// </summary>
    public event Action? SystemAudioDeviceListUpdated;

    private readonly object systemAudioDevicesLock = new();
    /// <summary>
    /// Holds at most one device per GetSystemAudioDeviceId value, because InsertAudioDevice rejects
    /// duplicates.
    /// </summary>
    private List<ISystemAudioDevice> systemAudioDevices = new();

    /// <summary>
    /// Creates the repository, seeds it with the current capture devices, and
    /// subscribes to attach/detach notifications from the watcher.
    /// </summary>
    public SystemAudioDeviceRepository(ISystemAudioDeviceWatcher systemAudioDeviceWatcher, IDeviceContainerIdResolver containerIdResolver, ILogger<SystemAudioDeviceRepository> logger)
    {
        this.systemAudioDeviceWatcher = systemAudioDeviceWatcher;
        this.containerIdResolver = containerIdResolver;
        this.logger = logger;

        IEnumerable<ISystemAudioDevice> initialCaptureDevices;
        // A failing watcher query is logged and the repository starts empty instead of failing
        // construction.
        try
        {
            initialCaptureDevices = systemAudioDeviceWatcher.GetCaptureDeviceList();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Exception occurred while getting initial system audio device list");
            initialCaptureDevices = Array.Empty<ISystemAudioDevice>();
        }

        foreach (var systemAudioDevice in initialCaptureDevices)
        {
            // Duplicates in the initial list are dropped here, and no update event is raised
            // during seeding.
            InsertAudioDevice(systemAudioDevice);
        }

        // Handlers are attached only after seeding, so attach callbacks run against a list that
        // already holds the initial devices.
        systemAudioDeviceWatcher.DeviceAttached += SystemDeviceAttached;
        systemAudioDeviceWatcher.DeviceDetached += SystemDeviceDetached;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        // Unhooking before clearing the list keeps watcher callbacks from repopulating it after
        // disposal.
        systemAudioDeviceWatcher.DeviceAttached -= SystemDeviceAttached;
        systemAudioDeviceWatcher.DeviceDetached -= SystemDeviceDetached;

        lock (systemAudioDevicesLock)
        {
            systemAudioDevices.Clear();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Handles a device-attached notification, ignoring duplicates and only
    /// signalling list consumers when the device is actually new.
    /// </summary>
    public void SystemDeviceAttached(ISystemAudioDevice device)
    {
        logger.LogInformation("System device attached event received: {DeviceId}", device.GetSystemAudioDeviceId());

        // Insertion returns false for an already tracked ID, which suppresses a second log line
        // and a redundant update event.
        if (InsertAudioDevice(device))
        {
            logger.LogInformation("System device attached: {DeviceId}", device.GetSystemAudioDeviceId());
            // Raised after InsertAudioDevice has released the lock, so handlers can call the
            // lookup methods without contention on it.
            SystemAudioDeviceListUpdated?.Invoke();
        }
    }

    private bool InsertAudioDevice(ISystemAudioDevice device)
    {
        lock (systemAudioDevicesLock)
        {
            // The duplicate check and the Add happen under one lock, so two concurrent attaches of
            // the same ID add it once.
            bool alreadyExists = systemAudioDevices.Any(d => d.GetSystemAudioDeviceId() == device.GetSystemAudioDeviceId());
            if (alreadyExists)
            {
                logger.LogInformation("System device already attached: {DeviceId}", device.GetSystemAudioDeviceId());
                return false;
            }

            systemAudioDevices.Add(device);
            return true;
        }
    }

    /// <summary>
    /// Handles a device-detached notification, removing the device from the
    /// list and disposing it, and signalling list consumers when it was present.
    /// </summary>
    public void SystemDeviceDetached(string systemDeviceId)
    {
        logger.LogInformation("System device detached event received: {DeviceId}", systemDeviceId);
        ISystemAudioDevice? deletedSystemAudioDevice = null;
        bool removed;
        lock (systemAudioDevicesLock)
        {
            var device = systemAudioDevices.FirstOrDefault(d => d.GetSystemAudioDeviceId() == systemDeviceId);
            // An unknown ID returns without disposing anything or raising the event.
            if (device is null)
            {
                logger.LogInformation("System device already detached: {DeviceId}", systemDeviceId);
                return;
            }
            removed = systemAudioDevices.Remove(device);
            deletedSystemAudioDevice = device;
        }

        // Disposal happens outside the lock so other list operations are not held up while the
        // device is disposed.
        deletedSystemAudioDevice?.Dispose();

        if (removed)
        {
            logger.LogInformation("System device detached: {DeviceId}", systemDeviceId);
            SystemAudioDeviceListUpdated?.Invoke();
        }
    }

    /// <summary>
    /// Finds the system device whose friendly name contains the LCS device's
    /// system name.
    /// </summary>
    private Result<ISystemAudioDevice, string> FindMatchingSystemDevice(string systemDeviceName)
    {
        // Guards against an empty name, which as a substring would match every friendly name.
        if (string.IsNullOrEmpty(systemDeviceName))
        {
            logger.LogWarning("FindMatchingSystemDevice - LCS device SystemName is empty");
            return Result<ISystemAudioDevice, string>.Failure("LCS device SystemName is empty");
        }

        ISystemAudioDevice? systemDevice;
        lock (systemAudioDevicesLock)
        {
            // Case-insensitive substring test, first match in list order wins: a name of "headset"
            // matches a friendly name of "Microphone (USB Headset)".
            systemDevice = this.systemAudioDevices.FirstOrDefault(systemDevice =>
                systemDevice.GetDeviceInterfaceFriendlyName()
                    .Contains(systemDeviceName, StringComparison.OrdinalIgnoreCase)
            );
        }
        if (systemDevice == null)
        {
            string[] knownSystemDeviceNames;
            // Taken again only to collect names for the warning, so the list may have changed
            // since the failed search.
            lock (systemAudioDevicesLock)
            {
                knownSystemDeviceNames = this.systemAudioDevices
                    .Select(dev => dev.GetDeviceInterfaceFriendlyName())
                    .ToArray();
            }
            logger.LogWarning("FindMatchingSystemDevice - No system device matches LCS device '{SystemDeviceName}'. Known system devices: [{KnownDevices}]", systemDeviceName, string.Join(", ", knownSystemDeviceNames));
            return Result<ISystemAudioDevice, string>.Failure(
                $"No system device matches LCS device '{systemDeviceName}'"
            );
        }

        return Result<ISystemAudioDevice, string>.Success(systemDevice);
    }

    /// <summary>
    /// Finds the system device matching an LCS device descriptor, first by
    /// friendly name and then by Container ID when the name fails.
    /// </summary>
    public Result<ISystemAudioDevice, string> FindMatchingSystemDevice(LcsDeviceDescriptor lcsDevice)
    {
        // Name matching runs first; the Container ID path is only tried when it fails.
        var byName = FindMatchingSystemDevice(lcsDevice.SystemName);
        if (byName.IsSuccess)
        {
            return byName;
        }

        var containerId = containerIdResolver.TryResolveContainerId(lcsDevice);
        if (!containerId.HasValue)
        {
            // Without a resolvable Container ID the caller gets the name-match failure and its
            // message.
            return byName;
        }

        logger.LogInformation("FindMatchingSystemDevice - Name match failed for LCS device '{SystemDeviceName}' ({DeviceId}); falling back to Container ID matching with ContainerId={ContainerId}", lcsDevice.SystemName, lcsDevice.DeviceId, containerId);
        var byContainer = FindMatchingSystemDeviceByContainerId(containerId.Value);
        if (byContainer.IsSuccess)
        {
            logger.LogInformation("FindMatchingSystemDevice - Container ID fallback matched LCS device '{SystemDeviceName}' ({DeviceId}) to system device '{MatchedDeviceName}'", lcsDevice.SystemName, lcsDevice.DeviceId, byContainer.Value.GetDeviceInterfaceFriendlyName());
            return byContainer;
        }

        logger.LogWarning("FindMatchingSystemDevice - Container ID fallback also failed to match LCS device '{SystemDeviceName}' ({DeviceId})", lcsDevice.SystemName, lcsDevice.DeviceId);
        // When both strategies fail, the name-match failure is returned rather than the container
        // failure, so the message names the LCS device.
        return byName;
    }

    /// <summary>
    /// Finds the system device whose container matches the given container.
    /// </summary>
    public Result<ISystemAudioDevice, string> FindMatchingSystemDeviceByContainerId(Guid containerId)
    {
        ISystemAudioDevice? systemDevice;
        lock (systemAudioDevicesLock)
        {
            // Compares GetContainerId values for equality; if several devices share a container,
            // the first one in the list is returned.
            systemDevice = this.systemAudioDevices.FirstOrDefault(systemDevice =>
                systemDevice.GetContainerId() == containerId
            );
        }

        if (systemDevice == null)
        {
            logger.LogWarning("FindMatchingSystemDeviceByContainerId - No system device matches ContainerId={ContainerId}", containerId);
            return Result<ISystemAudioDevice, string>.Failure(
                $"No system device matches Container ID '{containerId}'"
            );
        }

        return Result<ISystemAudioDevice, string>.Success(systemDevice);
    }

    /// <summary>
    /// Number of devices currently tracked; it drops to zero once Dispose has cleared the list.
    /// </summary>
    public int DeviceCount => systemAudioDevices.Count;
}
