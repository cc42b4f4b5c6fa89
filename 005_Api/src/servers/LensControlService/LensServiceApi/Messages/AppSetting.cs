using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// An application setting's value and whether the user may change it.
/// </summary>
public record AppSetting
{
    public string Value { get; init; } = "";
    public bool Enabled { get; init; }
    public List<SettingStatus> Statuses { get; init; } = [];
}
