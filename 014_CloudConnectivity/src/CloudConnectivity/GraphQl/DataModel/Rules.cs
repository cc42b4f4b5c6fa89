namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The rules document of a firmware build: its release notes and the versions of its components.
/// </summary>
public record Rules
{
    public string ReleaseNotes { get; init; } = "";

    public Document Document { get; init; } = new() { Components = [] };
}
