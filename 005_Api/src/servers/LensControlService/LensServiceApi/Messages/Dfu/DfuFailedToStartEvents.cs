namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Why a firmware update did not start.
/// </summary>
public enum DfuFailedToStartEvents
{
    DfuFailedToStarted,
    FailedToDownloadDfuFile,
    FailedToGetCorrectDfuExecutor,
    ConfiguringDeviceFailed,
    LowBattery,
}
