namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A registered softphone and whether it is enabled.
/// </summary>
public record SoftphonesRegisteredEntry
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; }
}
