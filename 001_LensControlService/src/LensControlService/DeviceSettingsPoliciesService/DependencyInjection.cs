/*
 * Registers the device settings policy background service as a hosted service and returns the
 * collection for chaining.
 */
using LensControlService.DeviceSettingsPoliciesService;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDeviceSettingsPolicies(this IServiceCollection services)
    {
        return services.AddHostedService<DeviceSettingsPoliciesBackgroundService>();
    }
}
