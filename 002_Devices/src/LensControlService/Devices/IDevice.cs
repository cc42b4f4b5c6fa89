/*
 * Defines the device contracts. IDevice is the minimal form: an ID and a data snapshot.
 * IAttachedDevice extends it with events, identity and state properties, settings access, firmware
 * update checks and DFU lifecycle calls. Historicize turns an attached device into a plain
 * IDevice. DeviceLibraryConsts holds library name strings and a marker for an unknown driver.
 */
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices.Device
{
    public static class DeviceLibraryConsts
    {
        public const string HPDocksLibraryName = "HPDocks";
        public const string LegacyLibraryName = "legacy32Lib";
        /// <summary>
        /// A fallback driver name for when no library is known.
        /// </summary>
        public const string DriverUnknown = "Unknown";
    }

    /// <summary>
    /// A live device that observers subscribe to; it exposes read-only identity and state alongside
    /// async settings and firmware operations.
    /// </summary>
    public interface IAttachedDevice : IDevice
    {
        /// <summary>
        /// Every event passes the device itself as its first argument, so one handler can serve
        /// many devices.
        /// </summary>
        event Action<IAttachedDevice> Updated;
        event Action<IAttachedDevice> Activated;
        event Action<IAttachedDevice> Detached;
        event Action<IAttachedDevice, DeviceManagedDFUStatus> DeviceManagedDFUStatusChanged;
        event Action<IAttachedDevice, Setting> SettingChanged;

        string IntermittentDeviceId { get; }
        string PrimaryConnectionBusDeviceId { get; }
        string UsbConnectionBusDeviceId { get; }
        int Pid { get; }
        int Vid { get; }
        string ProductName { get; }
        Utilities.ProductImages ProductImages { get; }
        string SystemName { get; }
        string DeviceConnectionTypeToHostPc { get; }
        string ManufacturerName { get; }
        string SerialNumber { get; }
        string TattooSerialNumber { get; }
        string BuildCode { get; }
        string VersionNumber { get; }
        string BladeRunnerAddress { get; }
        string ParentDeviceId { get; }
        Utilities.FirmwareComponentsVersions FirmwareComponentsVersions { get; }
        string FirmwareVersion { get; }
        bool IsAbleToBePrimaryForCallControl { get; }
        bool IsLanguageChangeForbidden { get; }
        Utilities.DeviceState State { get; }
        bool IsMultiConnected { get; }
        Utilities.MultiComponentState MultiComponentState { get; }
        Utilities.DfuRunningState DfuRunningState { get; }
        string LensProductId { get; }
        Utilities.DeviceDfuProtocol DfuProtocol { get; }
        string Address { get; }
        string MacAddress { get; }
        Utilities.DeviceType DeviceType { get; }
        string LensDeviceId { get; }
        bool Active { get; }
        bool WasActiveBeforeDetach { get; }
        bool SupportsBulkSettingsReading { get; }
        /// <summary>
        /// EarCushionType and ActiveCallId are the only settable members; every other property is
        /// read-only to callers.
        /// </summary>
        Utilities.Device.EarCushionType? EarCushionType { get; set; }
        bool DetachWasBlocked { get; }
        string ActiveCallId { get; set; }

        void StuckInDfu();
        void StuckInDfuRecoveredToDfu();
        void Reboot();
        void Reset();
        /// <summary>
        /// Settings reads come in three forms: the full list, metadata only, and one setting by
        /// name.
        /// </summary>
        Task<List<Setting>> GetSettingsAsync(CancellationToken cancellationToken);
        Task<List<Setting>> GetSettingsMetadataAsync(CancellationToken cancellationToken);
        Task<Setting> GetSettingAsync(string name, CancellationToken cancellationToken);
        Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings);
        Task<string> CheckFirmwareUpdateAsync(CancellationToken cancellationToken);
        Task<bool> RequestFirmwareUpdateAsync(CancellationToken cancellationToken);
        /// <summary>
        /// The value is typed object, so its runtime type is chosen by the caller; valuesCompound
        /// and autoMode are sent with it.
        /// </summary>
        Task SetSettingAsync(string name, object value, IEnumerable<BusListSettingsValueCompound> valuesCompound, bool autoMode, CancellationToken cancellationToken);
        /// <summary>
        /// Unlike most async members here, this call and ApplySettingRelationshipsAsync take no
        /// cancellation token.
        /// </summary>
        Task UpdateStatusesForDisablingSettingsAsync(HashSet<Utilities.SettingStatus> statuses);
        Task AddSettingMetadataStatusAsync(string settingName, Utilities.SettingStatus status, CancellationToken cancellationToken);
        Task RemoveSettingMetadataStatusAsync(string settingName, Utilities.SettingStatus status, CancellationToken cancellationToken);
        void UpdateRemoveFromPrevConnectedStatus(bool removeFromPrevConnected);
        /// <summary>
        /// Three DFU preparation and release calls; this interface does not enforce the order in
        /// which they are called.
        /// </summary>
        void PrepareForDfu();
        void PrepareBeforeDfu();
        void ReleaseFromDfu();
        /// <summary>
        /// Returns the narrower IDevice, so the result exposes only DeviceId and Properties.
        /// </summary>
        IDevice Historicize();
        Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken);
        Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken);
        /// <summary>
        /// Dispose is declared directly because IAttachedDevice does not inherit IDisposable, so a
        /// using statement cannot take this interface type.
        /// </summary>
        void Dispose();
    }

    /// <summary>
    /// The minimal device shape shared by attached devices and the result of Historicize.
    /// </summary>
    public interface IDevice
    {
        string DeviceId { get; }
        Utilities.DeviceData Properties { get; }
    }
}
