namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// The diagnostics settings that a device policy sets, as text.
/// </summary>
public record DiagnosticsPolicyUpdate
{
    [SettingName(Name = "Diagnostic Logging")]
    public string? DiagnosticLogging { get; init; }
}
