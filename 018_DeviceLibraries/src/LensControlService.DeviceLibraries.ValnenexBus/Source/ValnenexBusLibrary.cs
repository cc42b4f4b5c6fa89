/*
 * Wraps a native PolyBus context: Initialize opens it, hands it to the notifications router and
 * raises Enumerated with the current devices, and Dispose frees it. Each device operation becomes
 * a request record from the request builder, serialized to NUL-terminated UTF-8 JSON and sent by
 * Send, which holds a read lock on the context and unwraps the response's data field. Setting
 * reads and writes go through the settings metadata cache. Device events mostly pass straight
 * through from the router, while detaching also clears that device's cached settings.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using LensControlService.DeviceLibraries.PolyBus.Dll;
using LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;
using LensControlService.DeviceLibraries.PolyBus.Settings;
using LensControlService.Utilities;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// The device library over the native PolyBus library: it opens the library's context, lists the devices,
/// routes the library's notifications and turns each device operation into a JSON request.
/// </summary>
internal sealed class ValnenexBusLibrary : IDeviceLibrary, IDeviceOperations, IDeviceEnumeration, IDeviceEvents,
    IDeviceSettingsMetadataProvider
{
    /// <summary>
    /// Resource paths of requests built here; device commands pass their own resource strings.
    /// </summary>
    private const string LibrariesResource = "/libraries";
    private const string SettingsResource = "/device/settings";
    private const string GenericResource = "/device/generic";
    private const string GetPrimaryDeviceResource = "/extension/legacyhost/callcontrol/GetPrimaryDevice";

    private readonly ILogger<ValnenexBusLibrary> logger;
    private readonly ISettingsMetadataCache settingsMetadataCache;
    private readonly ISettingVerifier settingVerifier;
    private readonly IPolyBusDll dll;
    private readonly ValnenexBusNotificationsRouter router;
    private readonly ValnenexBusRequestBuilder requestBuilder = new();
    private readonly ReaderWriterLockSlim contextInUse = new(); // requests read the context, Dispose frees it
    /// <summary>
    /// Native context handle; zero until Initialize sets it and again after Dispose frees it.
    /// </summary>
    private IntPtr context;

    public ValnenexBusLibrary(ILogger<ValnenexBusLibrary> logger, ISettingsMetadataCache settingsMetadataCache,
        ISettingVerifier settingVerifier, IPolyBusDll? dll = null)
    {
        this.logger = logger;
        this.settingsMetadataCache = settingsMetadataCache;
        this.settingVerifier = settingVerifier;
        // Without an injected library the native PolyBusDll is used, and the router below gets the
        // same instance.
        this.dll = dll ?? new PolyBusDll();
        router = new ValnenexBusNotificationsRouter(logger, this.dll);
        // Attached is forwarded as is, but detaching goes through OnDetached so the device's
        // cached settings are dropped before subscribers hear of it.
        router.Attached += data => Attached?.Invoke(data);
        router.Detached += OnDetached;
    }

    /// <summary>
    /// Raised only from ReEnumerateDevices, with the full current device list rather than changes.
    /// </summary>
    public event Action<IEnumerable<DeviceNotificationData>>? Enumerated;

    public event Func<DeviceNotificationData, bool>? Attached;

    public event Func<DeviceNotificationData, bool>? Detached;

    /// <summary>
    /// These events are stored on the router itself, so subscribing here subscribes to the router
    /// directly.
    /// </summary>
    public event Action<DeviceNotificationData>? Updated
    {
        add => router.Updated += value;
        remove => router.Updated -= value;
    }

    public event Action<SettingChangeEventData>? SettingChanged
    {
        add => router.SettingChanged += value;
        remove => router.SettingChanged -= value;
    }

    public event Action<DeviceSystemEventNotification>? SystemEvent
    {
        add => router.SystemEventReceived += value;
        remove => router.SystemEventReceived -= value;
    }

    public event Action<BusFirmwareUpdateNotification>? DeviceManagedDFUStatusChanged
    {
        add => router.DfuStatusChanged += value;
        remove => router.DfuStatusChanged -= value;
    }

    public event Action<BusCallControlCommands, string>? CallControlEventReceived
    {
        add => router.CallControlEventReceived += value;
        remove => router.CallControlEventReceived -= value;
    }

    public void Initialize()
    {
        // Order matters: the context must exist before the router and the enumeration use it, and
        // Enumerated fires before Initialize returns, so handlers must be attached first.
        PolyBusDllResultVerifier.Verify(dll.poly_initialize_context_ex2(ref context, 0, [0]), "failed to initialize the device library");
        router.Initialize(context);
        ReEnumerateDevices();
    }

    public async Task<IReadOnlyList<DeviceLibraryVersion>> GetAllLibrariesAsync(CancellationToken cancellationToken)
    {
        var libraries = await SendAsync<List<LibraryEntry>>(requestBuilder.BuildBusRequest("LIST", LibrariesResource), "listing the libraries", cancellationToken);
        // A response without data yields an empty list rather than an error.
        return (libraries ?? []).Select(library => new DeviceLibraryVersion(library.LibraryName, library.LibraryVersion)).ToList();
    }

    public Task ProcessNotificationsAsync(CancellationToken cancellationToken) => router.ProcessNotificationsAsync(cancellationToken);

    public void ReEnumerateDevices()
    {
        // Two-call pattern: the first call with an empty buffer reports the needed size; for
        // example a size of 120 allocates 120 bytes, and the second call fills them.
        uint size = 0;
        var result = dll.poly_bus_get_devices(context, [], 0, ref size, 0);
        byte[] buffer = new byte[Math.Max(size, 1)];
        if (result == PolyBusDllResult.BufferTooSmall)
        {
            result = dll.poly_bus_get_devices(context, buffer, (uint)buffer.Length, ref size, 0);
        }

        PolyBusDllResultVerifier.Verify(result, "failed to list the devices");
        // The reported size counts a trailing NUL, so one byte less is decoded: 120 bytes give 119
        // bytes of JSON. Math.Max keeps the length at zero or above when size is 0.
        string json = Encoding.UTF8.GetString(buffer, 0, (int)Math.Max(size, 1) - 1);
        var devices = JsonSerializer.Deserialize<List<BusDeviceNotification>>(json, DefaultJsonOptions.Deserialize) ?? [];
        Enumerated?.Invoke(devices.Select(ToNotificationData).ToList());
    }

    public Task SendAERSEventSettingAsync(BusAERSEventSetting setting, CancellationToken cancellationToken) =>
        SendAsync<JsonElement?>(requestBuilder.BuildBusCallControlAERSEventSettingRequest(setting), "sending AERS settings", cancellationToken);

    public Task SendCallControlRequestGetPrimaryDeviceAsync(CancellationToken cancellationToken) =>
        SendAsync<JsonElement?>(requestBuilder.BuildBusRequest("POST", GetPrimaryDeviceResource), "asking for the primary device", cancellationToken);

    public async Task<Setting> GetSettingAsync(string path, string name, CancellationToken cancellationToken = default)
    {
        // The device's settings list (read once and cached) tells which settings it has.
        await settingsMetadataCache.GetSettingsWithMetadataAsync(path, false, this, cancellationToken);
        // An unknown name throws before any request reaches the device.
        if (!await settingsMetadataCache.ContainsSettingAsync(path, name, cancellationToken))
        {
            throw new SettingNotSupportedException(name);
        }

        // Returns the cached value or fetches it with a get request; a null result, from the cache
        // or from a response without data, becomes InvalidOperationException.
        return await settingsMetadataCache.GetOrFetchSettingValueAsync(path, name,
                   token => SendAsync<Setting>(requestBuilder.BuildBusGetSettingRequest(path, name), $"getting setting {name}", token),
                   cancellationToken)
               ?? throw new InvalidOperationException($"The device {path} returned no value for {name}");
    }

    public Task<List<Setting>> GetSettingsAsync(string path, bool includeCurrentValues, CancellationToken cancellationToken = default) =>
        settingsMetadataCache.GetSettingsWithMetadataAsync(path, includeCurrentValues, this, cancellationToken);

    /// <summary>
    /// A response without data gives an empty list rather than null.
    /// </summary>
    public async Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken) =>
        await SendAsync<List<Setting>>(requestBuilder.BuildBusListSettingRequest(deviceId, includeValues), "listing the settings", cancellationToken) ?? [];

    public async Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken = default)
    {
        // The cached value is dropped before sending, so a failed set or a skipped check leaves
        // nothing stale; only a verified reading is written back below.
        settingsMetadataCache.InvalidateSettingValue(data.Path, data.SettingName);
        await SendAsync<Setting>(requestBuilder.BuildBusSetSettingRequest(data), $"setting {data.SettingName}", cancellationToken);
        if (data.SkipVerification)
        {
            return;
        }

        // The verifier re-reads with the same get request as GetSettingAsync; when it returns
        // null, the cache entry stays invalidated.
        var verified = await settingVerifier.VerifySettingHasBeenSetAsync(
            token => SendAsync<Setting>(requestBuilder.BuildBusGetSettingRequest(data.Path, data.SettingName), $"getting setting {data.SettingName}", token)!,
            data, cancellationToken);
        if (verified is not null)
        {
            settingsMetadataCache.UpdateSettingValue(data.Path, data.SettingName, verified);
        }
    }

    public async Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken = default)
    {
        var properties = await SendAsync<Dictionary<string, string>>(requestBuilder.BuildBusListGenericSettingRequest(path), "reading the device properties", cancellationToken);
        // Properties are looked up by the DeviceProperty enum name; a missing response or key
        // gives an empty string.
        return properties?.GetValueOrDefault(property.ToString()) ?? "";
    }

    public async Task<string> CheckFirmwareUpdateAsync(string path, CancellationToken cancellationToken = default) =>
        await SendAsync<string>(requestBuilder.BuildBusCheckFirmwareUpdateRequest(path), "checking for a firmware update", cancellationToken) ?? "";

    /// <summary>
    /// A response without data reads as false.
    /// </summary>
    public async Task<bool> SendFirmwareUpdateRequestAsync(string path, CancellationToken cancellationToken = default) =>
        await SendAsync<bool>(requestBuilder.BuildBusExecuteFirmwareUpdateRequest(path), "requesting a firmware update", cancellationToken);

    public Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken = default) =>
        SendAsync<JsonElement?>(requestBuilder.BuildBusCallControlSetPrimaryDeviceRequest(path), "setting the primary device", cancellationToken);

    /// <summary>
    /// These four commands run synchronously on the caller's thread, unlike the async operations,
    /// which go through Task.Run.
    /// </summary>
    public void Reboot(string path) => SendDeviceCommand(path, "/device/reboot");

    public void Reset(string path) => SendDeviceCommand(path, "/device/reset");

    public void PrepareForDfu(string path) => SendDeviceCommand(path, "/device/dfu/prepare");

    public void ReleaseFromDfu(string path) => SendDeviceCommand(path, "/device/dfu/release");

    public void Dispose()
    {
        // The router is disposed before the context it was given is freed; the write lock then
        // waits for every Send holding the read lock to finish and keeps new ones out meanwhile.
        router.Dispose();
        contextInUse.EnterWriteLock();
        try
        {
            // Zeroing the handle makes a second Dispose skip the native cleanup.
            if (context != IntPtr.Zero)
            {
                dll.poly_cleanup_context(context);
                context = IntPtr.Zero;
            }
        }
        finally
        {
            contextInUse.ExitWriteLock();
        }
    }

    private void OnDetached(DeviceNotificationData data)
    {
        // The cache is cleared before Detached subscribers run.
        settingsMetadataCache.ClearCache(data.BusDeviceId);
        Detached?.Invoke(data);
    }

    private void SendDeviceCommand(string path, string resource)
    {
        // The resource path doubles as the text in a failure message.
        Send<JsonElement?>(requestBuilder.BuildBusRequestForDevice("POST", path, resource), resource);
    }

    /// <summary>
    /// The token only stops the work if it is cancelled before Task.Run starts it; a native request
    /// already running is not interrupted.
    /// </summary>
    private Task<T?> SendAsync<T>(BusRequestEnvelope request, string what, CancellationToken cancellationToken) =>
        Task.Run(() => Send<T>(request, what), cancellationToken);

    private T? Send<T>(BusRequestEnvelope request, string what)
    {
        // Serializing as object uses the runtime type, so the derived record's params are written
        // too; the appended 0 byte NUL-terminates the string for the native call.
        byte[] json = [.. JsonSerializer.SerializeToUtf8Bytes<object>(request, DefaultJsonOptions.Serialize), 0];
        IntPtr response = IntPtr.Zero;
        contextInUse.EnterReadLock();
        var result = dll.poly_bus_request(context, json, ref response);
        try
        {
            // The response is read and logged before the result is checked, so a failed request's
            // reply still shows in the trace log.
            string text = response == IntPtr.Zero ? "" : dll.poly_bus_get_utf8(context, response);
            logger.LogTrace("[{DeviceId}] {Method} {Resource}: {Response}", request.DeviceId, request.Method, request.ResourceId, text);
            PolyBusDllResultVerifier.Verify(result, $"[{request.DeviceId}] {what} failed");
            var envelope = JsonSerializer.Deserialize<Response<T>>(text, DefaultJsonOptions.Deserialize);
            // Only the data field is read; a JSON null response or missing data gives default(T).
            return envelope is null ? default : envelope.Data;
        }
        finally
        {
            if (response != IntPtr.Zero)
            {
                // Freed in finally, even when checking or parsing throws, and before the read lock
                // is released, so the context is still valid.
                dll.poly_bus_free(context, response);
            }

            contextInUse.ExitReadLock();
        }
    }

    /// <summary>
    /// Vendor, product and headset ids arrive as hex strings; where Int.FromHexString gives null
    /// they become -1, and missing strings become empty strings.
    /// </summary>
    private static DeviceNotificationData ToNotificationData(BusDeviceNotification device) => new()
    {
        BusDeviceId = device.DeviceId,
        ParentBusDeviceId = device.ParentDeviceId,
        Connection = device.Data.Enumerator,
        Enumerator = device.Data.Enumerator,
        Name = device.Data.DeviceName ?? "",
        Vid = Int.FromHexString(device.Data.DeviceVendorId) ?? -1,
        Pid = Int.FromHexString(device.Data.DeviceProductId) ?? -1,
        HeadsetPid = Int.FromHexString(device.Data.AdditionalHeadsetState.HeadsetPid) ?? -1,
        State = device.Data.DeviceState,
        Library = device.Data.DeviceLib ?? "",
        Interface = device.Data.Interface ?? "",
        HandledBy = device.HandledBy ?? "",
        DfuProtocol = device.Data.DfuProtocol,
        SerialNumber = device.Data.SerialNumber ?? "",
        Address = device.Data.DeviceAddress ?? "",
        DeviceType = device.Data.DeviceType,
        IsAbleToBePrimaryForCallControl = device.Data.IsAbleToBePrimaryForCallControl,
        IsLanguageChangeForbidden = device.Data.AdditionalHeadsetState.IsLanguageChangeForbidden,
        HasChargeCase = device.Data.HasChargeCase,
        RecoveryArchivePath = device.Data.RecoveryArchivePath ?? "",
        MultiComponentState = device.Data.MultiComponentState is null ? null : new MultiComponentState
        {
            LeftEarbud = device.Data.MultiComponentState.LeftEarbud,
            RightEarbud = device.Data.MultiComponentState.RightEarbud,
        },
        DeviceEncryption = device.Data.DeviceEncryption,
    };

    /// <summary>
    /// Responses wrap their payload in a data field; other fields are ignored here.
    /// </summary>
    private sealed record Response<T>
    {
        [JsonPropertyName("data")] public T? Data { get; init; }
    }

    /// <summary>
    /// One entry of the /libraries LIST response.
    /// </summary>
    private sealed record LibraryEntry
    {
        [JsonPropertyName("library_name")] public string LibraryName { get; init; } = "";
        [JsonPropertyName("library_version")] public string LibraryVersion { get; init; } = "";
    }
}
