namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// A hardware product's firmware in the catalogue: its releases, a page at a time, and its newest release.
/// </summary>
public record HardwareProduct
{
    public SoftwareReleases? SoftwareReleases { get; init; }

    public AvailableProductSoftware? AvailableProductSoftware { get; init; }
}
