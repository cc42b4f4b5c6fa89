namespace LensControlService.Events;

/// <summary>
/// A client is to put its log files into a folder, for a log collection.
/// </summary>
public record ClientLogFilesNeeded : IEvent
{
    public Guid RequestId { get; init; }
    public string DirectoryPath { get; init; } = "";
}
