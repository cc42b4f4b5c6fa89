namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A softphone a call-control client offers.
/// </summary>
public record RegisterSoftphonesEntry
{
    public string Id { get; init; } = "";
    public string DisplayName { get; init; } = "";
}
