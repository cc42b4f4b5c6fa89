namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The display settings that a device policy sets, as text.
/// </summary>
public record DisplayPolicyUpdates
{
    [SettingName(Name = "Display Brightness")]
    public string? DisplayBrightness { get; init; }
}
