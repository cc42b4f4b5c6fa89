namespace LensControlService.Utilities
{
    /// <summary>
    /// Groups of <see cref="DFUWarning"/>s.
    /// </summary>
    public static class DFUWarningUtilities
    {
        /// <summary>
        /// The warnings under which a firmware update must not start.
        /// </summary>
        public static readonly IReadOnlyList<DFUWarning> WarningsBlockingDFU =
        [
            DFUWarning.DeviceOffline,
            DFUWarning.Postponed,
            DFUWarning.DeviceIncorrectState,
            DFUWarning.DFUInProgress,
            DFUWarning.SingleEarbudError,
            DFUWarning.BatteryLowError,
            DFUWarning.DeviceNotSupportedByAnyExecutor,
            DFUWarning.FirmwareUpdateInProgressError,
            DFUWarning.CallInProgressError,
            DFUWarning.OperationFailed,
            DFUWarning.FirmwareNotAvailable,
        ];
    }
}
