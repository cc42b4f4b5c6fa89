namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The build of a firmware release: where its archive is and the rules that describe it.
/// </summary>
public record ProductBuild
{
    public string ArchiveUrl { get; init; } = "";

    public ProductBuildRules? Rules { get; init; }
}
