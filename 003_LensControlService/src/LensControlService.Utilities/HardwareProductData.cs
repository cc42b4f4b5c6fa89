namespace LensControlService.Utilities;

/// <summary>
/// What the product catalogue says of a device's product, as the device keeps it.
/// </summary>
public record HardwareProductData
{
    public string QuickStartUrl { get; init; } = "";
    public string UserGuideUrl { get; init; } = "";
    public string ProductName { get; init; } = "";
    public ProductImages ProductImages { get; init; } = new();
    public HardwareModel HardwareModel { get; init; } = new();
    public SupportData SupportData { get; init; } = new();
}
