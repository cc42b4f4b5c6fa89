using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// An error that clients are told about.
/// </summary>
public record ErrorOccurred : IEvent
{
    public ErrorSource Source { get; init; }
    public ErrorCode Code { get; init; }
    public string Message { get; init; } = "";
}
