namespace LensControlService.Utilities;

// DFU warning types representing conditions that may prevent or impact firmware updates
public enum DFUWarning
{
    AvailableFirmwareVersionLower,
    AvailableFirmwareVersionEqual,
    AvailableFirmwareVersionHigher,
    FirmwareArchiveNotFoundError,
    DeviceOffline,
    Postponed,
    CanPostpone,
    PolicyFirmwareRequirement,
    LocalProductCatalogSource,
    DeviceIncorrectState,
    DFUInProgress,
    SingleEarbudError,
    BatteryLowError,
    DeviceNotSupportedByAnyExecutor,
    FirmwareUpdateInProgressError,
    FirmwareVersionError,
    CallInProgressError,
    CallStatusUnknown,
    CameraInUseError,
    OperationCancelled,
    DeviceShouldBeConnectedOnlyViaUSBCable,
    MultipleDevicesError,
    Error
}
