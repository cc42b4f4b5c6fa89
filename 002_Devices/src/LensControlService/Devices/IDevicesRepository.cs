using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices
{
    // This interface exposes the Create/Get/Remove devices patterns, but rather then imposing creation on the callers, it raises events
    //  Nevertheless, it enforces the same resources management contract; the repo creates and updates devices, but the caller is expected
    //  to remove and Dispose of them at the proper time. Keeping consistent and up-to-date lists of devices, calculating deltas,
    //  deciding what events to send and also executing the removal and termination of devices is done internally in the repo.
    public interface IDevicesRepository : IDisposable
    {
        /// <summary>
        /// Raised when a device inventory is complete. Use it to decide which device objects can be
        /// removed and disposed.
        /// </summary>
        event Action<IEnumerable<IAttachedDevice>> DevicesEnumerated;
        event Action<IAttachedDevice> DeviceAttached;
        event Action<IAttachedDevice> DeviceDetached;
        event Action<IAttachedDevice> DeviceUpdated;
        event Action<IAttachedDevice, DeviceManagedDFUStatus> DeviceManagedDfuStatusChanged;
        /// <summary>
        /// Carries IDevice rather than IAttachedDevice because historical entries are no longer
        /// attached.
        /// </summary>
        event Action<IDevice> HistoricalDeviceRemoved;
        event Action<IAttachedDevice, Setting> DeviceSettingChanged;
        event Action HistoricalDevicesLoaded;

        // Instructs the repo to start processing devices
        void BeginInitialization();

        // Returns physically previously attached devices that have not been removed yet
        IEnumerable<IDevice> GetHistoricalDevices();

        // Returns currently attached devices. This list doesn't contain devices that have been detached, even though the actual objects may still be in memory
        //  Use the DevicesEnumerated event to handle which device objects can be removed when new device inventory is complete.
        IEnumerable<IAttachedDevice> GetAttachedDevices();

        // Returns a currently attached device object, null if it doesn't exist
        IAttachedDevice GetAttachedDevice(string deviceId);

        // Gets properties for all previously attached devices that have not been removed yet
        Task<IImmutableList<DeviceData>> GetAllDevicesPropertiesAsync(CancellationToken gracefulShutdownToken);

        // Removes properties and DFU counters history of all previously attached devices
        Task RemoveHistoricalDevicesAsync();

        // Removes properties and DFU counters history of a given device that was previously attached
        Task<bool> RemoveHistoricalDeviceAsync(string deviceId);

        // Finalize the removal process for a pending detach device
        Task FinalizeDetachDeviceAsync(IAttachedDevice device);
    }

    /// <summary>
    /// Locked settings are keyed by device id and setting name. ClearDevice returns a collection
    /// for that device, while ClearAll returns nothing.
    /// </summary>
    public interface ILockedSettingsStorage
    {
        IReadOnlyCollection<LockedSetting> GetLockedSettings(string deviceId);
        void SetLockedSetting(string deviceId, string settingName, object value);
        /// <summary>
        /// Returns a bool, whereas SetLockedSetting returns nothing.
        /// </summary>
        bool RemoveLockedSetting(string deviceId, string settingName);
        bool IsLocked(string deviceId, string settingName);
        bool IsMuteReminderCompoundLocked(string deviceId);
        IReadOnlyCollection<LockedSetting> ClearDevice(string deviceId);
        void ClearAll();
    }

    /// <summary>
    /// No access modifier, so this interface is internal to its assembly. It is disposable, so its
    /// owner must Dispose it.
    /// </summary>
    interface ISettingsProvider : IDisposable
    {
        event Action<Setting> SettingChanged;
        Task<Setting> GetSettingAndUpdateMetadataAsync(string deviceId, string settingName, CancellationToken cancellationToken);
        Task<List<Setting>> GetSettingsAsync(string deviceId, bool includeCurrentSettingValues, CancellationToken cancellationToken);
        Task<string> CheckFirmwareUpdateAsync(string deviceId, CancellationToken cancellationToken);
        Task<bool> SendFirmwareUpdateRequestAsync(string deviceId, CancellationToken cancellationToken);
        Task<bool> SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken);
        /// <summary>
        /// Returns void, so callers have nothing to await.
        /// </summary>
        void OnSettingChangedAsync(Setting changedSetting);
        Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses);
        /// <summary>
        /// Same signature as IAttachedDevice.ApplySettingRelationshipsAsync, and it takes no
        /// cancellation token.
        /// </summary>
        Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings);
        Task UpdatePossibleValuesAsync(string deviceId, string settingName, List<string> possibleValues, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike the other members, these take no deviceId, so the status is keyed by setting name
        /// alone.
        /// </summary>
        Task AddSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken);
        Task RemoveSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken);
    }
}
