/*
 * Device setting statuses held as bit flags, so several can share one value. For example,
 * DFUBatteryLowError | DFUDeviceOffline equals 1 + 16 = 17.
 */
namespace LensControlService.Utilities;

/// <summary>
///     Represents the error strings or device settings error string.
/// </summary>
[Flags]
public enum SettingStatus
{
    /// <summary>
    /// Each member is one distinct bit, from 0 to 26. Test for one with HasFlag or a bitwise AND,
    /// since 0 has no name and means that no status is set.
    /// </summary>
    DFUBatteryLowError = 1 << 0,
    DFUCallInProgressError = 1 << 1,
    DFUDeviceIncorrectState = 1 << 2,
    DFUDeviceNotSupportedByAnyExecutor = 1 << 3,
    DFUDeviceOffline = 1 << 4,
    DFUOperationCancelled = 1 << 5,
    DFUSingleEarbudError = 1 << 6,
    DFUMultipleDevicesError = 1 << 7,
    DFUDeviceShouldBeConnectedOnlyViaUSBCable = 1 << 8,
    DFUInProgress = 1 << 9,
    DFUFirmwareUpdateInProgressError = 1 << 10,
    DFUCameraInUseError = 1 << 11,
    DFUFirmwareVersionError = 1 << 12,
    DisabledByParent = 1 << 13,
    DeviceSettingsPolicy = 1 << 14,
    UserIsInCall = 1 << 15,
    Locked = 1 << 16,
    PolicyLocked = 1 << 17,
    DisabledByChildLocked = 1 << 18,
    EnabledTiedToAnotherSetting = 1 << 19,
    Reduced = 1 << 20,
    ActivatedDiagnostic = 1 << 21,
    AudioReduced = 1 << 22,
    ProductDegraded = 1 << 23,
    ShortUpdateReboot = 1 << 24,
    UnmanagedByDfu = 1 << 25,
    UpdateInProgress = 1 << 26,
}
