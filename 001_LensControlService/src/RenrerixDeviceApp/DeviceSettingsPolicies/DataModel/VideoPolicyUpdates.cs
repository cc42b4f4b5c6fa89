namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The camera settings that a device policy sets, as text, with the perimeter and presenter tracking groups.
/// </summary>
public record VideoPolicyUpdates
{
    [SettingName(Name = "Anti Flicker")]
    public string? AntiFlicker { get; init; }

    [SettingName(Name = "Brightness")]
    [AutoModeSetting(AutoModeSetting = "BrightnessAuto")]
    public string? Brightness { get; init; }

    [SettingName(Name = "__AutoModeSetting__")]
    public string? BrightnessAuto { get; init; }

    [SettingName(Name = "Privacy Mode")]
    public string? PrivacyMode { get; init; }

    public PolyPerimeterUpdate? PolyPerimeter { get; init; }

    public PresenterTrackingUpdate? PresenterTracking { get; init; }
}
