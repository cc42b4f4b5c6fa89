namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The state of a software component's update.
/// </summary>
public enum SoftwareUpdateStatus
{
    None,
    Error,
}
