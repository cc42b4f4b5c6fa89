namespace CallControl.Softphones;

/// <summary>
/// Selected device information received from a softphone plugin.
/// </summary>
public sealed record SoftphoneSelectedDevice
{
    public Guid PluginId { get; init; }
    public string? DeviceName { get; init; }
    public string? DeviceId { get; init; }
    public string? DevicePath { get; init; }
    /// <summary>
    /// The only non-nullable field; the bridge substitutes empty strings for the others.
    /// </summary>
    public uint DevicePid { get; init; }
    public string? SerialNumber { get; init; }
}
