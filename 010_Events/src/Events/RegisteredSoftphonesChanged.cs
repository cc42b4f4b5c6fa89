namespace LensControlService.Events;

/// <summary>
/// The softphones that call-control clients have registered, and whether each is enabled.
/// </summary>
public record RegisteredSoftphonesChanged : IEvent
{
    public List<RegisteredSoftphone> Softphones { get; init; } = new();

    public record RegisteredSoftphone
    {
        public string Id { get; init; } = "";
        public string DisplayName { get; init; } = "";
        public bool Enabled { get; init; }
    }
}
