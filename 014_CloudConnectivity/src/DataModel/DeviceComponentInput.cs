/*
 * Record pairing a component name with its version, both defaulting to empty strings.
 */
namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

public record DeviceComponentInput
{
    public string Name { get; init; } = "";

    public string Version { get; init; } = "";
}
