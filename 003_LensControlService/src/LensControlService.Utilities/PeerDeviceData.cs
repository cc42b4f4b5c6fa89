namespace LensControlService.Utilities;

/// <summary>
/// One part of an earbud set as its peer reports it.
/// </summary>
public record PeerDeviceData
{
    public string GenesSerialNumber { get; init; } = "";
    public string TattooSerialNumber { get; init; } = "";
    public DeviceState DeviceState { get; set; }
}
