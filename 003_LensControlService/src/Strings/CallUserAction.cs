namespace LensControlService.Utilities;

/// <summary>
/// Represents the user action in device/softphone UI to keep track when an action is triggered.
/// </summary>
public enum CallUserAction
{
    /// <summary>
    /// Unknown is zero and the default; None is a separate value.
    /// </summary>
    Unknown,
    DeviceEvent, // Action trigerred from device UI
    SoftphoneUI, // Action trigerred from softphone UI
    StartedByClient,
    None
}
