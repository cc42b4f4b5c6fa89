namespace LensControlService.DeviceLibraries;

/// <summary>
/// The call-control notifications of the device library.
/// </summary>
public enum BusCallControlCommands
{
    BusCallControlPrimaryDeviceUpdated,
    BusCallControlTwaEventOccurred,
    BusCallControlAcousticIncidentOccurred,
    BusCallControlCallStateUpdated,
    BusCallControlLinkQualityEventOccurred,
    BusCallControlConversationAnalyticsEventOccurred,
    BusCallControlSoftphoneInCallUpdated,
}
