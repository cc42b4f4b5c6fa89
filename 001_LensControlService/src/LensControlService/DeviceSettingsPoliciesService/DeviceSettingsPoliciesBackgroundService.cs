/*
 * Turns bus events about device policies, device attach, update and enumeration, and the end of
 * Lens cloud registration into calls on one policy processor. Device events keep the processor's
 * Lens-to-device id pairs current. An attach also reapplies any stored policy, and the end of
 * registration clears stored policies.
 */
using LensControlService.Events;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.DeviceSettingsPoliciesService;

public sealed class DeviceSettingsPoliciesBackgroundService
    : EventHandlingBackgroundService
{
    private readonly DeviceSettingsPolicyProcessor deviceSettingsProcessor;

    public DeviceSettingsPoliciesBackgroundService(
        ILogger<DeviceSettingsPoliciesBackgroundService> logger,
        ILoggerFactory loggerFactory,
        IBus eventBus,
        IFileSystem fileSystem)
        : base(logger, nameof(DeviceSettingsPoliciesBackgroundService), eventBus)
    {
        // Each handler is registered on the inherited subscription before the processor is built,
        // and that same subscription object is then handed to the processor.
        subscription
            .RegisterBlocking<DevicePolicyUpdateReceived>(HandleDevicePolicyUpdateReceived)
            .RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
            .RegisterBlocking<DeviceUpdated>(HandleDeviceUpdated)
            .RegisterBlocking<DevicesEnumerated>(HandleDevicesEnumerated)
            .RegisterBlocking<LensCloudRegistrationTerminated>(HandleLensCloudRegistrationTerminated);

        deviceSettingsProcessor = new DeviceSettingsPolicyProcessor(
            loggerFactory.CreateLogger<DeviceSettingsPolicyProcessor>(),
            subscription,
            fileSystem);
    }

    private void HandleDevicePolicyUpdateReceived(DevicePolicyUpdateReceived devicePolicyUpdateReceived)
    {
        deviceSettingsProcessor.Process(devicePolicyUpdateReceived.Policy);
    }

    private void HandleDeviceAttached(DeviceAttached deviceAttached)
    {
        deviceSettingsProcessor.AddOrUpdateDevice(
            deviceAttached.Properties.LensDeviceId,
            deviceAttached.Properties.DeviceId);
        // This runs after the id pair is recorded, so the processor already knows the attached
        // device when its stored policy is reapplied. Updates and enumerations do not reapply a
        // policy.
        deviceSettingsProcessor.ReapplyStoredPolicy(deviceAttached.Properties.LensDeviceId);
    }

    private void HandleDeviceUpdated(DeviceUpdated deviceUpdated)
    {
        deviceSettingsProcessor.AddOrUpdateDevice(
            deviceUpdated.Properties.LensDeviceId,
            deviceUpdated.Properties.DeviceId);
    }

    private void HandleLensCloudRegistrationTerminated(
        LensCloudRegistrationTerminated registrationTerminated)
    {
        logger.LogDebug(
            "Clearing stored reconnect policies because Lens cloud registration terminated");
        deviceSettingsProcessor.ClearStoredPolicies();
    }

    private void HandleDevicesEnumerated(DevicesEnumerated devicesEnumerated)
    {
        // Each enumerated device is recorded the same way as an update, with no policy reapplied.
        // An empty list changes nothing.
        foreach (var device in devicesEnumerated.DevicesProperties)
            deviceSettingsProcessor.AddOrUpdateDevice(
                device.LensDeviceId,
                device.DeviceId);
    }
}
