using System.Text.Json;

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

    /// <summary>
    /// Two fields are equal when they give the same name, type and values: <see cref="Value"/> (a JSON element from
    /// the device library or a client) is compared by its JSON text.
    /// </summary>
    public virtual bool Equals(BusListSettingsValueCompound? other) =>
        other is not null && JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);

    public override int GetHashCode() => JsonSerializer.Serialize(this).GetHashCode();
}
