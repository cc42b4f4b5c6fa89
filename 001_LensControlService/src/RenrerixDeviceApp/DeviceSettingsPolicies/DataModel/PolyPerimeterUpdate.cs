namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The camera perimeter that a device policy sets, as text.
/// </summary>
public record PolyPerimeterUpdate
{
    [SettingName(Name = "Perimeter Enabled")]
    public string? Enabled { get; init; }

    [SettingName(Name = "Perimeter Distance")]
    public string? Distance { get; init; }
}
