using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks the client to put its log files into a folder.
/// </summary>
public record PrepareLogs : JsonMessage
{
    public Guid RequestId { get; init; }
    public string DirectoryPath { get; init; } = "";
}
