using LensControlService.Utilities;

namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// What a setting allows: its type, possible values or range, default and whether a user may see and change it.
/// </summary>
public record BusListSettingsMetadata
{
    public string Type { get; set; } = "";
    public List<string> PossibleValues { get; set; } = new();
    public object? DefaultValue { get; set; }
    public string? DefaultEnumValue { get; set; }
    public bool? DefaultBoolValue { get; set; }
    public int? DefaultIntValue { get; set; }
    public string? DefaultStringValue { get; set; }
    public BusListSettingsValueCompound[][]? DefaultStructArrayValue { get; set; }
    public bool Enabled { get; set; } = true;
    public bool Visible { get; set; } = true;
    public bool ReadOnly { get; set; }
    public bool IsAutoSupported { get; set; }
    public IEnumerable<SettingStatus> Statuses { get; set; } = [];
    public long? MinRange { get; set; }
    public long? MaxRange { get; set; }
    public long? RangeStep { get; set; }
    public BusListSettingsMetadataCompound[]? Compound { get; set; }
}
