namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// One page of a product's firmware releases.
/// </summary>
public record SoftwareReleases
{
    public List<Edge> Edges { get; init; } = new();

    public PageInfo PageInfo { get; init; } = new();
}
