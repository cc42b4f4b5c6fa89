namespace LensControlService.Utilities;

/// <summary>
///     Defines the current state of the device in the dispatch view.
/// </summary>
public enum DeviceState
{
    Offline,
    Online,
    Initializing,
    Restricted,
    DfuMode,
    RestartingDfuMode,
    StuckDfuMode,
    Unresponsive,
    DfuUnresponsive,
    PreparingForDFU
}
