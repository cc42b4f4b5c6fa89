namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// What started a firmware update and where its firmware comes from.
/// </summary>
public enum DfuExecutionType
{
    OnDemand,
    Automatic,
    Scheduled,
    Latest,
    UserSelected,
    CustomFile,
    CustomUrl,
    VersionFromFileFolder,
    VersionFromMemory,
}
