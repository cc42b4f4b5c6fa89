using LensControlService.CallControl.InCallStateHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static class DependencyInjection
{
    public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
    {
        return services.AddHostedService<InCallStateBackgroundService>();
    }
}
