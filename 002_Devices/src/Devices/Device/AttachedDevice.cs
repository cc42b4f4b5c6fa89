/*
 * Models one physical peripheral that may be attached over several bus connections at once, such
 * as USB, Bluetooth, IP or an auth path, and presents it to the rest of the service as a single
 * device with a stable id, a state and catalog-enriched properties. Enumeration notifications
 * enter through OnAttached, OnDetached and OnUpdated, which first decide whether the notification
 * belongs to this device and then update the Connections map, the state and the identity fields.
 * UpdateAsync reads device properties and settings through the primary connection and generates
 * DeviceId. The product catalog lookup, firmware matching and custom-name reads run after the
 * device first becomes Active. DFU preparation and release coordinate with those handlers, which
 * hold back detach and attach handling while a firmware update is running. Listeners learn of
 * changes through the Updated, Activated, Detached and SettingChanged events, and Properties
 * returns a snapshot of the current values.
 */
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Runtime.ExceptionServices;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.CloudConnectivity.GraphQl.DataModel;
using LensControlService.DeviceLibraries;
using LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;
using LensControlService.Devices.Configuration;
using LensControlService.Devices.Device.Certificates;
using LensControlService.Devices.Settings;
using LensControlService.Events;
using LensControlService.Interfaces.ClientContext;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using LensControlService.Utilities.Device;
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Devices.Device;

/// <summary>
/// Subscribes to enumeration, device-event and settings-provider events in its constructor and
/// removes those subscriptions in Dispose, so every instance must be disposed once it is no longer
/// tracked.
/// </summary>
internal sealed class AttachedDevice : IAttachedDevice
{
    /// <summary>
    /// Bus device ids that begin with this prefix are classed as "auth" connections by
    /// GetConnectionProtocol instead of falling through to "USB".
    /// </summary>
    private const string AuthPathIdentifier = "AUTH";

    /// <summary>
    /// Positions inside the compound value of the "Device Components Status" setting, as read by
    /// GetMulticomponentStateFromSetting: entry 0 holds the charge case state, entry 1 the left
    /// earbud and entry 2 the right earbud.
    /// </summary>
    private const int LeftEarbudStateIndex = 1;
    private const int RightEarbudStateIndex = 2;
    private const int ChargeCaseStateIndex = 0;

    private const string PrimaryDevicePropertyName = "Primary Device";
    private const string StatusPropertyName = "Status";

    /// <summary>
    /// Returned as LensProductId for any Ethernet connection, ahead of the Pid, TAA and encryption
    /// rules in GetLensProductId.
    /// </summary>
    private const string TC10DevicePid = "TC10-pc";

    private const string DeviceComponentsStatusSettingName = "Device Components Status";
    private const string BladerunnerDfuProtocolTypeSettingName = "Bladerunner DFU Protocol Type";
    /// <summary>
    /// The only SystemEvent notification type that OnDeviceSystemEvent handles; any other type
    /// makes it throw.
    /// </summary>
    private const string PeripheralStatusChangeEventType = "device_status_change";

    /// <summary>
    /// Copied from the client context at construction. When true, a PreOnline device counts as
    /// Active and UpdateAsync reads its full details as if it were Online.
    /// </summary>
    private readonly bool includeAllDevices;
    /// <summary>
    /// Upper bound and base delay for the exponential backoff in
    /// InitializeMacAddressWithRetriesAsync; a maximum of zero skips the MAC reads there
    /// altogether.
    /// </summary>
    private readonly int lensDeviceIdRetryMax;
    private readonly int lensDeviceIdRetryInitialDelayMs;

    private readonly ILogger<AttachedDevice> logger;

    private readonly IDeviceEnumeration deviceEnumeration;
    private readonly IDeviceOperations deviceOperations;
    private readonly IDeviceEvents deviceEvents;

    private readonly IGraphQlQuery graphQlQuery;
    private readonly IHardwareProductDataProvider hardwareProductDataProvider;

    /// <summary>
    /// Names of settings that threw SettingNotSupportedException once. GetSettingOrNullAsync
    /// returns null for them without asking the device again. Names compare ignoring case, and
    /// access goes through the lock because several reads can run at the same time.
    /// </summary>
    private readonly HashSet<string> unsupportedSettings = new(StringComparer.OrdinalIgnoreCase);
    private readonly Lock unsupportedSettingsLock = new();
    /// <summary>
    /// Keyed by DeviceId; holds whether the most recent cloud firmware match in
    /// VerifyFirmwareVersionAsync returned a version. It is read when
    /// DeviceUpdatedFromProductCatalog is published.
    /// </summary>
    private ConcurrentDictionary<string, bool> MatchedFirmwareDetails { get; } = new();

    private readonly ISettingsProvider settingsProvider;

    private readonly ISubscription subscription;
    /// <summary>
    /// Set by GetPeerDeviceDataAsync from the earbud and charge case peer serial numbers; the
    /// charge case serial also feeds IdGenerator in UpdateAsync.
    /// </summary>
    private PeerDevices peerDevices;
    /// <summary>
    /// Set by InitializeLensDeviceId. Until then GetLensDeviceId does not fall back to the MAC
    /// address or serial number.
    /// </summary>
    private bool identityInitialized;
    private bool isThirdPartyDevice = false;
    private bool disposed;
    private Connection primaryConnection;
    /// <summary>
    /// Left null unless the attach notification came through the dock handler; otherwise true when
    /// the "Query SKU" setting reads "Taa" in any case. It adds the "-taa" suffix in
    /// GetLensProductId.
    /// </summary>
    private bool? taaCompliant;


    private readonly IDevicesDatabase devicesDatabase;
    /// <summary>
    /// Token shared by setting reads, the MAC retry delays and firmware matching; Dispose cancels
    /// it so those calls stop.
    /// </summary>
    private readonly CancellationTokenSource cancellationTokenSource = new();
    // A stable unique id for the device. Used for logging purposes only
    public string IntermittentDeviceId { get; } = Guid.NewGuid().ToString();

    // Id which is to be used for all external communications.
    // It will be automatically generated when all required data is obtained from polybus lib
    public string DeviceId { get; private set; } = "";

    // Backup id used for logging until the persistent device is generated
    // It will be automatically changed to a persistent id when all required data is obtained from OEM lib
    private string logDeviceId = "";

    /// <summary>
    /// Bus id of the parent the device is attached through; a non-empty value keeps
    /// IsConnectedDirectlyViaUsb false.
    /// </summary>
    private string parentBusDeviceId = "";

    /// <summary>
    /// Keyed by the protocol name from GetConnectionProtocol, so the map holds at most one
    /// connection per protocol, and a later connection of the same protocol replaces the earlier
    /// one.
    /// </summary>
    private ConcurrentDictionary<string, Connection> Connections { get; } = new();

    private string deviceReportedName = "";
    private string catalogProductName = "";
    private string customName = "";

    /// <summary>
    /// Empty until a connection has been added; LoadTextProperty, the setting calls and the device
    /// operations all address the device through this bus id.
    /// </summary>
    public string PrimaryConnectionBusDeviceId => primaryConnection?.BusDeviceId ?? "";
    public string UsbConnectionBusDeviceId => Connections.TryGetValue("USB", out var usb) ? usb.BusDeviceId : "";
    public bool IsMultiConnected => Connections.Count > 1;

    public int Pid { get; private set; }
    public int Vid { get; private set; }
    public int HeadsetPid { get; private set; }
    /// <summary>
    /// A custom name wins, then the catalog name, then the name the device reported. For example,
    /// with customName "Desk", ProductName is "Desk"; with customName blank and catalogProductName
    /// blank, ProductName is deviceReportedName.
    /// </summary>
    public string ProductName => string.IsNullOrWhiteSpace(customName) ? OriginalProductName : customName;
    private string OriginalProductName => string.IsNullOrWhiteSpace(catalogProductName) ? deviceReportedName : catalogProductName;
    /// <summary>
    /// Prefers "Bluetooth" whenever that connection exists; otherwise returns whichever key the
    /// dictionary enumerates first, or "" when there are no connections.
    /// </summary>
    public string DeviceConnectionTypeToHostPc => Connections.ContainsKey("Bluetooth") ? "Bluetooth" :
               Connections.IsEmpty ? "" : Connections.Keys.First();
    public DeviceDfuProtocol DfuProtocol { get; private set; }
    public string BladerunnerDfuProtocolType { get; private set; }

    public DeviceType DeviceType { get; private set; } = DeviceType.Unknown;

    public ProductImages ProductImages { get; private set; } = new ProductImages();
    public string ManufacturerName { get; private set; } = "";
    public string SystemName { get; private set; } = "";
    public string SerialNumber { get; private set; } = "";
    // Product Catalog Api Data Returned from lensProductId (Pid/FWPid) lookup
    public string ProductQuickStartUrl { get; private set; } = "";
    public string ProductUserGuideUrl { get; private set; } = "";
    public string TattooSerialNumber { get; private set; } = "";

    /// <summary>
    /// Prefers the tattoo serial number and falls back to SerialNumber when the tattoo serial
    /// number is blank.
    /// </summary>
    public string DisplaySerialNumber =>
        string.IsNullOrWhiteSpace(TattooSerialNumber) ? SerialNumber : TattooSerialNumber;
    public string VersionNumber { get; private set; } = "";
    public string BladeRunnerAddress { get; private set; } = "";

    private string ColorCode { get; set; } = "";

    public string Address { get; private set; } = "";
    public string BuildCode { get; private set; } = "";
    public string ParentDeviceId { get; private set; } = "";
    public string FirmwareVersion { get; private set; } = "";

    public string LensProductId { get; private set; } = "";
    public bool IsAbleToBePrimaryForCallControl { get; private set; }
    public bool IsLanguageChangeForbidden { get; private set; }
    public string MacAddress { get; private set; } = "";
    public string LensDeviceId { get; private set; } = "";
    public bool HasChargeCase { get; private set; }
    public string RecoveryArchivePath { get; private set; } = "";
    public HardwareModel HardwareModel { get; private set; } = new();
    public DeviceEncryption DeviceEncryption { get; private set; } = DeviceEncryption.Unknown;
    public DfuRunningState DfuExecutorState { get; private set; }
    public DfuRunningState DfuRunningState => DfuExecutorState;
    public bool DetachWasBlocked { get; private set; }
    public bool SupportsBulkSettingsReading { get; private set; } = true;
    /// <summary>
    /// Both properties read the firmware components property from the device on every access, and
    /// LoadTextProperty blocks on that read; a failed read yields "" as the parser input.
    /// </summary>
    public FirmwareComponentsVersions FirmwareComponentsVersions => FirmwareComponentsVersionsParsers.FromDeviceJson(LoadTextProperty(DeviceProperty.FirmwareComponents));
    public List<DeviceComponentInput> FirmwareComponentsForMatching => FirmwareComponentsVersionsParsers.ConvertDeviceJsonToFirmwareQueryInput(LoadTextProperty(DeviceProperty.FirmwareComponents));
    public string ActiveCallId { get; set; } = "";

    private string provisioningDeviceId = "";
    private bool HasBeenRenamed => !string.IsNullOrWhiteSpace(customName);
    private bool RemoveFromPrevConnected { get; set; }

    /// <summary>
    /// Builds a new snapshot on each access, so LastAttachedUtc is the time of the read and the
    /// firmware components are read from the device again each time. DfuMode reflects the DFU
    /// executor running, not State.
    /// </summary>
    public DeviceData Properties => new()
    {
        DeviceId = DeviceId,
        ParentDeviceId = ParentDeviceId,
        Pid = Int.ToHexString(Pid),
        Vid = Int.ToHexString(Vid),
        PrimaryConnectionBusDeviceId = PrimaryConnectionBusDeviceId,
        ProductName = ProductName,
        OriginalProductName = OriginalProductName,
        ManufacturerName = ManufacturerName,
        SerialNumber = SerialNumber,
        TattooSerialNumber = TattooSerialNumber,
        DisplaySerialNumber = DisplaySerialNumber,
        BuildCode = BuildCode,
        FirmwareComponents = FirmwareComponentsVersions,
        FirmwareVersion = FirmwareVersion,

        Attached = true,
        DfuMode = DfuExecutorState == DfuRunningState.Running,
        BladerunnerDfuProtocolType = BladerunnerDfuProtocolType ?? "",
        LastAttachedUtc = DateTime.UtcNow,
        State = State,
        MultiComponentState = MultiComponentState,
        LensProductId = LensProductId,
        DfuProtocol = DfuProtocol,
        Address = Address,

        DeviceConnectionTypeToHostPc = DeviceConnectionTypeToHostPc,
        MacAddress = MacAddress,
        SystemName = SystemName,
        LensDeviceId = LensDeviceId,
        TaaCompliant = taaCompliant,
        DeviceType = DeviceType,
        ProductQuickStartUrl = ProductQuickStartUrl,
        ProductUserGuideUrl = ProductUserGuideUrl,
        ProductImages = ProductImages,
        IsAbleToBePrimaryForCallControl = IsAbleToBePrimaryForCallControl,
        UsbConnectionBusDeviceId = UsbConnectionBusDeviceId,
        
        PeerDevices = peerDevices,
        IsConnectedDirectlyViaUsb = Connections.ContainsKey("USB") && !IsMultiConnected && string.IsNullOrEmpty(parentBusDeviceId),
        ColorCode = ColorCode,
        PrimaryEarbudSide = PrimaryEarbudSide,
        HardwareModel = HardwareModel,
        BluetoothAddress = Connections.TryGetValue("Bluetooth", out var bt) ? bt.Address : "",

        ConnectionDetails = connectionDetails,
        IsThirdPartyDevice = isThirdPartyDevice,
        SupportData = SupportData,
        HasChargeCase = HasChargeCase,
        RecoveryArchivePath = RecoveryArchivePath,
        WasActiveBeforeDetach = WasActiveBeforeDetach,
        EarCushionType = EarCushionType,
        IsLanguageChangeForbidden = IsLanguageChangeForbidden,
        DeviceEncryption = DeviceEncryption,
        HasBeenRenamed = HasBeenRenamed,
        RemoveFromPrevConnected = RemoveFromPrevConnected
    };

    public EarbudSide? PrimaryEarbudSide { get; private set; }
    public SupportData SupportData { get; private set; } = new();

    private ImmutableList<ConnectionDetails> connectionDetails = ImmutableList.Create<ConnectionDetails>();

    /// <summary>
    /// A device is Active only with a non-blank DeviceId and a state that is neither Removed nor
    /// Unknown; PreOnline counts only when includeAllDevices is set. For example, Online with an
    /// empty DeviceId is not Active.
    /// </summary>
    public bool Active =>
        State != DeviceState.Removed
        && (includeAllDevices || State != DeviceState.PreOnline)
        && State != DeviceState.Unknown
        && !string.IsNullOrWhiteSpace(DeviceId);

    public event Action<IAttachedDevice>? Updated;
    public event Action<IAttachedDevice>? Activated;
    public event Action<IAttachedDevice>? Detached;
    public event Action<IAttachedDevice, DeviceManagedDFUStatus>? DeviceManagedDFUStatusChanged;
    public event Action<IAttachedDevice, Setting>? SettingChanged;

    /// <summary>
    /// Both calls go through the primary connection's bus id; the metadata variant asks the
    /// settings provider to leave out current values.
    /// </summary>
    public async Task<List<Setting>> GetSettingsAsync(CancellationToken cancellationToken) =>
        await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId, includeCurrentSettingValues: true, cancellationToken);

    public async Task<List<Setting>> GetSettingsMetadataAsync(CancellationToken cancellationToken) =>
        await settingsProvider.GetSettingsAsync(PrimaryConnectionBusDeviceId, includeCurrentSettingValues: false, cancellationToken);

    /// <summary>
    /// Exceptions from the provider propagate to the caller; GetSettingOrNullAsync wraps this call
    /// and converts them to null.
    /// </summary>
    public async Task<Setting> GetSettingAsync(string name, CancellationToken cancellationToken)
    {
        return await settingsProvider.GetSettingAndUpdateMetadataAsync(PrimaryConnectionBusDeviceId, name, cancellationToken);
    }

    public async Task<List<Setting>> ApplySettingRelationshipsAsync(List<Setting> settings)
    {
        return await settingsProvider.ApplySettingRelationshipsAsync(settings);
    }

    public async Task<string> CheckFirmwareUpdateAsync(CancellationToken cancellationToken) => await settingsProvider.CheckFirmwareUpdateAsync(
        PrimaryConnectionBusDeviceId, cancellationToken);

    public async Task<bool> RequestFirmwareUpdateAsync(CancellationToken cancellationToken) => 
        await settingsProvider.SendFirmwareUpdateRequestAsync(PrimaryConnectionBusDeviceId, cancellationToken);

    /// <summary>
    /// Clearing a name setting is handled locally and nothing is sent to the device. A successful
    /// "Restore Defaults" or "Factory Reset" also clears the custom name, because the provider
    /// reports whether the setting was applied.
    /// </summary>
    public async Task SetSettingAsync(
        string name,
        object? value,
        IEnumerable<BusListSettingsValueCompound>? valuesCompound,
        bool autoMode,
        CancellationToken cancellationToken)
    {
        if (IsDeviceNameResetRequest(name, value))
        {
            RestoreOriginalProductName();
            return;
        }

        var didSetSetting = await settingsProvider.SetSettingAsync(
            new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId,
                SettingName = name,
                SettingValue = value,
                AutoMode = autoMode,
                SettingValueCompound = valuesCompound
            },
            cancellationToken);

        if (didSetSetting && IsDeviceDefaultsResetRequest(name))
            RestoreOriginalProductName();
    }

    /// <summary>
    /// True for either name setting when the value is null, empty or whitespace; for example,
    /// ("Custom Name", "  ") is a reset and ("Custom Name", "Desk") is not.
    /// </summary>
    private static bool IsDeviceNameResetRequest(string name, object? value) =>
        (name == "Custom Name" || name == "General Device Name")
        && string.IsNullOrWhiteSpace(value?.ToString());

    private static bool IsDeviceDefaultsResetRequest(string name) =>
        name == "Restore Defaults" || name == "Factory Reset";

    public DeviceState State { get; set; }

    public MultiComponentState? MultiComponentState { get; private set; }
    public bool WasActiveBeforeDetach { get; private set; }

    public EarCushionType? EarCushionType { get; set; }

    /// <summary>
    /// Wires up the collaborators, creates the per-device settings provider with this instance as
    /// its device and subscribes to notifications. The log id starts as the random
    /// IntermittentDeviceId until a persistent DeviceId exists.
    /// </summary>
    public AttachedDevice(
        ILoggerFactory loggerFactory,
        IDeviceEnumeration deviceEnumeration,
        IDeviceOperations deviceOperations,
        IDeviceEvents deviceEvents,
        IGraphQlQuery graphQlQuery,
        ISubscription subscription,
        ICertificatesUtilities certificateUtilties,
        Microsoft.Extensions.Options.IOptions<LensDeviceIdOptions> lensDeviceIdOptions,
        IHardwareProductDataProvider hardwareProductDataProvider,
        IClientContextProvider clientContextProvider,
        IServiceProvider serviceProvider,
        DeviceType deviceType,
        IDevicesDatabase devicesDatabase)
    {
        logger = loggerFactory.CreateLogger<AttachedDevice>();
        this.deviceEnumeration = deviceEnumeration;
        this.deviceOperations = deviceOperations;
        this.deviceEvents = deviceEvents;
        this.graphQlQuery = graphQlQuery;
        this.subscription = subscription;
        this.hardwareProductDataProvider = hardwareProductDataProvider;
        this.subscription = subscription;
        this.devicesDatabase = devicesDatabase;
        includeAllDevices = clientContextProvider.IncludeAllDevices;
        lensDeviceIdRetryMax = lensDeviceIdOptions.Value.LensDeviceIdRetryMax;
        lensDeviceIdRetryInitialDelayMs = lensDeviceIdOptions.Value.LensDeviceIdRetryInitialDelayMs;

        logDeviceId = IntermittentDeviceId;
        DeviceType = deviceType;

        // The locked-settings storage is required; if it isn't registered the constructor throws
        // InvalidOperationException before any event subscription is made.
        var lockedSettingsStorage = serviceProvider.GetService(typeof(ILockedSettingsStorage)) as ILockedSettingsStorage
            ?? throw new InvalidOperationException("Service 'ILockedSettingsStorage' is not registered.");
        using var settingConfigRegistry = new SettingConfigRegistry(deviceOperations, loggerFactory, lockedSettingsStorage);
        settingsProvider = new SettingsProvider(
            loggerFactory, this, deviceOperations, graphQlQuery, deviceEvents, subscription, certificateUtilties, serviceProvider, settingConfigRegistry, devicesDatabase);

        // These subscriptions mean each notification raised by the shared enumeration and event
        // sources reaches every AttachedDevice instance; the handlers filter with
        // IsNotificationForThisDevice and IsEventForThisDevice.
        deviceEnumeration.Attached += OnAttached;
        deviceEnumeration.Detached += OnDetached;

        deviceEvents.Updated += OnUpdated;
        deviceEvents.SystemEvent += OnDeviceSystemEvent;
        deviceEvents.DeviceManagedDFUStatusChanged += OnDFUStatusChanged;

        settingsProvider.SettingChanged += OnSettingChanged;
    }

    /// <summary>
    /// Applies an attach notification during Bladerunner recovery. The state is taken from the
    /// notification only when it comes from the current primary connection, and the Pid is
    /// recomputed only when ignorePidUpdate is false.
    /// </summary>
    private void Adjust(DeviceNotificationData data, bool ignorePidUpdate)
    {
        AddConnection(data);
        if (PrimaryConnectionBusDeviceId == data.BusDeviceId)
        {
            State = data.State;
        }

        IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;
        if (!ignorePidUpdate)
        {
            AdjustPidForDfu(data);
        }

        Address = data.Address;
        DfuProtocol = data.DfuProtocol;

        parentBusDeviceId = data.ParentBusDeviceId;

        deviceReportedName = data.Name;
        SystemName = data.Name;
    }

    /// <summary>
    /// Applies the final detach: copies the notification state, marks both earbuds Offline when
    /// per-earbud state was being tracked, and passes that on to the peer earbud. A
    /// RecoveryViaBladerunner notification resets DfuProtocol to Unknown.
    /// </summary>
    private void Detach(DeviceNotificationData data)
    {
        State = data.State;
        if (MultiComponentState != null)
        {
            MultiComponentState = new()
            {
                LeftEarbud = DeviceState.Offline,
                RightEarbud = DeviceState.Offline
            };
            UpdatePeerDeviceState();
        }

        if (data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner)
        {
            DfuProtocol = DeviceDfuProtocol.Unknown;
        }
    }

    // For Syncboxes in particular, SysMgr gets stuck in DFU Mode if the device does not get a detach notification from PolyBus.
    // As a result, we need to call an OEM Lib method to force SysMgr to recover out of DFU state.
    public void StuckInDfu()
    {
        // Only DfuMode is turned into DfuReady; any other state is left alone.
        // StuckInDfuRecoveredToDfu below reverses just this one transition.
        if (State == DeviceState.DfuMode)
        {
            State = DeviceState.DfuReady;
        }
    }

    public void StuckInDfuRecoveredToDfu()
    {
        if (State == DeviceState.DfuReady)
        {
            State = DeviceState.DfuMode;
        }
    }

    public void Reboot()
    {
        deviceOperations.Reboot(PrimaryConnectionBusDeviceId);
    }

    public void Reset()
    {
        deviceOperations.Reset(PrimaryConnectionBusDeviceId);
    }

    /// <summary>
    /// Marks the DFU executor as running before any check, so attach and detach handling is held
    /// back from this point even if the device is already in DFU mode. Protocols other than
    /// PolyBusDfu switch State to DfuMode directly without a native library call.
    /// </summary>
    public void PrepareForDfu()
    {
        DfuExecutorState = DfuRunningState.Running;
        if (State == DeviceState.DfuMode)
        {
            logger.LogDebug("[{DeviceId}] Device already in DFU mode, no PrepareForDfu needed", DeviceId);
            return;
        }

        if (DfuProtocol != DeviceDfuProtocol.PolyBusDfu)
        {
            logger.LogInformation("[{DeviceId}] DFU protocol is {DfuProtocol}, directly transitioning to DFU mode without native library call", DeviceId, DfuProtocol);
            State = DeviceState.DfuMode;
            return;
        }

        logger.LogInformation("[{DeviceId}] DFU protocol is {DfuProtocol}, sending prepareForDfu request to native library (PolyBus) for {ConnectionCount} connection(s)",
            DeviceId, DfuProtocol, Connections.Count);

        try
        {
            // Each connection gets its own request, and a failure on one is logged and tolerated
            // as long as another connection accepted the request.
            int successful = 0;
            ExceptionDispatchInfo? firstFailure = null;
            foreach (var connection in Connections)
            {
                try
                {
                    logger.LogDebug("[{DeviceId}] Sending prepareForDfu request to PolyBus for device path: {DevicePath}", DeviceId, connection.Value.BusDeviceId);
                    deviceOperations.PrepareForDfu(connection.Value.BusDeviceId);
                    logger.LogDebug("[{DeviceId}] Successfully sent prepareForDfu request to PolyBus for device path: {DevicePath}. Waiting for device state change notification from native library.", DeviceId, connection.Value.BusDeviceId);
                    successful++;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "[{DeviceId}] prepareForDfu failed for device path: {DevicePath}. The device may have already entered DFU mode via another connection", DeviceId, connection.Value.BusDeviceId);
                    firstFailure = ExceptionDispatchInfo.Capture(ex);
                }
            }

            // When no request succeeded, the captured failure is rethrown with its original stack
            // trace. The variable is overwritten on each failure, so the exception rethrown is the
            // last one. With an empty Connections map nothing is thrown.
            if (successful == 0)
            {
                firstFailure?.Throw();
            }

            logger.LogInformation("[{DeviceId}] All prepareForDfu requests sent to PolyBus. Device should now transition to DFU mode and send state change notification.", DeviceId);
        }
        catch (Exception ex)
        {
            // Any failure that escapes puts State back to Online and rethrows to the caller;
            // DfuExecutorState keeps the Running value set above.
            logger.LogError(ex, "[{DeviceId}] Failed to send prepareForDfu request to PolyBus. Setting device state back to Online.", DeviceId);
            State = DeviceState.Online;

            throw;
        }
    }

    public void PrepareBeforeDfu()
    {
        State = DeviceState.PreparingForDFU;
    }

    /// <summary>
    /// Clears the running flag first, then acts only when State is DfuMode. For PolyBusDfu every
    /// connection is released through the native library; other protocols get their state set here
    /// directly.
    /// </summary>
    public void ReleaseFromDfu()
    {
        DfuExecutorState = DfuRunningState.NotRunning;
        if (State != DeviceState.DfuMode)
        {
            return;
        }

        if (DfuProtocol == DeviceDfuProtocol.PolyBusDfu)
        {
            // A device with several connections is set Offline before release, and the state is
            // left to the notifications that follow.
            if(IsMultiConnected)
            {
                State = DeviceState.Offline;
            }

            foreach (var connection in Connections)
            {
                deviceOperations.ReleaseFromDfu(connection.Value.BusDeviceId);
            }
        }
        else
        {
            // RecoveryViaBladerunner goes to DfuReady, and every other protocol that isn't
            // PolyBusDfu goes straight back to Online.
            State = DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner ? DeviceState.DfuReady : DeviceState.Online;
        }
    }
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Runs once, guarded by the disposed flag. It cancels pending reads and retries, removes every
    /// handler added in the constructor and disposes the settings provider.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (disposed)
            return;

        if (disposing)
        {
            cancellationTokenSource?.Cancel();
            cancellationTokenSource?.Dispose();

            deviceEnumeration.Attached -= OnAttached;
            deviceEnumeration.Detached -= OnDetached;

            deviceEvents.Updated -= OnUpdated;
            deviceEvents.SystemEvent -= OnDeviceSystemEvent;
            deviceEvents.DeviceManagedDFUStatusChanged -= OnDFUStatusChanged;

            settingsProvider.SettingChanged -= OnSettingChanged;
            settingsProvider.Dispose();
        }

        disposed = true;
    }

    public IDevice Historicize()
    {
        return new HistoricalDevice(Properties);
    }

    /// <summary>
    /// Without a historical record, the MAC address is read with retries and LensDeviceId is
    /// derived from it. Otherwise the stored LensDeviceId is reused, or failing that the stored
    /// MacAddress, before deriving.
    /// </summary>
    public void InitializePersistentIdentity(IDevice historicalDevice, DeviceConnection connection)
    {
        if (null == historicalDevice?.Properties)
        {
            // The retry task is not awaited, so this method returns before the MAC reads and their
            // delays finish. That task raises Updated itself once it has set LensDeviceId.
            InitializeMacAddressWithRetriesAsync(connection);
            return;
        }

        // A stored LensDeviceId takes precedence, and the stored MAC is used only when it is
        // blank. GetLensDeviceId then keeps a non-blank LensDeviceId as it is.
        if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.LensDeviceId))
        {
            LensDeviceId = historicalDevice.Properties.LensDeviceId;
        }
        else if (!string.IsNullOrWhiteSpace(historicalDevice?.Properties?.MacAddress))
        {
            MacAddress = historicalDevice.Properties.MacAddress;
        }

        InitializeLensDeviceId();
    }

    public async Task UpdateStatusesForDisablingSettingsAsync(HashSet<SettingStatus> statuses)
    {
        await settingsProvider.UpdateStatusesForDisablingSettingsAsync(statuses);
    }

    public async Task AddSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken)
    {
        await settingsProvider.AddSettingMetadataStatusAsync(settingName, status, cancellationToken);
    }

    public async Task RemoveSettingMetadataStatusAsync(string settingName, SettingStatus status, CancellationToken cancellationToken)
    {
        await settingsProvider.RemoveSettingMetadataStatusAsync(settingName, status, cancellationToken);
    }

    /// <summary>
    /// Matches only the primary connection's bus id; a blank id on either side never matches, so
    /// events arriving before the first connection is added are ignored.
    /// </summary>
    private bool IsEventForThisDevice(string deviceId)
    {
        return !string.IsNullOrWhiteSpace(PrimaryConnectionBusDeviceId) && !string.IsNullOrWhiteSpace(deviceId) && PrimaryConnectionBusDeviceId == deviceId;
    }

    /// <summary>
    /// Checks in order: a known bus id, then the Bladerunner recovery rules, then Pid with serial
    /// number, Pid with address, and finally a vendor id accepted by IsPolyVid with the serial
    /// number. A recovery notification that fails its rules returns false without trying the later
    /// checks.
    /// </summary>
    private bool IsNotificationForThisDevice(DeviceNotificationData data)
    {
        if (Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        // Recovery notifications report a Pid one above the normal one. For example, a device
        // stored with Pid 200 matches a recovery notification with Pid 201 on the same address or
        // the same serial number; a stored Pid of 202 matches 201 only when both serial number and
        // address agree.
        if (data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner)
        {
            return (Pid == data.Pid - 1 && Address == data.Address)
                   || (Pid == data.Pid - 1 && SerialNumber == data.SerialNumber)
                    || (Pid == data.Pid + 1 && SerialNumber == data.SerialNumber && Address == data.Address);
        }

        if (Pid == data.Pid && NonEmptyAndEqual(SerialNumber, data.SerialNumber))
        {
            return true;
        }

        if (Pid == data.Pid && NonEmptyAndEqual(Address, data.Address))
        {
            return true;
        }

        if (IsPolyVid(data.Vid) && NonEmptyAndEqual(SerialNumber, data.SerialNumber))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Blank values never match, so two devices that both report an empty serial number or address
    /// are not taken as the same device.
    /// </summary>
    private static bool NonEmptyAndEqual(string first, string second)
    {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
        {
            return false;
        }

        return first == second;
    }

    private static bool IsPolyVid(int vid)
    {
        return vid == 1151 || vid == 2397;
    }

    /// <summary>
    /// Runs after the device first becomes Active and is started without being awaited. It fetches
    /// catalog data, the custom name and the matched firmware version concurrently, then applies
    /// the naming rules and catalog fields, raises Updated and publishes
    /// DeviceUpdatedFromProductCatalog. Failures are logged, and a cancellation is swallowed.
    /// </summary>
    private async Task UpdateDeviceDetailsFromProductCatalogAsync()
    {
        try
        {
            using var cancellation = new CancellationTokenSource();

            // Without a LensProductId and a non-zero Pid there is nothing to look up, so the
            // custom name and firmware matching are skipped as well.
            if (string.IsNullOrWhiteSpace(LensProductId) || Pid == 0)
            {
                return;
            }

            // The five-second limit applies only to the catalog lookup; the custom-name and
            // firmware reads use the device's own token and are not bounded by it.
            cancellation.CancelAfter(TimeSpan.FromSeconds(5));

            // Run independent reads concurrently: catalog lookup, multi-attempt
            // FW resolution (matched-query -> components fallback), and custom-name setting.
            var getDeviceCatalogDataTask = hardwareProductDataProvider.GetDataAsync(LensProductId, cancellation.Token);
            var getCustomNameTask = GetCustomDeviceName();
            var verifyFirmwareVersionTask = VerifyFirmwareVersionAsync();

            await Task.WhenAll(getDeviceCatalogDataTask, getCustomNameTask, verifyFirmwareVersionTask);

            logger.LogDebug("[{LogDeviceId:l}] Adjusted firmware version to {FirmwareVersion}", logDeviceId, FirmwareVersion);

            // NOTE: Assumption is that the user editable name setting is always called "Custom Name"
            var customNameResult = await getCustomNameTask;
            // Nul characters are stripped from both ends before the value is judged blank. For
            // example, "Desk\0\0" becomes "Desk", and "\0" becomes "" and counts as no custom
            // name.
            var deviceReportedCustomName = customNameResult.Value.Trim('\0');
            bool customNameReturned = !string.IsNullOrWhiteSpace(deviceReportedCustomName);
            bool isCustomNameSupported = customNameReturned || DeviceType == DeviceType.Speakerphone;
            // Speakerphones are treated as supporting custom names even when the read returned
            // blank. A camera's non-blank reading is left out unless the device was already
            // renamed.
            bool isUnconfirmedCameraReading = IsUnconfirmedCameraReading(customNameReturned);

            // The reading replaces customName only when the read actually succeeded. A failed read
            // leaves in place any name restored from the historical record in AttachAsync.
            if (customNameResult.IsAuthoritative && isCustomNameSupported && !isUnconfirmedCameraReading)
            {
                // Spk-3040: Applied the trim to firmware device reported custom name
                // because some PC CCR committed strings contain \0 characters.
                // This trim is being moved into SetCustomName after discussing with teams.
                // Until the needed dlls are updated, this trim will have to remain here.
                customName = deviceReportedCustomName;
            }

            var deviceCatalogData = await getDeviceCatalogDataTask;
            // Without catalog data the catalog fields stay as they are; Updated is still raised
            // when the name or firmware reads may have changed something, and nothing is
            // published.
            if (deviceCatalogData == null)
            {
                if (isCustomNameSupported || verifyFirmwareVersionTask.IsCompletedSuccessfully)
                {
                    Updated?.Invoke(this);
                }

                return;
            }

            // Speakerphones keep their device-reported name, and a blank catalog name never
            // overwrites an earlier one.
            if (DeviceType != DeviceType.Speakerphone && !string.IsNullOrWhiteSpace(deviceCatalogData.ProductName))
            {
                catalogProductName = deviceCatalogData.ProductName;
            }

            // With catalog data present, an unsupported or unconfirmed custom name is cleared,
            // including one restored from history.
            if (!isCustomNameSupported || isUnconfirmedCameraReading)
            {
                customName = "";
            }

            ProductQuickStartUrl = deviceCatalogData.QuickStartUrl ?? "";
            ProductUserGuideUrl = deviceCatalogData.UserGuideUrl ?? "";
            ProductImages = deviceCatalogData.ProductImages;
            HardwareModel = deviceCatalogData.HardwareModel;
            SupportData = deviceCatalogData.SupportData;

            // Assuming if SystemName is empty, then it means Custom names not supported (as of 8-31-2023)
            if (string.IsNullOrEmpty(SystemName))
            {
                // An empty SystemName is filled with the resolved ProductName so that consumers
                // have a value.
                SystemName = ProductName;
            }

            Updated?.Invoke(this);
            // Published after Updated with a fresh Properties snapshot; the match flag defaults to
            // false when no cloud match was recorded for this DeviceId.
            subscription.Publish(new DeviceUpdatedFromProductCatalog
            {
                DidMatchFirmwareVersionToCloud = MatchedFirmwareDetails.GetValueOrDefault(DeviceId),
                DeviceId = DeviceId,
                FirmwareVersion = FirmwareVersion,
                Pid = LensProductId,
                DeviceData = Properties,
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to update device details from product catalog", logDeviceId);
        }
    }

    /// <summary>
    /// True only for a camera that returned a non-blank name while no custom name was set
    /// beforehand.
    /// </summary>
    private bool IsUnconfirmedCameraReading(bool hasCustomName) =>
        hasCustomName
        && DeviceType == DeviceType.Camera
        && !HasBeenRenamed;

    /// <summary>
    /// The connection is added first so that the property and setting reads that follow have a
    /// primary bus id to use. UpdateAsync then produces the DeviceId, which selects the historical
    /// record; the Activated event and the catalog refresh follow only when the device is Active.
    /// </summary>
    public async Task AttachAsync(DeviceNotificationData data, IReadOnlyDictionary<string, IDevice>? idToHistoricalDevice = null)
    {
        AddConnection(data);
        parentBusDeviceId = data.ParentBusDeviceId;
        Address = data.Address;
        HeadsetPid = data.HeadsetPid;
        IsLanguageChangeForbidden = data.IsLanguageChangeForbidden;
        HasChargeCase = data.HasChargeCase;
        RecoveryArchivePath = data.RecoveryArchivePath;
        DeviceEncryption = data.DeviceEncryption;
        // The name in the notification wins; when it is blank the name is read from the device
        // property, and "" is used if that fails.
        deviceReportedName = !string.IsNullOrWhiteSpace(data.Name) ? data.Name : LoadTextProperty(DeviceProperty.Name) ?? "";
        SystemName = deviceReportedName;

        // Check if it's the SBF device for provisioning
        bool isHandledByHpDocks = data.HandledBy == "HPDocks";
        // The provisioning id and the TAA SKU are read only for dock-handled notifications; for
        // other devices provisioningDeviceId is "" and taaCompliant stays null.
        provisioningDeviceId = isHandledByHpDocks ? await GetSettingValueAsStringAsync("Provisioning Device Id", cancellationTokenSource.Token) : "";

        // Check TAA SKU
        taaCompliant = isHandledByHpDocks
            ? string.Equals(await GetSettingValueAsStringAsync("Query SKU", cancellationTokenSource.Token), "Taa", StringComparison.OrdinalIgnoreCase)
            : null;

        // Must run after taaCompliant is set, because GetLensProductId inside UpdateAsync appends
        // the "-taa" suffix from it.
        await UpdateAsync(data);

        // The lookup uses the DeviceId just generated by UpdateAsync; an empty id or a missing
        // dictionary gives no historical device.
        var historicalDevice =
            idToHistoricalDevice?.GetValueOrDefault(DeviceId);

        InitializePersistentIdentity(historicalDevice, data.Connection);

        // A stored ProductName is restored as the custom name only when the stored record says the
        // device had been renamed; otherwise any custom name is cleared.
        if (historicalDevice != null)
        {
            // Restore the historical custom name if the device is a directly attached device.
            customName = historicalDevice.Properties.HasBeenRenamed ? historicalDevice.Properties.ProductName : "";
        }

        // The firmware-version write and the catalog refresh are both started without being
        // awaited, so Activated is raised before either completes.
        if (Active)
        {
            SetFirmwareVersionSettingAsync(data.BusDeviceId, cancellationTokenSource.Token);
            Activated?.Invoke(this);

            UpdateDeviceDetailsFromProductCatalogAsync();
        }
    }

    /// <summary>
    /// Only the peripheral status type is handled. Any other type throws out of this handler into
    /// whatever raised SystemEvent.
    /// </summary>
    void OnDeviceSystemEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        if (!IsEventForThisDevice(deviceStatusChangeEvent.DeviceId))
        {
            return;
        }

        if (deviceStatusChangeEvent?.Notification?.Type == PeripheralStatusChangeEventType)
        {
            // Treat peripheral status events as peripheral notifications
            OnPeripheralStatusChangeEvent(deviceStatusChangeEvent);
        }
        else
        {
            throw new Exception(
                $"Received unrecognized SystemEvent notification of type: {deviceStatusChangeEvent?.Notification?.Type}.");
        }
    }

    /// <summary>
    /// A missing notification or a dfuNone state is ignored; otherwise the state, the version (""
    /// when absent) and the success flag (false when absent) are forwarded through
    /// DeviceManagedDFUStatusChanged.
    /// </summary>
    void OnDFUStatusChanged(BusFirmwareUpdateNotification firmwareUpdateEvent)
    {
        if (!IsEventForThisDevice(firmwareUpdateEvent.DeviceId))
        {
            return;
        }

        var state = firmwareUpdateEvent.Notification?.State ?? DeviceDFUState.dfuNone;
        if (state == DeviceDFUState.dfuNone)
        {
            logger.LogDebug("[{LogDeviceId:l}] Unknown firmware update event for device, ignoring.", logDeviceId);
            return;
        }

        DeviceManagedDFUStatus newDFUStatus = new()
        {
            State = state,
            Version = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Version ?? "",
            Success = firmwareUpdateEvent.Notification?.FirmwareUpdateInfo?.Success ?? false
        };

        DeviceManagedDFUStatusChanged?.Invoke(this, newDFUStatus);
    }

    /// <summary>
    /// The event payload is deserialized with System.Text.Json into one attached peripheral; a
    /// missing payload or a null result publishes nothing.
    /// </summary>
    void OnPeripheralStatusChangeEvent(DeviceSystemEventNotification deviceStatusChangeEvent)
    {
        var eventData = deviceStatusChangeEvent?.Notification?.Event?.EventData;
        if (eventData == null)
        {
            return;
        }

        var statusChangeEvent = eventData.Deserialize<DeviceAttachedPeripheral>();
        if (null == statusChangeEvent)
        {
            return;
        }

        // LensDeviceId is used both as the device id and as the Mac of the published change.
        subscription.Publish(new DeviceAttachedPeripheralsChanged
        {
            DeviceId = LensDeviceId,
            Mac = LensDeviceId,
            NewDevices = [statusChangeEvent],
        });
    }

    /// <summary>
    /// Returns true whenever the notification belongs to this device, even when the attach is held
    /// back during DFU, and false otherwise.
    /// </summary>
    bool OnAttached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        // During Bladerunner recovery the notification is applied with the Pid left as it is. The
        // DetachWasBlocked flag is cleared only when no DFU is running, and while a DFU runs the
        // attach stops after the adjustment.
        if (data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner)
        {
            if (DfuRunningState != DfuRunningState.Running)
            {
                DetachWasBlocked = false;
            }

            Adjust(data, ignorePidUpdate: data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner);

            if (DfuRunningState == DfuRunningState.Running)
            {
                logger.LogDebug("[{LogDeviceId:l}] Attach suppressed after connection {Connection} attached, device in DFU mode", logDeviceId, data.BusDeviceId);
                return true;
            }
        }
        else if (DfuProtocol == DeviceDfuProtocol.PolyBusDfu && DfuRunningState == DfuRunningState.Running)
        {
            // While a PolyBus DFU is running, attach notifications are accepted but change
            // nothing.
            return true;
        }

        // WasActiveBeforeDetach records whether the device is Active with the new connection in
        // place; Updated is raised only when it is.
        AddConnection(data);
        WasActiveBeforeDetach = Active;

        if (Active)
        {
            Updated?.Invoke(this);
        }

        return true;
    }

    /// <summary>
    /// Finds the notification's owner, then either removes one connection and keeps the device,
    /// holds the detach back during DFU, or detaches the device fully and raises Detached. Returns
    /// true whenever the notification belongs to this device.
    /// </summary>
    bool OnDetached(DeviceNotificationData data)
    {
        if (!IsNotificationForThisDevice(data))
        {
            return false;
        }

        // For PolyBusDfu, a notification matched by serial number or address but not by a known
        // bus id is accepted and ignored.
        if (DfuProtocol == DeviceDfuProtocol.PolyBusDfu
         && !Connections.Values.Any(c => c.BusDeviceId == data.BusDeviceId))
        {
            return true;
        }

        // Outside a DFU run the connection is removed first; the device stays attached while in
        // DfuMode or while other connections remain. For example, with USB and Bluetooth
        // connected, detaching Bluetooth raises Updated and leaves USB.
        if (DfuRunningState != DfuRunningState.Running)
        {
            RemoveConnection(data);
            if (State == DeviceState.DfuMode)
            {
                logger.LogDebug("[{LogDeviceId:l}] Detach suppressed after connection {Connection} detached, device in DFU mode", logDeviceId, data.BusDeviceId);
                return true;
            }

            if (!Connections.IsEmpty)
            {
                Updated?.Invoke(this);
                logger.LogDebug("[{LogDeviceId:l}] Detach of connection {Connection} applied, {ConnectionCount:l} connections remaining", logDeviceId, data.BusDeviceId, Connections.Count);
                return true;
            }
        }

        // Reached when no connections remain or while a DFU is running; Detach applies the state
        // before the DFU check below.
        Detach(data);

        // While a DFU runs, a Bladerunner or recovery detach sets DetachWasBlocked and returns
        // without raising Detached; other protocols fall through to a full detach.
        if (DfuRunningState == DfuRunningState.Running)
        {
            if (data.DfuProtocol == DeviceDfuProtocol.Bladerunner || data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner)
            {
                DetachWasBlocked = true;
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("[{LogDeviceId:l}] Detach partially suppressed after connection {Connection} detached, DFU is running", logDeviceId, data.BusDeviceId);
                }

                return true;
            }
        }

        // The flag is read before Detached is raised, so handlers that change it do not alter the
        // removal request for this detach.
        var removeFromPrevConnected = RemoveFromPrevConnected;
        Detached?.Invoke(this);
        logger.LogDebug("[{LogDeviceId:l}] Detached", logDeviceId);
        if (removeFromPrevConnected)
        {
            subscription.Publish(new DeviceRemovalRequested
            {
                DeviceId = DeviceId,
            });
            logger.LogDebug("[{LogDeviceId:l}] Historical device removed because RemoveFromPrevConnected flag was set", logDeviceId);
        }

        return true;
    }

    /// <summary>
    /// Being async void, it handles all exceptions itself, because nothing awaits it. Notifications
    /// are ignored while in DfuMode; otherwise the connection and details are refreshed, and
    /// Activated, Updated or Detached is raised depending on the change in Active.
    /// </summary>
    async void OnUpdated(DeviceNotificationData data)
    {
        try
        {
            if (!IsNotificationForThisDevice(data))
            {
                return;
            }

            if (State == DeviceState.DfuMode)
            {
                return;
            }

            // Compared with Active after the update: becoming Active starts the firmware-version
            // write and the catalog refresh, staying Active raises Updated, and losing Active
            // raises Detached.
            var previouslyActive = Active;
            UpdateConnection(data);
            await UpdateAsync(data);
            if (!string.IsNullOrWhiteSpace(data.Name))
            {
                SystemName = data.Name;
            }

            if (Active)
            {
                if (!previouslyActive)
                {
                    SetFirmwareVersionSettingAsync(data.BusDeviceId, cancellationTokenSource.Token);
                    Activated?.Invoke(this);

                    UpdateDeviceDetailsFromProductCatalogAsync();
                }
                else
                {
                    Updated?.Invoke(this);
                }
            }
            else if (previouslyActive)
            {
                Detached?.Invoke(this);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to handle device update", logDeviceId);
        }
    }

    /// <summary>
    /// Keeps the cached earbud states and the custom name in step with setting changes, then
    /// forwards every setting to SettingChanged; only the headset component-status case returns
    /// early without forwarding.
    /// </summary>
    void OnSettingChanged(Setting setting)
    {
        switch (setting.Name)
        {
            case DeviceComponentsStatusSettingName:
                if (DeviceType == DeviceType.Headset)
                {
                    if (GetMulticomponentStateFromSetting(setting))
                    {
                        Updated?.Invoke(this);
                    }

                    return;
                }
                break;
            case "General Device Name" or "Custom Name":
                var reportedName = (setting.ValueString ?? "").Trim('\0');
                // A blank name or one equal to the original product name clears the custom name.
                // For example, "\0" or the catalog name itself restores it, while "Desk" becomes
                // the custom name.
                if (string.IsNullOrWhiteSpace(reportedName) || string.Equals(reportedName, OriginalProductName, StringComparison.Ordinal))
                {
                    RestoreOriginalProductName();
                }
                else
                {
                    customName = reportedName;
                    Updated?.Invoke(this);
                }
                break;
            case "Restore Defaults" or "Factory Reset":
                RestoreOriginalProductName();
                break;
        }

        SettingChanged?.Invoke(this, setting);
    }

    /// <summary>
    /// Refreshes identity and state from a notification. Vid, DfuProtocol and State change only
    /// when the notification comes from the primary connection. DeviceId is regenerated from Vid,
    /// Pid, connection type, serial number and the charge case serial, and the detailed properties
    /// and live settings are read only in the states checked below.
    /// </summary>
    private async Task UpdateAsync(DeviceNotificationData data)
    {
        var connectionMatchesPrimary = PrimaryConnectionBusDeviceId == data.BusDeviceId;
        if (connectionMatchesPrimary)
        {
            DfuProtocol = data.DfuProtocol;
            Vid = data.Vid;
        }

        AdjustPidForDfu(data);

        // Computed on every update, so a change of connection, encryption or TAA result changes
        // the catalog key.
        LensProductId = GetLensProductId(data.Connection, data.DeviceEncryption, data.DeviceType);

        // The notification's serial number wins; otherwise the device property is read, with "" on
        // failure.
        SerialNumber = !string.IsNullOrEmpty(data.SerialNumber) ? data.SerialNumber : LoadTextProperty(DeviceProperty.SerialNumber) ?? "";

        if (connectionMatchesPrimary)
        {
            State = data.State;
        }

        GetDeviceType(data);

        // The raw firmware version is read only while none is known, with a leading "v" trimmed;
        // later values come from VerifyFirmwareVersionAsync.
        if (string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            FirmwareVersion = LoadTextProperty(DeviceProperty.FirmwareVersion).TrimPrecedingLetterVFromVersionString();
        }

        var deviceInfo = new DeviceInfo
        {
            Vid = Vid,
            Pid = Pid,
            ConnectionType = primaryConnection?.Type ?? data.Connection,
            SerialNumber = SerialNumber,
            DeviceType = data.DeviceType,
            DeviceAddress = data.Address,
            DevicePath = data.BusDeviceId,
            FirmwareVersion = FirmwareVersion,
        };

        // Peer serials must be read before the id is generated, since the charge case serial is
        // one of IdGenerator's inputs.
        await RefreshPeerDeviceDataUnlessInDfuModeAsync();

        // An id that already contains the network marker checked here is kept as it is instead of
        // being regenerated.
        var deviceId = DeviceId.Contains("HP_NTW") ? DeviceId : IdGenerator.Generate(deviceInfo, peerDevices?.ChargeCase?.GenesSerialNumber);
        if (string.IsNullOrEmpty(deviceId) && logger.IsEnabled(LogLevel.Debug))
        {
            logger.LogDebug("IdGenerator returned an empty DeviceId for device with Vid: {Vid}, Pid: {Pid}, SerialNumber: {SerialNumber}, Connection type: {Connection}, Device Type: {DeviceType}",
                Vid, Pid, SerialNumber, data.Connection, data.DeviceType);
        }

        // DeviceId may become empty here; Active then turns false, and events such as Activated
        // wait for a later update that produces an id.
        DeviceId = deviceId;

        // The parent id is generated from the parent's Vid, Pid, connection and serial number but
        // with this device's type.
        if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
        {
            var parentDeviceInfo = new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType,
            };

            ParentDeviceId = IdGenerator.Generate(parentDeviceInfo);
        }

        await GetMulticomponentStateAsync(data);

        // Recorded before the state-dependent reads below, using the state and id just set.
        WasActiveBeforeDetach = Active;
        RecoveryArchivePath = data.RecoveryArchivePath;

        // DFU message sometimes comes for previously connected device about fw being already up-to-date.
        // This cause to guess device ID wrongly. Once the issue is fixed, this if-block can be removed.
        // Refer to SPK-2266 for details.
        if (DeviceId.Contains("HP_NTW") && State == DeviceState.Online && string.IsNullOrWhiteSpace(FirmwareVersion))
        {
            logger.LogDebug("[{LogDeviceId:l}] Problematic TC10 discovered, restarting MIRIVO service", logDeviceId);
            subscription.Publish(new MtrServiceRestartRequested());
        }

        // Details and live settings are read only for Online or DfuMode devices, and for PreOnline
        // when includeAllDevices is set.
        if ((State == DeviceState.Online) || (State == DeviceState.DfuMode) || (includeAllDevices && State == DeviceState.PreOnline))
        {
            if (logDeviceId != DeviceId && logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("[{LogDeviceId:l}] Switching log to persistent device id [{DeviceId}]", logDeviceId, DeviceId);
                logDeviceId = DeviceId;
            }

            logger.LogDebug("[{LogDeviceId:l}] Read firmware version {FirmwareVersion} from device", logDeviceId, FirmwareVersion);
            // Bulk settings reading is turned off only for devices served by the library named
            // "legacy32Lib".
            SupportsBulkSettingsReading = data.Library != "legacy32Lib";
            ManufacturerName = LoadTextProperty(DeviceProperty.Vendor);
            VersionNumber = LoadTextProperty(DeviceProperty.VersionNumber);
            BladeRunnerAddress = LoadTextProperty(DeviceProperty.BladerunnerAddress);
            TattooSerialNumber = LoadTextProperty(DeviceProperty.TattooSerialNumber);
            BuildCode = LoadTextProperty(DeviceProperty.BuildCode);

            // Must run before GetLensDeviceId, which can fall back to the MacAddress read inside
            // it.
            await RefreshLiveDeviceSettingsUnlessInDfuModeAsync(data.Connection);
            LensDeviceId = GetLensDeviceId();

            UpdatePeerDeviceState();

            IsAbleToBePrimaryForCallControl = data.IsAbleToBePrimaryForCallControl;
            HasChargeCase = data.HasChargeCase;
            DeviceEncryption = data.DeviceEncryption;
        }
    }

    /// <summary>
    /// Peer serial numbers are not read while in DfuMode, so peerDevices keeps its previous value.
    /// </summary>
    private async Task RefreshPeerDeviceDataUnlessInDfuModeAsync()
    {
        if (State != DeviceState.DfuMode)
        {
            await GetPeerDeviceDataAsync();
        }
    }

    /// <summary>
    /// In DfuMode none of these settings are read and MacAddress keeps its current value.
    /// </summary>
    private async Task RefreshLiveDeviceSettingsUnlessInDfuModeAsync(DeviceConnection connection)
    {
        if (State == DeviceState.DfuMode)
        {
            return;
        }

        await SetBladerunnerDfuProtocolTypeAsync();
        await SetColorCodeAsync();
        if (DeviceType == DeviceType.Headset)
        {
            await SetPrimaryAndPeerEarbudSideAsync();
        }

        MacAddress = await GetMacAddressAsync(connection);
    }

    private async Task SetBladerunnerDfuProtocolTypeAsync()
    {
        BladerunnerDfuProtocolType = await GetSettingValueAsStringAsync(BladerunnerDfuProtocolTypeSettingName, cancellationTokenSource.Token);
        logger.LogDebug("[{LogDeviceId:l}] Read Bladerunner DFU protocol type {BladerunnerDfuProtocolType}", logDeviceId, BladerunnerDfuProtocolType);
    }

    /// <summary>
    /// Only unknown, headset and base station devices have their color code read; other types keep
    /// the previous value.
    /// </summary>
    private async Task SetColorCodeAsync()
    {
        if (!(DeviceType == DeviceType.Unknown || DeviceType == DeviceType.Headset || DeviceType == DeviceType.BaseStation))
        {
            return;
        }

        ColorCode = await GetSettingValueAsStringAsync("Color Code", cancellationTokenSource.Token);
        logger.LogDebug("[{LogDeviceId:l}] Read color code {ColorCode}", logDeviceId, ColorCode);
    }

    // For now, only applicable to headsets
    private async Task SetPrimaryAndPeerEarbudSideAsync()
    {
        var rightEarbudStatus = await GetEarbudPeerConnectionStatusValueAsync("Right Earbud Peer Connection Status", EarbudSide.Right);
        var leftEarbudStatus = await GetEarbudPeerConnectionStatusValueAsync("Left Earbud Peer Connection Status", EarbudSide.Left);

        var rightIsPrimary = rightEarbudStatus.IsPrimaryDevice;
        var leftIsPrimary = leftEarbudStatus.IsPrimaryDevice;
        // When both earbuds report the same flag, the right earbud is chosen if both say primary
        // and the left if neither does.
        if (rightIsPrimary == leftIsPrimary)
        {
            logger.LogWarning("[{LogDeviceId:l}] Both earbuds reported same primary device status: Right: {RightEarbudStatus}, Left: {LeftEarbudStatus}.", logDeviceId, rightIsPrimary, leftIsPrimary);
        }

        PrimaryEarbudSide = rightIsPrimary ? EarbudSide.Right : EarbudSide.Left;

        if (peerDevices != null)
        {
            // The peer earbud is given the side opposite to the primary; peerDevices is a record,
            // so a changed copy replaces it.
            peerDevices = peerDevices with
            {
                EarbudSide = PrimaryEarbudSide == EarbudSide.Right ? EarbudSide.Left : EarbudSide.Right
            };
            logger.LogDebug("[{LogDeviceId:l}] Peer earbud side set to {EarbudSide}", logDeviceId, peerDevices.EarbudSide);
        }

        logger.LogDebug("[{LogDeviceId:l}] Primary earbud side set to {PrimaryEarbudSide}", logDeviceId, PrimaryEarbudSide);
    }

    /// <summary>
    /// Resolves the displayed firmware version in order of precedence: a cloud match, then the set
    /// id, then a choice from the device's component versions. The result is stored in
    /// FirmwareVersion and written to the "Firmware Version" setting without a cancellation token.
    /// </summary>
    private async Task VerifyFirmwareVersionAsync()
    {
        _ = FirmwareComponentsForMatching;

        var deviceComponents = FirmwareComponentsVersions;
        var matchedVersion = "";

        // SPA-2556: Check to see if our lensproductid/pid supports setid lookup, if available.
        if (!string.IsNullOrWhiteSpace(deviceComponents.SetId))
        {
            matchedVersion = deviceComponents.SetId;
        }

        // Attempt Matched Query, if not then use FW Component Query JSON
        try
        {
            var fwQueryClient = new FuzzyCloudFirmwareMatcher(logger, graphQlQuery);
            var matched = await fwQueryClient.GetFirmwareVersionAsync(
                LensProductId,
                FirmwareComponentsForMatching,
                FirmwareVersion,
                deviceComponents,
                cancellationTokenSource.Token);

            // Records true or false for this DeviceId on every successful query; a query that
            // throws leaves the previous entry unchanged.
            MatchedFirmwareDetails.AddOrUpdate(DeviceId, !string.IsNullOrEmpty(matched), (key, oldValue) => !string.IsNullOrEmpty(matched));

            if (!string.IsNullOrEmpty(matched))
            {
                matchedVersion = matched;
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed Matched Query for pid: {0}, checking setid or using Device Components", LensProductId);
        }

        // If failed to query the Cloud FW (or Valid PID is not found in PC)
        // use the device reported composite version for display. This is necessary for internal PTT builds
        // and should only be used same as non-cloud attached devices
        if (string.IsNullOrWhiteSpace(matchedVersion))
        {
            // Reached when there is neither a cloud match nor a set id; the fallback uses the
            // component versions reported by the device.
            matchedVersion = await GetFirmwareVersionFromComponentsAsync(deviceComponents, FirmwareVersion);
        }

        FirmwareVersion = matchedVersion;

        logger.LogDebug("[{LogDeviceId:l}] Firmware version {FirmwareVersion}", logDeviceId, FirmwareVersion);

        await settingsProvider.SetSettingAsync(
            new DeviceSettingRequestData
            {
                DeviceType = DeviceType,
                Path = PrimaryConnectionBusDeviceId,
                SettingName = "Firmware Version",
                SettingValue = FirmwareVersion
            },
            CancellationToken.None);
    }

    // Backwards compatibility for docks wherein the component versions Usb/Headset/Base may all
    // be the same or not all be populated even when a newer Bluetooth firmware is installed.
    //
    // Some earlier dock firmware releases had this issue.
    // However, future dock firmware releases contain different version numbers for Usb/Headset/Base/Bluetooth.
    private async Task<string> GetFirmwareVersionFromComponentsAsync(
        FirmwareComponentsVersions components,
        string firmwareVersion)
    {
        return await Task.Run(() =>
            (DeviceType == DeviceType.Camera && !VersionsHelper.IsEmptyOrZero(firmwareVersion))
            ? firmwareVersion
            : VersionsHelper.IsEmptyOrZero(components.Usb)
            ? VersionsHelper.IsEmptyOrZero(components.Headset)
            ? VersionsHelper.IsEmptyOrZero(components.Base)
            ? VersionsHelper.IsEmptyOrZero(components.Bluetooth)
            ? firmwareVersion
            : components.Bluetooth
            : components.Base
            : components.Headset
            : components.Usb != firmwareVersion.Replace(".", "")
            ? components.Usb
            : firmwareVersion);
    }

    /// <summary>
    /// Only headsets track per-earbud state, and the type tested is the one in the notification
    /// rather than DeviceType.
    /// </summary>
    private async Task GetMulticomponentStateAsync(DeviceNotificationData data)
    {
        if (data.DeviceType != DeviceType.Headset)
        {
            return;
        }

        await InitializeMultiComponentStateAsync(data);
    }


    /// <summary>
    /// The peer earbud takes the left earbud's state unless the primary side is Left, in which case
    /// it takes the right earbud's; a missing MultiComponentState gives Unknown.
    /// </summary>
    private void UpdatePeerDeviceState()
    {
        if (peerDevices?.Earbud != null)
        {
            peerDevices.Earbud.DeviceState = PrimaryEarbudSide != EarbudSide.Left
                ? MultiComponentState?.LeftEarbud ?? DeviceState.Unknown
                : MultiComponentState?.RightEarbud ?? DeviceState.Unknown;
        }
    }

    /// <summary>
    /// A state carried in the notification wins. In DfuMode both earbuds are assumed Online, and
    /// otherwise the component-status setting is read.
    /// </summary>
    private async Task InitializeMultiComponentStateAsync(DeviceNotificationData data)
    {
        MultiComponentState = data.MultiComponentState;
        if (MultiComponentState != null)
        {
            return;
        }

        if (data.State == DeviceState.DfuMode)
        {
            MultiComponentState = new MultiComponentState
            {
                LeftEarbud = DeviceState.Online,
                RightEarbud = DeviceState.Online,
            };
        }
        else
        {
            var deviceComponentStatus = await GetSettingOrNullAsync(DeviceComponentsStatusSettingName, cancellationTokenSource.Token);
            GetMulticomponentStateFromSetting(deviceComponentStatus);
        }
    }

    /// <summary>
    /// When the notification's type is Unknown, the device's product-function property is parsed as
    /// a DeviceType name; text that fails to parse leaves it Unknown.
    /// </summary>
    private void GetDeviceType(DeviceNotificationData data)
    {
        DeviceType = data.DeviceType;
        if (DeviceType == DeviceType.Unknown && Enum.TryParse<DeviceType>(
                LoadTextProperty(DeviceProperty.ProductFunction),
                out var deviceTypeFromProperty))
        {
            DeviceType = deviceTypeFromProperty;
        }
    }

    /// <summary>
    /// The three peer serials are read one after another, and peerDevices is replaced only when an
    /// earbud or charge case serial was found; otherwise the earlier value stays.
    /// </summary>
    private async Task GetPeerDeviceDataAsync()
    {
        if (DeviceType == DeviceType.Headset || DeviceType == DeviceType.Unknown)
        {
            var serialNumber = await GetSettingValueAsStringAsync("Earbud Peer Serial Number", cancellationTokenSource.Token);
            var tattooSerialNumber = await GetSettingValueAsStringAsync("Earbud Peer Tattoo Serial Number", cancellationTokenSource.Token);
            var chargeCaseSerialNumber = await GetSettingValueAsStringAsync("Charge Case Peer Serial Number", cancellationTokenSource.Token);

            if (!string.IsNullOrWhiteSpace(serialNumber) || !string.IsNullOrWhiteSpace(chargeCaseSerialNumber))
            {
                peerDevices = new PeerDevices
                {
                    Earbud = string.IsNullOrWhiteSpace(serialNumber) ? null : new PeerDeviceData
                    {
                        GenesSerialNumber = serialNumber,
                        TattooSerialNumber = tattooSerialNumber
                    },
                    ChargeCase = string.IsNullOrWhiteSpace(chargeCaseSerialNumber) ? null : new PeerDeviceData { GenesSerialNumber = chargeCaseSerialNumber }
                };
            }
        }
    }

    /// <summary>
    /// Returns true only when the new left and right states differ from the cached ones. Both
    /// earbud entries must parse as DeviceState names; a null setting or compound value returns
    /// false with nothing changed.
    /// </summary>
    private bool GetMulticomponentStateFromSetting(Setting? deviceComponentStatus)
    {
        if (deviceComponentStatus == null)
        {
            return false;
        }

        if (!Enum.TryParse(deviceComponentStatus?.ValueCompound?[LeftEarbudStateIndex].ValueEnum, out DeviceState leftEarbudState) ||
            !Enum.TryParse(deviceComponentStatus?.ValueCompound?[RightEarbudStateIndex].ValueEnum, out DeviceState rightEarbudState))
        {
            return false;
        }

        // The charge case state is optional and is stored on the peer charge case only when one is
        // known; it does not affect the return value.
        if (Enum.TryParse(deviceComponentStatus?.ValueCompound?[ChargeCaseStateIndex].ValueEnum, out DeviceState chargeCaseState))
        {
            if (peerDevices?.ChargeCase != null)
            {
                peerDevices.ChargeCase.DeviceState = chargeCaseState;
            }
        }

        var newState = new MultiComponentState
        {
            LeftEarbud = leftEarbudState,
            RightEarbud = rightEarbudState
        };
        // Compared using the == operator of MultiComponentState, so an unchanged pair raises no
        // Updated from OnSettingChanged.
        if (MultiComponentState == newState)
        {
            return false;
        }

        MultiComponentState = newState;
        return true;
    }

    /// <summary>
    /// Blocks the calling thread until the async property read completes, through the primary
    /// connection. Any failure is logged and returns "", so callers see a failed read the same as
    /// an empty value.
    /// </summary>
    private string LoadTextProperty(DeviceProperty deviceProperty)
    {
        try
        {
            return deviceOperations.GetPropertyAsync(
                PrimaryConnectionBusDeviceId,
                deviceProperty,
                CancellationToken.None).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId}] Failed to load property {Property}", logDeviceId, deviceProperty);
            return "";
        }
    }

    /// <summary>
    /// Builds the catalog key as a base plus optional suffixes. For example, a TAA-compliant,
    /// unencrypted device yields its hex Pid followed by "-taa-unencrypted".
    /// </summary>
    private string GetLensProductId(DeviceConnection deviceConnection, DeviceEncryption deviceEncryption, DeviceType deviceType)
    {
        if (deviceConnection == DeviceConnection.Ethernet)
        {
            return TC10DevicePid;
        }

        // taaCompliant is null for devices not handled by the dock handler, which is treated as
        // not TAA compliant and adds no suffix.
        var taaCompliantSku = (taaCompliant ?? false) ? "-taa" : "";
        var unencryptedSku = deviceEncryption == DeviceEncryption.Unencrypted ? "-unencrypted" : "";

        // Product Catalog v10 - SPK-2329 Special Case for G6H 280w Pid No-Longer supporting 03b7 matching
        if (SystemName == "IXVEVO Thunderbolt 4 Ultra 280W G6 Dock" && Pid == 951)
        {
            logger.LogInformation("G6 H device variant 280 detected. Overriding LensProductId from 03B7 to 13B7 due to future FW PID mapping");
            return Int.ToHexString(5047) + taaCompliantSku + unencryptedSku;
        }

        // Crypto devices are keyed by ProductName, which can be a custom name when one is set.
        if (deviceType == DeviceType.CryptoDevice)
        {
            return ProductName + taaCompliantSku + unencryptedSku;
        }

        return Int.ToHexString(Pid) + taaCompliantSku + unencryptedSku;
    }

    /// <summary>
    /// Only for MAC-capable devices that don't yet have a MAC address or LensDeviceId. It retries
    /// with doubling delays until a MAC appears or the retries run out; every path that doesn't
    /// fail ends with InitializeLensDeviceId.
    /// </summary>
    private async Task InitializeMacAddressWithRetriesAsync(DeviceConnection deviceConnection)
    {
        try
        {
            if (CanGetMacAddress(deviceConnection, DeviceType) && lensDeviceIdRetryMax > 0 && string.IsNullOrWhiteSpace(MacAddress) && string.IsNullOrWhiteSpace(LensDeviceId))
            {
                MacAddress = await GetMacAddressAsync(deviceConnection);
                // The wait before retry n is 2^n times the initial delay. For example, with a 500
                // ms initial delay and a maximum of 3, the waits are 500, 1000 and 2000 ms between
                // the four reads.
                for (var retryCount = 0; retryCount < lensDeviceIdRetryMax && string.IsNullOrWhiteSpace(MacAddress); retryCount++)
                {
                    await Task.Delay((int)Math.Pow(2, retryCount) * lensDeviceIdRetryInitialDelayMs, cancellationTokenSource.Token);
                    MacAddress = await GetMacAddressAsync(deviceConnection);
                }

                // Updated is raised only on the retry path, since that is the one that can change
                // the MAC address after the attach has already been reported.
                InitializeLensDeviceId();
                Updated?.Invoke(this);

                return;
            }

            InitializeLensDeviceId();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to initialize MAC address with retries", logDeviceId);
        }
    }

    /// <summary>
    /// Only get MAC address in processable states.
    /// </summary>
    private bool IsProcessableState()
    {
        // Only Online and Removed allow a MAC read; GetMacAddressAsync returns "" in any other
        // state.
        return State is DeviceState.Online or DeviceState.Removed;
    }

    /// <summary>
    /// Only Ethernet and USB mass storage connections, and crypto devices on any connection, are
    /// asked for a MAC address.
    /// </summary>
    private static bool CanGetMacAddress(DeviceConnection deviceConnection, DeviceType deviceType)
    {
        return deviceConnection == DeviceConnection.Ethernet ||
               deviceConnection == DeviceConnection.USBMassStorage ||
               deviceType == DeviceType.CryptoDevice;
    }

    /// <summary>
    /// Carries the name read and whether the read succeeded, so that an empty value from a failed
    /// read is not taken as a real empty name.
    /// </summary>
    private readonly record struct CustomNameReadResult(string Value, bool IsAuthoritative);

    /// <summary>
    /// Reads the reported bus product name. <see cref="CustomNameReadResult.IsAuthoritative"/>
    /// is true only when the setting came back successfully — a failed/missing read
    /// returns a non-authoritative empty result, because PolyBus reports it in the
    /// same shape as a genuine empty-string value (refer to PCB-987* for details).
    /// </summary>
    private async Task<CustomNameReadResult> GetCustomDeviceName()
    {
        // Speakerphones read only "Custom Name"; the result counts as authoritative whenever the
        // setting itself came back, even when its value is blank.
        if (DeviceType == DeviceType.Speakerphone)
        {
            var customNameSetting = await GetSettingOrNullAsync("Custom Name", cancellationTokenSource.Token);
            var name = customNameSetting?.ValueString ?? customNameSetting?.Value?.ToString() ?? "";
            return new CustomNameReadResult(name, customNameSetting != null);
        }

        // First try "Custom Name" for native IXVEVO-authored devices (updated by device-sw as of 9/28/2023)
        // Then try "General Device Name" for newer IXVEVO devices not yet updated
        var customTask = GetSettingOrNullAsync("Custom Name", cancellationTokenSource.Token);
        var generalTask = GetSettingOrNullAsync("General Device Name", cancellationTokenSource.Token);
        await Task.WhenAll(customTask, generalTask);

        // Both settings are read concurrently, and a non-blank "Custom Name" wins; only then is
        // "General Device Name" used, counting as authoritative whenever it came back.
        var customNameResult = await customTask;
        var customResult = customNameResult?.ValueString ?? customNameResult?.Value?.ToString() ?? "";
        if (!string.IsNullOrWhiteSpace(customResult))
        {
            return new CustomNameReadResult(customResult, true);
        }

        var generalSrc = await generalTask;
        var generalResult = generalSrc?.ValueString ?? generalSrc?.Value?.ToString() ?? "";
        return new CustomNameReadResult(generalResult, generalSrc != null);
    }

    /// <summary>
    /// Clearing customName makes ProductName fall back to the catalog or reported name, and the
    /// Updated event carries that change to listeners.
    /// </summary>
    private void RestoreOriginalProductName()
    {
        customName = "";
        Updated?.Invoke(this);
    }

    /// <summary>
    /// Returns "" instead of throwing. Ethernet reads its own MAC setting; other connections try
    /// the main MAC setting, and Bluetooth then falls back to the Bluetooth MAC with one subtracted
    /// from it.
    /// </summary>
    private async Task<string> GetMacAddressAsync(DeviceConnection deviceConnection)
    {
        if (!CanGetMacAddress(deviceConnection, DeviceType))
        {
            return "";
        }

        if (!IsProcessableState())
        {
            return "";
        }

        try
        {
            if (deviceConnection == DeviceConnection.Ethernet)
            {
                var ethernetMacAddress = (await GetSettingOrNullAsync(DevicePropertyNames.MacAddressPropName, cancellationTokenSource.Token))?.Value?.ToString();
                return !string.IsNullOrEmpty(ethernetMacAddress) ? ethernetMacAddress : "";
            }

            var macAddress = (await GetSettingOrNullAsync(DevicePropertyNames.MainMacAddressName, cancellationTokenSource.Token))?.Value?.ToString();
            if (!string.IsNullOrEmpty(macAddress))
            {
                return macAddress;
            }

            if (deviceConnection == DeviceConnection.Bluetooth)
            {
                var bluetoothMacAddress = (await GetSettingOrNullAsync(DevicePropertyNames.BluetoothMacAddressName, cancellationTokenSource.Token))?.Value?.ToString();
                if (!string.IsNullOrEmpty(bluetoothMacAddress))
                {
                    return MacAddressHelpers.SubtractOneFromMacAddress(bluetoothMacAddress.AsSpan());
                }
            }

            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Keeps a non-blank LensDeviceId. Otherwise it tries, in order, a crypto device's serial
    /// number, the provisioning id, and once identity is initialized, the MAC without colons or
    /// else the serial number. For example, "AA:BB:CC:00:11:22" becomes "AABBCC001122".
    /// </summary>
    private string GetLensDeviceId()
    {
        if (string.IsNullOrWhiteSpace(LensDeviceId) && DeviceType == DeviceType.CryptoDevice && !string.IsNullOrWhiteSpace(SerialNumber))
        {
            return SerialNumber;
        }
        else if (string.IsNullOrWhiteSpace(LensDeviceId) && !string.IsNullOrWhiteSpace(provisioningDeviceId))
        {
            return provisioningDeviceId;
        }
        // if Lens_Device_Id is null, we will use "mac address" or "serial number" as Lens_Device_Id until we get the real id
        else if (string.IsNullOrWhiteSpace(LensDeviceId) && identityInitialized)
        {
            return (!string.IsNullOrEmpty(MacAddress) ? MacAddress.Replace(":", "") : SerialNumber);
        }
        else
        {
            return LensDeviceId;
        }
    }

    /// <summary>
    /// The flag must be set before deriving, because the MAC and serial fallback in GetLensDeviceId
    /// requires it.
    /// </summary>
    private void InitializeLensDeviceId()
    {
        identityInitialized = true;
        LensDeviceId = GetLensDeviceId();
    }

    /// <summary>
    /// Recovery notifications report a Pid one above the normal one, so 201 is stored as 200; other
    /// protocols store the notification's Pid unchanged.
    /// </summary>
    private void AdjustPidForDfu(DeviceNotificationData data)
    {
        Pid = data.DfuProtocol == DeviceDfuProtocol.RecoveryViaBladerunner ? data.Pid - 1 : data.Pid;
    }

    /// <summary>
    /// Returns null for settings already known to be unsupported, and for any read failure. A
    /// SettingNotSupportedException also adds the name to the cache, so later calls skip the device
    /// entirely.
    /// </summary>
    async Task<Setting?> GetSettingOrNullAsync(string settingName, CancellationToken cancellationToken)
    {
        lock (unsupportedSettingsLock)
        {
            if (unsupportedSettings.Contains(settingName))
            {
                return null;
            }
        }

        try
        {
            var setting = await GetSettingAsync(settingName, cancellationToken);
            logger.LogDebug("[{LogDeviceId:l}] Read {SettingName} setting value of {Value}", logDeviceId, settingName, setting);
            return setting;
        }
        catch (SettingNotSupportedException)
        {
            lock (unsupportedSettingsLock)
            {
                unsupportedSettings.Add(settingName);
            }

            logger.LogDebug("[{LogDeviceId:l}] Setting {SettingName} not supported", logDeviceId, settingName);
            return null;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to read {SettingName} setting", logDeviceId, settingName);
            return null;
        }
    }

    /// <summary>
    /// Prefers the string value, then the object value's string form, and returns "" when neither
    /// exists or the read fails.
    /// </summary>
    private async Task<string> GetSettingValueAsStringAsync(string settingName, CancellationToken cancellationToken)
    {
        try
        {
            var setting = await GetSettingOrNullAsync(settingName, cancellationToken);
            return setting?.ValueString ?? setting?.Value?.ToString() ?? "";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to get setting {SettingName} value", logDeviceId, settingName);
            return "";
        }
    }

    /// <summary>
    /// Started without being awaited by its callers, so every failure is caught and logged here; it
    /// writes to the bus id given by the caller rather than the primary connection.
    /// </summary>
    private async Task SetFirmwareVersionSettingAsync(string busDeviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            await settingsProvider.SetSettingAsync(
                new DeviceSettingRequestData
                {
                    DeviceType = DeviceType,
                    Path = busDeviceId,
                    SettingName = "Firmware Version",
                    SettingValue = FirmwareVersion
                },
                cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to set firmware version setting", logDeviceId);
        }
    }

    /// <summary>
    /// A missing or empty compound value, or one without both a "Primary Device" and a "Status"
    /// member, yields a non-primary status with an empty string for the given side.
    /// </summary>
    private async Task<EarbudPeerConnectionStatus> GetEarbudPeerConnectionStatusValueAsync(string settingName, EarbudSide side)
    {
        var earbudPeerConnectionStatusSetting = await GetSettingOrNullAsync(settingName, cancellationTokenSource.Token);
        if (earbudPeerConnectionStatusSetting?.ValueCompound == null || earbudPeerConnectionStatusSetting.ValueCompound.Count == 0)
        {
            return new EarbudPeerConnectionStatus
            {
                IsPrimaryDevice = false,
                Status = "",
                EarbudSide = side,
            };
        }

        var primaryDeviceSetting = earbudPeerConnectionStatusSetting.ValueCompound.FirstOrDefault(value => value.Name == PrimaryDevicePropertyName);
        var statusSetting = earbudPeerConnectionStatusSetting.ValueCompound.FirstOrDefault(value => value.Name == StatusPropertyName);

        if (primaryDeviceSetting != null && statusSetting != null)
        {
            // A null boolean in the "Primary Device" member counts as not primary.
            var isPrimaryDevice = primaryDeviceSetting.ValueBool ?? false;
            return new EarbudPeerConnectionStatus
            {
                IsPrimaryDevice = isPrimaryDevice,
                Status = statusSetting.ValueEnum ?? "",
                EarbudSide = side,
            };
        }
        else
        {
            return new EarbudPeerConnectionStatus
            {
                IsPrimaryDevice = false,
                Status = "",
                EarbudSide = side,
            };
        }
    }

    /// <summary>
    /// Maps the notification's connection to a Connections key: Bluetooth to "Bluetooth", Ethernet
    /// to "IP", and any other connection to "auth" when the bus id has the auth prefix, otherwise
    /// "USB".
    /// </summary>
    private string GetConnectionProtocol(DeviceNotificationData data)
    {
        return data.Connection switch
        {
            DeviceConnection.Bluetooth => "Bluetooth",
            DeviceConnection.Ethernet => "IP",
            _ => data.BusDeviceId.StartsWith(AuthPathIdentifier) ? "auth" : "USB"
        };
    }

    /// <summary>
    /// Stores or replaces the connection under its protocol key and recomputes the primary
    /// connection, the details list and the Pid. The parent id is set only once while it is still
    /// empty.
    /// </summary>
    private void AddConnection(DeviceNotificationData data)
    {
        var connectionProtocol = GetConnectionProtocol(data);

        if (!string.IsNullOrEmpty(connectionProtocol))
        {
            logger.LogDebug("[{LogDeviceId:l}] Adding {Type} connection of {BusDeviceId}", logDeviceId, connectionProtocol, data.BusDeviceId);
            Connections[connectionProtocol] = new Connection(data);

            UpdateConnectionProperties();
        }

        if (!string.IsNullOrEmpty(data.ParentBusDeviceId) && string.IsNullOrEmpty(ParentDeviceId))
        {
            parentBusDeviceId = data.ParentBusDeviceId;
            ParentDeviceId = IdGenerator.Generate(new DeviceInfo
            {
                Vid = data.ParentVid,
                Pid = data.ParentPid,
                ConnectionType = data.ParentConnection,
                SerialNumber = data.ParentSerialNumber,
                DeviceType = data.DeviceType,
            });
        }

        // Call-control capability is ORed in, so one capable connection is enough; it is cleared
        // only in RemoveConnection when USB goes away.
        IsAbleToBePrimaryForCallControl |= data.IsAbleToBePrimaryForCallControl;
        // Judged from the first entry of the rebuilt details list, which follows the dictionary's
        // enumeration order rather than the connection just added.
        isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" ||
                             connectionDetails[0].HandledBy == "Unknown";
        LogConnectionStatus();
    }

    /// <summary>
    /// A known bus id replaces its own connection entry. An unknown bus id is added only when its
    /// protocol key is still free, so it never displaces an existing connection of that protocol.
    /// Failures are logged and swallowed.
    /// </summary>
    private void UpdateConnection(DeviceNotificationData data)
    {
        try
        {
            var connection = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;
            if (!string.IsNullOrEmpty(connection))
            {
                logger.LogDebug("[{LogDeviceId:l}] Updating {Type} connection of {BusDeviceId}", logDeviceId, connection, data.BusDeviceId);
                Connections[connection] = new Connection(data);

                UpdateConnectionProperties();
                IsAbleToBePrimaryForCallControl |= data.IsAbleToBePrimaryForCallControl;
                isThirdPartyDevice = connectionDetails[0].HandledBy == "ThirdPartyCameraDriver" ||
                                     connectionDetails[0].HandledBy == "Unknown";
                LogConnectionStatus();
            }
            else
            {
                var connectionProtocol = GetConnectionProtocol(data);
                if (!string.IsNullOrEmpty(connectionProtocol) && !Connections.ContainsKey(connectionProtocol))
                {
                    AddConnection(data);
                }
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{LogDeviceId:l}] Failed to update connection of {BusDeviceId}", logDeviceId, data.BusDeviceId);
        }
    }

    /// <summary>
    /// Removes the entry with the matching bus id, if any. Losing USB clears call-control
    /// capability and, when the notification names a parent, the parent ids; an empty map sets
    /// State to Offline.
    /// </summary>
    private void RemoveConnection(DeviceNotificationData data)
    {
        var connectionKey = Connections.FirstOrDefault(c => c.Value.BusDeviceId == data.BusDeviceId).Key;
        if (connectionKey != null && Connections.TryRemove(connectionKey, out var connection))
        {
            logger.LogDebug("[{LogDeviceId:l}] Removed {BusDeviceId} connection of {Device}", logDeviceId, connection.BusDeviceId, ProductName);
            UpdateConnectionProperties();
        }

        if (!Connections.ContainsKey("USB"))
        {
            IsAbleToBePrimaryForCallControl = false;
            if (!string.IsNullOrEmpty(data.ParentBusDeviceId))
            {
                ParentDeviceId = "";
                parentBusDeviceId = "";
            }
        }

        if (Connections.IsEmpty)
        {
            State = DeviceState.Offline;
        }

        LogConnectionStatus();
    }

    /// <summary>
    /// Picks the primary connection in the order Bluetooth, USB, then any remaining one. For
    /// example, with USB and IP connected, USB is primary; with only IP connected, IP is.
    /// </summary>
    private void UpdateConnectionProperties()
    {
        primaryConnection = Connections.TryGetValue("Bluetooth", out var bluetoothConnection) ? bluetoothConnection :
            Connections.TryGetValue("USB", out var usbConnection) ? usbConnection :
            (Connections.IsEmpty ? null : Connections.First().Value);

        // Rebuilt from scratch after each change so Properties and the third-party check see the
        // current set of connections.
        connectionDetails = ImmutableList.Create(
            [.. Connections.Select(c => new ConnectionDetails
            {
                Type = c.Value.Type,
                HandledBy = c.Value.HandledBy,
            })]);

        // The primary connection's Pid overrides any earlier value, including one adjusted by
        // AdjustPidForDfu; with no connections the Pid is left as it was.
        if (primaryConnection != null)
        {
            Pid = primaryConnection.Pid;
        }
    }

    /// <summary>
    /// Skips building the joined string when debug logging is off, since these calls happen on
    /// every connection change.
    /// </summary>
    private void LogConnectionStatus()
    {
        if (!logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        var connectionString = string.Join(", ", Connections.Select(c => $"{c.Key}: {c.Value}"));
        logger.LogDebug("[{LogDeviceId:l}] Connections: {Connections}", logDeviceId, connectionString);
    }

    /// <summary>
    /// Sent through the primary connection's bus id; exceptions from the device operation propagate
    /// to the caller.
    /// </summary>
    public async Task SetAsPrimaryCallControlDeviceAsync(CancellationToken cancellationToken)
    {
        await deviceOperations.SendCallControlRequestSetPrimaryDeviceAsync(PrimaryConnectionBusDeviceId, cancellationToken);
    }

    /// <summary>
    /// Passes DeviceId rather than a bus id to the settings provider.
    /// </summary>
    public async Task ModifySettingPossibleValuesAsync(string settingName, List<string> possibleValues, CancellationToken cancellationToken)
    {
        await settingsProvider.UpdatePossibleValuesAsync(DeviceId, settingName, possibleValues, cancellationToken);
    }

    /// <summary>
    /// The flag is acted on during the next full detach in OnDetached, which then publishes a
    /// removal request. Updated is raised so that listeners see the new value in Properties.
    /// </summary>
    public void UpdateRemoveFromPrevConnectedStatus(bool removeFromPrevConnected)
    {
        RemoveFromPrevConnected = removeFromPrevConnected;
        logger.LogDebug("[{LogDeviceId:l}] Updating removeFromPrevConnected property value to {Value}", logDeviceId, removeFromPrevConnected);
        Updated?.Invoke(this);
    }
}
