namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// A peripheral that a device reports attached to it (for example a microphone on a video bar), with the devices
/// connected to that peripheral.
/// </summary>
public record DeviceAttachedPeripheral
{
    public string DeviceType { get; init; } = "";
    public string Connection { get; init; } = "";
    public string Status { get; init; } = "";
    public PeripheralInfo DeviceInfo { get; init; } = new();

    public record PeripheralInfo
    {
        public string MacAddress { get; init; } = "";
        public string SerialNumber { get; init; } = "";
        public string ProductName { get; init; } = "";
        public string SystemName { get; init; } = "";
        public string SoftwareVersion { get; init; } = "";
        public List<PeripheralInfo>? ConnectedDevices { get; init; }
        public string DeviceType { get; init; } = "";
        public string ConnectionType { get; init; } = "";
    }
}
