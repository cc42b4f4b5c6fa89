using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The firmware component versions of a device as the socket API sends them.
/// </summary>
public record FirmwareComponents : FirmwareComponentsVersions
{
    public FirmwareComponents() { }

    public FirmwareComponents(FirmwareComponentsVersions versions) : base(versions) { }
}
