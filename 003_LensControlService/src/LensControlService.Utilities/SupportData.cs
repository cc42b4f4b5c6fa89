namespace LensControlService.Utilities;

/// <summary>
/// Whether this product version supports the device, and from which version of the product it does.
/// </summary>
public record SupportData
{
    public string Version { get; init; } = "";
    public DeviceSupportState State { get; init; } = DeviceSupportState.Supported;
}
