namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// A device setting as the device library reports it: its name, its value in the field of its type and, when the
/// metadata was read, what values it allows.
/// </summary>
public record Setting
{
    public string Name { get; init; } = "";
    public object? Value { get; init; }
    public string? ValueString { get; init; }
    public bool? ValueBool { get; init; }
    public int? ValueInt { get; init; }
    public long? ValueLong { get; init; }
    public string? ValueEnum { get; init; }
    public List<BusListSettingsValueCompound>? ValueCompound { get; init; }
    public BusListSettingsValueCompound[][]? ValueStructArray { get; init; }
    public bool AutoMode { get; init; }
    public BusListSettingsMetadata Meta { get; init; } = new();

    /// <summary>
    /// True for a setting that carries no value at all.
    /// </summary>
    public bool Empty => Value is null && ValueString is null && ValueBool is null && ValueInt is null && ValueLong is null
                         && ValueEnum is null && ValueCompound is null && ValueStructArray is null;
}
