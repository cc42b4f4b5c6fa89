namespace CallControl.Services.LcsEventHandler;

/// <summary>
/// Parses "Keep Link Up" device settings and returns the setting change, or null.
/// </summary>
public static class KeepLinkUpSettingParser
{
    /// <summary>
    /// Gets the Keep Link Up setting name.
    /// </summary>
    public const string KeepLinkUpSettingName = "Keep Link Up";

    /// <summary>
    /// Gets the always active value.
    /// </summary>
    public const string AlwaysActiveValue = "Always Active";

    /// <summary>
    /// Gets the active only during call value.
    /// </summary>
    public const string ActiveOnlyDuringCallValue = "Active Only During Call";

    /// <summary>
    /// Tries to parse the incoming DeviceSetting message.
    /// </summary>
    /// <param name="message">The incoming LensService device setting message (never null).</param>
    /// <returns>The parsed value, or null when the message does not match this setting.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="message"/> is null.</exception>
    public static KeepLinkUpSettingChanged? TryParse(LensControlService.LensServiceApi.Messages.DeviceSetting message)
    {
        // Only a null message throws; a blank device id, a missing setting, another name or a
        // blank value all return null instead.
        ArgumentNullException.ThrowIfNull(message);
        string? deviceId = message.DeviceId;
        if (string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }

        LensControlService.ValnenexDeviceApi.Setting? setting = message.Setting;
        if (setting is null)
        {
            return null;
        }

        // Ordinal match: the name must agree exactly, case included, so a differently cased name
        // is not treated as this setting.
        if (!string.Equals(setting.Name, KeepLinkUpSettingName, StringComparison.Ordinal))
        {
            return null;
        }

        object? rawValue = setting.Value;
        // Value is an object, so its ToString text is used as given, untrimmed; a null value or
        // blank text gives null.
        string? valueString = rawValue?.ToString();
        if (string.IsNullOrWhiteSpace(valueString))
        {
            return null;
        }

        return new KeepLinkUpSettingChanged(deviceId, valueString);
    }
}
