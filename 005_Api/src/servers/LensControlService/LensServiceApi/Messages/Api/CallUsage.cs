using System.Collections.Immutable;
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages.Api;

/// <summary>
/// How long the user has been in calls, per calling application and day.
/// </summary>
public record CallUsage : JsonMessage
{
    public ImmutableList<CallDurationForApp> CallDurationByApp { get; init; } = ImmutableList<CallDurationForApp>.Empty;
    public bool IsSuccess { get; init; }
}
