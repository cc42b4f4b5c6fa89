/*
 * Carries a firmware version and id as strings, set by initializers or copied from a
 * FirmwareInfo's Version and Id.
 */
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

public record Firmware
{
    public Firmware() { }

    public Firmware(FirmwareInfo firmwareInfo)
    {
        FirmwareVersion = firmwareInfo.Version;
        FirmwareId = firmwareInfo.Id;
    }

    public string FirmwareVersion { get; init; } = string.Empty;
    public string FirmwareId { get; init; } = string.Empty;
}
