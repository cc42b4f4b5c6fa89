namespace LensControlService.Utilities;

/// <summary>
/// A firmware release of a device from the cloud's catalogue.
/// </summary>
public record FirmwareInfo
{
    public string Id { get; init; } = "";
    public string Version { get; init; } = "";
    public string Url { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
}
