namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Why a running firmware update failed.
/// </summary>
public enum DfuFailedInProcessEvents
{
    GenericDfuFailure,
}
