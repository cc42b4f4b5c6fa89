/*
 * Registers InCallStateBackgroundService as a hosted service through an IServiceCollection
 * extension, returning the collection for chaining.
 */
using LensControlService.CallControl.InCallStateHandling;
using Microsoft.Extensions.DependencyInjection;

namespace LensControlService;

public static partial class DependencyInjection
{
    public static IServiceCollection UseInCallStateEvents(this IServiceCollection services)
    {
        return services.AddHostedService<InCallStateBackgroundService>();
    }
}
