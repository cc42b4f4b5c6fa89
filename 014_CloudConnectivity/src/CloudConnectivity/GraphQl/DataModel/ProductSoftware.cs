namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// A firmware release that a device is to be updated to.
/// </summary>
public record ProductSoftware
{
    public string Id { get; init; } = "";

    public string Version { get; init; } = "";

    public ProductBuild? ProductBuild { get; init; }
}
