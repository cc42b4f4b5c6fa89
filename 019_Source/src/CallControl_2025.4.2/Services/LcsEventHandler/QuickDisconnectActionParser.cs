namespace CallControl.Services.LcsEventHandler;

/// <summary>
/// Contains the start hold/resume during disconnect action information
/// </summary>
/// <param name="DeviceId">The device identifier.</param>
/// <param name="Action">The current device action.</param>
public sealed record QuickDisconnectAction(string DeviceId, string Action);

/// <summary>
/// Parses "Quick Disconnect Hold Resume" device settings and returns action that should be taken
/// </summary>
public static class QuickDisconnectActionParser
{
    /// <summary>
    /// Gets the Quick Disconnect Hold Resume During Call setting name
    /// </summary>
    public const string QuickDisconnectHoldResumeSettingName = "Quick Disconnect Hold Resume";

    /// <summary>
    /// Tries to parse the incoming DeviceSetting message.
    /// </summary>
    /// <param name="message">The incoming LensService device setting message (never null).</param>
    /// <returns>The parsed state, or null when the message does not match this setting.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="message"/> is null.</exception>
    public static QuickDisconnectAction? TryParse(LensControlService.LensServiceApi.Messages.DeviceSetting message)
    {
        // Only a null message throws; a blank device id, a missing setting, another name or a
        // blank value all return null.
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

        // Exact, case-sensitive match, the same comparison the string switch in LcsEventHandler
        // uses.
        if (!string.Equals(setting.Name, QuickDisconnectHoldResumeSettingName, StringComparison.Ordinal))
        {
            return null;
        }

        object? rawValue = setting.Value;
        // The value is an object, so its ToString text becomes the action, untrimmed; a null value
        // or text such as "  " gives null.
        string? actionString = rawValue?.ToString();
        if (string.IsNullOrWhiteSpace(actionString))
        {
            return null;
        }

        return new QuickDisconnectAction(deviceId, actionString);
    }
}
