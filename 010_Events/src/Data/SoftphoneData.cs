namespace LensControlService.Events.Data;

/// <summary>
/// A softphone's state in a call-control client.
/// </summary>
public record SoftphoneData
{
    public string Id { get; init; } = "";
    public bool Enabled { get; init; }
    public bool Connected { get; init; }
}
