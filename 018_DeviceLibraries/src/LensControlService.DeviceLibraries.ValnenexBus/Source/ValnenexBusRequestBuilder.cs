/*
 * Builds the request objects sent to the bus, each stamped with an id from one shared counter.
 * Interlocked.Increment gives concurrent builds on one instance distinct ids, and because it
 * returns the new value, the first request gets id 2. Method verbs and resource paths are fixed
 * per builder method; only device ids, setting names, values and payloads come from the caller.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus;

internal sealed class ValnenexBusRequestBuilder
{
    private const string FirmwareUpdateCheckRequestParam = "check_update";
    private const string FirmwareUpdateExecuteRequestParam = "execute_update";

    /// <summary>
    /// Shared by every builder method and changed only through Interlocked.Increment. After
    /// int.MaxValue the increment wraps to int.MinValue.
    /// </summary>
    private int requestId = 1;

    /// <summary>
    /// Sets no DeviceId, so the request addresses only a resource; BuildBusRequestForDevice is the
    /// same but adds the device.
    /// </summary>
    public BusRequest BuildBusRequest(string method, string resourceId, BusRequestParams? requestParams = null)
    {
        return new BusRequest
        {
            Method = method,
            RequestId = Interlocked.Increment(ref requestId),
            ResourceId = resourceId,
            Params = requestParams
        };
    }

    public BusRequest BuildBusRequestForDevice(string method, string deviceId, string resourceId, BusRequestParams? requestParams = null)
    {
        return new BusRequest
        {
            Method = method,
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = resourceId,
            Params = requestParams
        };
    }

    public BusGetSettingRequest BuildBusGetSettingRequest(string deviceId, string settingsName)
    {
        return new BusGetSettingRequest
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/settings",
            Params = new BusGetSettingParams
            {
                Name = settingsName
            },
        };
    }

    /// <summary>
    /// Check and execute differ only in the Name parameter. Both are GET requests on
    /// /device/firmware that reuse the get-setting request shape.
    /// </summary>
    public BusGetSettingRequest BuildBusCheckFirmwareUpdateRequest(string deviceId)
    {
        return new BusGetSettingRequest
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/firmware",
            Params = new BusGetSettingParams
            {
                Name = FirmwareUpdateCheckRequestParam
            },
        };
    }

    public BusGetSettingRequest BuildBusExecuteFirmwareUpdateRequest(string deviceId)
    {
        return new BusGetSettingRequest
        {
            Method = "GET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/firmware",
            Params = new BusGetSettingParams
            {
                Name = FirmwareUpdateExecuteRequestParam
            },
        };
    }

    /// <summary>
    /// Sends no parameters, unlike BuildBusListSettingRequest, which always sends a GetValues flag.
    /// </summary>
    public BusRequest BuildBusListGenericSettingRequest(string deviceId)
    {
        return new BusRequest
        {
            Method = "LIST",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/generic",
        };
    }

    public BusRequest BuildBusListSettingRequest(string deviceId, bool includeCurrentSettingValues)
    {
        return new BusRequest
        {
            Method = "LIST",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceId,
            ResourceId = "/device/settings",
            Params = new BusRequestParams
            {
                GetValues = includeCurrentSettingValues
            },
        };
    }

    /// <summary>
    /// The request's DeviceId comes from the data's Path. Value and ValueCompound are both passed
    /// through unchanged, even when one of them is null.
    /// </summary>
    public BusSetSettingRequest BuildBusSetSettingRequest(DeviceSettingRequestData deviceSettingRequestData)
    {
        return new BusSetSettingRequest
        {
            Method = "SET",
            RequestId = Interlocked.Increment(ref requestId),
            DeviceId = deviceSettingRequestData.Path,
            ResourceId = "/device/settings",
            Params = new BusSetSettingParams
            {
                Name = deviceSettingRequestData.SettingName,
                AutoMode = deviceSettingRequestData.AutoMode,
                Value = deviceSettingRequestData.SettingValue,
                ValueCompound = deviceSettingRequestData.SettingValueCompound
            }
        };
    }

    /// <summary>
    /// Call-control requests have no request-level DeviceId; the target device is placed in the
    /// payload instead.
    /// </summary>
    public BusCallControlSetPrimaryDevice BuildBusCallControlSetPrimaryDeviceRequest(string path)
    {
        return new BusCallControlSetPrimaryDevice
        {
            Method = "POST",
            RequestId = Interlocked.Increment(ref requestId),
            ResourceId = "/extension/legacyhost/callcontrol/SetPrimaryDevice",
            Payload = new BusSetPrimaryDevice
            {
                DeviceId = path
            }
        };
    }

    /// <summary>
    /// Carries the caller's setting object as is, with no device id and no checks.
    /// </summary>
    public BusCallControlAERSEventSetting BuildBusCallControlAERSEventSettingRequest(BusAERSEventSetting busAERSEventSetting)
    {
        return new BusCallControlAERSEventSetting
        {
            Method = "POST",
            RequestId = Interlocked.Increment(ref requestId),
            ResourceId = "/extension/legacyhost/callcontrol/SetAERSSettings",
            AERSSetting = busAERSEventSetting
        };
    }
}
