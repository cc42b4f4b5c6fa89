using LensControlService.CloudConnectivity.GraphQl.DataModel;

namespace LensControlService.CloudConnectivity.GraphQl.LocalProductCatalog;

/// <summary>
/// The rules.json of a firmware in the local product catalogue: the version it installs and its components.
/// </summary>
public record RulesJson
{
    public string VersionOrSetId { get; init; } = "";

    public List<Component> Components { get; init; } = new();
}
