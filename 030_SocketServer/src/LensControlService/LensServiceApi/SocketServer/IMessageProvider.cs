/*
 * Declares what a client handler needs from the socket server: events that push messages to
 * clients, methods that answer one sender from cached state, and two methods that route softphone
 * messages. ClientHandler subscribes to every event declared here by reflection, binding each to
 * its Send<T> for the event's single type argument. Cache answers go through the sender's own Send
 * or SendMultiple, so a client gets them only for message types it subscribed to.
 */
namespace LensControlService.LensServiceApi.SocketServer;

using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.LensServiceApi.Messages.Devices.Password;

/// <summary>
/// The socket server as its client handlers see it: the messages it pushes, as events, the cached answers it sends
/// to one client, and the softphone messages it routes.
/// </summary>
public interface IMessageProvider
{
    /// <summary>
    /// Every event must be an Action&lt;T&gt; whose T is a JsonMessage type; any other shape makes
    /// ClientHandler's constructor throw while it binds events by reflection.
    /// </summary>
    event Action<MtrOnboardingStatus>? MtrOnboardingStatusUpdated;
    event Action<DfuAutomaticUpdateSettings>? DfuAutomaticUpdateUpdated;
    event Action<DfuExecutionStatus>? DfuExecutionStatusUpdated;
    event Action<MtrSetting>? MtrSettingUpdated;
    event Action<MtrSettingsList>? MtrSettingsUpdated;
    event Action<DeviceSettings>? DeviceSettingsUpdated;
    /// <summary>
    /// ClientHandler finds this event by name and passes it through the client's setting filter, so
    /// renaming it would let setting updates bypass the filter.
    /// </summary>
    event Action<DeviceSetting>? DeviceSettingUpdated;
    /// <summary>
    /// Same message type as DeviceSettingUpdated, but bound straight to Send, so it is never
    /// filtered by setting name.
    /// </summary>
    event Action<DeviceSetting>? DeviceSettingRead;
    event Action<DeviceSettingsMetadata>? DeviceSettingMetadataUpdated;
    event Action<DeviceAttached>? DeviceAttachedUpdate;
    event Action<DeviceUpdated>? DeviceUpdatedUpdate;
    event Action<DeviceDetached>? DeviceDetachedUpdate;
    event Action<AvailableDeviceFirmware>? FirmwareListUpdated;
    event Action<DeviceList>? DeviceListUpdated;
    event Action<NetworkInformation>? NetworkInformationUpdated;
    event Action<SystemInformation>? SystemInformationUpdated;
    event Action<DeviceLibraryVersion>? DeviceLibraryVersionUpdated;
    event Action<SoftphonesRegistered>? SoftphonesRegisteredUpdated;
    event Action<SoftphonesList>? SoftphonesListUpdated;
    event Action<SoftphoneStatus>? SoftphoneStatusUpdated;
    event Action<SoftphoneControl>? SoftphoneControlReceived;
    event Action<NewPrimaryDeviceSet>? CallControlPrimaryDeviceSetUpdate;
    event Action<SetPrimaryDevice>? CallControlSetPrimaryDevice;
    event Action<GetPrimaryDevice>? CallControlGetPrimaryDevice;
    /// <summary>
    /// Pushed to clients that subscribed to "Error", the same type the handler sends back for a
    /// line it cannot read.
    /// </summary>
    event Action<Error>? Error;
    event Action<DeviceDFUStatus>? AvailableNewerDFUUpdated;
    event Action<ReplugDevice>? ReplugDeviceReceived;
    event Action<DevicePasswordChanged>? DevicePasswordChangedReceived;
    event Action<AvailableSoftwareUpdate>? AvailableSoftwareUpdateReceived;
    event Action<SoftwareUpdateExecutionStatus>? SoftwareUpdateExecutionStatusReceived;
    event Action<TenantTokenJWT>? GetJWTForTenantTokenResponseReceived;
    event Action<DeviceSettingUpdated>? DeviceSettingUpdatedAfterSet;
    event Action<MtrSettingUpdated>? MtrSettingUpdatedAfterSet;
    event Action<TargetSoftphone>? TargetSoftphoneReceived;
    event Action<CallUsage>? CallUsageReceived;
    event Action<SetAERSSettings>? AERSSettingsReceived;
    event Action<UpdateAppSettings>? UpdateAppSettingsReceived;
    event Action<CallsStateUpdated>? CallsStateUpdatedReceived;
    event Action<TenantAccessorPendingInvitationsResponse>? TenantAccessorPendingInvitationsReceived;
    event Action<TenantAccessorInvitationUserResponse>? TenantAccessorInvitationUserReceived;
    event Action<DeviceSettingSlewUpdated>? DeviceSettingSlewUpdated;
    event Action<PrepareLogs>? CallsClientLogsPrepare;
    event Action<GAnalyticsSent>? GoogleAnalyticsSentReceived;
    event Action<CloudDiagnosticEnd>? CloudDiagnosticEnded;
    event Action<RequestSnapshotConsent>? SendRequestSnapshotConsent;
    event Action<MIRIVOLogsCollected>? MIRIVOLogsCollectedReceived;

    /// <summary>
    /// Answers with the metadata of all devices; ClientHandler calls this when the request's
    /// DeviceId is null or empty.
    /// </summary>
    void GetDevicesSettingsMetadataFromCache(IMessageSender sender);
    /// <summary>
    /// Answers with the metadata of the one device named by deviceId.
    /// </summary>
    void GetDeviceSettingsMetadataFromCache(IMessageSender sender, string deviceId);
    void GetSoftphonesListFromCache(IMessageSender sender);
    void GetSoftphoneStatusesFromCache(IMessageSender sender);
    /// <summary>
    /// Takes no sender, so the message is routed onward rather than answered to the client that
    /// sent it.
    /// </summary>
    void RouteSoftphoneControlMessage(SoftphoneControl message);
    void RouteTargetSoftphoneMessage(TargetSoftphone message);
    void GetDeviceLibraryVersionFromCache(IMessageSender sender);
    void GetSystemInformationFromCache(IMessageSender sender);
    void GetNetworkInformationFromCache(IMessageSender sender);
    void GetMtrOnboardingStatusFromCache(IMessageSender sender);
    void GetMtrSettingsFromCache(IMessageSender sender);
    void GetDfuExecutionStatusesFromCache(IMessageSender sender);
    void GetAvailableNewerDFUFromCache(IMessageSender sender);
    void GetSilentUpdateModeFromCache(IMessageSender sender);
    void GetDfuAutomaticUpdateFromCache(IMessageSender sender);
    /// <summary>
    /// Called for GetDeviceList; the answer reaches the sender only if it subscribed to the reply's
    /// type.
    /// </summary>
    void GetDeviceListFromCache(IMessageSender sender);
}
