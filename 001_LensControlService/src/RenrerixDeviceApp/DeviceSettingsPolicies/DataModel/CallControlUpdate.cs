namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The call control settings that a device policy sets, as text.
/// </summary>
public record CallControlUpdate
{
    [SettingName(Name = "Answering Call")]
    public string? AnsweringCall { get; init; }
}
