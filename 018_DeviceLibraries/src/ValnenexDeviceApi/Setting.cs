using System.Text.Json;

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

    /// <summary>
    /// Two readings of a setting are equal when they give the same name and value: the metadata read with them does
    /// not count, and values (JSON elements from the device library) are compared by their JSON text.
    /// </summary>
    public virtual bool Equals(Setting? other) =>
        other is not null && Name == other.Name && AutoMode == other.AutoMode && ValueText() == other.ValueText();

    public override int GetHashCode() => HashCode.Combine(Name, AutoMode, ValueText());

    private string ValueText() =>
        JsonSerializer.Serialize(new[] { Value, ValueString, ValueBool, ValueInt, ValueLong, ValueEnum, ValueCompound, ValueStructArray });
}
