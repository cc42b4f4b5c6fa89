namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The build of a firmware release: its version, where its archive is and the rules that describe it.
/// </summary>
public record ProductBuild
{
    public string Version { get; init; } = "";

    public string ArchiveUrl { get; init; } = "";

    public Rules? Rules { get; init; }
}
