namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The metadata of one field of a compound setting.
/// </summary>
public record BusListSettingsMetadataCompound
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public List<string> PossibleValues { get; set; } = new();
    public bool? IsReadable { get; set; }
}
