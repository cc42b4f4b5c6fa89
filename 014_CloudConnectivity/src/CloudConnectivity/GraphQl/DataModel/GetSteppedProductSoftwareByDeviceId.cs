namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The next firmware release for a device, with the versions it must pass through to reach the newest one.
/// </summary>
public record GetSteppedProductSoftwareByDeviceId
{
    public ProductSoftware? ProductSoftware { get; init; }

    public List<string> SteppedUpgradeVersionList { get; init; } = new();

    public bool FoundSoftware { get; init; }
}
