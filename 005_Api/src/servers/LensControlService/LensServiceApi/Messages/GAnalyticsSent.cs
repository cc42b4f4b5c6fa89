using System.Collections.Immutable;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// An analytics event the service has sent.
/// </summary>
public record GAnalyticsSent : JsonMessage
{
    public string Name { get; init; } = "";
    public ImmutableDictionary<string, object> Parameters { get; init; } = ImmutableDictionary<string, object>.Empty;
}
