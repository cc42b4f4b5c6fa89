namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The custom sound settings that a device policy sets, as text.
/// </summary>
public record CustomPolicyUpdates
{
    [SettingName(Name = "Equalizer")]
    public string? Equalizer { get; init; }
}
