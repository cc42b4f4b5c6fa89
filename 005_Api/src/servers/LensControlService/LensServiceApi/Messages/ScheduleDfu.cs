using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to update a device's firmware now: to the newest firmware, or to the one that a version, an id, a URL or a
/// file names. Its progress follows as <see cref="DfuExecutionStatus"/>.
/// </summary>
public record ScheduleDfu : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public DfuExecutionType DfuType { get; init; }
    public string FirmwareVersion { get; init; } = "";
    public string FirmwareId { get; init; } = "";
    public string FirmwareUrl { get; init; } = "";
    public string FirmwareFile { get; init; } = "";
    public string LanguageId { get; init; } = "";
}
