namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A registered softphone in the softphones list.
/// </summary>
public record SoftphonesListEntry
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public bool Enabled { get; init; }
}
