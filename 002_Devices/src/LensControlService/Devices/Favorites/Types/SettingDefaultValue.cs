/*
 * Pairs a setting name with a default value typed as object, so it can hold any kind of value.
 */
namespace LensControlService.Devices.Favorites;

public record SettingDefaultValue 
{
    public required string SettingName { get; init; }
    public required object DefaultValue { get; init; }
}
