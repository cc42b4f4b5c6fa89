/*
 * Describes one field of a compound setting in a settings list; BusListSettingsMetadata.Compound
 * holds one of these per field, with the same kinds of default and range members at field level.
 */
namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The metadata of one field of a compound setting.
/// </summary>
public record BusListSettingsMetadataCompound
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public List<string> PossibleValues { get; set; } = new();
    /// <summary>
    /// Null means the list did not say, as distinct from false.
    /// </summary>
    public bool? IsReadable { get; set; }
    public bool? IsWritable { get; set; }
    public object? DefaultValue { get; set; }
    public int? DefaultIntValue { get; set; }
    public string? DefaultStringValue { get; set; }
    public bool? DefaultBoolValue { get; set; }
    public string? DefaultEnumValue { get; set; }
    public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; set; }
    public long? MinRange { get; set; }
    public long? MaxRange { get; set; }
    public long? RangeStep { get; set; }
}
