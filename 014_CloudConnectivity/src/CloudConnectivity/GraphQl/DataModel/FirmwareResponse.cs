namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The cloud's firmware releases of a hardware product.
/// </summary>
public record FirmwareResponse
{
    public HardwareProduct? HardwareProduct { get; init; }

    public GetSteppedProductSoftwareByDeviceId? GetSteppedProductSoftwareByDeviceId { get; init; }
}
