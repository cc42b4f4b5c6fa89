namespace LensControlService.Utilities;

/// <summary>
///     Represents the error strings or device settings error string.
/// </summary>
public enum SettingStatus
{
    DFUBatteryLowError,
    DFUCallInProgressError,
    DFUDeviceIncorrectState,
    DFUDeviceNotSupportedByAnyExecutor,
    DFUDeviceOffline,
    DFUOperationCancelled,
    DFUSingleEarbudError,
    DFUMultipleDevicesError,
    DFUDeviceShouldBeConnectedOnlyViaUSBCable,
    DFUInProgress,
    DFUFirmwareUpdateInProgressError,
    DFUCameraInUseError,
    DFUFirmwareVersionError,
    DisabledByParent,
    DeviceSettingsPolicy,
    UserIsInCall,
    Locked,
    PolicyLocked,
    DisabledByChildLocked,
    EnabledTiedToAnotherSetting,
    Reduced,
    ActivatedDiagnostic,
    AudioReduced,
    ProductDegraded,
    ShortUpdateReboot,
    UnmanagedByDfu,
    UpdateInProgress
}
