/*
 * Gives clients the host's system facts in one JSON message made only of text fields. Each field
 * defaults to an empty string, so a field that is never set arrives as empty text rather than
 * null. Values that look numeric, such as RAM sizes or the time zone offset, travel as text too,
 * so a receiver has to parse them before it can compute with them.
 */
using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The host's system information, as the service shows it to clients.
/// </summary>
public record SystemInformation : JsonMessage
{
    public string Edition { get; init; } = "";
    public string Version { get; init; } = "";
    public string InstalledOn { get; init; } = "";
    public string OsBuild { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string Processor { get; init; } = "";
    /// <summary>
    /// Installed and usable RAM are two separate text fields, and nothing here ties one to the
    /// other.
    /// </summary>
    public string InstalledRam { get; init; } = "";
    public string UsableRam { get; init; } = "";
    public string BiosSerialNumber { get; init; } = "";
    public string OperatingSystemSerialNumber { get; init; } = "";
    public string ProductId { get; init; } = "";
    public string SystemType { get; init; } = "";
    public string SystemName { get; init; } = "";
    public string ProcessorType { get; init; } = "";
    public string PenAndTouch { get; init; } = "";
    public string SystemManufacturer { get; init; } = "";
    public string SystemModel { get; init; } = "";
    /// <summary>
    /// The offset is plain text, and its format is whatever the sender puts in.
    /// </summary>
    public string TimeZoneUtcOffset { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string SoftwareVersion { get; init; } = "";
    public string SoftwareBuild { get; init; } = "";
    public string BaseBoardManufacturer { get; init; } = "";
    public string BaseBoardProduct { get; init; } = "";
    public string PublicIp { get; init; } = "";
    public string HostHardware { get; init; } = "";
    public string HardwareRevision { get; init; } = "";
}
