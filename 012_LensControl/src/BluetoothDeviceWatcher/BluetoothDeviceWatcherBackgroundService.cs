/*
 * Background service that waits for system information on the event bus and then either stops
 * itself or listens for device-initiated Bluetooth pairing, starting the pair app through
 * UiAppStarter for each new device. It tracks the names of clients registered on the bus, so a
 * device whose registration name is already present gets no second app instance. Bus handlers are
 * registered in the constructor. The pairing callback is attached and the listener started only
 * after the system-information check passes. Shutdown detaches, stops and disposes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using LensControlService.BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Events;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces;
using LensControlService.Utilities.Impersonation;

namespace LensControlService.BluetoothDeviceWatcher;

public sealed class
    BluetoothDeviceWatcherBackgroundService : EventHandlingBackgroundService
{
    /// <summary>
    /// Compared with the base board manufacturer in the collected system information; a match keeps
    /// the watcher running.
    /// </summary>
    private const string HPBIOSManufacturerName = "IXVEVO";

    private readonly UiAppStarter uiAppStarter;
    private readonly IFilterDriverNotificationListener filterDriverNotificationListener;
    private readonly IEnvironmentProvider environmentProvider;
    /// <summary>
    /// Set of client names currently registered on the bus; only the keys are read. It is
    /// concurrent because pairing work runs through tasksTracker.Run while bus handlers add and
    /// remove entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> registeredClients = new();
    /// <summary>
    /// Nullable so an absent setting stays null; the constructor overwrites this initializer with
    /// the configuration value, and only an explicit true counts as enabled.
    /// </summary>
    private readonly bool? runHpPairOnNonHPBIOSManufacturer = false;

    public BluetoothDeviceWatcherBackgroundService(
        ILogger<BluetoothDeviceWatcherBackgroundService> logger,
        IBus eventBus,
        UiAppStarter uiAppStarter,
        IFilterDriverNotificationListener filterDriverNotificationListener,
        IConfiguration configuration,
        IEnvironmentProvider environmentProvider)
        : base(logger, nameof(BluetoothDeviceWatcherBackgroundService), eventBus)
    {
        this.uiAppStarter = uiAppStarter;
        this.filterDriverNotificationListener = filterDriverNotificationListener;
        this.environmentProvider = environmentProvider;
        runHpPairOnNonHPBIOSManufacturer = configuration.GetValue<bool?>("RunHpPairOnNonHPBIOSManufacturer");

        // Stored in the inherited subscription field; each handler is registered as blocking under
        // this service's name.
        subscription = eventBus.Subscribe(name)
            .RegisterBlocking<ClientRegistered>(this.HandleClientRegistered)
            .RegisterBlocking<ClientUnregistered>(this.HandleClientUnregistered)
            .RegisterBlocking<SystemInformationCollected>(this.HandleSystemInformationCollected);
    }

    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        // The callback is detached before the listener stops, so notifications raised during
        // teardown no longer schedule device processing.
        filterDriverNotificationListener.DeviceInitiatedPairing -= this.OnDeviceInitiatedPairing;
        filterDriverNotificationListener.StopFilterDriverListener(ungracefulShutdownToken);
        filterDriverNotificationListener.Dispose();
    }

    /// <summary>
    /// True only when all three conditions hold: not Development, setting not true, and a different
    /// manufacturer. For example, Production with the setting absent (null) and another
    /// manufacturer string gives true and the service stops, while the same machine with the
    /// setting true keeps watching.
    /// </summary>
    private bool ShouldNotWatchForBluetoothDevices(SystemInformationData systemInformation)
    {
        return environmentProvider.Application != Environments.Development &&
               runHpPairOnNonHPBIOSManufacturer != true &&
               systemInformation.BaseBoardManufacturer != HPBIOSManufacturerName;
    }

    private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
    {
        if (this.ShouldNotWatchForBluetoothDevices(systemInformationCollected.SystemInformation))
        {
            this.logger.LogWarning("Stopping {ServiceName} due to non IXVEVO manufacturer", name);
            // Stops without attaching the pairing callback or starting the listener.
            Stop();
            return;
        }

        // The callback is attached before the listener starts, so the first notification already
        // has a handler; the listener task is tracked with the service's other tasks.
        filterDriverNotificationListener.DeviceInitiatedPairing += this.OnDeviceInitiatedPairing;
        this.tasksTracker.Add(filterDriverNotificationListener.StartFilterDriverListener());
    }

    private void HandleClientUnregistered(ClientUnregistered unregistered)
    {
        // TryRemove ignores absent names, so repeated or unknown unregistrations change nothing.
        this.registeredClients.TryRemove(unregistered.Name, out _);
        this.logger.LogTrace("Client unregistered: {ClientName}", unregistered.Name);
        return;
    }

    private void HandleClientRegistered(ClientRegistered registered)
    {
        // TryAdd keeps the existing entry on a duplicate name, so a second registration changes
        // nothing.
        this.registeredClients.TryAdd(registered.Name, true);
        this.logger.LogTrace("Client registered: {ClientName}", registered.Name);
        return;
    }

    private void OnDeviceInitiatedPairing(DetectedBluetoothDevice detectedDevice)
    {
        // Hands processing to tasksTracker so the notification callback returns without waiting
        // for the app start.
        this.tasksTracker.Run(() => this.ProcessBthDevice(detectedDevice));
    }

    private void ProcessBthDevice(DetectedBluetoothDevice detectedDevice)
    {
        this.logger.LogTrace("ProcessBthDevice: ({MacAddress}, {DeviceId}, {DevBtType})", detectedDevice.macAddress,
            detectedDevice.deviceId, detectedDevice.devBtType);

        // Arguments reach the app in this order: MAC address, device id, Bluetooth type.
        string[] args = new[] { detectedDevice.macAddress, detectedDevice.deviceId, detectedDevice.devBtType };

        // For example, MAC "06:05:04:03:02:01" and device id "2055" give
        // "HpPairUi_06:05:04:03:02:01_2055". A registered client with exactly this name means an
        // instance for this device is already running.
        string newRegisteredNamePrepared = AppNameRegistrationHelper.PrepareHpPairName(detectedDevice.macAddress,
            detectedDevice.deviceId);
        if (this.registeredClients.ContainsKey(newRegisteredNamePrepared))
        {
            this.logger.LogDebug("Application IXVEVO Pair is already running for device data: {MacAddress} {DeviceId}",
                detectedDevice.macAddress, detectedDevice.deviceId);
            return;
        }

        this.logger.LogDebug("Collection doesn't have {NewRegisteredNamePrepared}, starting Hp Pair instance",
            newRegisteredNamePrepared);

        this.uiAppStarter.TryStartHpPairApp(args);
    }
}
