namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The newest firmware release of a hardware product.
/// </summary>
public record AvailableProductSoftware
{
    public string Id { get; init; } = "";

    public string Version { get; init; } = "";

    public ProductBuild? ProductBuild { get; init; }
}
