namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The wireless settings that a device policy sets, as text.
/// </summary>
public record WirelessSettingsSchema
{
    [SettingName(Name = "Bluetooth Enabled")]
    public string? BluetoothEnabled { get; init; }

    [SettingName(Name = "Bluetooth Secure Connection")]
    public string? SecureBluetooth { get; init; }
}
