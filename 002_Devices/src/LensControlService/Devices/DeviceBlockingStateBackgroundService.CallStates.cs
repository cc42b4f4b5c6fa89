using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices
{
    public sealed partial class DeviceBlockingStateBackgroundService
    {
        /// <summary>
        /// The devices' call states: the last ones the devices reported, or, when <paramref name="queryDevices"/> is
        /// set, the call-status setting read from each device that has one, within <see cref="CallStateQueryTimeoutSeconds"/>.
        /// </summary>
        async Task<ConcurrentDictionary<string, bool>> GetDeviceCallStatesAsync(bool queryDevices)
        {
            if (queryDevices)
            {
                await Task.WhenAll(deviceCallStatusSettings.Select(entry => QueryDeviceCallStateAsync(entry.Key, entry.Value)));
            }

            return new ConcurrentDictionary<string, bool>(deviceInCallStates);
        }

        async Task QueryDeviceCallStateAsync(string deviceId, string settingName)
        {
            if (!deviceBusIds.TryGetValue(deviceId, out string? busId))
            {
                return;
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(gracefulShutdownToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(CallStateQueryTimeoutSeconds));
            try
            {
                var setting = await deviceOperations.GetSettingAsync(busId, settingName, timeout.Token).WaitAsync(timeout.Token);
                HandleInCallSetting(deviceId, setting);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not read the call state of device {DeviceId}; keeping the last one", deviceId);
            }
        }
    }
}
