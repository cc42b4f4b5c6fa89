namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The value of one field of a compound setting.
/// </summary>
public record BusListSettingsValueCompound
{
    public string Name { get; set; } = "";
    public string? Type { get; set; }
    public object? Value { get; set; }
    public string? ValueEnum { get; set; }
    public bool? ValueBool { get; set; }
    public int? ValueInt { get; set; }
    public string? ValueString { get; set; }
}
