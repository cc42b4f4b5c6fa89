using LensControlService.JsonMessageClient;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// An error the service reports to its clients.
/// </summary>
public record Error : JsonMessage
{
    public string Message { get; init; } = "";
    public ErrorSource Source { get; init; }
    public ErrorCode Code { get; init; }
}
