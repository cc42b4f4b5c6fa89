using System.Collections.Immutable;

namespace LensControlService.LensServiceApi.Messages.Api;

/// <summary>
/// The call time of one calling application.
/// </summary>
public record CallDurationForApp
{
    public string AppName { get; init; } = "";
    public ImmutableList<CallDurationOnDay> TimeSeries { get; init; } = ImmutableList<CallDurationOnDay>.Empty;
    public long TotalSeconds { get; init; }
}
