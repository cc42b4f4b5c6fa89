namespace CallControl.Softphones;

/// <summary>
/// Event arguments for plugin status changes.
/// Carries all information needed to react to plugin status changes.
/// </summary>
public readonly record struct SoftphonePluginStatusChangedEventArgs(
    Guid PluginGuid,
    bool IsConnected,
    bool IsEnabled)
{ }
