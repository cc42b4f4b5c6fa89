using System.Collections.Immutable;

namespace LensControlService.Events;

/// <summary>
/// An analytics event has been sent, for the clients to see.
/// </summary>
public record GoogleAnalyticsEventSent : IEvent
{
    public string Name { get; init; } = "";
    public IImmutableDictionary<string, object> Parameters { get; init; } = ImmutableDictionary<string, object>.Empty;
}
