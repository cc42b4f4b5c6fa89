/*
 * Holds the audio part of a device policy as six nullable text values, each tagged by a
 * SettingName attribute with the name of the setting it stands for.
 */
namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The audio settings that a device policy sets, as text.
/// </summary>
public record AudioPolicyUpdates
{
    [SettingName(Name = "Ringtone")]
    public string? Ringtone { get; init; }

    /// <summary>
    /// The attribute, not the property name, carries the setting's spelling, spaces included.
    /// </summary>
    [SettingName(Name = "Sidetone Level")]
    public string? SidetoneLevel { get; init; }

    [SettingName(Name = "Mute Tone")]
    public string? MuteTone { get; init; }

    [SettingName(Name = "Volume")]
    public string? Volume { get; init; }

    [SettingName(Name = "ANC Mode")]
    public string? AncMode { get; init; }

    [SettingName(Name = "Transparency Mode")]
    public string? TransparencyMode { get; init; }
}
