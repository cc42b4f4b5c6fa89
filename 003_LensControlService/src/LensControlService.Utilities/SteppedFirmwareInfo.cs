using System.Collections.Generic;

namespace LensControlService.Utilities;

/// <summary>
/// A firmware release that a device can only reach through the intermediate versions of <see cref="SteppedVersionList"/>.
/// </summary>
public record SteppedFirmwareInfo : FirmwareInfo
{
    public string ProductSoftwareVersion { get; init; } = "";
    public List<string>? SteppedVersionList { get; init; }
}
