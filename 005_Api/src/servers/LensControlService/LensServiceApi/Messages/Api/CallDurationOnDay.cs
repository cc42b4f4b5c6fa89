namespace LensControlService.LensServiceApi.Messages.Api;

/// <summary>
/// The call time of one day.
/// </summary>
public record CallDurationOnDay
{
    public long TotalSeconds { get; init; }
    public DateTime DateTime { get; init; }
}
