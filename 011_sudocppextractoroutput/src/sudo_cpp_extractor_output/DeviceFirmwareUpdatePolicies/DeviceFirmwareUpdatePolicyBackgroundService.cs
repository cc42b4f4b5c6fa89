/*
 * Connects event-bus messages to a firmware update policy processor. The constructor registers
 * blocking handlers for five event types on the base class's subscription, then builds the
 * processor with that same subscription, the key-value database and the channel provider. Device
 * attached, device updated, devices enumerated and application registered events record id pairs
 * in the processor's map. Policy update events hand their policy text to the processor. A device
 * attach also publishes a default postpone setting for that device.
 */
using System.Text.Json;

using Microsoft.Extensions.Logging;

using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;

namespace LensControlService.DevicePolicies;

public sealed class DeviceFirmwareUpdatePolicyBackgroundService : EventHandlingBackgroundService
{
    private readonly DeviceFirmwareUpdatePolicyProcessor dfuPoliciesProcessor;

    public DeviceFirmwareUpdatePolicyBackgroundService(
        ILogger<DeviceFirmwareUpdatePolicyBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        IKeyValueDatabase database,
        IChannelProvider channelProvider)
        : base(logger, serviceType: nameof(DeviceFirmwareUpdatePolicyBackgroundService), eventBus)
    {
        this.logger = logger;
        // Each handler runs synchronously on the subscription. The processor publishes its own
        // events through this same subscription.
        subscription
            .RegisterBlocking<DevicePolicyUpdateReceived>(HandleDevicePolicyUpdateReceived)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<ApplicationDeviceRegistered>(HandleApplicationRegistered);
        dfuPoliciesProcessor = new DeviceFirmwareUpdatePolicyProcessor(loggerFactory.CreateLogger<DeviceFirmwareUpdatePolicyProcessor>(), subscription, database, channelProvider);
    }

    private void HandleApplicationRegistered(ApplicationDeviceRegistered cloud)
    {
        // The application registers as a pair of application id and component, so it can be
        // targeted by id like any other device.
        dfuPoliciesProcessor.AddOrUpdateDevice(cloud.ApplicationId, cloud.Component);
    }

    private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived) => dfuPoliciesProcessor.Process(devicePolicyUpdateReceived.Policy);

    private void SendDefaultPostponeValuesForDevices(DeviceAttached deviceAttached)
    {
        // The count is sent as the string "-1". This is the same -1 the processor sends when it
        // clears a postpone policy.
        subscription.Publish(new DeviceSoftwareSettingsUpdated()
        {
            AllowUpdatePostponeTimes = (-1).ToString(),
            DeviceId = deviceAttached.Properties.LensDeviceId
        });
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        dfuPoliciesProcessor.AddOrUpdateDevice(deviceUpdated.Properties.LensDeviceId, deviceUpdated.Properties.DeviceId);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        // The id pair is recorded before the default is published, so a later policy for this
        // device can already resolve it.
        dfuPoliciesProcessor.AddOrUpdateDevice(deviceAttached.Properties.LensDeviceId, deviceAttached.Properties.DeviceId);
        SendDefaultPostponeValuesForDevices(deviceAttached);
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Every enumerated device is added or overwritten, and devices missing from the list keep
        // their earlier entries.
        foreach (var device in devicesEnumerated.DevicesProperties)
        {
            dfuPoliciesProcessor.AddOrUpdateDevice(device.LensDeviceId, device.DeviceId);
        }
    }
}
