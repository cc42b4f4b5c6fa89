using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

/// <summary>
/// The states of the two earbuds of a device, as the PolyBus library reports them.
/// </summary>
public record BusMultiComponentState
{
    [JsonPropertyName("left_earbud")] public DeviceState LeftEarbud { get; init; }
    [JsonPropertyName("right_earbud")] public DeviceState RightEarbud { get; init; }
}
