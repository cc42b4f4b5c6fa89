/*
 * Exposes the service's state and event stream to local clients over a loopback TCP socket. The
 * listener takes an OS-chosen port and stores it under "SocketPortNumber" in the key-value
 * database. Each accepted connection gets a ClientHandler, which is given this instance as its
 * IMessageProvider. Bus events registered in the constructor are turned into API messages. Most
 * handlers first store the newest message in responseCache under its lock and then raise the
 * matching C# event. The Get...FromCache methods replay those stored messages through an
 * IMessageSender. DFU execution statuses are also written to the object database, so they survive
 * a restart.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using LensControlService.Events;
using LensControlService.Events.Data;
using LensControlService.Events.Devices.Settings;
using LensControlService.Events.Events;
using LensControlService.Events.Events.CallControl;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Configuration;
using LensControlService.Interfaces.Database;
using LensControlService.Interfaces.Version;
using LensControlService.LensServiceApi.Messages;
using LensControlService.LensServiceApi.Messages.Api;
using LensControlService.LensServiceApi.Messages.Devices.Password;
using LensControlService.LensServiceApi.Messages.Dfu;
using LensControlService.ValnenexDeviceApi;
using LensControlService.CallControl.Softphone.Registry;
using LensControlService.Utilities;
using LensControlService.Utilities.Networking;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.LensServiceApi.SocketServer;

using DeviceSetting = LensControlService.LensServiceApi.Messages.DeviceSetting;
using DeviceSettings = LensControlService.LensServiceApi.Messages.DeviceSettings;
using SystemInformation = LensControlService.LensServiceApi.Messages.SystemInformation;
using UpdateAppSettings = LensControlService.LensServiceApi.Messages.UpdateAppSettings;

public sealed class SocketServerBackgroundService : EventHandlingBackgroundService, IMessageProvider
{
    /// <summary>
    /// Live connections, keyed by each handler's Id. StartClientHandler adds entries on the accept
    /// loop. Entries are removed on thread-pool tasks when a handler raises Closed, or by
    /// StopClientHandlers at shutdown. That is why a concurrent dictionary is used.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, ClientHandler> clientHandlers = new();
    /// <summary>
    /// Holds the newest message of each kind, so a client that connects later can be brought up to
    /// date. Every read and write of it in this class happens inside lock (responseCache.Lock), and
    /// events raised from the cache are raised while that lock is still held.
    /// </summary>
    private readonly ResponseCache responseCache = new();
    private readonly IConfiguration configuration;
    private readonly ILoggerFactory loggerFactory;
    private readonly IBus eventBus;
    private readonly IKeyValueDatabase database;
    private readonly IObjectDatabase objects;
    private readonly ILensControlServiceVersion version;
    private readonly ISoftphoneRegistry softphoneRegistry;
    private readonly LockedSettings lockedSettings;
    /// <summary>
    /// Directory given to the object database both when the DFU status dictionary is loaded in the
    /// constructor and whenever it is saved.
    /// </summary>
    private readonly string dfuProgramDataPath;
    /// <summary>
    /// Makes the listener stop-and-dispose in Dispose run at most once, even if Dispose is called
    /// repeatedly.
    /// </summary>
    private bool isDisposed;
    /// <summary>
    /// Set only by HandleSystemInformationCollected. Until then it is null, and
    /// HandleUpdateAppSettings reports every app setting as disabled.
    /// </summary>
    private string? applicationId;
    /// <summary>
    /// Replaced with a fresh listener on every pass of ListenForClientConnections, and null until
    /// the first pass.
    /// </summary>
    private TcpListener? server;

    public SocketServerBackgroundService(IConfiguration configuration,
                                         IOptions<ConstantsOptions> constantsOptions,
                                         ILogger<SocketServerBackgroundService> logger,
                                         ILoggerFactory loggerFactory,
                                         IBus eventBus,
                                         IKeyValueDatabase database,
                                         IObjectDatabase objects,
                                         ILensControlServiceVersion version,
                                         ISoftphoneRegistry softphoneRegistry)
        : base(logger, "SocketServerBackgroundService", eventBus, ShutdownTimeouts.SocketServerBackgroundService)
    {
        this.configuration = configuration;
        this.logger = logger;
        this.loggerFactory = loggerFactory;
        this.eventBus = eventBus;
        this.database = database;
        this.objects = objects;
        this.version = version;
        this.softphoneRegistry = softphoneRegistry;
        dfuProgramDataPath = constantsOptions.Value.DfuProgramDataPath;
        // LockedSettings gets a lambda rather than the current value. It therefore always reads
        // the latest applicationId, even though that id only arrives later with system
        // information.
        lockedSettings = new LockedSettings(loggerFactory.CreateLogger<LockedSettings>(), subscription, () => applicationId);
        // Locked app settings from LockedSettings go out through the same
        // UpdateAppSettingsReceived event that HandleUpdateAppSettings raises, so listeners see a
        // single stream of app-setting messages.
        lockedSettings.SendLockedAppSettings += settings => UpdateAppSettingsReceived?.Invoke(settings);

        // Every bus event this service reacts to is wired here. Supporting a new message type
        // needs both a registration in this chain and a handler below that converts the event into
        // its API message.
        subscription.RegisterBlocking<DeviceLibraryLoaded>(HandleDeviceLibraryLoadedEvent)
                    .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
                    .RegisterBlocking<SystemInformationCollected>(HandleSystemInformationCollected)
                    .RegisterBlocking<NetworkInformationCollected>(HandleNetworkInformationCollected)
                    .RegisterBlocking<MtrOnboardingStatusChanged>(HandleMtrOnboardingStatusChanged)
                    .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
                    .RegisterBlocking<DfuAutomaticUpdateSettingsChanged>(HandleDfuAutomaticUpdateSettingsChanged)
                    .RegisterBlocking<Events.DeviceDetached>(HandleDeviceDetached)
                    .RegisterBlocking<Events.DeviceAttached>(HandleDeviceAttached)
                    .RegisterBlocking<Events.DeviceUpdated>(HandleDeviceUpdated)
                    .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSetting)
                    .RegisterBlocking<DeviceSettingsRead>(HandleDeviceSettingsRead)
                    .RegisterBlocking<MtrSettingValueRead>(HandleMtrSettingValueRead)
                    .RegisterBlocking<MtrSettingsRead>(HandleMtrSettingsRead)
                    .RegisterBlocking<Events.MtrSettingUpdated>(HandleMtrSettingUpdated)
                    .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead)
                    .RegisterBlocking<GetAvailableDeviceFirmwareResponse>(HandleGetFirmwareListResponse)
                    .RegisterBlocking<RegisteredSoftphonesChanged>(HandleRegisteredSoftphonesChanged)
                    .RegisterBlocking<SoftphoneStatusChangeApplied>(HandleSoftphoneStatusChangeApplied)
                    .RegisterBlocking<Events.NewPrimaryDeviceSet>(HandleNewPrimaryDeviceSet)
                    .RegisterBlocking<Events.SetPrimaryDevice>(HandleSetPrimaryDevice)
                    .RegisterBlocking<Events.GetPrimaryDevice>(HandleGetPrimaryDevice)
                    .RegisterBlocking<ErrorOccurred>(HandleErrorOccurred)
                    .RegisterBlocking<DeviceDFUStatusResponse>(HandleAvailableNewerDFUResponse)
                    .RegisterBlocking<DeviceListCleaned>(HandleDeviceListCleanup)
                    .RegisterBlocking<DeviceRequestedToBeReplugged>(HandleDeviceRequestedToBeReplugged)
                    .RegisterBlocking<DevicePasswordChangedReceived>(HandleDevicePasswordChangedResponse)
                    .RegisterBlocking<NewestSoftwareVersionRetrieved>(HandleAvailableSoftwareUpdate)
                    .RegisterBlocking<SoftwareUpdateExecutionStatusChanged>(HandleSoftwareUpdateStatusChanged)
                    .RegisterBlocking<GetJWTForTenantTokenResponse>(HandleGetJWTForTenantTokenResponse)
                    .RegisterBlocking<Events.Devices.Settings.DeviceSettingUpdated>(HandleDeviceSettingUpdatedAfterSet)
                    .RegisterBlocking<CallUsageRetrieved>(HandleCallUsage)
                    .RegisterBlocking<InCallUpdated>(HandleInCallUpdated)
                    .RegisterBlocking<AERSSettingsReceived>(HandleSetAERSSettings)
                    .RegisterBlocking<TenantAccessorPendingInvitationsReceived>(HandleTenantAccessorPendingInvitationsReceived)
                    .RegisterBlocking<TenantAccessorInvitationUserReceived>(HandleTenantAccessorInvitationUserReceived)
                    .RegisterBlocking<HistoricalDeviceRemoved>(HandleHistoricalDeviceRemoved)
                    .RegisterBlocking<PublicIpAddressCollected>(HandlePublicIpAddressCollected)
                    .RegisterBlocking<ClientLogFilesNeeded>(HandleClientLogsPrepare)
                    .RegisterBlocking<SilentDfuModeChanged>(HandleSilentDfuUpdate)
                    .RegisterBlocking<SilentApplicationUpdateChanged>(HandleSilentSoftwareUpdate)
                    .RegisterBlocking<DeviceSettingSlewStatus>(HandleDeviceSettingSlewStatus)
                    .RegisterBlocking<GoogleAnalyticsEventSent>(HandleGoogleAnalyticsEventSent)
                    .RegisterBlocking<CloudDiagnosticComplete>(HandleCloudDiagnosticComplete)
                    .RegisterBlocking<SnapshotConsentRequested>(HandleSnapshotConsentRequested)
                    .RegisterBlocking<Events.UpdateAppSettings>(HandleUpdateAppSettings)
                    .RegisterBlocking<MIRIVOLogsReady>(HandleMIRIVOLogsReady)
                    .RegisterBlocking<RemoveFromPrevConnectedStatusChanged>(HandleRemoveFromPrevConnectedStatusChanged);
        // DFU statuses saved at Shutdown or on status changes are loaded back here, keyed by the
        // DFU request id as a string. This restores in-progress updates after a restart.
        responseCache.dfuExecutionStatuses = objects.Read<Dictionary<string, DfuExecutionStatus>>(nameof(responseCache.dfuExecutionStatuses), dfuProgramDataPath);
    }

    /// <summary>
    /// These events are the outbound side of IMessageProvider. Each carries one API message type
    /// and is raised by the handler of the matching bus event. Many are raised while
    /// responseCache.Lock is held.
    /// </summary>
    public event Action<MtrOnboardingStatus>? MtrOnboardingStatusUpdated;
    public event Action<LensServiceApi.Messages.DfuAutomaticUpdateSettings>? DfuAutomaticUpdateUpdated;
    public event Action<DfuExecutionStatus>? DfuExecutionStatusUpdated;
    public event Action<MtrSetting>? MtrSettingUpdated;
    public event Action<MtrSettingsList>? MtrSettingsUpdated;
    public event Action<DeviceSettings>? DeviceSettingsUpdated;
    public event Action<DeviceSetting>? DeviceSettingUpdated;
    public event Action<DeviceSetting>? DeviceSettingRead;
    public event Action<DeviceSettingsMetadata>? DeviceSettingMetadataUpdated;
    public event Action<LensServiceApi.Messages.DeviceAttached>? DeviceAttachedUpdate;
    public event Action<LensServiceApi.Messages.DeviceUpdated>? DeviceUpdatedUpdate;
    public event Action<LensServiceApi.Messages.DeviceDetached>? DeviceDetachedUpdate;
    public event Action<AvailableDeviceFirmware>? FirmwareListUpdated;
    public event Action<DeviceList>? DeviceListUpdated;
    public event Action<NetworkInformation>? NetworkInformationUpdated;
    public event Action<SystemInformation>? SystemInformationUpdated;
    public event Action<DeviceLibraryVersion>? DeviceLibraryVersionUpdated;
    public event Action<SoftphonesRegistered>? SoftphonesRegisteredUpdated;
    public event Action<SoftphonesList>? SoftphonesListUpdated;
    public event Action<SoftphoneStatus>? SoftphoneStatusUpdated;
    public event Action<SoftphoneControl>? SoftphoneControlReceived;
    public event Action<LensServiceApi.Messages.NewPrimaryDeviceSet>? CallControlPrimaryDeviceSetUpdate;
    public event Action<LensServiceApi.Messages.SetPrimaryDevice>? CallControlSetPrimaryDevice;
    public event Action<LensServiceApi.Messages.GetPrimaryDevice>? CallControlGetPrimaryDevice;
    public event Action<Error>? Error;
    public event Action<DeviceDFUStatus>? AvailableNewerDFUUpdated;
    public event Action<ReplugDevice>? ReplugDeviceReceived;
    public event Action<DevicePasswordChanged>? DevicePasswordChangedReceived;
    public event Action<AvailableSoftwareUpdate>? AvailableSoftwareUpdateReceived;
    public event Action<SoftwareUpdateExecutionStatus>? SoftwareUpdateExecutionStatusReceived;
    public event Action<TenantTokenJWT>? GetJWTForTenantTokenResponseReceived;
    public event Action<LensServiceApi.Messages.DeviceSettingUpdated>? DeviceSettingUpdatedAfterSet;
    public event Action<LensServiceApi.Messages.MtrSettingUpdated>? MtrSettingUpdatedAfterSet;
    public event Action<TargetSoftphone>? TargetSoftphoneReceived;
    public event Action<CallUsage>? CallUsageReceived;
    public event Action<SetAERSSettings>? AERSSettingsReceived;
    public event Action<UpdateAppSettings>? UpdateAppSettingsReceived;
    public event Action<CallsStateUpdated>? CallsStateUpdatedReceived;
    public event Action<TenantAccessorPendingInvitationsResponse>? TenantAccessorPendingInvitationsReceived;
    public event Action<TenantAccessorInvitationUserResponse>? TenantAccessorInvitationUserReceived;
    public event Action<DeviceSettingSlewUpdated>? DeviceSettingSlewUpdated;
    public event Action<PrepareLogs>? CallsClientLogsPrepare;
    public event Action<GAnalyticsSent>? GoogleAnalyticsSentReceived;
    public event Action<CloudDiagnosticEnd>? CloudDiagnosticEnded;
    public event Action<RequestSnapshotConsent>? SendRequestSnapshotConsent;
    public event Action<MIRIVOLogsCollected>? MIRIVOLogsCollectedReceived;

    /// <summary>
    ///     Will automatically allocate a free port from the OS for the listener.
    /// </summary>
    public const int AllocatePortAutomatically = 0;
    /// <summary>
    /// Milliseconds to wait before ListenForClientConnections builds a new listener after the
    /// previous one failed or its accept loop ended.
    /// </summary>
    private const int ServerRetryInterval = 1000;

    /// <summary>
    /// The first call marks the object disposed and, when disposing, stops and disposes the current
    /// listener. Later calls skip that step but still pass through to the base Dispose.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!isDisposed)
        {
            isDisposed = true;
            if (disposing)
            {
                server?.Stop();
                server?.Dispose();
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Starts the accept loop on a thread-pool task kept in tasksTracker and returns at once, so
    /// initialization never waits for a client. The graceful shutdown token is what ends the loop.
    /// </summary>
    protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
    {
        tasksTracker.Add(Task.Run(async () =>
        {
            await ListenForClientConnections(gracefulShutdownToken);
        }));
        await Task.CompletedTask;
    }

    /// <summary>
    /// The advertised port is deleted first, so no new client reads a port that is about to close.
    /// Stopping the listener then ends the pending accept. All client handlers are disposed, and
    /// the DFU statuses are written to disk last.
    /// </summary>
    protected override void Shutdown(CancellationToken ungracefulShutdownToken)
    {
        database.Delete("SocketPortNumber");
        server?.Stop();
        StopClientHandlers();
        objects.Save(responseCache.dfuExecutionStatuses, nameof(responseCache.dfuExecutionStatuses), dfuProgramDataPath);
    }

    /// <summary>
    /// Only PublicIp changes. An existing SystemInformation is copied with a `with` expression. If
    /// none is cached yet, a new one holding only the IP is created, and
    /// HandleSystemInformationCollected later keeps that IP.
    /// </summary>
    private void HandlePublicIpAddressCollected(PublicIpAddressCollected collected)
    {
        lock (responseCache.Lock)
        {
            responseCache.systemInformation = responseCache.systemInformation == null
                ? new SystemInformation() { PublicIp = collected.PublicIp }
                : responseCache.systemInformation with { PublicIp = collected.PublicIp };

            SystemInformationUpdated?.Invoke(responseCache.systemInformation);
        }
    }

    /// <summary>
    /// If the event is null, both the Select and the ToImmutableList are skipped by the
    /// null-conditional operators. The response then carries a null PendingInvitations rather than
    /// an empty list.
    /// </summary>
    private void HandleTenantAccessorPendingInvitationsReceived(TenantAccessorPendingInvitationsReceived pendingInvitations)
    {
        List<TenantAccessorPendingInvitationResponse>? pendingInvitationsResponse = pendingInvitations?.PendingInvitations
            .Select(invitation => new TenantAccessorPendingInvitationResponse
            {
                Id = invitation.InvitationId,
                ResourceId = invitation.ResourceId,
                TenantName = invitation.TenantName,
                InvitedByEmail = invitation.InvitedByEmail
            })
            .ToList();

        TenantAccessorPendingInvitationsReceived?.Invoke(new TenantAccessorPendingInvitationsResponse
        {
            PendingInvitations = pendingInvitationsResponse?.ToImmutableList()
        });
    }

    /// <summary>
    /// Copies the invitation id, response type and error one to one into the API response.
    /// </summary>
    private void HandleTenantAccessorInvitationUserReceived(TenantAccessorInvitationUserReceived invitation)
    {
        TenantAccessorInvitationUserReceived?.Invoke(new TenantAccessorInvitationUserResponse()
        {
            Id = invitation.Id,
            ResponseType = invitation.ResponseType,
            Error = invitation.Error
        });
    }

    /// <summary>
    /// Converts each AERS setting, keeping both Value and Value2, into an array on the outgoing
    /// message, along with the device path.
    /// </summary>
    private void HandleSetAERSSettings(AERSSettingsReceived settingsReceived)
    {
        AERSSettingsReceived?.Invoke(new SetAERSSettings
        {
            DevicePath = settingsReceived.DevicePath,
            Settings = settingsReceived.Settings.Select(x => new AERSSetting
            {
                Name = x.Name,
                Value = x.Value,
                Value2 = x.Value2
            }).ToArray()
        });
    }

    /// <summary>
    /// A setting is Enabled only when an application id is known and the setting is not locked for
    /// it. Locked settings also get SettingStatus.Locked appended to their existing statuses, with
    /// null treated as empty. Example: with applicationId set and key locked, Statuses [A] becomes
    /// [A, Locked] and Enabled is false. With applicationId null, Enabled is false and Statuses
    /// stays [A].
    /// </summary>
    private void HandleUpdateAppSettings(Events.UpdateAppSettings updateAppSettings)
    {
        UpdateAppSettingsReceived?.Invoke(new UpdateAppSettings
        {
            Settings = updateAppSettings.Settings.ToDictionary(
                kvp => kvp.Key,
                kvp => new AppSetting
                {
                    Value = kvp.Value.Value,
                    Enabled = applicationId != null && !lockedSettings.CheckIfSettingIsLocked(applicationId, kvp.Key),
                    Statuses = applicationId != null && lockedSettings.CheckIfSettingIsLocked(applicationId, kvp.Key) ? [.. kvp.Value.Statuses ?? [], SettingStatus.Locked] : [.. kvp.Value.Statuses ?? []]
                })
        });
    }

    /// <summary>
    /// Rebuilds the per-app call durations and their daily time series as immutable lists. Each app
    /// keeps its own total next to the per-day entries, and the success flag is passed through.
    /// </summary>
    private void HandleCallUsage(CallUsageRetrieved callUsage)
    {
        CallUsageReceived?.Invoke(new CallUsage
        {
            CallDurationByApp = callUsage.CallDurationByApp.Select(x => new LensServiceApi.Messages.Api.CallDurationForApp()
            {
                AppName = x.AppName,
                TimeSeries = x.TimeSeries.Select(y => new LensServiceApi.Messages.Api.CallDurationOnDay()
                {
                    TotalSeconds = y.TotalSeconds,
                    DateTime = y.DateTime
                }).ToImmutableList(),
                TotalSeconds = x.TotalSeconds
            }).ToImmutableList(),
            IsSuccess = callUsage.IsSuccess
        });
    }

    /// <summary>
    /// Only the in-call flag is forwarded, renamed CallInProgress. Nothing is cached.
    /// </summary>
    private void HandleInCallUpdated(InCallUpdated inCall)
    {
        CallsStateUpdatedReceived?.Invoke(new CallsStateUpdated
        {
            CallInProgress = inCall.IsInCall
        });
    }

    /// <summary>
    /// Reports the result of a device setting write (status and error description) for one setting
    /// of one device. Nothing is cached.
    /// </summary>
    private void HandleDeviceSettingUpdatedAfterSet(Events.Devices.Settings.DeviceSettingUpdated set)
    {
        DeviceSettingUpdatedAfterSet?.Invoke(new LensServiceApi.Messages.DeviceSettingUpdated()
        {
            DeviceId = set.DeviceId,
            ErrorDesc = set.ErrorDesc,
            SettingName = set.SettingName,
            Status = set.Status
        });
    }


    /// <summary>
    /// The exception is thrown before the cache is touched, so the previously cached update stays
    /// and no event is raised. CurrentVersion is only checked here; the message carries the
    /// available version, component and statuses.
    /// </summary>
    private void HandleAvailableSoftwareUpdate(NewestSoftwareVersionRetrieved availableSoftware)
    {
        lock (responseCache.Lock)
        {
            if (availableSoftware.CurrentVersion == null)
                throw new Exception("Version value not found.");

            responseCache.availableSoftwareUpdate = new AvailableSoftwareUpdate()
            {
                AvailableVersion = availableSoftware.AvailableVersion,
                Component = availableSoftware.Component,
                Statuses = availableSoftware.Statuses
            };
            AvailableSoftwareUpdateReceived?.Invoke(responseCache.availableSoftwareUpdate);
        }
    }

    /// <summary>
    /// Silent update mode is assembled from two separate events. This one replaces the devices flag
    /// and keeps the cached app flag, or false if nothing is cached. No event is raised; clients
    /// see the value only through GetSilentUpdateModeFromCache.
    /// </summary>
    private void HandleSilentDfuUpdate(SilentDfuModeChanged silentDfuMode)
    {
        lock (responseCache.Lock)
        {
            responseCache.silentUpdateMode = new SilentUpdateMode
            {
                SilentAppUpdate = responseCache.silentUpdateMode?.SilentAppUpdate ?? false,
                SilentDevicesUpdate = silentDfuMode.SilentDevicesUpdate
            };
        }
    }

    /// <summary>
    /// Mirror of HandleSilentDfuUpdate: it replaces the app flag and keeps the cached devices flag,
    /// defaulting to false.
    /// </summary>
    private void HandleSilentSoftwareUpdate(SilentApplicationUpdateChanged silentAppUpdateMode)
    {
        lock (responseCache.Lock)
        {
            responseCache.silentUpdateMode = new SilentUpdateMode
            {
                SilentAppUpdate = silentAppUpdateMode.SilentApplicationSoftwareUpdate,
                SilentDevicesUpdate = responseCache.silentUpdateMode?.SilentDevicesUpdate ?? false,
            };
        }
    }

    /// <summary>
    /// DownloadTotalSize and DownloadProgress map to SoftwareTotalSize and SoftwareDownloadedSize.
    /// Progress is passed through as reported, not turned into a percentage here.
    /// </summary>
    private void HandleSoftwareUpdateStatusChanged(SoftwareUpdateExecutionStatusChanged softwareUpdateStatusChanged)
    {
        SoftwareUpdateExecutionStatusReceived?.Invoke(new SoftwareUpdateExecutionStatus()
        {
            Component = softwareUpdateStatusChanged.Component,
            Status = softwareUpdateStatusChanged.Status,
            SoftwareUpdateErrorReason = softwareUpdateStatusChanged.SoftwareUpdateErrorReason,
            SoftwareTotalSize = softwareUpdateStatusChanged.DownloadTotalSize,
            SoftwareDownloadedSize = softwareUpdateStatusChanged.DownloadProgress
        });
    }

    /// <summary>
    /// Forwards the request id with the device id so the client's reply can be matched to this
    /// request.
    /// </summary>
    private void HandleDeviceRequestedToBeReplugged(DeviceRequestedToBeReplugged replugDeviceEvent)
    {
        ReplugDeviceReceived?.Invoke(new ReplugDevice
        {
            RequestId = replugDeviceEvent.RequestId,
            DeviceId = replugDeviceEvent.DeviceId
        });
    }

    /// <summary>
    /// The whole cached list is replaced by the devices in the event. The replacement is a new
    /// DeviceList, so a list already sent is not changed.
    /// </summary>
    private void HandleDeviceListCleanup(DeviceListCleaned cleanup)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceList = new DeviceList
            {
                Devices = cleanup.DevicesProperties.Select(deviceData => new Device(deviceData)).ToList()
            };
            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Nothing is raised when the list is missing or lacks the device. Otherwise a filtered copy
    /// replaces the cached list rather than the old one being edited.
    /// </summary>
    private void HandleHistoricalDeviceRemoved(HistoricalDeviceRemoved removed)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList == null || !responseCache.deviceList.Devices.Any(d => d.DeviceId == removed.DeviceId))
                return;

            responseCache.deviceList = new DeviceList
            {
                Devices = responseCache.deviceList.Devices.Where(d => d.DeviceId != removed.DeviceId).ToList()
            };

            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Only the matching device is rebuilt through the Device copy constructor with the new
    /// RemoveFromPrevConnected value. Every other entry is reused, and the event is raised only
    /// when the device is in the list.
    /// </summary>
    private void HandleRemoveFromPrevConnectedStatusChanged(RemoveFromPrevConnectedStatusChanged evt)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList == null || !responseCache.deviceList.Devices.Any(d => d.DeviceId == evt.DeviceId))
                return;

            responseCache.deviceList = new DeviceList
            {
                Devices = responseCache.deviceList.Devices.Select(d => d.DeviceId != evt.DeviceId
                    ? d
                    : new Device(d) { RemoveFromPrevConnected = evt.RemoveFromPrevConnected }).ToList()
            };

            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Passes the device id, status and error description of a password change back to clients.
    /// </summary>
    private void HandleDevicePasswordChangedResponse(DevicePasswordChangedReceived response)
    {
        DevicePasswordChangedReceived?.Invoke(new DevicePasswordChanged()
        {
            DeviceId = response.DeviceId,
            Status = response.Status,
            ErrorDesc = response.ErrorDesc
        });
    }

    /// <summary>
    /// Forwards the tenant token with the JWT or the error message obtained for it.
    /// </summary>
    private void HandleGetJWTForTenantTokenResponse(GetJWTForTenantTokenResponse response)
    {

        GetJWTForTenantTokenResponseReceived?.Invoke(new TenantTokenJWT
        {
            TenantToken = response.TenantToken,
            JWT = response.JWT,
            ErrorMessage = response.ErrorMessage
        });
    }

    /// <summary>
    /// A missing version, or the EqualOrNewerFirmwareExist warning, means there is nothing newer
    /// for this device. Its cached entry is then dropped and no event is raised. Otherwise the
    /// entry for the device is replaced and announced, so at most one availability record exists
    /// per device.
    /// </summary>
    private void HandleAvailableNewerDFUResponse(DeviceDFUStatusResponse response)
    {
        lock (responseCache.Lock)
        {
            if (String.IsNullOrEmpty(response.Version) || response.Statuses.Contains(DFUWarning.EqualOrNewerFirmwareExist))
            {
                responseCache.dfuAvailability.Remove(response.DeviceId);
                return;
            }

            var deviceDfuStatus = new DeviceDFUStatus
            {
                Version = response.Version,
                DeviceId = response.DeviceId,
                ReleaseNoteUrl = response.ReleaseNoteUrl,
                Statuses = response.Statuses
            };
            responseCache.dfuAvailability[response.DeviceId] =
                deviceDfuStatus;
            AvailableNewerDFUUpdated?.Invoke(deviceDfuStatus);
        }
    }




    /// <summary>
    /// Each pass builds a new loopback listener on port 0 and saves the port the OS assigned. It
    /// then accepts clients until cancellation or an error. Errors are logged and the finally block
    /// stops the listener. After ServerRetryInterval the next pass overwrites the stored port,
    /// which may change.
    /// </summary>
    private async Task ListenForClientConnections(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                server = new TcpListener(IPAddress.Loopback, AllocatePortAutomatically);
                server.Start();

                int port = server.GetPort();
                logger.LogInformation("Allocated port {Port} for socket", port);
                database.Save("SocketPortNumber", $"{port}");

                await AcceptConnections(cancellationToken);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Error while listening for connections");
            }
            finally
            {
                server?.Stop();
            }

            // Checked here, before the delay, because the delay uses CancellationToken.None and so
            // cannot be cut short by shutdown.
            if (cancellationToken.IsCancellationRequested)
                break;

            await Task.Delay(ServerRetryInterval, CancellationToken.None);
        }
    }

    /// <summary>
    /// Cancellation during shutdown ends the loop quietly. Any other exception, including an
    /// aborted socket while not shutting down, propagates to ListenForClientConnections, which logs
    /// it and retries.
    /// </summary>
    private async Task AcceptConnections(CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested && server != null)
            {
                // Passing the token lets shutdown interrupt the wait for the next client.
                TcpClient client = await server.AcceptTcpClientAsync(cancellationToken);
                StartClientHandler(client);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Service is shutting down... allow the caller to manage the shutdown.
        }
        catch (SocketException sockEx) when (sockEx.ErrorCode == 995 /* ERROR_OPERATION_ABORTED */)
        {
            // Stopping the listener during shutdown aborts the pending accept with this error. It
            // is swallowed only in that case; otherwise it is rethrown.
            if (cancellationToken.IsCancellationRequested)
            {
                // The SocketServerBackgroundService is shutting down... allow the caller to manage this shutdown.
                return;
            }

            throw;
        }
    }

    /// <summary>
    /// The handler is registered before Closed is subscribed.
    /// </summary>
    private void StartClientHandler(TcpClient client)
    {
        ClientHandler clientHandler = new(client, configuration, loggerFactory, eventBus, version, this);
        clientHandlers[clientHandler.Id] = clientHandler;
        clientHandler.Closed += () =>
        {
            // Removal and Dispose run on a thread-pool task, not on the thread that raised Closed.
            // Remove returns false if StopClientHandlers already took the handler, so each handler
            // is disposed at most once.
            _ = Task.Run(() =>
            {
                if (clientHandlers.Remove(clientHandler.Id, out ClientHandler? handler))
                    handler.Dispose();
            });
        };
    }

    private void StopClientHandlers()
    {
        // Enumerating the keys of a ConcurrentDictionary while removing is allowed. A handler that
        // its own Closed callback removed first is skipped by the failed Remove.
        foreach (Guid id in clientHandlers.Keys)
        {
            if (clientHandlers.Remove(id, out ClientHandler? handler))
                handler.Dispose();
        }
    }

    /// <summary>
    /// Sends the metadata of every device cached so far. If none has been read, nothing is sent.
    /// </summary>
    public void GetDevicesSettingsMetadataFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.deviceSettingsMetadata.Values);
        }
    }

    /// <summary>
    /// Sends nothing when no metadata has been read yet for this device id.
    /// </summary>
    public void GetDeviceSettingsMetadataFromCache(IMessageSender sender, string deviceId)
    {
        lock (responseCache.Lock)
        {
            // Try to get the specific device metadata from cache
            responseCache.deviceSettingsMetadata.TryGetValue(deviceId, out DeviceSettingsMetadata? deviceSettingsMetadata);
            if (deviceSettingsMetadata != null)
            {
                sender.Send(deviceSettingsMetadata);
            }
        }
    }

    /// <summary>
    /// One entry per device id. A new read replaces that device's earlier metadata, and only names
    /// and meta values are kept from the event.
    /// </summary>
    internal void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
    {
        lock (responseCache.Lock)
        {
            DeviceSettingsMetadata deviceMetadata = new()
            {
                DeviceId = metadata.DeviceId,
                Settings = metadata.SettingsMetadata.Select(x => new SettingMetadata
                {
                    Name = x.Name,
                    Meta = x.Meta
                }).ToList()
            };

            // Update specific device settings in the cache
            responseCache.deviceSettingsMetadata[metadata.DeviceId] = deviceMetadata;

            DeviceSettingMetadataUpdated?.Invoke(deviceMetadata);
        }
    }

    /// <summary>
    /// The lock keeps HandleRegisteredSoftphonesChanged and HandleSoftphoneStatusChangeApplied from
    /// changing the list while it is being sent.
    /// </summary>
    public void GetSoftphonesListFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.Send(responseCache.softphonesList);
        }
    }

    /// <summary>
    /// Sends one status per softphone id, because HandleSoftphoneStatusChangeApplied removes any
    /// older status for an id before adding a new one.
    /// </summary>
    public void GetSoftphoneStatusesFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.softphoneStatuses);
        }
    }

    /// <summary>
    /// Fans one control message out to each sibling id the registry returns, replacing Id in a copy
    /// each time. Example: if the registry gives ["a", "b"] for message.Id, two messages are raised
    /// with Ids "a" and "b". If it gives none, nothing is raised.
    /// </summary>
    public void RouteSoftphoneControlMessage(SoftphoneControl message)
    {
        foreach (string targetId in softphoneRegistry.GetSiblingIds(message.Id))
        {
            SoftphoneControlReceived?.Invoke(message with { Id = targetId });
        }
    }

    /// <summary>
    /// Passed on unchanged; no registry lookup or caching is involved.
    /// </summary>
    public void RouteTargetSoftphoneMessage(TargetSoftphone message)
    {
        TargetSoftphoneReceived?.Invoke(message);
    }

    public void GetDeviceLibraryVersionFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceLibraryVersion == null)
                return;

            sender.Send(responseCache.deviceLibraryVersion);
        }
    }

    /// <summary>
    /// Caches the loaded library version so GetDeviceLibraryVersionFromCache can replay it to later
    /// clients.
    /// </summary>
    private void HandleDeviceLibraryLoadedEvent(DeviceLibraryLoaded incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceLibraryVersion = new DeviceLibraryVersion() { Version = incomingEvent.Version };
            DeviceLibraryVersionUpdated?.Invoke(responseCache.deviceLibraryVersion);
        }
    }

    public void GetSystemInformationFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.systemInformation == null)
                return;

            sender.Send(responseCache.systemInformation);
        }
    }

    /// <summary>
    /// Besides replacing the cached SystemInformation, this sets applicationId (which affects
    /// app-setting locking) and the cache's SoftwareVersion. OperatingSystemSerialNumber is filled
    /// from data.ApplicationId.
    /// </summary>
    private void HandleSystemInformationCollected(SystemInformationCollected systemInformationCollected)
    {
        lock (responseCache.Lock)
        {
            SystemInformationData data = systemInformationCollected.SystemInformation;
            applicationId = data.ApplicationId;
            responseCache.SoftwareVersion = data.SoftwareVersion;
            // Only the first system information can take data.PublicIp. Once anything is cached,
            // the cached PublicIp wins, even a null one, and only HandlePublicIpAddressCollected
            // changes it.
            responseCache.systemInformation = new SystemInformation
            {
                Edition = data.Edition,
                Version = data.Version,
                InstalledOn = data.InstalledOn,
                OsBuild = data.OsBuild,
                DeviceName = data.DeviceName,
                Processor = data.Processor,
                InstalledRam = data.InstalledRam,
                UsableRam = data.UsableRam,
                BiosSerialNumber = data.BiosSerialNumber,
                OperatingSystemSerialNumber = data.ApplicationId,
                ProductId = data.ProductId,
                SystemType = data.SystemType,
                SystemName = data.SystemName,
                ProcessorType = data.ProcessorType,
                PenAndTouch = data.PenAndTouch,
                SystemManufacturer = data.SystemManufacturer,
                SystemModel = data.SystemModel,
                TimeZoneUtcOffset = data.TimeZoneUtcOffset,
                MacAddress = data.MacAddress,
                SoftwareVersion = data.SoftwareVersion,
                SoftwareBuild = data.SoftwareBuild,
                BaseBoardManufacturer = data.BaseBoardManufacturer,
                BaseBoardProduct = data.BaseBoardProduct,
                // We do not want to override a publicIp address already in the response cache with an empty value
                PublicIp = responseCache.systemInformation != null ? responseCache.systemInformation.PublicIp : data.PublicIp,
                HostHardware = data.HostHardware,
                HardwareRevision = data.HardwareRevision,
            };

            SystemInformationUpdated?.Invoke(responseCache.systemInformation);
        }
    }

    public void GetNetworkInformationFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.networkInformation == null)
                return;

            sender.Send(responseCache.networkInformation);
        }
    }

    /// <summary>
    /// Only the first reported interface is cached. An empty list leaves the previous network
    /// information in place and raises nothing.
    /// </summary>
    private void HandleNetworkInformationCollected(NetworkInformationCollected networkInformationCollected)
    {
        NetworkInterfaceData? incomingEvent = networkInformationCollected.Interfaces.FirstOrDefault();
        if (incomingEvent is null)
            return;

        lock (responseCache.Lock)
        {
            responseCache.networkInformation = new NetworkInformation
            {
                Status802 = incomingEvent.Status802,
                ConnectionMode = incomingEvent.ConnectionMode,
                ConnectionSpeed = incomingEvent.ConnectionSpeed,
                ConnectionType = incomingEvent.ConnectionType,
                DnsAlternativeAddress = incomingEvent.DnsAlternativeAddress,
                DnsDomain = incomingEvent.DnsDomain,
                DnsPrimaryAddress = incomingEvent.DnsPrimaryAddress,
                EapMethod = incomingEvent.EapMethod,
                Ipv4Address = incomingEvent.Ipv4Address,
                Ipv4AddressSource = incomingEvent.Ipv4AddressSource,
                Ipv4Gateway = incomingEvent.Ipv4Gateway,
                Ipv4Subnet = incomingEvent.Ipv4Subnet,
                Ipv4Vlan = incomingEvent.Ipv4Vlan,
                Ipv6AddressSource = incomingEvent.Ipv6AddressSource,
                Ipv6GlobalAddress = incomingEvent.Ipv6GlobalAddress,
                Ipv6LinkLocalAddress = incomingEvent.Ipv6LinkLocalAddress,
                Ipv6ULA = incomingEvent.Ipv6ULA,
                NtpServer = incomingEvent.NtpServer
            };

            NetworkInformationUpdated?.Invoke(responseCache.networkInformation);
        }
    }

    public void GetMtrOnboardingStatusFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.mtrOnboardingStatus == null)
                return;

            sender.Send(responseCache.mtrOnboardingStatus);
        }
    }

    public void GetMtrSettingsFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.mtrSettingsList == null)
                return;

            sender.Send(responseCache.mtrSettingsList);
        }
    }

    /// <summary>
    /// Null OnboardingUrl and UserSubject become empty strings. SoftwareVersion comes from the
    /// running service's version, not from the event.
    /// </summary>
    private void HandleMtrOnboardingStatusChanged(MtrOnboardingStatusChanged onboardingStatus)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrOnboardingStatus = new MtrOnboardingStatus
            {
                Status = onboardingStatus.Status,
                Pin = onboardingStatus.Pin,
                OnboardingQrUrl = onboardingStatus.OnboardingQrUrl,
                OnboardingUrl = onboardingStatus.OnboardingUrl ?? string.Empty,
                PinExpiration = onboardingStatus.PinExpiration,
                TenantId = onboardingStatus.TenantId,
                MtrDeviceId = onboardingStatus.MtrDeviceId,
                SoftwareVersion = version.Version,
                PinExpiresAt = onboardingStatus.PinExpiresAt,
                UserSubject = onboardingStatus.UserSubject ?? string.Empty,
                IotConnectionState = onboardingStatus.IotConnectionState
            };

            MtrOnboardingStatusUpdated?.Invoke(responseCache.mtrOnboardingStatus);
        }
    }

    /// <summary>
    /// Forwards the request id and the directory where client log files are to be prepared.
    /// </summary>
    private void HandleClientLogsPrepare(ClientLogFilesNeeded clientLogFilesNeeded)
    {
        CallsClientLogsPrepare?.Invoke(new PrepareLogs()
        {
            RequestId = clientLogFilesNeeded.RequestId,
            DirectoryPath = clientLogFilesNeeded.DirectoryPath
        });
    }
    /// <summary>
    /// Only non-terminal DFU runs are in this dictionary, because HandleDfuStatusChanged removes
    /// finished ones.
    /// </summary>
    public void GetDfuExecutionStatusesFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.dfuExecutionStatuses.Values);
        }
    }

    public void GetAvailableNewerDFUFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            sender.SendMultiple(responseCache.dfuAvailability.Values);
        }
    }

    /// <summary>
    /// Sends nothing until at least one silent-mode event has arrived.
    /// </summary>
    public void GetSilentUpdateModeFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.silentUpdateMode == null)
                return;
            sender.Send(responseCache.silentUpdateMode);
        }
    }

    /// <summary>
    /// Terminal statuses remove the request from the cache and are announced but not stored. Other
    /// statuses insert or replace the entry. The file is written only when an entry is removed or
    /// the status value changes. Example: two updates with the same non-terminal status and rising
    /// Progress raise two events but save once. A later Completed removes the entry, saves again
    /// and raises the finished status.
    /// </summary>
    internal void HandleDfuStatusChanged(DfuStatusChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.dfuExecutionStatuses.TryGetValue(incomingEvent.DfuRequestId.ToString(), out DfuExecutionStatus? cachedStatus);
            DfuStatus? previousDfuStatus = cachedStatus?.Status;
            if (incomingEvent.ScheduleStatus is DfuStatus.Completed or DfuStatus.Failed or DfuStatus.Cancelled)
            {
                // Remove is evaluated first and is not short-circuited, so a terminal request
                // always leaves the cache. A terminal event for an unknown id still saves, since
                // null differs from the terminal status.
                if (responseCache.dfuExecutionStatuses.Remove(incomingEvent.DfuRequestId.ToString()) ||
                    previousDfuStatus != incomingEvent.ScheduleStatus)
                {
                    objects.Save(responseCache.dfuExecutionStatuses, nameof(responseCache.dfuExecutionStatuses), dfuProgramDataPath);
                }

                // The terminal status is built from the event itself because its cache entry is
                // already gone.
                DfuExecutionStatus finishedStatus = new()
                {
                    DfuRequestId = incomingEvent.DfuRequestId,
                    DeviceId = incomingEvent.DeviceId,
                    Status = incomingEvent.ScheduleStatus,
                    FirmwareDownloadStatus = incomingEvent.DfuFileDownloadStatus,
                    FirmwareSize = incomingEvent.DfuFileDownloadProgressTotal,
                    FirmwareDownloadedSize = incomingEvent.DfuFileDownloadProgressReceived,
                    Progress = incomingEvent.Progress,
                    ErrorCode = incomingEvent.ExecutorReturn,
                    FirmwareVersion = incomingEvent.FirmwareVersion
                };
                DfuExecutionStatusUpdated?.Invoke(finishedStatus);
                return;
            }

            responseCache.dfuExecutionStatuses[incomingEvent.DfuRequestId.ToString()] = new DfuExecutionStatus
            {
                DfuRequestId = incomingEvent.DfuRequestId,
                DeviceId = incomingEvent.DeviceId,
                Status = incomingEvent.ScheduleStatus,
                FirmwareDownloadStatus = incomingEvent.DfuFileDownloadStatus,
                FirmwareSize = incomingEvent.DfuFileDownloadProgressTotal,
                FirmwareDownloadedSize = incomingEvent.DfuFileDownloadProgressReceived,
                Progress = incomingEvent.Progress,
                ErrorCode = incomingEvent.ExecutorReturn,
                FirmwareVersion = incomingEvent.FirmwareVersion
            };
            // Progress-only updates keep the same status and therefore skip the disk write.
            if (previousDfuStatus != incomingEvent.ScheduleStatus)
                objects.Save(responseCache.dfuExecutionStatuses, nameof(responseCache.dfuExecutionStatuses), dfuProgramDataPath);
            DfuExecutionStatusUpdated?.Invoke(responseCache.dfuExecutionStatuses[incomingEvent.DfuRequestId.ToString()]);
        }
    }

    public void GetDfuAutomaticUpdateFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.dfuAutomaticUpdate == null)
                return;
            sender.Send(responseCache.dfuAutomaticUpdate);
        }
    }

    /// <summary>
    /// Stores the check window (start and end time) and interval so later clients can be sent them.
    /// </summary>
    private void HandleDfuAutomaticUpdateSettingsChanged(DfuAutomaticUpdateSettingsChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.dfuAutomaticUpdate = new LensServiceApi.Messages.DfuAutomaticUpdateSettings()
            {
                StartTime = incomingEvent.StartTime,
                EndTime = incomingEvent.EndTime,
                CheckInterval = incomingEvent.CheckInterval
            };

            DfuAutomaticUpdateUpdated?.Invoke(responseCache.dfuAutomaticUpdate);
        }
    }

    public void GetDeviceListFromCache(IMessageSender sender)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList == null)
                return;

            sender.Send(responseCache.deviceList);
        }
    }

    /// <summary>
    /// Replaces the whole cached list with the enumerated devices.
    /// </summary>
    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceList = new DeviceList
            {
                Devices = [.. devicesEnumerated.DevicesProperties.Select(deviceData => new Device(deviceData))]
            };
            DeviceListUpdated?.Invoke(responseCache.deviceList);
        }
    }

    /// <summary>
    /// A device already in the list is kept but marked not attached. If it has a multi-component
    /// state, both earbuds become NotAttached; a null state stays null. The detached message is
    /// cached and raised even when the device was never listed.
    /// </summary>
    public void HandleDeviceDetached(Events.DeviceDetached deviceDetached)
    {
        lock (responseCache.Lock)
        {
            if (responseCache.deviceList != null && responseCache.deviceList.Devices.Any(d => d.DeviceId == deviceDetached.Properties.DeviceId))
            {
                responseCache.deviceList = new DeviceList
                {
                    Devices = [.. responseCache.deviceList.Devices.Select(d =>
                    {
                        if (d.DeviceId != deviceDetached.Properties.DeviceId)
                            return d;

                        return new Device(d)
                        {
                            Attached = false,
                            MultiComponentState = d.MultiComponentState == null ? d.MultiComponentState : new MultiComponentState()
                            {
                                LeftEarbud = DeviceState.NotAttached,
                                RightEarbud = DeviceState.NotAttached,
                            }
                        };
                    })]
                };
            }

            responseCache.deviceDetached = new LensServiceApi.Messages.DeviceDetached
            {
                DeviceId = deviceDetached.Properties.DeviceId
            };
            DeviceDetachedUpdate?.Invoke(responseCache.deviceDetached);
        }
    }

    /// <summary>
    /// The cached list is brought up to date before the attach message is built, so a client that
    /// asks for the list after this event sees the device.
    /// </summary>
    private void HandleDeviceAttached(Events.DeviceAttached deviceAttached)
    {
        lock (responseCache.Lock)
        {
            HandleDeviceAttachedOrUpdated(deviceAttached.Properties);
            responseCache.deviceAttached = new LensServiceApi.Messages.DeviceAttached
            {
                Device = new Device(deviceAttached.Properties)
            };
            DeviceAttachedUpdate?.Invoke(responseCache.deviceAttached);
        }
    }

    /// <summary>
    /// Same flow as HandleDeviceAttached, but caches and raises an update message.
    /// </summary>
    private void HandleDeviceUpdated(Events.DeviceUpdated deviceUpdated)
    {
        lock (responseCache.Lock)
        {
            HandleDeviceAttachedOrUpdated(deviceUpdated.Properties);
            responseCache.deviceUpdated = new LensServiceApi.Messages.DeviceUpdated
            {
                Device = new Device(deviceUpdated.Properties)
            };
            DeviceUpdatedUpdate?.Invoke(responseCache.deviceUpdated);
        }
    }

    /// <summary>
    /// This method takes no lock; both callers already hold responseCache.Lock. A known device is
    /// replaced in a new list. An unknown one is appended in place to the existing list object,
    /// which is created empty if none exists.
    /// </summary>
    public void HandleDeviceAttachedOrUpdated(DeviceData device)
    {
        responseCache.deviceList ??= new DeviceList();
        if (responseCache.deviceList.Devices.Any(d => d.DeviceId == device.DeviceId))
        {
            responseCache.deviceList = new DeviceList
            {
                Devices = [.. responseCache.deviceList.Devices.Select(d => d.DeviceId == device.DeviceId ? new Device(device) : d)]
            };
            return;
        }

        responseCache.deviceList.Devices.Add(new Device(device));
    }

    /// <summary>
    /// Both live changes and explicit reads are cached in the same field. IsLiveUpdate only chooses
    /// the event: DeviceSettingUpdated for live changes, DeviceSettingRead for reads.
    /// </summary>
    private void HandleDeviceSetting(DeviceSettingValueRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceSetting = new DeviceSetting
            {
                DeviceId = incomingEvent.DeviceId,
                Setting = incomingEvent.Setting
            };

            if (incomingEvent.IsLiveUpdate)
            {
                DeviceSettingUpdated?.Invoke(responseCache.deviceSetting);
            }
            else
            {
                DeviceSettingRead?.Invoke(responseCache.deviceSetting);
            }
        }
    }

    /// <summary>
    /// Only the most recent device's settings are kept; a read for another device replaces them.
    /// </summary>
    private void HandleDeviceSettingsRead(DeviceSettingsRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.deviceSettingsList = new DeviceSettings
            {
                DeviceId = incomingEvent.DeviceId,
                Settings = incomingEvent.Settings
            };

            DeviceSettingsUpdated?.Invoke(responseCache.deviceSettingsList);
        }
    }

    /// <summary>
    /// Keeps only the last single MTR setting read.
    /// </summary>
    private void HandleMtrSettingValueRead(MtrSettingValueRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrSetting = new MtrSetting
            {
                Setting = incomingEvent.Setting
            };

            MtrSettingUpdated?.Invoke(responseCache.mtrSetting);
        }
    }

    /// <summary>
    /// The full MTR settings list replaces the cached one and is replayed by
    /// GetMtrSettingsFromCache.
    /// </summary>
    private void HandleMtrSettingsRead(MtrSettingsRead incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.mtrSettingsList = new MtrSettingsList()
            {
                Settings = incomingEvent.Settings
            };

            MtrSettingsUpdated?.Invoke(responseCache.mtrSettingsList);
        }
    }

    /// <summary>
    /// Reports the outcome of an MTR setting write. It is not stored in the cache.
    /// </summary>
    private void HandleMtrSettingUpdated(Events.MtrSettingUpdated incomingEvent)
    {
        lock (responseCache.Lock)
        {
            MtrSettingUpdatedAfterSet?.Invoke(new LensServiceApi.Messages.MtrSettingUpdated()
            {
                Name = incomingEvent.Name,
                Status = incomingEvent.Status,
                ErrorDesc = incomingEvent.ErrorDesc
            });
        }
    }

    /// <summary>
    /// Only the most recent firmware list is kept, for whichever device asked last.
    /// </summary>
    private void HandleGetFirmwareListResponse(GetAvailableDeviceFirmwareResponse incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.firmwareListForDevice = new AvailableDeviceFirmware
            {
                DeviceId = incomingEvent.Response.DeviceId,
                FirmwareList = incomingEvent.Response.FirmwareList,
                NewestFirmwareVersion = incomingEvent.Response.NewestFirmwareVersion
            };

            FirmwareListUpdated?.Invoke(responseCache.firmwareListForDevice);
        }
    }

    /// <summary>
    /// The registered message is derived from the freshly cached list and keeps only id and
    /// enabled. It is raised before the full list.
    /// </summary>
    private void HandleRegisteredSoftphonesChanged(RegisteredSoftphonesChanged incomingEvent)
    {
        lock (responseCache.Lock)
        {
            responseCache.softphonesList = new SoftphonesList()
            {
                Softphones = incomingEvent.Softphones.Select(s => new SoftphonesListEntry()
                {
                    Id = s.Id,
                    DisplayName = s.DisplayName,
                    Enabled = s.Enabled
                }).ToList()
            };

            SoftphonesRegisteredUpdated?.Invoke(new SoftphonesRegistered()
            {
                Softphones = responseCache.softphonesList.Softphones.Select(s => new SoftphonesRegisteredEntry()
                {
                    Id = s.Id,
                    Enabled = s.Enabled
                }).ToList()
            });

            SoftphonesListUpdated?.Invoke(responseCache.softphonesList);
        }
    }

    /// <summary>
    /// Builds one status message from the applied change and updates both cached collections before
    /// raising anything.
    /// </summary>
    private void HandleSoftphoneStatusChangeApplied(SoftphoneStatusChangeApplied incomingEvent)
    {
        lock (responseCache.Lock)
        {
            SoftphoneData softphone = incomingEvent.Softphone;
            SoftphoneStatus status = new()
            {
                Id = softphone.Id,
                Enabled = softphone.Enabled,
                Connected = softphone.Connected
            };

            // The matching list entry is replaced by a `with` copy holding the new enabled flag,
            // which moves it to the end of the list. A softphone missing from the list only gets
            // its status updated.
            SoftphonesListEntry? existing = responseCache.softphonesList.Softphones.FirstOrDefault(s => s.Id == softphone.Id);
            if (existing != null)
            {
                responseCache.softphonesList.Softphones.Remove(existing);
                responseCache.softphonesList.Softphones.Add(existing with { Enabled = softphone.Enabled });
            }

            responseCache.softphoneStatuses.RemoveAll(s => s.Id == softphone.Id);
            responseCache.softphoneStatuses.Add(status);

            // The list event is raised before the status event.
            SoftphonesListUpdated?.Invoke(responseCache.softphonesList);
            SoftphoneStatusUpdated?.Invoke(status);
        }
    }

    /// <summary>
    /// Forwards only the id of the new primary device.
    /// </summary>
    private void HandleNewPrimaryDeviceSet(Events.NewPrimaryDeviceSet primaryDevice)
    {
        CallControlPrimaryDeviceSetUpdate?.Invoke(new LensServiceApi.Messages.NewPrimaryDeviceSet
        {
            DeviceId = primaryDevice.Data.Id
        });
    }

    /// <summary>
    /// Forwards the device path the primary device should be set to.
    /// </summary>
    private void HandleSetPrimaryDevice(Events.SetPrimaryDevice primaryDevice)
    {
        CallControlSetPrimaryDevice?.Invoke(new LensServiceApi.Messages.SetPrimaryDevice
        {
            DevicePath = primaryDevice.Data.Path
        });
    }

    /// <summary>
    /// The event carries no data, so an empty request message is sent.
    /// </summary>
    private void HandleGetPrimaryDevice(Events.GetPrimaryDevice d)
    {
        CallControlGetPrimaryDevice?.Invoke(new LensServiceApi.Messages.GetPrimaryDevice());
    }

    /// <summary>
    /// Message, source and code are passed through. Errors are not cached.
    /// </summary>
    private void HandleErrorOccurred(ErrorOccurred incomingEvent)
    {
        Error?.Invoke(new LensServiceApi.Messages.Error()
        {
            Message = incomingEvent.Message,
            Source = incomingEvent.Source,
            Code = incomingEvent.Code
        });
    }

    /// <summary>
    /// Copies all slew fields (value, active flag, status and error) for one setting of one device.
    /// </summary>
    private void HandleDeviceSettingSlewStatus(DeviceSettingSlewStatus slewStatus)
    {
        DeviceSettingSlewUpdated?.Invoke(new LensServiceApi.Messages.DeviceSettingSlewUpdated
        {
            DeviceId = slewStatus.DeviceId,
            SettingName = slewStatus.SettingName,
            Value = slewStatus.Value,
            Active = slewStatus.Active,
            Status = slewStatus.Status,
            ErrorDesc = slewStatus.ErrorDesc
        });
    }

    /// <summary>
    /// The cast throws InvalidCastException if the event's Parameters is not actually an
    /// ImmutableDictionary&lt;string, object&gt;.
    /// </summary>
    private void HandleGoogleAnalyticsEventSent(GoogleAnalyticsEventSent googleAnalyticsEventSent)
    {
        GoogleAnalyticsSentReceived?.Invoke(new GAnalyticsSent
        {
            Name = googleAnalyticsEventSent.Name,
            Parameters = (ImmutableDictionary<string, object>)googleAnalyticsEventSent.Parameters
        });
    }

    /// <summary>
    /// The event carries no data, so an empty end message is sent.
    /// </summary>
    private void HandleCloudDiagnosticComplete(CloudDiagnosticComplete d)
    {
        CloudDiagnosticEnded?.Invoke(new CloudDiagnosticEnd());
    }

    /// <summary>
    /// Forwards the frame id the consent request refers to.
    /// </summary>
    private void HandleSnapshotConsentRequested(SnapshotConsentRequested consentRequest)
    {
        SendRequestSnapshotConsent?.Invoke(new RequestSnapshotConsent
        {
            FrameId = consentRequest.FrameId
        });
    }

    /// <summary>
    /// Passes the request id through with the collection status and error, so the client can match
    /// the result to its request.
    /// </summary>
    private void HandleMIRIVOLogsReady(MIRIVOLogsReady mirivoLogsReady)
    {
        MIRIVOLogsCollectedReceived?.Invoke(new MIRIVOLogsCollected()
        {
            RequestId = mirivoLogsReady.RequestId,
            Status = mirivoLogsReady.Status,
            Error = mirivoLogsReady.Error
        });
    }
}
