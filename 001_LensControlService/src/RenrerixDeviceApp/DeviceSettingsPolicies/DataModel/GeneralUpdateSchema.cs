namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The general settings that a device policy sets, as text.
/// </summary>
public record GeneralUpdateSchema
{
    [SettingName(Name = "Custom Name")]
    public string? DeviceName { get; init; }

    [SettingName(Name = "Online Indicator")]
    public string? OnlineIndicator { get; init; }

    [SettingName(Name = "Voice Prompt Language")]
    public string? VoicePromptLanguage { get; init; }

    [SettingName(Name = "Restore Defaults")]
    public string? RestoreDefaults { get; init; }
}
