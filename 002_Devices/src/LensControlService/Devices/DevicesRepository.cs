/*
 * Keeps three sets of devices: pending ones that are still attaching or not yet active, attached
 * ones keyed by device id, and historical ones loaded from the devices database or left by a
 * detach. Enumeration and attach notifications create an AttachedDevice, and that device's own
 * events then move it. Activated moves it from pending to attached and drops its historical entry.
 * Detached either discards a pending device or historicizes an attached one. Nothing starts until
 * BeginInitialization, and each creation waits for the historical load.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.Devices
{
    /// <summary>
    /// Keeps the attached devices and the historical (previously attached) ones. It creates an
    /// <see cref="AttachedDevice"/> for each device that the device library reports and no known device claims,
    /// follows it until it detaches, and keeps the devices' properties in the devices database.
    /// </summary>
    internal sealed class DevicesRepository : IDevicesRepository
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly ILogger<DevicesRepository> logger;
        private readonly DeviceEnumerationRouter deviceEnumeration;
        private readonly IDeviceOperations deviceOperations;
        private readonly IDeviceEvents deviceEvents;
        private readonly IGraphQlQuery graphQlQuery;
        private readonly ISubscription subscription;
        private readonly ICertificatesUtilities certificatesUtilities;
        private readonly IOptions<LensDeviceIdOptions> lensDeviceIdOptions;
        private readonly IHardwareProductDataProvider hardwareProductDataProvider;
        private readonly IClientContextProvider clientContextProvider;
        private readonly IServiceProvider serviceProvider;
        private readonly IDevicesDatabase devicesDatabase;
        /// <summary>
        /// Cancelled by Dispose; it marks the repository as disposed and is passed to the database
        /// calls, so they see the disposal.
        /// </summary>
        private readonly CancellationTokenSource disposing = new();
        /// <summary>
        /// Devices created but not yet activated; the value tells whether activation raises
        /// DeviceAttached: true for single attaches, false for enumerated devices, which
        /// DevicesEnumerated announces instead.
        /// </summary>
        private readonly ConcurrentDictionary<AttachedDevice, bool> pendingDevices = new();
        private readonly ConcurrentDictionary<string, IAttachedDevice> attachedDevices = new();
        private readonly ConcurrentDictionary<string, IDevice> historicalDevices = new();
        /// <summary>
        /// Stays completed until BeginInitialization replaces it, so anything that awaits it
        /// earlier does not wait for a load.
        /// </summary>
        private Task historicalDevicesLoading = Task.CompletedTask;

        public DevicesRepository(
            ILoggerFactory loggerFactory,
            IDeviceEnumeration deviceEnumeration,
            IDeviceOperations deviceOperations,
            IDeviceEvents deviceEvents,
            IGraphQlQuery graphQlQuery,
            IBus eventBus,
            ICertificatesUtilities certificatesUtilities,
            IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
            IHardwareProductDataProvider hardwareProductDataProvider,
            IClientContextProvider clientContextProvider,
            IServiceProvider serviceProvider,
            IDevicesDatabase devicesDatabase)
        {
            this.loggerFactory = loggerFactory;
            logger = loggerFactory.CreateLogger<DevicesRepository>();
            this.deviceEnumeration = new DeviceEnumerationRouter(deviceEnumeration);
            this.deviceOperations = deviceOperations;
            this.deviceEvents = deviceEvents;
            this.graphQlQuery = graphQlQuery;
            subscription = eventBus.Subscribe(nameof(DevicesRepository));
            this.certificatesUtilities = certificatesUtilities;
            this.lensDeviceIdOptions = lensDeviceIdOptions;
            this.hardwareProductDataProvider = hardwareProductDataProvider;
            this.clientContextProvider = clientContextProvider;
            this.serviceProvider = serviceProvider;
            this.devicesDatabase = devicesDatabase;
        }

        public event Action<IEnumerable<IAttachedDevice>>? DevicesEnumerated;
        public event Action<IAttachedDevice>? DeviceAttached;
        public event Action<IAttachedDevice>? DeviceDetached;
        public event Action<IAttachedDevice>? DeviceUpdated;
        public event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDfuStatusChanged;
        public event Action<IDevice>? HistoricalDeviceRemoved;
        public event Action<IAttachedDevice, Setting>? DeviceSettingChanged;
        public event Action? HistoricalDevicesLoaded;

        public void BeginInitialization()
        {
            // The load starts before the handlers are hooked, so every device they create can
            // await it.
            historicalDevicesLoading = LoadHistoricalDevicesAsync();
            deviceEnumeration.Enumerated += OnEnumerated;
            deviceEnumeration.Attached += OnAttached;
            deviceEnumeration.Detached += OnDetached;
        }

        public IEnumerable<IDevice> GetHistoricalDevices() => historicalDevices.Values.ToList();

        public IEnumerable<IAttachedDevice> GetAttachedDevices() => attachedDevices.Values.ToList();

        public IAttachedDevice GetAttachedDevice(string deviceId) =>
            attachedDevices.TryGetValue(deviceId, out var device)
                ? device
                : throw new ArgumentException($"No attached device has the id {deviceId}", nameof(deviceId));

        public async Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken)
        {
            // Shutdown cancels only this wait, not the load itself.
            await historicalDevicesLoading.WaitAsync(gracefulShutdownToken);
            return AllProperties();
        }

        public async Task RemoveHistoricalDevicesAsync()
        {
            foreach (var deviceId in historicalDevices.Keys.ToList())
            {
                await RemoveHistoricalDeviceAsync(deviceId);
            }
        }

        public async Task<bool> RemoveHistoricalDeviceAsync(string deviceId)
        {
            if (!historicalDevices.TryRemove(deviceId, out var device))
            {
                return false;
            }

            // The file is deleted first, and then the combined list is saved without the device.
            await devicesDatabase.DeleteDeviceFileAsync(deviceId, disposing.Token);
            await devicesDatabase.SaveDevicesToDatabaseAsync(AllProperties(), disposing.Token);
            HistoricalDeviceRemoved?.Invoke(device);
            return true;
        }

        public async Task FinalizeDetachDeviceAsync(IAttachedDevice device)
        {
            if (!attachedDevices.TryRemove(device.DeviceId, out _))
            {
                return;
            }

            // The device is removed from attachedDevices first because AllProperties skips
            // historical entries whose id is still attached; that order lets the new historical
            // copy be saved.
            var historicalDevice = device.Historicize();
            historicalDevices[historicalDevice.DeviceId] = historicalDevice;
            await devicesDatabase.SaveDeviceToDatabaseAsync(AllProperties(), historicalDevice.DeviceId, disposing.Token);
            DeviceDetached?.Invoke(device);
            // Listeners get DeviceDetached before the device is unhooked and disposed, so they can
            // still read it.
            Unhook(device);
            device.Dispose();
        }

        public void Dispose()
        {
            if (disposing.IsCancellationRequested)
            {
                return;
            }

            deviceEnumeration.Enumerated -= OnEnumerated;
            deviceEnumeration.Attached -= OnAttached;
            deviceEnumeration.Detached -= OnDetached;
            disposing.Cancel();
            foreach (var device in attachedDevices.Values.Concat(pendingDevices.Keys).Distinct())
            {
                Unhook(device);
                device.Dispose();
            }

            attachedDevices.Clear();
            pendingDevices.Clear();
            deviceEnumeration.Dispose();
            subscription.Dispose();
        }

        private async Task LoadHistoricalDevicesAsync()
        {
            try
            {
                // A null result counts as empty; entries with a blank id, or with an id that is
                // already attached when the load runs, are skipped.
                foreach (var deviceData in await devicesDatabase.LoadHistoricalDevicesAsync(disposing.Token) ?? [])
                {
                    if (!string.IsNullOrWhiteSpace(deviceData.DeviceId) && !attachedDevices.ContainsKey(deviceData.DeviceId))
                    {
                        historicalDevices[deviceData.DeviceId] = new HistoricalDevice(deviceData);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed load is logged and keeps whatever loaded so far; the task still
                // completes, so attaches that await it go on.
                logger.LogError(ex, "Could not load the historical devices");
            }
        }

        /// <summary>
        /// Example: A is attached, and A and B are historical; the result holds A's attached
        /// properties and B's, never A twice.
        /// </summary>
        private ImmutableList<DeviceData> AllProperties() =>
            attachedDevices.Values.Select(device => device.Properties)
                .Concat(historicalDevices.Where(entry => !attachedDevices.ContainsKey(entry.Key)).Select(entry => entry.Value.Properties))
                .ToImmutableList();

        private void OnEnumerated(IEnumerable<DeviceNotificationData> devices)
        {
            // Not awaited, so the handler returns at once; the list is copied before the
            // asynchronous work starts.
            _ = EnumerateAsync(devices.ToList());
        }

        private async Task EnumerateAsync(List<DeviceNotificationData> devices)
        {
            var enumerated = new List<IAttachedDevice>();
            foreach (var data in devices)
            {
                // Devices attach one after another, each awaited, so DevicesEnumerated fires only
                // after every one has attached or failed.
                var device = await CreateAsync(data, raiseAttached: false);
                if (device?.Active == true)
                {
                    enumerated.Add(device);
                }
                else if (device is not null)
                {
                    // Not active yet: announce it as attached when it becomes active.
                    pendingDevices[device] = true;
                }
            }

            // Awaited again so that HistoricalDevicesLoaded follows the load even when the list
            // was empty and no CreateAsync awaited it.
            await historicalDevicesLoading;
            DevicesEnumerated?.Invoke(enumerated);
            HistoricalDevicesLoaded?.Invoke();
        }

        private bool OnAttached(DeviceNotificationData data)
        {
            // Returns true before the device has attached; CreateAsync logs an attach failure
            // itself.
            _ = CreateAsync(data, raiseAttached: true);
            return true;
        }

        private bool OnDetached(DeviceNotificationData data)
        {
            // Returns false for every notification; this repository reacts to detaches only
            // through each device's Detached event.
            logger.LogDebug("Detach of unknown connection {BusDeviceId} ignored", data.BusDeviceId);
            return false;
        }

        private async Task<AttachedDevice?> CreateAsync(DeviceNotificationData data, bool raiseAttached)
        {
            var device = new AttachedDevice(loggerFactory, deviceEnumeration, deviceOperations, deviceEvents, graphQlQuery, subscription,
                certificatesUtilities, lensDeviceIdOptions, hardwareProductDataProvider, clientContextProvider, serviceProvider,
                data.DeviceType, devicesDatabase);
            // The device is made pending and hooked before AttachAsync, so an activation or detach
            // raised during the attach is already handled.
            pendingDevices[device] = raiseAttached;
            device.Activated += OnActivated;
            device.Updated += OnUpdated;
            device.Detached += OnDetachedDevice;
            device.DeviceManagedDFUStatusChanged += OnDeviceManagedDfuStatusChanged;
            device.SettingChanged += OnSettingChanged;
            try
            {
                await historicalDevicesLoading;
                // The device gets a copy of the historical devices, which the repository's own
                // dictionary changes do not alter.
                await device.AttachAsync(data, historicalDevices.ToDictionary(entry => entry.Key, entry => entry.Value));
                return device;
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Could not attach the device at {BusDeviceId}", data.BusDeviceId);
                // On failure the device is fully undone, and null tells the caller that no device
                // was created.
                pendingDevices.TryRemove(device, out _);
                Unhook(device);
                device.Dispose();
                return null;
            }
        }

        private void OnActivated(IAttachedDevice device)
        {
            // Example: a device from a single attach is pending with true, so DeviceAttached
            // fires. A device from an enumeration that activates during its attach has false, so
            // nothing fires here, and DevicesEnumerated announces it.
            bool raiseAttached = device is AttachedDevice attachedDevice && pendingDevices.TryRemove(attachedDevice, out var raise) && raise;
            // TryAdd fails when a device with this id is already attached; the stored device
            // stays, and DeviceUpdated fires with this one.
            bool known = !attachedDevices.TryAdd(device.DeviceId, device);
            historicalDevices.TryRemove(device.DeviceId, out _);
            _ = devicesDatabase.SaveDeviceToDatabaseAsync(AllProperties(), device.DeviceId, disposing.Token);
            if (known)
            {
                DeviceUpdated?.Invoke(device);
            }
            else if (raiseAttached)
            {
                DeviceAttached?.Invoke(device);
            }
        }

        private void OnUpdated(IAttachedDevice device)
        {
            // Updates from a device that is not attached, such as one still pending, are ignored.
            if (attachedDevices.ContainsKey(device.DeviceId))
            {
                _ = devicesDatabase.SaveDeviceToDatabaseAsync(AllProperties(), device.DeviceId, disposing.Token);
                DeviceUpdated?.Invoke(device);
            }
        }

        private void OnDetachedDevice(IAttachedDevice device)
        {
            // A device that detaches while still pending was never announced, so it is only
            // unhooked and disposed, and nothing is saved.
            if (device is AttachedDevice attachedDevice && pendingDevices.TryRemove(attachedDevice, out _))
            {
                Unhook(device);
                device.Dispose();
                return;
            }

            _ = FinalizeDetachDeviceAsync(device);
        }

        private void OnDeviceManagedDfuStatusChanged(IAttachedDevice device, DeviceManagedDFUStatus status) =>
            DeviceManagedDfuStatusChanged?.Invoke(device, status);

        private void OnSettingChanged(IAttachedDevice device, Setting setting) => DeviceSettingChanged?.Invoke(device, setting);

        /// <summary>
        /// Undoes the five subscriptions made in CreateAsync; each path that disposes a device
        /// calls it first.
        /// </summary>
        private void Unhook(IAttachedDevice device)
        {
            device.Activated -= OnActivated;
            device.Updated -= OnUpdated;
            device.Detached -= OnDetachedDevice;
            device.DeviceManagedDFUStatusChanged -= OnDeviceManagedDfuStatusChanged;
            device.SettingChanged -= OnSettingChanged;
        }
    }
}
