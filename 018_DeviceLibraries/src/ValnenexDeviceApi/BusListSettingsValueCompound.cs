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
    /// Two fields are equal when they give the same name and value: the typed value where a field has one, else
    /// <see cref="Value"/> (a JSON element from the device library or a client), compared as text in any case.
    /// </summary>
    public virtual bool Equals(BusListSettingsValueCompound? other) =>
        other is not null && Name == other.Name && string.Equals(ValueText, other.ValueText, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => HashCode.Combine(Name, ValueText?.ToLowerInvariant());

    private string? ValueText => ValueString ?? ValueEnum ?? ValueInt?.ToString() ?? ValueBool?.ToString() ?? Value?.ToString();
}
