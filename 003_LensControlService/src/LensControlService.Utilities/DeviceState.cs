namespace LensControlService.Utilities;

/// <summary>
///     Defines the current state of the device in the dispatch view.
/// </summary>
public enum DeviceState
{
    /// <summary>
    /// Offline is zero and the default; an unset state reads Offline, not Unknown.
    /// </summary>
    Offline,
    Online,
    Initializing,
    Restricted,
    DfuMode,
    RestartingDfuMode,
    StuckDfuMode,
    Unresponsive,
    DfuUnresponsive,
    PreparingForDFU,
    Unknown,
    Removed,
    PreOnline,
    DfuReady,
    Available,
    NotAttached,
    Attaching,
    Attached,
    Detached,
    Upgrading,
    UpgradeCompleted
}
