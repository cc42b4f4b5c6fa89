/*
 * Registers the firmware update policy background service as a hosted service, so the host starts
 * it, and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;

using LensControlService.DevicePolicies;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseDevicePolicies(this IServiceCollection services)
    {
        return services.AddHostedService<DeviceFirmwareUpdatePolicyBackgroundService>();
    }
}
