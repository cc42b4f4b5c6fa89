namespace LensControlService.Events;

/// <summary>
/// How long the user has been in calls, per calling application and day.
/// </summary>
public record CallUsageRetrieved : IEvent
{
    public List<AppCallDuration> CallDurationByApp { get; init; } = new();
    public bool IsSuccess { get; init; }

    public record AppCallDuration
    {
        public string AppName { get; init; } = "";
        public List<DayCallDuration> TimeSeries { get; init; } = new();
        public long TotalSeconds { get; init; }
    }

    public record DayCallDuration
    {
        public long TotalSeconds { get; init; }
        public DateTime DateTime { get; init; }
    }
}
