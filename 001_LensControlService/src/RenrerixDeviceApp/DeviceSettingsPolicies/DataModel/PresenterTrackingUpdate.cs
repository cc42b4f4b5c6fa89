namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The presenter tracking that a device policy sets: the parts of the compound setting, as text.
/// </summary>
[SettingName(Name = "Presenter Tracking")]
public record PresenterTrackingUpdate
{
    [SettingName(Name = "Presenter Tracking Mode")]
    public string? Mode { get; init; }

    [SettingName(Name = "Presenter Tracking Zone")]
    public string? Zone { get; init; }
}
