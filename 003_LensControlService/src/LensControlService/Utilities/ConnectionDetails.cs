/*
 * Immutable record pairing a device connection type with the name of its handler, which defaults
 * to empty.
 */
namespace LensControlService.Utilities;

public record ConnectionDetails
{
    public ConnectionDetails() { }
    public DeviceConnection Type { get; init; }
    public string HandledBy { get; init; } = "";
}
